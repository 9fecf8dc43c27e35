// Stand-in for the SAL microscope API (Rendario.Applications.SAL and below). The microscope is a device:
// this plain stand-in holds every value it is given and draws its images from a plain image model
// (see Microscope.Render), no more than the plug-in's code needs to run on it.
using Rendario.Applications.SAL.Alignments;
using Rendario.Applications.SAL.Beams;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.OptionalDevices;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using System.Collections.Generic;

namespace Rendario.Applications.SAL
{
    /// <summary>Values in the order of tstMEA.BeamMode, which is cast onto it.</summary>
    public enum BeamMode
    {
        Cathode, Analytical, FibImmersion, FieldFree, Immersion, Intermediate, FishEye, Standard, OptiPlan,
        OptiTilt, Expert, General, VolumeScope, IMLStandard, BSEFiltering, xGeneral, xProbing
    }

    /// <summary>Values in the order of tstMEA.ScanMode, which is cast onto it.</summary>
    public enum ScanMode
    {
        FullFrame, ReducedArea, Line, Spot, External, CrossOver, RealTimeMonitor
    }

    public struct ScanResolution
    {
        public static readonly ScanResolution NULL = new ScanResolution(0, 0);

        public int Width { get; }
        public int Height { get; }

        public ScanResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public interface IConnection
    {
        bool IsConnected { get; }
    }

    public interface IMicroscope
    {
        BeamSet Beams { get; }
        ImagingSystem Imaging { get; }
        Positioning Positioning { get; }
        OptionalDeviceSet OptionalDevices { get; }
        AutoFunctionSet AutoFunctions { get; }
    }

    public interface IMicroscopeAlignments
    {
        IAlignments Alignments { get; }
    }

    public enum PositioningCoordinateSystem
    {
        Specimen,
    }

    public enum PositioningMoveMode
    {
        Absolute,
        Relative,
    }

    public class Position
    {
        public Length X { get; }
        public Length Y { get; }
        public Length Z { get; }
        public Angle T { get; }
        public Angle R { get; }

        public Position(Length x, Length y, Length z, Angle t, Angle r)
        {
            X = x; Y = y; Z = z; T = t; R = r;
        }
    }

    public class Positioning
    {
        private Position position = new Position(new Length(0), new Length(0), new Length(0), new Angle(0), new Angle(0));

        public Position GetPosition(PositioningCoordinateSystem coordinateSystem)
        {
            return position;
        }

        public void Move(Position target, PositioningMoveMode mode, PositioningCoordinateSystem coordinateSystem)
        {
            if (mode == PositioningMoveMode.Absolute)
            {
                position = target;
                return;
            }
            position = new Position(new Length(position.X + target.X), new Length(position.Y + target.Y), new Length(position.Z + target.Z),
                new Angle(position.T + target.T), new Angle(position.R + target.R));
        }
    }

    /// <summary>A value of the microscope with its limits and sensitivity; target and actual value are the same here.</summary>
    public class Parameter<T>
    {
        public T TargetValue { get; set; }
        public T ActualValue { get => TargetValue; set => TargetValue = value; }
        public Limits<T> LogicalLimits { get; set; }
        public T Sensitivity { get; set; }
        public bool IsAvailable { get; set; } = true;
        public bool IsApplied { get; set; } = true;

        public Parameter(T value)
        {
            TargetValue = value;
        }
    }

    public class AutoFunctionSet
    {
        public ServerAutofocus Autofocus { get; }
        public ServerAutoContrastBrightness AutoContrastBrightness { get; }

        internal AutoFunctionSet(Microscope microscope)
        {
            Autofocus = new ServerAutofocus(microscope);
            AutoContrastBrightness = new ServerAutoContrastBrightness(microscope);
        }
    }

    /// <summary>The microscope server's autofocus: it sets the working distance to the specimen's focus, unless stopped first.</summary>
    public class ServerAutofocus
    {
        private readonly Microscope microscope;
        private volatile bool running;
        private volatile bool stopRequested;

        internal ServerAutofocus(Microscope microscope)
        {
            this.microscope = microscope;
        }

        public void Start(BeamType beamType)
        {
            running = true;
            stopRequested = false;
            try
            {
                Length focus = new Length(microscope.FocusWD);
                if (!stopRequested)
                    microscope.Beams[beamType].WorkingDistance.TargetValue = focus;
            }
            finally
            {
                running = false;
            }
        }

        public void Stop(BeamType beamType)
        {
            if (running)
                stopRequested = true;
        }
    }

