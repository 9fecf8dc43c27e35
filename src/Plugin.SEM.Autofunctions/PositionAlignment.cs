/*
 * Runs a position alignment for one beam. It first moves to a stored start position with the
 * accumulated correction. Then, for each configured HFW, it grabs an image and saves it for use by
 * other energy indices. When the current energy index differs from the reference one, it registers
 * the new image against the reference image saved at the same HFW and applies the measured shift
 * as a beam shift correction. Start records the HFW and scan settings and restores them in a
 * finally block, whatever AlignPosition does. Settings carries both the user options and per-run
 * state set by the caller, and it receives the updated total correction back.
 */
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Common.SimpleImageProcessing;
using Maps.LoggingService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Plugin.SEM.Autofunctions
{
    public class PositionAlignment : Autofunction<PositionAlignmentSettings>
    {
        // references
        private readonly ISemMicroscopeManager microscopeManager;
        private readonly IAcquisitionManager acquisitionManager;

        /// <summary>
        /// The base receives the SAL microscope, or null when microscopeManager is null. Settings
        /// start at their defaults through ResetSettings.
        /// </summary>
        public PositionAlignment(ISemMicroscopeManager microscopeManager, IAcquisitionManager acquisitionManager) : base(microscopeManager?.SalMicroscope)
        {
            this.microscopeManager = microscopeManager;
            this.acquisitionManager = acquisitionManager;

            ResetSettings();
        }

        /// <summary>
        /// HFWs are stored in metres but logged in micrometres with three decimals and joined by
        /// semicolons, so {0, 2e-5} is logged as 0.000;20.000.
        /// </summary>
        private void LogSettings()
        {
            string hfvs = string.Join(";", Settings.HFWsToUse.Select(x => string.Format("{0:0.000}", (x * 1000000.0))));
            var sb = new StringBuilder();
            var n = Environment.NewLine;
            sb.Append("Position Alignment Settings: " + n);
            sb.Append(string.Format("\tGlobal:") + n);
            sb.Append(string.Format("\t type={0}", Settings.Type) + n);
            sb.Append(string.Format("\t HFWs={0} [um]", hfvs) + n);
            sb.Append(string.Format("\t DoNotUseLowerHFW={0}", Settings.DoNotUseLowerHFWs) + n);
            sb.Append(string.Format("\t GaussBlurRad={0} [px]", Settings.GaussBlur) + n);
            sb.Append(string.Format("\t PixelToLengthCompensation=[{0}]", Settings.PixelToLengthCompensationRatio) + n);
            Log.Info(this, sb.ToString());
        }

        /// <summary>
        /// Replaces the settings object with a fresh default one, which also drops runtime state
        /// such as energy indices, delegates and the start position.
        /// </summary>
        public override void ResetSettings()
        {
            Settings = new PositionAlignmentSettings();
        }

        /// <summary>
        /// Looks up the image data source of the given display (quad) for the beam. Start uses it
        /// to read the scan settings and restore them afterwards.
        /// </summary>
        private IImageDataSource ImageDataSource(int quadIndex, BeamType beamType)
        {
            return Microscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quadIndex);
        }


        // main processing loop
        public override Plugin.SEM.Interfaces.Enums.AutofunctionResult Start(int referenceDisplayIndex, IList<int> selectedDisplays, BeamType beamType, bool runsOnTileset)
        {
            LogSettings();
            // Captures the HFW target and scan settings before alignment changes them, so the
            // finally block can put them back.
            Length hfv = Microscope.Beams[beamType].HorizontalFieldWidth.TargetValue;
            ScanSettings scanSettings = ImageDataSource(referenceDisplayIndex, beamType).ReadCurrentScanSettings();

            AutofunctionResult functionResult;
            try
            {
                functionResult = AlignPosition(hfv, beamType, referenceDisplayIndex);
            }
            finally
            {
                // make sure setting are restored after auto align is done
                try
                {
                    // Restoration errors are logged rather than rethrown. They therefore neither
                    // replace the alignment result nor hide an exception coming from
                    // AlignPosition.
                    ImageDataSource(referenceDisplayIndex, beamType).ApplyCurrentScanSettings(scanSettings);
                    Microscope.Beams[beamType].HorizontalFieldWidth.TargetValue = hfv;
                }
                catch (Exception e)
                {
                    Log.Error(this, "PositionAlignment - restoration of original values failed", e);
                }
            }

            return functionResult;
        }

        private AutofunctionResult AlignPosition(double initialHFW, BeamType beamType, int quadIndex)
        {
            // Starts from the stored correction. This total grows by each successful registration
            // shift and is written back to Settings after the loop.
            var totalshiftCorrection = Settings.InitialCorrection;
            var registrationResults = new List<bool>();
            // Positions the view at the start position with the current total correction applied
            // before any HFW level is imaged.
            acquisitionManager.MoveViewToXY_WithOrWithoutCorrection(Settings.StartPosition, totalshiftCorrection, true, beamType);



            // main loop

            if (Settings.HFWsToUse.Length == 0)
                Log.Warning(this, "No hfws defined to align at.");

            // Each HFW level adds at most one entry to registrationResults. Levels skipped as too
            // low, and levels at the reference energy, add none.
            foreach (double hfv in Settings.HFWsToUse)
            {
                AbortIfRequested();
                var targetHfw = hfv;
                // in case that zero is set as HFW - use the initial HFW
                if (Utils.DoublesAreCloseEnough(hfv, 0))
                    targetHfw = initialHFW;

                // if target HFW is lower than the current one, skip it when requested
                if (targetHfw < initialHFW && Settings.DoNotUseLowerHFWs)
                {
                    Log.Warning(this, $"Skipping hfw {targetHfw} as it is smaller than {initialHFW}");
                    continue;
                }

                // This call sits outside the try block, so a rejected HFW exception leaves the
                // loop and AlignPosition entirely, and Start's finally block restores the original
                // values. A value below MinHfv is silently ignored, and the image is then taken at
                // the current HFW.
                SetHorizontalFieldWidth(targetHfw, beamType);

                try
                {
                    AbortIfRequested();
                    // use global settings
                    int width = Settings.Resolution.Width;
                    // Height keeps the tileset aspect ratio at the configured width, using integer
                    // division. For example, width 768 with a 4096x3072 tileset gives
                    // 768*3072/4096 = 576.
                    int height = width * Settings.TilesetResolution.Height / Settings.TilesetResolution.Width;
                    AqSetting acquisitionSettings = AqSetting.CreateAndFillMissing(dWD: 0, hFW: targetHfw, width: width, height: height,
                        energyIndex: Settings.ReferenceEnergyIndex + 1);

                    acquisitionSettings.DwellTime = Settings.DwellTime;

                    {
                        acquisitionSettings.UseNumberOfFrames = true;
                        acquisitionSettings.ReferenceNumberOfFrames = Settings.NumberOfFrames;
                    }

                    // grab aligning image
                    AdornedImage aligningImage = microscopeManager.Imaging.GrabImage(beamType, acquisitionSettings, Settings.ReferenceEnergyIndex, quadIndex);

                    // save it
                    Settings.SaveAligningImage(aligningImage, Settings.Prefix, Settings.TilesetName, Settings.CurrentEnergyIndex, targetHfw * 1E6);

                    // if in stabilized energy index - do not correct as this is the reference edge, registration was skipped
                    if (Settings.CurrentEnergyIndex != Settings.ReferenceEnergyIndex)
                    {
                        // load reference aligning image
                        AdornedImage referenceAligningImage = Settings.LoadAligningImage(Settings.Prefix, Settings.TilesetName, Settings.ReferenceEnergyIndex, targetHfw * 1E6);
                        // A missing reference for this HFW counts as a failed level, but the
                        // remaining levels still run.
                        if (referenceAligningImage == null)
                        {
                            Log.Warning(this, $"Unable to retrieve reference image for energy index {Settings.CurrentEnergyIndex} and HFW {targetHfw}, skipping this HFW level");
                            registrationResults.Add(false);
                            continue;
                        }

                        AbortIfRequested();

                        // we have reference, now we need to do registration
                        RegistrationInfo registrationInfo = PositionAlignmentHelper.RegisterImages(referenceAligningImage, aligningImage, Settings);
                        registrationResults.Add(registrationInfo.Successfull);

                        // A failed registration leaves a zero offset, so the call below re-applies
                        // only the accumulated correction.
                        BeamShiftXYCorrection offsetCorrection = new BeamShiftXYCorrection(0, 0);
                        if (registrationInfo.Successfull)
                        {
                            // The image X shift is used as is, while the Y shift enters the beam
                            // shift with opposite sign. The running total below follows the same
                            // convention.
                            offsetCorrection =
                                new BeamShiftXYCorrection(
                                    deltaX: registrationInfo.ShiftInMeters.X,
                                    deltaY: -registrationInfo.ShiftInMeters.Y);
                        }

                        AbortIfRequested();
                        // apply total shift from that registration
                        acquisitionManager.ApplyCorrection_BeamShiftOnlyIfPossible(Settings.StartPosition, totalshiftCorrection, offsetCorrection, beamType);
                        // update total shift - this will be saved to settings after this auto align
                        if (registrationInfo.Successfull)
                        {
                            // Example: a registered shift of (2e-7, 1e-7) m adds 2e-7 to DeltaX
                            // and subtracts 1e-7 from DeltaY.
                            totalshiftCorrection.DeltaX += registrationInfo.ShiftInMeters.X;
                            totalshiftCorrection.DeltaY -= registrationInfo.ShiftInMeters.Y;
                        }
                    }
                    else
                        Log.Info(this, "Skipping registration (reference energy)");
                }
                catch (Exception e) when (!(e is AbortException))
                {
                    // Any other failure marks this level as failed and the loop moves on. The
                    // filter excludes AbortException, so an abort ends the whole run.
                    Log.Error(this, $"Error while trying to align position for energy index {Settings.CurrentEnergyIndex} and HFW {targetHfw}", e);
                    registrationResults.Add(false);
                }
            }

            // save back total shift
            Settings.InitialCorrection.DeltaX = totalshiftCorrection.DeltaX;
            // The stored correction is updated so that later runs start from the new total.
            Settings.InitialCorrection.DeltaY = totalshiftCorrection.DeltaY;
            // All on an empty list is true, so a run with no registration attempts reports
            // Success. At least one success gives PartialSuccess, and none gives Failure.
            if (registrationResults.All(x => x == true)) return AutofunctionResult.Success;
            if (registrationResults.Any(x => x == true)) return AutofunctionResult.PartialSuccess;
            return AutofunctionResult.Failure;
        }

        /// <summary>
        /// Returns without change when the value is below MinHfv or already matches the current
        /// target within the Utils tolerance. Otherwise it writes the value and reads it back,
        /// throwing when the microscope reports a different value.
        /// </summary>
        public void SetHorizontalFieldWidth(double newValue, BeamType beamType)
        {
            if (newValue < Settings.MinHfv)
                return;

            if (Utils.DoublesAreCloseEnough(Microscope.Beams[beamType].HorizontalFieldWidth.TargetValue.Value, newValue))
                return;

            Length length = new Length(newValue);

            Microscope.Beams[beamType].HorizontalFieldWidth.TargetValue = length;
            Length readBackValue = Microscope.Beams[beamType].HorizontalFieldWidth.TargetValue;

            if (!Utils.DoublesAreCloseEnough(readBackValue.Value, length.Value))
                throw new Exception($"Unable to set requested HFW {length}, microscope reports {readBackValue}.");
        }
    }
}
