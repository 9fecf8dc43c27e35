/*
 * Stigmator settings that add plugin-specific choices (routine type, sampling options, zoom-out
 * tolerance, diagnostic directory) to the library's AutoStigmatorSettings. Type is always
 * EBEAM_STIGMATIZING and is mapped to the library's type enum for ISettings. The added fields
 * other than StigmatorType are hidden from browsing and left out of data-contract serialization,
 * so they come only from code or from copies. The copy constructor and CopyFrom carry them over
 * from another IStigmatorSettings.
 */
namespace Plugin.SEM.Autofunctions.Stigmator
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Settings;
    using System.Runtime.Serialization;

    using Plugin.SEM.Interfaces;
    using Plugin.SEM.Interfaces.Attributes;
    using Plugin.SEM.Interfaces.Enums;
    using Plugin.SEM.Plugins;

    public class StigmatorSettings
        : AutoStigmatorSettings, IStigmatorSettings
    {
        #region Properties & Indexers

        [DisplayName("Type of Autofunction")]
        [Description("Type of autofunction.")]
        public AutofunctionType Type { get; private set; }

        /// <summary>
        /// Explicit ISettings implementation, so library code sees the plugin Type converted with
        /// As.
        /// </summary>
        AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType AutoFunctionLibrarySem.Interfaces.Settings.ISettings.Type
            => Type.As<AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType>();

        [VisibilityCondition("GetDisabledProperties")]
        [DisplayName("Type of Autofunction")]
        [Description("Type of autofunction.")]
        public StigmatorType StigmatorType { get; set; }

        /// <summary>
        /// Browsable(false) and IgnoreDataMember keep this and the three properties below out of
        /// the property grid and out of data-contract serialization.
        /// </summary>
        [Browsable(false)]
        [IgnoreDataMember]
        public bool DoSpiralSampling { get; set; }

        /// <summary>
        /// Lenght of move increase in stigmator correction.
        /// </summary>
        [Browsable(false)]
        [IgnoreDataMember]
        public int SamplingResolution { get; set; }

        [Browsable(false)]
        [IgnoreDataMember]
        public double PercentualToleranceToAvoidOutZooming { get; set; }

        [Browsable(false)]
        [IgnoreDataMember]
        public string DiagnosticDir { get; set; }
        #endregion

        #region Constructors

        public StigmatorSettings()
        {
            Type = AutofunctionType.EBEAM_STIGMATIZING;
            // A newly made settings object, including the one from Stigmator.ResetSettings, runs
            // the sampling routine.
            StigmatorType = StigmatorType.SAMPLING;
        }

        public StigmatorSettings(IStigmatorSettings source)
            : base(source)
        {
            Type = AutofunctionType.EBEAM_STIGMATIZING;
            StigmatorType = source.StigmatorType;
            DoSpiralSampling = source.DoSpiralSampling;
            SamplingResolution = source.SamplingResolution;
            PercentualToleranceToAvoidOutZooming = source.PercentualToleranceToAvoidOutZooming;
            DiagnosticDir = source.DiagnosticDir;
        }
        #endregion

        #region IStigmatorSettings implementation

        /// <summary>
        /// Copies the base settings first. The plugin fields are copied, and the base result
        /// returned, only when the source is IStigmatorSettings; any other source returns false
        /// even though its base values were copied.
        /// </summary>
        public bool CopyFrom(AutoFunctionLibrarySem.Interfaces.Settings.ISettings source)
        {
            bool result = base.CopyFrom(source);

            if (source is IStigmatorSettings asStigmatorSettings)
            {
                this.StigmatorType = asStigmatorSettings.StigmatorType;
                this.DoSpiralSampling = asStigmatorSettings.DoSpiralSampling;
                this.SamplingResolution = asStigmatorSettings.SamplingResolution;
                this.PercentualToleranceToAvoidOutZooming = asStigmatorSettings.PercentualToleranceToAvoidOutZooming;
                this.DiagnosticDir = asStigmatorSettings.DiagnosticDir;
                return result;
            }

            return false;
        }

        #endregion IStigmatorSettings implementation

        #region Other public methods

        /// <summary>
        /// List of property names for the VisibilityCondition on StigmatorType, which names this
        /// method.
        /// </summary>
        public List<string> GetDisabledProperties()
        {
            return new List<string>()
            {
                "KeepScanrotation",
                "HFW",
                "RepeatCount",
                "RepeatStepLoweringCoefficient",
                "StartFromCenter",
                "StigmationStep",
                "IsPositionRandom",
                "AutoScanRotation90Degs",
            };
        }

        #endregion Other public methods
    }
}