    /// <summary>The microscope server's ACB: detector gain and offset from the signal range of one image.</summary>
    public class ServerAutoContrastBrightness
    {
        private readonly Microscope microscope;
        private volatile bool running;
        private volatile bool stopRequested;

        internal ServerAutoContrastBrightness(Microscope microscope)
        {
            this.microscope = microscope;
        }

        public void Start(BeamType beamType, int quadIndex)
        {
            running = true;
            stopRequested = false;
            try
            {
                Scanning scanning = microscope.Beams[beamType].Scanning;
                var area = scanning.ScanMode.Mode == ScanMode.ReducedArea ? scanning.ReducedAreaScanSettings.Area : new System.Windows.Rect(0, 0, 1, 1);
                float[] signal = microscope.RenderSignal(beamType, scanning.Resolution, area);
                float min = float.MaxValue, max = float.MinValue;
                for (int i = 0; i < signal.Length; i++)
                {
                    if (float.IsNaN(signal[i])) continue;
                    if (signal[i] < min) min = signal[i];
                    if (signal[i] > max) max = signal[i];
                }
                if (stopRequested || !(max > min))
                    return;
                Detector detector = microscope.Imaging.DetectorManager.GetAttachedDetector(beamType, quadIndex);
                detector.Gain = 0.9 / (max - min);
                detector.Offset = 0.05 - detector.Gain * min;
            }
            finally
            {
                running = false;
            }
        }

        public void Stop(BeamType beamType)
        {
            if (running)
                stopRequested = true;
        }
    }
}

namespace Rendario.Applications.SAL.Beams
{
    public interface IElectronBeamStigmator
    {
        Parameter<Angle> AutoRotationOffset { get; }
    }

    public class StigmatorParameter : Parameter<Point<Voltage>>, IElectronBeamStigmator
    {
        public Parameter<Angle> AutoRotationOffset { get; } = new Parameter<Angle>(new Angle(0)) { IsAvailable = false };

        public StigmatorParameter(Point<Voltage> value) : base(value)
        {
        }
    }

    public class WorkingDistanceParameter : Parameter<Length>
    {
        public Length TargetValueNoDegauss { get => TargetValue; set => TargetValue = value; }

        public WorkingDistanceParameter(Length value) : base(value)
        {
        }
    }

    public class Beam
    {
        public Parameter<Current> BeamCurrent { get; } = new Parameter<Current>(new Current(1e-10));
        public Parameter<Voltage> HighVoltage { get; } = new Parameter<Voltage>(new Voltage(2000));
        public WorkingDistanceParameter WorkingDistance { get; } = new WorkingDistanceParameter(new Length(4e-3))
        {
            LogicalLimits = new Limits<Length>(new Length(1e-3), new Length(30e-3)),
            Sensitivity = new Length(1.2e-4),
        };
        public StigmatorParameter Stigmator { get; } = new StigmatorParameter(new Point<Voltage>(new Voltage(0), new Voltage(0)))
        {
            LogicalLimits = new Limits<Point<Voltage>>(new Point<Voltage>(new Voltage(-0.01), new Voltage(-0.01)), new Point<Voltage>(new Voltage(0.01), new Voltage(0.01))),
            Sensitivity = new Point<Voltage>(new Voltage(0.005), new Voltage(0.005)),
        };
        public Parameter<Point<Length>> BeamShift { get; } = new Parameter<Point<Length>>(new Point<Length>(new Length(0), new Length(0)))
        {
            LogicalLimits = new Limits<Point<Length>>(new Point<Length>(new Length(-10e-6), new Length(-10e-6)), new Point<Length>(new Length(10e-6), new Length(10e-6))),
        };
        public Parameter<Angle> ScanRotation { get; } = new Parameter<Angle>(new Angle(0));
        public Parameter<Length> HorizontalFieldWidth { get; } = new Parameter<Length>(new Length(20e-6))
        {
            LogicalLimits = new Limits<Length>(new Length(100e-9), new Length(1e-3)),
        };
        public Parameter<bool> BeamIsOn { get; } = new Parameter<bool>(true);
        public Scanning Scanning { get; } = new Scanning();
    }

    public class ElectronBeam : Beam
    {
        public BeamModeControl BeamModeControl { get; } = new BeamModeControl();
        public Parameter<bool> ATubeOvercurrentProtectionIsActivated { get; } = new Parameter<bool>(false);
    }

    public class BeamModeControl
    {
        public BeamModeDescriptor CurrentMode { get; set; } = BeamModeDescriptor.FromBeamMode(BeamMode.VolumeScope);
    }

