// Stand-in for the Maps host's side of the plug-in: the services the host hands to AutofunctionsFactory
// (microscope manager, acquisition manager, settings service, focal reference plane service) and the
// autofunction definition it creates autofunctions from. They work on the SAL microscope stand-in.
using Maps.Plugins.Interfaces.Services;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using System;
using AcquisitionPosition = tstMEA.AcquisitionPosition;

namespace Maps.Host
{
    public class SemMicroscopeManager : ISemMicroscopeManager, ISemImaging
    {
        private readonly Microscope microscope;

        public SemMicroscopeManager(Microscope microscope)
        {
            this.microscope = microscope;
        }

        public IMicroscope SalMicroscope => microscope;
        public IConnection SalConnection => microscope;
        public ISemImaging Imaging => this;

        /// <summary>Grabs a full-frame image at the setting's field of view, resolution, dwell time and frames, at WD + its WD offset.</summary>
        public AdornedImage GrabImage(BeamType beamType, AqSetting settings, int energyIndex, int quadIndex)
        {
            var beam = microscope.Beams[beamType];
            Length wd = beam.WorkingDistance.TargetValue;
            beam.HorizontalFieldWidth.TargetValue = new Length(settings.HFV);
            beam.WorkingDistance.TargetValue = new Length(wd + settings.DeltaWD);
            try
            {
                var grabSettings = new ImageGrabSettings
                {
                    ScanResolution = new ScanResolution(settings.Resolution.X, settings.Resolution.Y),
                    DwellTime = new Time(settings.DwellTime),
                    LineIntegration = settings.LineIntegration,
                    NumberOfFrames = settings.UseNumberOfFrames ? settings.ReferenceNumberOfFrames : settings.NumberOfFrames,
                };
                return microscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quadIndex).GrabImage(grabSettings);
            }
            finally
            {
                beam.WorkingDistance.TargetValue = wd;
            }
        }
    }

    public class AcquisitionManager : IAcquisitionManager
    {
        private readonly Microscope microscope;

        public AcquisitionManager(Microscope microscope)
        {
            this.microscope = microscope;
        }

        /// <summary>Moves the stage to the position and sets the correction (or none) as beam shift.</summary>
        public void MoveViewToXY_WithOrWithoutCorrection(AcquisitionPosition position, BeamShiftXYCorrection correction, bool withCorrection, BeamType beamType)
        {
            MoveStage(position.X, position.Y);
            SetBeamShift(beamType, withCorrection ? correction.DeltaX : 0, withCorrection ? correction.DeltaY : 0);
        }

        /// <summary>Sets total plus offset correction as beam shift; past the beam-shift limits the stage does it instead.</summary>
        public void ApplyCorrection_BeamShiftOnlyIfPossible(AcquisitionPosition position, BeamShiftXYCorrection totalCorrection, BeamShiftXYCorrection offsetCorrection, BeamType beamType)
        {
            BeamShiftXYCorrection sum = totalCorrection + offsetCorrection;
            Point<Length> limit = microscope.Beams[beamType].BeamShift.LogicalLimits.Max;
            if (Math.Abs(sum.DeltaX) <= limit.X && Math.Abs(sum.DeltaY) <= limit.Y)
            {
                SetBeamShift(beamType, sum.DeltaX, sum.DeltaY);
                return;
            }
            MoveStage(position.X + sum.DeltaX, position.Y + sum.DeltaY);
            SetBeamShift(beamType, 0, 0);
        }

        private void MoveStage(double x, double y)
        {
            Position p = microscope.Positioning.GetPosition(PositioningCoordinateSystem.Specimen);
            microscope.Positioning.Move(new Position(new Length(x), new Length(y), p.Z, p.T, p.R), PositioningMoveMode.Absolute, PositioningCoordinateSystem.Specimen);
        }

        private void SetBeamShift(BeamType beamType, double x, double y)
        {
            microscope.Beams[beamType].BeamShift.TargetValue = new Point<Length>(new Length(x), new Length(y));
        }
    }

    public class SemSettingsService : ISemSettingsService
    {
        public SemSettings Settings { get; } = new SemSettings();
    }

    public class FocalReferencePlaneService : IFocalReferencePlaneService
    {
    }

    public class AutofunctionDefinition : IAutofunctionDefinition
    {
        public IAutofunctionSettings Settings { get; }

        public AutofunctionDefinition(IAutofunctionSettings settings)
        {
            Settings = settings;
        }
    }
}
