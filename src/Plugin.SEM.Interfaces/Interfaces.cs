/*
 * Declares the contracts between the host and its autofunctions. An autofunction exposes library
 * settings, progress and a Start that returns an AutofunctionResult. Its settings interfaces
 * extend the library's settings and hide the library's type enums with the plug-in's own. The host
 * side offers microscope and imaging access and stage or beam-shift positioning. EnumExtensions.As
 * bridges same-named enums between the two sides, and the remaining types are small data and
 * attribute helpers.
 */
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Plugins;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using System;
using System.Collections.Generic;
using AcquisitionPosition = tstMEA.AcquisitionPosition;

namespace Plugin.SEM.Interfaces
{
    public interface IAutofunction
    {
        ISettings Settings { get; }

        /// <summary>
        /// Progress can be set from outside and has its own ProgressChanged event; whether setting
        /// one raises the other is left to each implementation.
        /// </summary>
        double Progress { get; set; }

        event EventHandler<ProgressEventArgs> ProgressChanged;

        AutofunctionResult Start(int referenceDisplayIndex, IList<int> selectedDisplays, BeamType beamType, bool runsOnTileset);

        void Abort();

        void ResetSettings();

        object GetResultData();
    }

    /// <summary>
    /// Settings of a plug-in autofunction: library settings with the plug-in's own type.
    /// </summary>
    public interface IAutofunctionSettings : ISettings
    {
        /// <summary>
        /// The new keyword hides ISettings.Type. Read through IAutofunctionSettings it gives the
        /// plug-in's AutofunctionType; read through ISettings it gives the library's type.
        /// As&lt;T&gt; can map one to the other by member name.
        /// </summary>
        new AutofunctionType Type { get; }
    }

    public interface IStigmatorSettings : IAutofunctionSettings, IAutoStigmatorSettings
    {
        StigmatorType StigmatorType { get; set; }
        bool DoSpiralSampling { get; set; }
        int SamplingResolution { get; set; }
        double PercentualToleranceToAvoidOutZooming { get; set; }
        string DiagnosticDir { get; set; }
    }

    public interface IAutoContrastBrightnessSettings : IAutofunctionSettings, AutoFunctionLibrarySem.Interfaces.Settings.IAutoContrastBrightnessSettings
    {
        /// <summary>
        /// This likewise hides the library's AutoContrastBrightnessType with the plug-in enum,
        /// whose members are UseBlackLevelACB and UseServerACB.
        /// </summary>
        new Autofunctions.ACB.AutoContrastBrightnessType AutoContrastBrightnessType { get; set; }
    }

    public interface IPositionAlignmentSettings : IAutofunctionSettings
    {
        ScanResolution Resolution { get; }
        double DwellTime { get; }
        double[] HFWsToUse { get; }
        bool DoNotUseLowerHFWs { get; }
        double GaussBlur { get; }
        double GaussBlurRadius { get; }
        DoublePair PixelToLengthCompensationRatio { get; }
        int NumberOfFrames { get; }
        bool ElasticTransformationIsEnabled { get; }
        bool UseOnlyReferenceEnergyForStabilization { get; }
        bool PreferRegistrationRobustnessOverSpeed { get; }
        double RegistrationMethodDifferenceThreshold { get; }
        double RegistrationReferencePixelSize { get; }
        double MaxInterRegistrationDifference { get; }
        double MinConfidenceThreshold { get; }
        double MinHfv { get; }
        string OverviewRegistrationAlgoritm { get; }
        string Prefix { get; }
        double ElasticTransformationMaxThreshold { get; }
        /// <summary>
        /// From here on the members are settable: the energy indices, the tileset name, guid and
        /// resolution, the image load and save delegates, the start position and the initial
        /// correction.
        /// </summary>
        int CurrentEnergyIndex { get; set; }
        int ReferenceEnergyIndex { get; set; }
        string TilesetName { get; set; }
        Guid TilesetGuid { get; set; }
        ScanResolution TilesetResolution { get; set; }
        /// <summary>
        /// The loader takes two strings, an int and a double and returns the image.
        /// SaveAligningImage takes the image plus the same four values and returns a string.
        /// </summary>
        Func<string, string, int, double, AdornedImage> LoadAligningImage { get; set; }
        Func<AdornedImage, string, string, int, double, string> SaveAligningImage { get; set; }
        AcquisitionPosition StartPosition { get; set; }
        BeamShiftXYCorrection InitialCorrection { get; set; }
    }

    /// <summary>
    /// The host's definition of an autofunction: the settings it is created with.
    /// </summary>
    public interface IAutofunctionDefinition
    {
        /// <summary>
        /// The definition holds nothing but its settings object; Main builds it from the settings
        /// it filled from the arguments.
        /// </summary>
        IAutofunctionSettings Settings { get; }
    }

    /// <summary>
    /// The host's access to the microscope.
    /// </summary>
    public interface ISemMicroscopeManager
    {
        IMicroscope SalMicroscope { get; }
        IConnection SalConnection { get; }
        ISemImaging Imaging { get; }
    }

    public interface ISemImaging
    {
        AdornedImage GrabImage(BeamType beamType, AqSetting settings, int energyIndex, int quadIndex);
    }

    /// <summary>
    /// The host's stage and beam-shift positioning.
    /// </summary>
    public interface IAcquisitionManager
    {
        /// <summary>
        /// The bool chooses between moving to the same target position with the given correction or
        /// without it.
        /// </summary>
        void MoveViewToXY_WithOrWithoutCorrection(AcquisitionPosition position, BeamShiftXYCorrection correction, bool withCorrection, BeamType beamType);

        void ApplyCorrection_BeamShiftOnlyIfPossible(AcquisitionPosition position, BeamShiftXYCorrection totalCorrection, BeamShiftXYCorrection offsetCorrection, BeamType beamType);
    }

    public class Pair<T>
    {
        /// <summary>
        /// Both coordinates stay settable after construction; Main passes a 768 by 512 pair to the
        /// factory.
        /// </summary>
        public T X { get; set; }
        public T Y { get; set; }

        public Pair(T x, T y)
        {
            X = x;
            Y = y;
        }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// Converts an enum value to the member of the same name in another enum.
        /// </summary>
        public static T As<T>(this Enum value) where T : struct
        {
            // The conversion goes through the member name: ToString gives the name and Enum.Parse
            // looks it up in T, case-sensitively. Example: AutofunctionType.AutoFocus becomes T's
            // AutoFocus. A name missing from T throws ArgumentException, and a value with no name
            // prints as digits, which Enum.Parse takes as a number.
            return (T)Enum.Parse(typeof(T), value.ToString());
        }
    }
}

namespace Plugin.SEM.Interfaces.Autofunctions.Focus
{
    public interface IAutoFocusSettings : IAutofunctionSettings
    {
        AutoFunctionsFocusOption CurrentAutoFunctionsFocusMode { get; set; }
    }
}

namespace Plugin.SEM.Interfaces.Attributes
{
    /// <summary>
    /// Names the method that lists the properties a settings dialog disables.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class VisibilityConditionAttribute : Attribute
    {
        public string MethodName { get; }

        /// <summary>
        /// The attribute stores only the method name, and it may be placed on properties alone.
        /// </summary>
        public VisibilityConditionAttribute(string methodName)
        {
            MethodName = methodName;
        }
    }
}
