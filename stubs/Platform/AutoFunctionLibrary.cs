// Stand-in for the AutoFunctionLibrarySem autofunction library, which is the maker's and not available here.
// Its algorithms would outgrow the plug-in, so each function does a short honest search on the microscope:
// focus steps the working distance, the stigmator steps X then Y, keeping the sharper image; ACB sets the
// detector's gain and offset from the range of one image.
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using Common.SimpleImageProcessing;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.ImageParameters;
using Rendario.Applications.SAL.Imaging;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using System;
using System.Reflection;

namespace AutoFunctionLibrarySem.Interfaces.Types
{
    public enum AutoFunctionType
    {
        AutoContrastBrightness,
        AutoFocus,
        EBEAM_STIGMATIZING,
        PositionAlignment,
    }

    public enum AutoFunctionResult
    {
        OK,
        FAILED,
        ABORTED,
    }

    public enum AutoContrastBrightnessType
    {
        UseBlackLevelACB,
        UseServerACB,
    }

    public class ProgressEventArgs : EventArgs
    {
        public double Progress { get; }

        public ProgressEventArgs(double progress)
        {
            Progress = progress;
        }
    }
}

namespace AutoFunctionLibrarySem.Interfaces.Structures
{
    public interface IReducedAreaLocation : ICloneable
    {
        double Left { get; set; }
        double Top { get; set; }
        double Right { get; set; }
        double Bottom { get; set; }
        double Width { get; }
        double Height { get; }
    }

    public interface IImageResolution : ICloneable
    {
        int Width { get; }
        int Height { get; }
    }
}

namespace AutoFunctionLibrarySem.Infrastructure.Structures
{
    /// <summary>A reduced area in fractions of the frame.</summary>
    public class ReducedAreaLocation : IReducedAreaLocation
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public double Width => Right - Left;
        public double Height => Bottom - Top;

        public ReducedAreaLocation(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public object Clone() => MemberwiseClone();
    }

    public class ImageResolution : IImageResolution
    {
        public int Width { get; }
        public int Height { get; }

        public ImageResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public object Clone() => MemberwiseClone();
    }

    public class ReducedAreaSettings : ICloneable
    {
        public bool Use { get; set; }
        public IReducedAreaLocation ReducedAreaLocation { get; set; } = new ReducedAreaLocation(0.25, 0.25, 0.75, 0.75);

        public object Clone() => new ReducedAreaSettings { Use = Use, ReducedAreaLocation = (IReducedAreaLocation)ReducedAreaLocation.Clone() };
    }
}

namespace AutoFunctionLibrarySem.Infrastructure.Utilities
{
    public static class TypeConvertor
    {
        public static System.Windows.Rect ToWindowsRect(IReducedAreaLocation location)
        {
            return new System.Windows.Rect(new System.Windows.Point(location.Left, location.Top), new System.Windows.Point(location.Right, location.Bottom));
        }
    }
}

namespace AutoFunctionLibrarySem.Interfaces.Settings
{
    public interface ISettings
    {
        AutoFunctionType Type { get; }

        bool CopyFrom(ISettings source);
    }

    public interface IAutoStigmatorSettings : ISettings
    {
        double DwellTime { get; }
        int LineIntegration { get; }
        int FrameCount { get; }
        IReducedAreaLocation ReducedAreaLocation { get; }
        IImageResolution Resolution { get; }
    }

    public interface IAutoContrastBrightnessSettings : ISettings
    {
        AutoContrastBrightnessType AutoContrastBrightnessType { get; set; }
    }

    public static class SettingsCopier
    {
        /// <summary>Copies the settable public properties that <paramref name="kind"/> declares, cloning what can be cloned.</summary>
        public static void Copy(object source, object target, Type kind)
        {
            foreach (PropertyInfo p in kind.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanRead || !p.CanWrite || p.DeclaringType != kind)
                    continue;
                object value = p.GetValue(source);
                p.SetValue(target, value is ICloneable cloneable ? cloneable.Clone() : value);
            }
        }
    }
}

