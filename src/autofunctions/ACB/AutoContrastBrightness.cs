using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Maps.LoggingService;
using System;
using System.Collections.Generic;
using System.Windows;

using ACB = Plugin.SEM.Autofunctions.ACB;
using ACBS = AutoFunctionLibrarySem.Interfaces.Settings;
using SEMIntf = Plugin.SEM.Interfaces;

namespace Plugin.SEM.Autofunctions.ACB
{
    /// <summary>
    /// Class AutoContrastBrightness
    /// </summary>
    /// <inheritdoc />
    public class AutoContrastBrightness : Autofunction<AutoContrastBrightnessSettings>
    {

        #region Constants
        /// <summary>
        /// The dwell time used for the server ACB (1 µs).
        /// </summary>
        /// <remarks>
        /// A short dwell time minimizes the amount the sample is exposed before the actual 
        /// tile acquisition.
        /// </remarks>
        public const double serverACBDwellTime = 1.0e-6;

        #endregion

        #region Fields

        /// <summary>
        /// The autofunction library autocontrast and brightness.
        /// </summary>
        readonly IAutoFunction afLibACB;

        /// <summary>
        /// The beam type of the last ACB operation.
        /// </summary>
        private BeamType usedBeamType;



        /// <summary>
        /// The salMicroscope object.
        /// </summary>
        readonly IMicroscope salMicroscope;

        /// <summary>
        /// The storage of the LUT states.
        /// </summary>
        private LutStorage lutStorage;

        /// <summary>
        /// Model object for accessing and manipulating image data.
        /// </summary>
        private IImageDataSource imageDataSource;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoContrastBrightness" /> class.
        /// </summary>
        /// <param name="salMicroscope">The SAL microscope.</param>
        /// <param name="afLibACB">The autofunction library autocontrast and brightness.</param>
        public AutoContrastBrightness(IMicroscope salMicroscope, IAutoFunction afLibACB) : base(salMicroscope)
        {
            this.afLibACB = afLibACB;
            this.salMicroscope = salMicroscope;
            this.ResetSettings();
        }

        #region Implementation of IAutoFunction
        /// <inheritdoc />
        public override SEMIntf.Enums.AutofunctionResult Start(int referenceDisplayIndex, IList<int> selectedDisplays, BeamType beamType, bool runsOnTileset)
        {
            // Stays Disabled when selectedDisplays is empty or every display reports Disabled.
            SEMIntf.Enums.AutofunctionResult result = SEMIntf.Enums.AutofunctionResult.Disabled;
            // A fresh storage per run, so Abort restores only the LUTs of displays touched by this
            // run.
            this.lutStorage = new LutStorage();
            foreach (int i in selectedDisplays)
            {
                // Overwritten for each display, so after the loop it refers to the last selected
                // display.
                this.imageDataSource = this.GetImageDataSource(beamType, i);

                // Stored before the reset below, so Abort restores the display's gain, gamma and
                // offset from before the run.
                this.lutStorage.StoreState(this.imageDataSource);

                SEMIntf.Enums.AutofunctionResult singleResult = SEMIntf.Enums.AutofunctionResult.Disabled;
                // Always start with neutral LUT parameters
                this.imageDataSource.LUT.Reset();

                // On non-Quad detectors the server ACB should perform similar to, if not better than, SEM ACB.
                if (this.Settings.UseServerACB)
                {
                    // Kept so Abort can stop the server ACB on the same beam.
                    this.usedBeamType = beamType;
                    singleResult = this.PerformServerACB(beamType, i);
                }
                else
                {
                    // Copied on every display so the library runs with the settings current at
                    // this call.
                    this.afLibACB.Settings.CopyFrom(this.Settings);
                    singleResult = (SEMIntf.Enums.AutofunctionResult)this.afLibACB.Start(i);
                }

                // Merge priority is Success, then Failed, then FailedWithCriticalError, then Ok,
                // then Disabled. For example, Ok then Failed gives Failed, and Failed then Success
                // gives Success. UserCanceled returns at once, skipping the remaining displays
                // without restoring their LUTs.
                switch (singleResult)
                {
                    case SEMIntf.Enums.AutofunctionResult.UserCanceled:
                        return SEMIntf.Enums.AutofunctionResult.UserCanceled;
                    case SEMIntf.Enums.AutofunctionResult.Success:
                        result = SEMIntf.Enums.AutofunctionResult.Success;
                        break;
                    case SEMIntf.Enums.AutofunctionResult.Failed:
                        {
                            if (result != SEMIntf.Enums.AutofunctionResult.Success)
                            {
                                result = SEMIntf.Enums.AutofunctionResult.Failed;
                            }
                            break;
                        }

                    case SEMIntf.Enums.AutofunctionResult.FailedWithCriticalError:
                        {
                            if (result != SEMIntf.Enums.AutofunctionResult.Success &&
                                result != SEMIntf.Enums.AutofunctionResult.Failed)
                            {
                                result = SEMIntf.Enums.AutofunctionResult.FailedWithCriticalError;
                            }
                            break;
                        }

                    case SEMIntf.Enums.AutofunctionResult.Ok:
                        {
                            if (result != SEMIntf.Enums.AutofunctionResult.Success &&
                                result != SEMIntf.Enums.AutofunctionResult.Failed &&
                                result != SEMIntf.Enums.AutofunctionResult.FailedWithCriticalError)
                            {
                                result = SEMIntf.Enums.AutofunctionResult.Ok;
                            }
                            break;
                        }
                }
            }

            return result;
        }