    public class BeamModeDescriptor
    {
        public BeamMode BeamMode { get; private set; }

        public static BeamModeDescriptor FromBeamMode(BeamMode beamMode)
        {
            return new BeamModeDescriptor { BeamMode = beamMode };
        }
    }

    public class BeamSet
    {
        private readonly Dictionary<BeamType, Beam> beams = new Dictionary<BeamType, Beam>();

        public ElectronBeam ElectronBeam { get; } = new ElectronBeam();

        public Beam this[BeamType beamType]
        {
            get
            {
                if (beamType == BeamType.Electron)
                    return ElectronBeam;
                if (!beams.TryGetValue(beamType, out Beam beam))
                    beams[beamType] = beam = new Beam();
                return beam;
            }
        }
    }

    public class Scanning
    {
        public ScanModeControl ScanMode { get; } = new ScanModeControl();
        public Parameter<Time> DwellTime { get; } = new Parameter<Time>(new Time(1e-6));
        public ScanResolution Resolution { get; set; } = new ScanResolution(768, 512);
        public BeamScanStrategy BeamScanStrategy { get; } = new BeamScanStrategy();
        public ReducedAreaScanSettings ReducedAreaScanSettings { get; } = new ReducedAreaScanSettings();
    }

    public class ScanModeControl
    {
        public ScanMode Mode { get; set; } = ScanMode.FullFrame;
    }

    public class BeamScanStrategy
    {
        public Parameter<int> LineIntegration { get; } = new Parameter<int>(1);
        public Parameter<int> ScanInterlacing { get; } = new Parameter<int>(1);
    }

    public class ReducedAreaScanSettings
    {
        internal System.Windows.Rect Area { get; private set; } = new System.Windows.Rect(0.25, 0.25, 0.5, 0.5);

        public void GetScanArea(out double left, out double width, out double top, out double height)
        {
            left = Area.Left;
            width = Area.Width;
            top = Area.Top;
            height = Area.Height;
        }

        public void SetScanArea(System.Windows.Rect area)
        {
            Area = area;
        }
    }
}

namespace Rendario.Applications.SAL.Alignments
{
    public interface IAlignments
    {
        ElectronOpticsAlignment ElectronOpticsAlignment { get; }
    }

    public class ElectronOpticsAlignment
    {
        public Parameter<System.Windows.Point> SourceTilt { get; } = new Parameter<System.Windows.Point>(new System.Windows.Point());
        public Parameter<System.Windows.Point> LensAlignment { get; } = new Parameter<System.Windows.Point>(new System.Windows.Point());
        public Parameter<System.Windows.Point> CorrUIStigUpperX { get; } = new Parameter<System.Windows.Point>(new System.Windows.Point());
        public Parameter<System.Windows.Point> CorrUIStigUpperY { get; } = new Parameter<System.Windows.Point>(new System.Windows.Point());
    }
}

namespace Rendario.Applications.SAL.OptionalDevices
{
    public interface ISlicer
    {
        bool IsAvailable { get; }
        SlicerKnife Knife { get; }
        SlicerFeed Feed { get; }
    }

    public class OptionalDeviceSet
    {
        public ISlicer Slicer { get; } = new Slicer();
    }

    public class Slicer : ISlicer
    {
        public bool IsAvailable { get; set; } = true;
        public SlicerKnife Knife { get; } = new SlicerKnife();
        public SlicerFeed Feed { get; } = new SlicerFeed();
    }

    public class SlicerKnife
    {
        public IList<Velocity> AvailableVelocitiesForMove { get; } = new[] { new Velocity(0.5e-3), new Velocity(1e-3), new Velocity(2e-3) };
        public Limits<Length> PositionLimits { get; } = new Limits<Length>(new Length(-5e-3), new Length(5e-3));
        public Length Position { get; private set; } = new Length(0);
        private Velocity lastVelocity = new Velocity(1e-3);

        public void Move(Length distance)
        {
            MoveWithDesiredVelocity(distance, lastVelocity);
        }

        public void MoveWithDesiredVelocity(Length distance, Velocity velocity)
        {
            double p = System.Math.Max(PositionLimits.Min, System.Math.Min(PositionLimits.Max, Position + distance));
            Position = new Length(p);
            lastVelocity = velocity;
        }
    }

    public class SlicerFeed
    {
        public Length Position { get; private set; } = new Length(0);

        public void Move(Length distance)
        {
            Position = new Length(Position + distance);
        }
    }
}

namespace Rendario.Applications.SAL.ImageParameters
{
    public enum GetImageValidation
    {
        AfterAcquisitionAmount,
    }
}