namespace AutoFunctionLibrarySem.Interfaces
{
    public interface IAutoFunction
    {
        double Progress { get; set; }
        ISettings Settings { get; }
        event EventHandler<ProgressEventArgs> ProgressChanged;
        AutoFunctionResult Start(int quadIndex);
        void Abort();
        void ResetSettings();
        object GetResultData();
    }
}

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope.Settings
{
    using AutoFunctionLibrarySem.Infrastructure.Structures;

    public class AutoFocusSettings : ISettings
    {
        AutoFunctionType ISettings.Type => AutoFunctionType.AutoFocus;

        public bool AutoScanRotation90Degs { get; set; }
        public double DwellTime { get; set; } = 1e-6;
        public int FrameCount { get; set; } = 1;
        public double HFW { get; set; }
        public double HFWFactor { get; set; } = 1;
        public bool IsPositionRandom { get; set; }
        public int LineIntegration { get; set; } = 1;
        public IReducedAreaLocation ReducedAreaLocation { get; set; } = new ReducedAreaLocation(0.25, 0.25, 0.75, 0.75);
        public IImageResolution Resolution { get; set; } = new ImageResolution(768, 512);
        public double ScanRotation { get; set; }
        /// <summary>First working-distance step of the search [m].</summary>
        public double WDStep { get; set; } = 20e-6;
        public int MaxIterations { get; set; } = 8;

        public bool CopyFrom(ISettings source)
        {
            if (!(source is AutoFocusSettings))
                return false;
            SettingsCopier.Copy(source, this, typeof(AutoFocusSettings));
            return true;
        }
    }
}

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_VolumeScope.Settings
{
    using AutoFunctionLibrarySem.Infrastructure.Structures;

    public class AutoContrastBrightnessSettings : IAutoContrastBrightnessSettings
    {
        private AutoContrastBrightnessType type;

        AutoFunctionType ISettings.Type => AutoFunctionType.AutoContrastBrightness;
        AutoContrastBrightnessType IAutoContrastBrightnessSettings.AutoContrastBrightnessType { get => type; set => type = value; }

        public bool CalibrateBeforeEachRun { get; set; }
        /// <summary>Where the darkest pixels should lie, a fraction of full scale.</summary>
        public double ContrastMaximizationBlackLevel { get; set; } = 0.05;
        /// <summary>Where the brightest pixels should lie, a fraction of full scale.</summary>
        public double ContrastMaximizationWhiteLevel { get; set; } = 0.95;
        public int ContrastMaximizationMaxExactIterations { get; set; } = 3;
        public int ContrastMaximizationMaxRoughIterations { get; set; } = 5;
        public double DetectorStabilizationTime { get; set; }
        public double DwellTime { get; set; } = 1e-6;
        public int FrameCount { get; set; } = 1;
        public int LineIntegration { get; set; } = 1;
        public double MaximumMeanError { get; set; } = 0.02;
        public double MaxSaturatedWhitePixelsPct { get; set; }
        public double MaxSaturatedBlackPixelsPct { get; set; }
        public ReducedAreaSettings ReducedAreaSettings { get; set; } = new ReducedAreaSettings();
        public IImageResolution Resolution { get; set; } = new ImageResolution(768, 512);
        public double TargetOffset { get; set; }

        public AutoContrastBrightnessSettings()
        {
        }

        public AutoContrastBrightnessSettings(IAutoContrastBrightnessSettings source)
        {
            CopyFrom(source);
        }

        public bool CopyFrom(ISettings source)
        {
            if (!(source is AutoContrastBrightnessSettings))
                return false;
            SettingsCopier.Copy(source, this, typeof(AutoContrastBrightnessSettings));
            type = ((IAutoContrastBrightnessSettings)source).AutoContrastBrightnessType;
            return true;
        }
    }
}

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Settings
{
    using AutoFunctionLibrarySem.Infrastructure.Structures;

    public class AutoStigmatorSettings : IAutoStigmatorSettings
    {
        AutoFunctionType ISettings.Type => AutoFunctionType.EBEAM_STIGMATIZING;

        public BeamType BeamType { get; set; } = BeamType.Electron;
        public double DwellTime { get; set; } = 1e-6;
        public int LineIntegration { get; set; } = 1;
        public int FrameCount { get; set; } = 1;
        public IReducedAreaLocation ReducedAreaLocation { get; set; } = new ReducedAreaLocation(0.375, 0.355, 0.625, 0.644);
        public IImageResolution Resolution { get; set; } = new ImageResolution(1024, 884);
        public bool KeepScanrotation { get; set; }
        public double HFW { get; set; }
        /// <summary>Maximum number of search iterations.</summary>
        public int RepeatCount { get; set; } = 6;
        /// <summary>Factor the step is multiplied by when no step improves the image.</summary>
        public double RepeatStepLoweringCoefficient { get; set; } = 0.5;
        public bool StartFromCenter { get; set; }
        /// <summary>First stigmator step of the search.</summary>
        public double StigmationStep { get; set; } = 0.002;
        /// <summary>First working-distance step of the search [m]: the stigmator refocuses as it goes.</summary>
        public double WDStep { get; set; } = 5e-6;
        public bool IsPositionRandom { get; set; }
        public bool AutoScanRotation90Degs { get; set; }

        public AutoStigmatorSettings()
        {
        }

        public AutoStigmatorSettings(IAutoStigmatorSettings source)
        {
            CopyFrom(source);
        }

        public bool CopyFrom(ISettings source)
        {
            if (!(source is AutoStigmatorSettings))
                return false;
            SettingsCopier.Copy(source, this, typeof(AutoStigmatorSettings));
            return true;
        }
    }
}

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl
{
    /// <summary>What a stigmator run measured.</summary>
    public class StigmatorOngEtAlResult
    {
        public double Starting_sharpness { get; set; }
        public double Ending_sharpness { get; set; }
        public int NumberOfIterationPerformed { get; set; }
        public int MaxNumberOfIterationPerformed { get; set; }
    }
}