        /// <inheritdoc />
        public override void Abort()
        {

            // The branch follows the current UseServerACB value, so it has to match the one Start
            // ran with.
            if (this.Settings.UseServerACB)
            {
                this.salMicroscope.AutoFunctions.AutoContrastBrightness.Stop(this.usedBeamType);
            }
            else
            {
                this.afLibACB.Abort();
            }

            // Null-conditional because Abort can run before the first Start has created the
            // storage.
            this.lutStorage?.RestoreAll();
        }
        #endregion

        private IImageDataSource GetImageDataSource(BeamType beamType, int quadIndex)
        {
            // quadIndex is the display index passed through from Start.
            return this.salMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quadIndex);
        }

        /// <summary>
        /// Resets the settings.
        /// </summary>
        public override void ResetSettings()
        {
            this.Settings = new AutoContrastBrightnessSettings();
        }

        /// <summary>
        /// Performs the server ACB.
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// Workaround, because in the Platform (SAL/IBeamAction Class) calling the acb 
        /// starts a re-interpretation of the plugin settings, written in the MapsRegistry.
        /// So that before the plugin (ACB-Server) writes the actual scan settings into 
        /// the registry, the settings for the server-acb will applyed to the microscope 
        /// here and after that it writes back the previous scan settings, to avoid switching  
        /// back to the just used scan settings.
        /// </remarks>
        public SEMIntf.Enums.AutofunctionResult PerformServerACB(BeamType beamType, int quadIndex)
        {
            // copy actual scan settings
            ScanMode usedScanMode = this.Microscope.Beams[beamType].Scanning.ScanMode.Mode;

            Time usedDwellTime;
            // Non-null only when the reduced area is overwritten below and must be put back.
            ReducedAreaLocation usedReducedArea = null;

            // use only reduced area scanning to obtain the ACB settings
            if (this.Settings.ReducedAreaSettings.Use)
            {
                // The current area is saved before the settings' area replaces it.
                usedReducedArea = this.GetReducedAreaLocation(beamType);
                this.SetReducedAreaLocation(beamType, this.Settings.ReducedAreaSettings.ReducedAreaLocation);
                this.Microscope.Beams[beamType].Scanning.ScanMode.Mode = ScanMode.ReducedArea;
                // The dwell time is read after the mode switch, and the restore below puts the
                // dwell time back before the original scan mode.
                usedDwellTime = this.Microscope.Beams[beamType].Scanning.DwellTime.ActualValue;
            }
            else
            {
                this.Microscope.Beams[beamType].Scanning.ScanMode.Mode = ScanMode.FullFrame;
                usedDwellTime = this.Microscope.Beams[beamType].Scanning.DwellTime.ActualValue;
            }

            // 1 µs dwell time (serverACBDwellTime) while the server ACB runs.
            this.Microscope.Beams[beamType].Scanning.DwellTime.ActualValue = new Time(serverACBDwellTime);
            // Dwell time, scan mode and reduced area are restored right after Start returns, in
            // reverse order of the changes.
            this.Microscope.AutoFunctions.AutoContrastBrightness.Start(beamType, quadIndex);
            this.Microscope.Beams[beamType].Scanning.DwellTime.ActualValue = usedDwellTime;
            this.Microscope.Beams[beamType].Scanning.ScanMode.Mode = usedScanMode;

            if (usedReducedArea != null)
            {
                this.SetReducedAreaLocation(beamType, usedReducedArea);
            }

            // The result is always Ok, so in Start's merge a server run never outranks Success or
            // Failed from another display.
            return SEMIntf.Enums.AutofunctionResult.Ok;
        }


        #region Get/Set reduced area on SAL

        /// <summary>
        /// Get reduced area settings form the microscope.
        /// </summary>
        /// <param name="beamType">Type of used beam.</param>
        /// <returns>The actual reduced area</returns>
        private ReducedAreaLocation GetReducedAreaLocation(BeamType beamType)
        {
            double left, top, width, height;
            // The out arguments come in the order left, width, top, height, not in the declaration
            // order.
            this.salMicroscope.Beams[beamType].Scanning.ReducedAreaScanSettings.GetScanArea(out left, out width, out top, out height);
            // An all-zero area is replaced by the full frame: left and top stay 0 and width and
            // height become 1, giving (0, 0, 1, 1).
            if (left == 0.0 && top == 0.0 && width == 0.0 && height == 0.0)
            {
                // workaround: when the SAL runs in offline mode, the `GetScanArea` does not work. return a 
                // default value and continue.
                Log.Warning(
                    this,
                    "Reduced area returned by the server has all the arguments 0.0, which is not correct - Offline SAL used? Returning full frame reduced area.");
                width = 1.0;
                height = 1.0;
            }
            // Built from corners: right = left + width, bottom = top + height. For example, left
            // 0.25 with width 0.5 gives right 0.75.
            return new ReducedAreaLocation(left, top, left + width, top + height);
        }

        /// <summary>
        /// Set reduced area on SAL.
        /// </summary>
        /// <param name="beamType">Type of beam.</param>
        /// <param name="reducedAreaLocation">Reduced area location and size to set on SAL.</param>
        private void SetReducedAreaLocation(BeamType beamType, IReducedAreaLocation reducedAreaLocation)
        {
            Rect rect = TypeConvertor.ToWindowsRect(reducedAreaLocation);
            this.salMicroscope.Beams[beamType].Scanning.ReducedAreaScanSettings.SetScanArea(rect);
        }
        #endregion

    }



}
