/*
 * Sets up one Microscope object that is shared by the host services and the autofunctions factory,
 * so tests can create and run autofunctions and then measure the results. Create builds an
 * autofunction at the current specimen stage position and Run starts it. DefocusError and
 * StigmatorError compare the beam's targets with the microscope's ideal values, and MoveStage
 * shifts the stage between runs.
 */
using Excos;
using Maps.Host;
using Plugin.SEM.Autofunctions;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using System;
using System.IO;
using System.Linq;
using AcquisitionPosition = tstMEA.AcquisitionPosition;

namespace Perseus.Plugin.SEM.Autofunctions.Tests
{
    /// <summary>The microscope stand-in with the host's services and the factory, joined as the host joins them.</summary>
    internal sealed class Rig
    {
        public readonly Microscope Microscope = new Microscope();
        public readonly SemSettingsService SettingsService = new SemSettingsService();
        public readonly DataStorage Storage = new DataStorage();
        public readonly SemMicroscopeManager Manager;
        public readonly AutofunctionsFactory Factory;
        /// <summary>
        /// Each Rig gets its own folder under the temp path, named by a GUID in "N" format (32 hex
        /// digits, no hyphens), so rigs do not share an output path.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "autofunctions-tests", Guid.NewGuid().ToString("N"));

        public Rig()
        {
            // Manager is assigned before the factory because the factory takes it. The manager,
            // the acquisition manager and the factory all use the same Microscope instance.
            Manager = new SemMicroscopeManager(Microscope);
            Factory = new AutofunctionsFactory(Manager, new AcquisitionManager(Microscope), Storage, new FocalReferencePlaneService(), SettingsService);
        }

        public IAutofunction Create(string className, IAutofunctionSettings settings, int energy = 0, BeamShiftXYCorrection correction = null)
        {
            // The stage position is read when Create is called, and that is the position passed to
            // the factory.
            Position stage = Microscope.Positioning.GetPosition(PositioningCoordinateSystem.Specimen);
            // The tile size is fixed at 768 by 512, and a null correction becomes a zero
            // beam-shift correction.
            return Factory.CreateAutofunction(className, new AutofunctionDefinition(settings), energy, 0, "tiles", Guid.NewGuid(), new Pair<int>(768, 512),
                new AcquisitionPosition(stage.X, stage.Y), correction ?? new BeamShiftXYCorrection(0, 0), Dir);
        }

        public static AutofunctionResult Run(IAutofunction autofunction, params int[] displays)
        {
            // The first display is passed as the primary one, and the full list, including that
            // display, is passed as well. Calling with no displays throws
            // IndexOutOfRangeException.
            return autofunction.Start(displays[0], displays.ToList(), BeamType.Electron, false);
        }

        /// <summary>
        /// The sign is dropped: a target of 5.2 against a FocusWD of 5.0 gives 0.2.
        /// </summary>
        public double DefocusError => Math.Abs(Microscope.Beams.ElectronBeam.WorkingDistance.TargetValue - Microscope.FocusWD);

        public double StigmatorError
        {
            get
            {
                var stig = (System.Windows.Point)Microscope.Beams.ElectronBeam.Stigmator.TargetValue;
                // This is the Euclidean distance: a target of (0.3, 0.4) against an ideal of (0,
                // 0) gives 0.5.
                return (stig - Microscope.IdealStigmator).Length;
            }
        }

        public void MoveStage(double dx, double dy)
        {
            // The move is relative and in specimen coordinates, with z and both angles given as
            // zero offsets.
            Microscope.Positioning.Move(new Position(new Length(dx), new Length(dy), new Length(0), new Angle(0), new Angle(0)),
                PositioningMoveMode.Relative, PositioningCoordinateSystem.Specimen);
        }
    }
}