namespace AutoFunctionLibrarySem
{
    using AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_VolumeScope.Settings;
    using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope.Settings;
    using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Settings;

    public class AutoFunctionLibrary
    {
        private readonly IMicroscope microscope;
        private readonly IConnection connection;

        /// <summary>Where the library keeps its settings files.</summary>
        public string LocalSettingsPath { get; }

        public AutoFunctionLibrary(IMicroscope microscope, IConnection connection, string localSettingsPath)
        {
            this.microscope = microscope;
            this.connection = connection;
            LocalSettingsPath = localSettingsPath;
        }

        /// <summary>The library's function of that class name, or null when it has none.</summary>
        public IAutoFunction CreateAutoFunction(string className)
        {
            switch (className)
            {
                case "AutoContrastBrightness_VolumeScope": return new AutoContrastBrightnessFunction(microscope, connection);
                case "AutoFocus_VolumeScope":
                case "AutoFocus_Maps": return new AutoFocusFunction(microscope, connection);
                case "AutoStigmator_OngEtAl": return new AutoStigmatorFunction(microscope, connection);
                default: return null;
            }
        }
    }

    internal abstract class LibraryAutoFunction<TSettings> : IAutoFunction where TSettings : ISettings, new()
    {
        protected readonly IMicroscope microscope;
        private readonly IConnection connection;
        private volatile bool abortRequested;
        private double progress;
        protected TSettings settings = new TSettings();
        protected object resultData;

        public event EventHandler<ProgressEventArgs> ProgressChanged;

        protected LibraryAutoFunction(IMicroscope microscope, IConnection connection)
        {
            this.microscope = microscope;
            this.connection = connection;
        }

        public ISettings Settings => settings;

        public double Progress
        {
            get => progress;
            set
            {
                progress = value;
                ProgressChanged?.Invoke(this, new ProgressEventArgs(value));
            }
        }

        public AutoFunctionResult Start(int quadIndex)
        {
            abortRequested = false;
            Progress = 0;
            if (!connection.IsConnected)
                return AutoFunctionResult.FAILED;
            AutoFunctionResult result = Run(quadIndex);
            if (result == AutoFunctionResult.OK)
                Progress = 1;
            return result;
        }

        protected abstract AutoFunctionResult Run(int quadIndex);

        public void Abort() => abortRequested = true;

        protected bool AbortRequested => abortRequested;

        public void ResetSettings() => settings = new TSettings();

        public object GetResultData() => resultData;

        protected Img Grab(int quadIndex)
        {
            IImageDataSource source = microscope.Imaging.ImageDataSourceManager.GetImageDataSource(BeamType.Electron, quadIndex);
            return ImgAdornedTypeConvertor.CreateFrom(source.GetImage(GetImageValidation.AfterAcquisitionAmount, 1, 10.0, 8));
        }

        protected double Sharpness(int quadIndex) => ImgStatistics.SharpnessL1NormXy(Grab(quadIndex));

        /// <summary>
        /// Hill climbing: from the current values, tries each value up and down by its step and keeps a change that
        /// makes the image sharper; the steps are lowered when nothing helps. Returns the iterations done, or -1 when aborted.
        /// </summary>
        protected int Search(int quadIndex, Func<double>[] get, Action<double>[] set, double[] steps, double lowering, int maxIterations, out double start, out double best)
        {
            start = best = Sharpness(quadIndex);
            double step = 1, finalStep = Math.Pow(lowering, 3);
            int iteration = 0;
            while (iteration < maxIterations && step >= finalStep)
            {
                iteration++;
                bool improved = false;
                for (int i = 0; i < get.Length; i++)
                {
                    foreach (double sign in new[] { 1.0, -1.0 })
                    {
                        if (abortRequested)
                            return -1;
                        double old = get[i]();
                        set[i](old + sign * step * steps[i]);
                        double s = Sharpness(quadIndex);
                        if (s > best)
                        {
                            best = s;
                            improved = true;
                            break;
                        }
                        set[i](old);
                    }
                }
                if (!improved)
                    step *= lowering;
                Progress = (double)iteration / maxIterations;
            }
            return iteration;
        }
    }

