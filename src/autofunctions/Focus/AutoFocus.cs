using AutoFunctionLibrarySem.Interfaces;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Maps.LoggingService;
using System.Collections.Generic;

using AF = Plugin.SEM.Autofunctions.Focus;
using SEMIntf = Plugin.SEM.Interfaces;

namespace Plugin.SEM.Autofunctions.Focus
{
    /// <summary>
    /// Class representing the auto focus function.
    /// </summary>
    /// <remarks>
    /// The AutoFunctionLibrarySem's AutoFocus_VolumeScope is the default focus method. It can be optimized for different applications. 
    /// </remarks>
    /// <inheritdoc cref="Autofunction{TSettings}"/>
    public class AutoFocus : Autofunction<AutoFocusSettings>
    {
        #region Fields
        /// <summary>
        /// The autofunction library autofocus.
        /// </summary>
        readonly IAutoFunction afLibAF;
        /// <summary>
        /// The salMicroscope object.
        /// </summary>
        readonly IMicroscope salMicroscope;
        /// <summary>
        /// The beam type the server autofocus was started on.
        /// </summary>
        BeamType usedBeamType;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoFocus"/> class.
        /// </summary>
        /// <param name="salMicroscope">The SAL microscope.</param>
        /// <param name="afLibAF">The autofunction library autofocus.</param>
        public AutoFocus(IMicroscope salMicroscope, IAutoFunction afLibAF) : base(salMicroscope)
        {
            this.afLibAF = afLibAF;
            this.salMicroscope = salMicroscope;
            this.ResetSettings();

        }

        /// <inheritdoc />
        public override SEMIntf.Enums.AutofunctionResult Start(int referenceDisplayIndex, IList<int> selectedDisplays, BeamType beamType, bool runsOnTileset)
        {
            // Only FocusCalibrationOff selects the server autofocus; every other mode runs the
            // library autofocus.
            if (Settings.CurrentAutoFunctionsFocusMode == SEMIntf.Autofunctions.Focus.AutoFunctionsFocusOption.FocusCalibrationOff)
            {
                // Autofocus server
                this.usedBeamType = beamType;
                this.salMicroscope.AutoFunctions.Autofocus.Start(beamType);
                // Ok is returned right after Start, without any result from the server.
                return SEMIntf.Enums.AutofunctionResult.Ok;
            }
            // Autofocus autofunction library
            this.afLibAF.Settings.CopyFrom(this.Settings);
            // Only referenceDisplayIndex is used on this path; selectedDisplays is not read.
            SEMIntf.Enums.AutofunctionResult result = (SEMIntf.Enums.AutofunctionResult)this.afLibAF.Start(referenceDisplayIndex);
            return result;
        }

        /// <inheritdoc />
        public override void Abort()
        {
            // Follows the current focus mode, so it has to match the mode Start ran with.
            if (Settings.CurrentAutoFunctionsFocusMode == SEMIntf.Autofunctions.Focus.AutoFunctionsFocusOption.FocusCalibrationOff)
            {
                this.salMicroscope.AutoFunctions.Autofocus.Stop(this.usedBeamType);
            }
            else
            {
                this.afLibAF.Abort();
            }
        }

        /// <summary>
        /// Resets the settings.
        /// </summary>
        public override void ResetSettings()
        {
            this.Settings = new AutoFocusSettings();
        }

    }

}
