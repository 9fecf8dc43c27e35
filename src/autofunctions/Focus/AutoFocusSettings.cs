using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Attributes;
using System;
using System.ComponentModel;
using System.Collections.Generic;


using AF = AutoFunctionLibrarySem.AutoFunctions;
using SEMIntf = Plugin.SEM.Interfaces;

namespace Plugin.SEM.Autofunctions.Focus
{
    /// <summary>
    /// Class AutoFocusSettings containing all settings which can change the behavior of the autofunction itself.
    /// </summary>
    public class AutoFocusSettings : AF.AutoFocus_VolumeScope.Settings.AutoFocusSettings, SEMIntf.Autofunctions.Focus.IAutoFocusSettings
    {
        #region Properties
        /// <inheritdoc />
        [DisplayName("Type of autofunction")]
        [Description("Type of autofunction.")]
        public SEMIntf.Enums.AutofunctionType Type { get; private set; }
        /// <inheritdoc />
        AutoFunctionType ISettings.Type { get { return this.Type.As<AutoFunctionType>(); } }



        #region SEMIntf.Autofunctions.Focus.IAutoFocusSettings members
        /// <inheritdoc />
        [DisplayName("Focus Mode")]
        [Description("Focus method to use with the current tile set.")]
        [VisibilityCondition("GetDisabledProperties")]
        public SEMIntf.Autofunctions.Focus.AutoFunctionsFocusOption CurrentAutoFunctionsFocusMode { get; set; }

        #endregion 

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoFocusSettings" /> class.
        /// </summary>
        public AutoFocusSettings()
        {
            // Type has a private setter and is fixed here; CurrentAutoFunctionsFocusMode keeps its
            // enum default.
            this.Type = SEMIntf.Enums.AutofunctionType.AutoFocus;
        }

        /// <inheritdoc />
        public new bool CopyFrom(ISettings source)
        {
            // Call base
            bool baseResult = base.CopyFrom(source);
            // Copy specific properties 
            if (source is SEMIntf.Autofunctions.Focus.IAutoFocusSettings semSource)
            {
                // The base values are copied first. The result is the base result only when the
                // source implements the SEM focus settings interface.
                this.CurrentAutoFunctionsFocusMode = semSource.CurrentAutoFunctionsFocusMode;
                return baseResult;
            }

            // Returns false even though base.CopyFrom has already copied its values. Being
            // declared new, this method is skipped when called through a base-typed reference.
            return false;
        }

        /// <summary>
        /// Gets the disabled Properties list, depending on the set dependencies of 
        /// the different Autofocus-settings. e. g. disabling the Hfw property in the 
        /// setting dialog when is Ffc-mode active, instead of resting it to no use.
        /// </summary>
        /// <returns>
        /// A list of property names that should be disabled
        /// </returns>
        public List<string> GetDisabledProperties()
        {
            // Found by name through VisibilityCondition("GetDisabledProperties"), so renaming this
            // method disconnects the attribute.
            List<string> disabledProperties = new List<string>();

            // These properties are editable only in Off mode; every other mode,
            // FocusCalibrationOff included, disables them.
            if (this.CurrentAutoFunctionsFocusMode != SEMIntf.Autofunctions.Focus.AutoFunctionsFocusOption.Off)
            {
                disabledProperties.Add(nameof(AutoScanRotation90Degs));
                disabledProperties.Add(nameof(DwellTime));
                disabledProperties.Add(nameof(FrameCount));
                disabledProperties.Add(nameof(HFW));
                disabledProperties.Add(nameof(HFWFactor));
                disabledProperties.Add(nameof(IsPositionRandom));
                disabledProperties.Add(nameof(LineIntegration));
                disabledProperties.Add(nameof(ReducedAreaLocation));
                disabledProperties.Add(nameof(Resolution));
                disabledProperties.Add(nameof(ScanRotation));
                disabledProperties.Add(nameof(WDStep));

            }

            return disabledProperties;
        }

    }

}