    internal class AutoFocusFunction : LibraryAutoFunction<AutoFocusSettings>
    {
        public AutoFocusFunction(IMicroscope microscope, IConnection connection) : base(microscope, connection)
        {
        }

        protected override AutoFunctionResult Run(int quadIndex)
        {
            var wd = microscope.Beams[BeamType.Electron].WorkingDistance;
            int iterations = Search(quadIndex, new Func<double>[] { () => wd.TargetValue }, new Action<double>[] { v => wd.TargetValue = new Length(v) },
                new[] { settings.WDStep }, 0.5, settings.MaxIterations, out double start, out double best);
            if (iterations < 0)
                return AutoFunctionResult.ABORTED;
            return best > 0 ? AutoFunctionResult.OK : AutoFunctionResult.FAILED;
        }
    }

    internal class AutoStigmatorFunction : LibraryAutoFunction<AutoStigmatorSettings>
    {
        public AutoStigmatorFunction(IMicroscope microscope, IConnection connection) : base(microscope, connection)
        {
        }

        protected override AutoFunctionResult Run(int quadIndex)
        {
            var stigmator = microscope.Beams[settings.BeamType].Stigmator;
            var wd = microscope.Beams[settings.BeamType].WorkingDistance;
            Func<double>[] get = { () => stigmator.TargetValue.X, () => stigmator.TargetValue.Y, () => wd.TargetValue };
            Action<double>[] set =
            {
                v => stigmator.TargetValue = new Point<Voltage>(new Voltage(v), stigmator.TargetValue.Y),
                v => stigmator.TargetValue = new Point<Voltage>(stigmator.TargetValue.X, new Voltage(v)),
                v => wd.TargetValue = new Length(v),
            };
            int iterations = Search(quadIndex, get, set, new[] { settings.StigmationStep, settings.StigmationStep, settings.WDStep }, settings.RepeatStepLoweringCoefficient, settings.RepeatCount, out double start, out double best);
            if (iterations < 0)
                return AutoFunctionResult.ABORTED;
            resultData = new StigmatorOngEtAlResult
            {
                Starting_sharpness = start,
                Ending_sharpness = best,
                NumberOfIterationPerformed = iterations,
                MaxNumberOfIterationPerformed = settings.RepeatCount,
            };
            return best > 0 ? AutoFunctionResult.OK : AutoFunctionResult.FAILED;
        }
    }

    internal class AutoContrastBrightnessFunction : LibraryAutoFunction<AutoContrastBrightnessSettings>
    {
        public AutoContrastBrightnessFunction(IMicroscope microscope, IConnection connection) : base(microscope, connection)
        {
        }

        /// <summary>Maps the image's grey range onto the black and white levels through the detector's gain and offset.</summary>
        protected override AutoFunctionResult Run(int quadIndex)
        {
            if (((IAutoContrastBrightnessSettings)settings).AutoContrastBrightnessType == AutoContrastBrightnessType.UseServerACB)
            {
                microscope.AutoFunctions.AutoContrastBrightness.Start(BeamType.Electron, quadIndex);
                return AutoFunctionResult.OK;
            }
            Detector detector = microscope.Imaging.DetectorManager.GetAttachedDetector(BeamType.Electron, quadIndex);
            double black = settings.ContrastMaximizationBlackLevel, white = settings.ContrastMaximizationWhiteLevel;
            for (int i = 0; i < settings.ContrastMaximizationMaxRoughIterations; i++)
            {
                if (AbortRequested)
                    return AutoFunctionResult.ABORTED;
                ImgStatistics.MinMax(Grab(quadIndex), out float min, out float max);
                if (max <= min)
                    return AutoFunctionResult.FAILED;
                if (min > 0 && max < 255 && Math.Abs(min / 255 - black) + Math.Abs(max / 255 - white) < settings.MaximumMeanError)
                    return AutoFunctionResult.OK;
                // signal range behind the grey range, then the gain and offset that put it onto [black, white]
                double sMin = (min / 255 - detector.Offset) / detector.Gain, sMax = (max / 255 - detector.Offset) / detector.Gain;
                detector.Gain = (white - black) / (sMax - sMin);
                detector.Offset = black - detector.Gain * sMin;
                Progress = (i + 1.0) / settings.ContrastMaximizationMaxRoughIterations;
            }
            return AutoFunctionResult.OK;
        }
    }
}
