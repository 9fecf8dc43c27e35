/*
 * Extends the library's volume-scope ACB settings with a plugin autofunction type and an ACB type,
 * from which UseServerACB is derived. The default constructor fixes black-level ACB plus
 * saturation and dwell defaults. The copy constructor and CopyFrom take the ACB type from a
 * plugin-side source. The VisibilityCondition attribute on AutoContrastBrightnessType names
 * GetDisabledProperties, which lists the properties to disable for the chosen mode.
 * AutoContrastBrightness copies these settings into the library ACB before each library run, and
 * reads UseServerACB to choose between the server and library paths.
 */
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Rendario.Common.Quantities;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Attributes;
using System;
using System.ComponentModel;
using System.Collections.Generic;


using AF = AutoFunctionLibrarySem.AutoFunctions;
using ACBS = AutoFunctionLibrarySem.Interfaces.Settings;
using PIntf = Plugin.SEM.Interfaces;

namespace Plugin.SEM.Autofunctions.ACB
{
    /// <summary>
    /// Class ContrastBrightness containing all settings which can change the behavior of the autofunction itself.
    /// </summary>
    public class AutoContrastBrightnessSettings : AF.AutoContrastBrightness_VolumeScope.Settings.AutoContrastBrightnessSettings
        , PIntf.IAutoContrastBrightnessSettings
    {
        #region Properties
        /// <inheritdoc />
        [DisplayName("Type of Autofunction")]
        [Description("Type of autofunction.")]
        public PIntf.Enums.AutofunctionType Type { get; private set; }
        /// <inheritdoc />
        AutoFunctionType ISettings.Type { get { return this.Type.As<AutoFunctionType>(); } }


        #region XmlSettings


        #region PIntf.IAutoContrastBrightnessSettings members


        /// <inheritdoc />
        [VisibilityCondition("GetDisabledProperties")]
        [DisplayName("Type of Autofunction")]
        [Description("Type of autofunction.")]
        public PIntf.Autofunctions.ACB.AutoContrastBrightnessType AutoContrastBrightnessType { get; set; }

        ///<inheritdoc />
        AutoContrastBrightnessType ACBS.IAutoContrastBrightnessSettings.AutoContrastBrightnessType
        {
            // Converts with As from the plugin enum to the library enum, so library code reads the
            // same stored value as the plugin property.
            get { return this.AutoContrastBrightnessType.As<AutoContrastBrightnessType>(); }
            // Writing through the library interface stores into the plugin property, so
            // UseServerACB follows the change at once.
            set { this.AutoContrastBrightnessType = value.As<PIntf.Autofunctions.ACB.AutoContrastBrightnessType>(); }
        }

        #endregion 

        #endregion

        #region Derived properties

        /// <inheritdoc /> 
        public bool UseServerACB { get => this.AutoContrastBrightnessType == PIntf.Autofunctions.ACB.AutoContrastBrightnessType.UseServerACB; }

        #endregion 


        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoContrastBrightnessSettings" /> class.
        /// </summary>
        public AutoContrastBrightnessSettings(PIntf.IAutoContrastBrightnessSettings source) : base(source)
        {
            this.Type = PIntf.Enums.AutofunctionType.AutoContrastBrightness;
            // Type is fixed whatever the source holds; only the ACB type is taken here, and the
            // source also goes to the base constructor.
            this.AutoContrastBrightnessType = source.AutoContrastBrightnessType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoContrastBrightnessSettings" /> class.
        /// </summary>
        public AutoContrastBrightnessSettings() :
                base()
        {
            this.Type = PIntf.Enums.AutofunctionType.AutoContrastBrightness;
            // Black-level ACB by default, so UseServerACB starts false and a freshly reset
            // AutoContrastBrightness runs the library path.
            this.AutoContrastBrightnessType = PIntf.Autofunctions.ACB.AutoContrastBrightnessType.UseBlackLevelACB;
            // not required in base-ACB, but helps to avoid over or under-exposure
            this.MaxSaturatedWhitePixelsPct = 0.001;
            // The black saturation limit is half the white one.
            this.MaxSaturatedBlackPixelsPct = 0.0005;
            // 125 * 1E-9 is 125 ns, far below the 1 µs serverACBDwellTime; server mode lists
            // DwellTime as disabled and uses that constant instead.
            this.DwellTime = 125 * 1E-9;
        }
        #region public methods
        /// <inheritdoc />
        public new bool CopyFrom(ISettings source)
        {
            // Call base
            bool baseResult = base.CopyFrom(source);
            // Copy specific properties 
            if (source is PIntf.IAutoContrastBrightnessSettings semSource)
            {
                // The ACB type is copied only for a plugin-side source; the base copy has already
                // run either way.
                this.AutoContrastBrightnessType = semSource.AutoContrastBrightnessType;
                // With a matching source the result is whatever the base copy reported.
                return baseResult;
            }

            // Any other settings type returns false even if the base copy succeeded, and leaves
            // the ACB type as it was.
            return false;
        }
        /// <summary>
        /// Gets the disabled Properties list, depending on the set dependencies of 
        /// the different ACB-settings.
        /// </summary>
        /// <returns>
        /// A list of property names that should be disabled
        /// </returns>
        public List<string> GetDisabledProperties()
        {
            // A new list is built on each call, so it reflects the ACB type at the moment of the
            // call.
            List<string> disabledProperties = new List<string>();


            // Server ACB runs on the microscope, so the library's calibration, iteration,
            // saturation, timing and resolution parameters are listed for disabling.
            if (this.UseServerACB)
            {
                disabledProperties.Add(nameof(this.CalibrateBeforeEachRun));
                disabledProperties.Add(nameof(this.ContrastMaximizationBlackLevel));
                disabledProperties.Add(nameof(this.ContrastMaximizationMaxExactIterations));
                disabledProperties.Add(nameof(this.ContrastMaximizationMaxRoughIterations));
                disabledProperties.Add(nameof(this.ContrastMaximizationWhiteLevel));
                disabledProperties.Add(nameof(this.DetectorStabilizationTime));
                disabledProperties.Add(nameof(this.DwellTime));
                disabledProperties.Add(nameof(this.FrameCount));
                disabledProperties.Add(nameof(this.LineIntegration));
                disabledProperties.Add(nameof(this.MaximumMeanError));
                disabledProperties.Add(nameof(this.MaxSaturatedBlackPixelsPct));
                disabledProperties.Add(nameof(this.MaxSaturatedWhitePixelsPct));
                disabledProperties.Add(nameof(this.ReducedAreaSettings));
                disabledProperties.Add(nameof(this.Resolution));
            }

            // at the moment there is no use for those    
            disabledProperties.Add(nameof(this.TargetOffset));
            // These two are listed in every mode, so in server mode ReducedAreaSettings is in the
            // list twice.
            disabledProperties.Add(nameof(this.ReducedAreaSettings));

            // The list is never empty: it holds at least TargetOffset and ReducedAreaSettings.
            return disabledProperties;
        }
        #endregion 
    }
}
