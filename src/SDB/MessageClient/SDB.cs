/*
 * Gives the rest of the tool one static access point for driving an electron microscope and its
 * optional slicer, converting between tstMEA values and the SAL quantity types. Initialize must
 * run first, because every other method reads the microscope and slicer through shared static
 * fields. ApplySettings and ReadSettings move a whole FullOpticalSettings bundle to and from the
 * electron beam, its alignments and detector quad 1. GrabImage turns an AQSetting into SAL grab
 * settings, matching it to a supported scan resolution and a reduced area. It then sets rotation,
 * field width and beam state before grabbing. Scan rotation getters and setters share a per-beam
 * offset table that applies only while the calibration flag is set.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Alignments;
using Rendario.Applications.SAL.Beams;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.OptionalDevices;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Maps.LoggingService;
using Point = System.Windows.Point;
using Plugin.SEM.Infrastructure;
using AutoFunctionLibrarySem.Infrastructure.Utilities;

namespace SDBTool
{
    /// <summary>
    /// All members but ClearStageRotationCalibrationOffsets are static, so the whole tool shares
    /// one microscope, one slicer and one calibration table.
    /// </summary>
    internal class SDB
    {
        /// <summary>
        /// Gates the offset table: while false, scan rotation passes between tstMEA degrees and SAL
        /// angles with no offset added or removed.
        /// </summary>
        private static bool StageRotationCalibrated = false;
        /// <summary>
        /// Per-beam scan rotation offsets in degrees, keyed by tstMEA beam type; a beam without an
        /// entry reads as offset 0.
        /// </summary>
        private static Dictionary<tstMEA.BeamType, double> stageRotationCalibrationOffsets = new Dictionary<tstMEA.BeamType, double>();
 
        /// <summary>
        /// Set only by Initialize with a non-null argument; until then every member that reaches
        /// Microscope dereferences null.
        /// </summary>
        static IMicroscope microscope;
        static ISlicer slicer;
        /// <summary>
        /// Divisor that turns the full-range sensitivities of working distance and stigmator into a
        /// per-pixel step for a 1920-pixel-wide view.
        /// </summary>
        private static double screenWidthPx = 1920;

        /// <summary>
        /// Candidate scan sizes searched by SelectClosestBiggerResolution; on equal distance the
        /// earlier entry wins, so list order matters.
        /// </summary>
        static ScanResolution[] res_supported = new[]
        {
            new ScanResolution(768, 512),
            new ScanResolution(1536, 1024),
            new ScanResolution(3072, 2048),
            new ScanResolution(6144, 4096),
            new ScanResolution(512, 442),
            new ScanResolution(1024, 884),
            new ScanResolution(2048, 1768),
            new ScanResolution(4096, 3536),
            new ScanResolution(4096, 4096),
            new ScanResolution(6144, 6144),
            new ScanResolution(8192, 8192),
            new ScanResolution(10240, 10240),
            new ScanResolution(12288, 12288),
            new ScanResolution(16384, 16384),
            new ScanResolution(24576, 24576),
            new ScanResolution(32768, 32768),
            new ScanResolution(40960, 40960),
        };

        /// <summary>
        /// Stores the microscope and caches its slicer; must be called before any other member is
        /// used.
        /// </summary>
        internal static void Initialize(IMicroscope microscope)
        {
            // A null argument is ignored, keeping whatever microscope and slicer were stored
            // before.
            if (microscope == null)
                return;
            SDB.microscope = microscope;
            // Reads through the Microscope property, so the field assignment above has to happen
            // first.
            slicer = Microscope.OptionalDevices.Slicer;
        }
      
        internal static IMicroscope Microscope
        {
            get
            {
                return microscope;
            }
        }

        internal static IAlignments Alignments
        {
            get
            {
                // The cast uses as, so a microscope that does not implement IMicroscopeAlignments
                // yields null here and the member access throws.
                return (Microscope as IMicroscopeAlignments).Alignments;
            }
        }

        /// <summary>
        /// Pushes each non-null value of S to the electron beam, its alignments and detector quad
        /// 1, logging the bundle first and the elapsed time at the end; any failure is logged and
        /// rethrown, so the timing line is written only on success.
        /// </summary>
        internal static void ApplySettings(tstMEA.FullOpticalSettings S)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            
            try
            {
                Log.Info(typeof(SDB), "\r\n" + S.MakeInfo(), nameof(ApplySettings));

                const int quad = 1;
                const BeamType beam = BeamType.Electron;

                // Beam mode is written only when it differs from the current mode, so an unchanged
                // mode is not re-applied.
                if (S.BeamMode.HasValue) {
                    if (Microscope.Beams.ElectronBeam.BeamModeControl.CurrentMode.BeamMode != Convert.ToSal(S.BeamMode.Value))
                        Microscope.Beams.ElectronBeam.BeamModeControl.CurrentMode = BeamModeDescriptor.FromBeamMode(Convert.ToSal(S.BeamMode.Value));
                }

                if (S.BeamCurrent.HasValue) {
                    // Current is rewritten only when it differs by more than 1e-11, so a request
                    // for 1.0e-10 against a target of 1.05e-10 leaves the beam untouched.
                    if (Math.Abs(Microscope.Beams[beam].BeamCurrent.TargetValue.Value - S.BeamCurrent.Value) > 1e-11) {
                        Log.Info(typeof(SDB), $"Stigmator: Setting {beam} beam current to {S.BeamCurrent.Value} A", nameof(ApplySettings));
                        Microscope.Beams[beam].BeamCurrent.TargetValue = new Current(S.BeamCurrent.Value);
                    }
                }

                if (S.Energy.HasValue) {
                    // High voltage uses an absolute tolerance of 1.0, so requests within one unit
                    // of the present target are skipped; working distance below uses 1e-9.
                    if (Math.Abs(Microscope.Beams[beam].HighVoltage.TargetValue.Value - S.Energy.Value) >= 1.0)
                        Microscope.Beams[beam].HighVoltage.TargetValue = new Voltage(S.Energy.Value);
                }
                if (S.WD.HasValue) {
                    if (Math.Abs(Microscope.Beams[beam].WorkingDistance.TargetValue.Value - S.WD.Value) > 1e-9)
                        Microscope.Beams[beam].WorkingDistance.TargetValue = new Length(S.WD.Value);
                }

                if (S.SourceTilt.HasValue) Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue = S.SourceTilt.Value.ToWindowsPoint();
                if (S.LensAlign.HasValue) Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue = S.LensAlign.Value.ToWindowsPoint();
                if (S.StigmatorCenteringX.HasValue) Alignments.ElectronOpticsAlignment.CorrUIStigUpperX.TargetValue = S.StigmatorCenteringX.Value.ToWindowsPoint();
                if (S.StigmatorCenteringY.HasValue) Alignments.ElectronOpticsAlignment.CorrUIStigUpperY.TargetValue = S.StigmatorCenteringY.Value.ToWindowsPoint();
                if (S.Stigmator.HasValue) Microscope.Beams[BeamType.Electron].Stigmator.TargetValue = new Point<Voltage>(new Voltage(S.Stigmator.Value.X), new Voltage(S.Stigmator.Value.Y));

                // The detector is read, edited and written back as a whole through SetDetector, so
                // fields not present in S keep their current values.
                Detector det = Microscope.Imaging.DetectorManager.GetAttachedDetector(beam, quad);
               
                // Enum.Parse throws on a name that is not a DetectorMode or DetectorType member,
                // which lands in the catch block and aborts the remaining steps.
                if (S.DetMode != null)
                    det.Detectormode = (DetectorMode)Enum.Parse(typeof(DetectorMode), S.DetMode);
                if (S.DetType != null)
                    det.DetType = (DetectorType)Enum.Parse(typeof(DetectorType), S.DetType);
                if (S.Contrast.HasValue)
                    det.Gain = S.Contrast.Value;
                if (S.Brightness.HasValue)
                    det.Offset = S.Brightness.Value;
                Microscope.Imaging.DetectorManager.SetDetector(beam, det, quad);
            }
            catch (Exception exc)
            {
                // Logs and rethrows, so callers still see the original exception and the settings
                // applied before it remain in effect.
                Log.Error(typeof(SDB), "ApplySettings error", exc, nameof(ApplySettings));
                throw;
            }

            sw.Stop();
            var tm = sw.Elapsed;
            string stm = $"Time: {tm.Hours}h {tm.Minutes}m {tm.Seconds}s {tm.Milliseconds}ms";
            Log.Info(typeof(SDB), "Settings execution time: " + stm, nameof(ApplySettings));
        }

        /// <summary>
        /// Builds a FullOpticalSettings from the electron beam's target values, its alignments and
        /// detector quad 1, so the result can be fed back to ApplySettings; errors are logged and
        /// rethrown.
        /// </summary>
        internal static tstMEA.FullOpticalSettings ReadSettings()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
           
            var S = new tstMEA.FullOpticalSettings();
            try
            {
                var microscope = Microscope;
                var alignments = Alignments;
                const int quad = 1;
                const BeamType beamType = BeamType.Electron;

                // Beam mode is converted by numeric cast, which relies on the SAL and tstMEA
                // enumerations sharing values.
                S.BeamMode = (tstMEA.BeamMode)microscope.Beams.ElectronBeam.BeamModeControl.CurrentMode.BeamMode;
                S.BeamCurrent = microscope.Beams[beamType].BeamCurrent.TargetValue.Value;
                S.Energy = microscope.Beams[beamType].HighVoltage.TargetValue.Value;
                S.WD = microscope.Beams[beamType].WorkingDistance.TargetValue.Value;
                S.SourceTilt = alignments.ElectronOpticsAlignment.SourceTilt.TargetValue.FromWindowsPoint();
                S.LensAlign = alignments.ElectronOpticsAlignment.LensAlignment.TargetValue.FromWindowsPoint();
                S.StigmatorCenteringX = alignments.ElectronOpticsAlignment.CorrUIStigUpperX.TargetValue.FromWindowsPoint();
                S.StigmatorCenteringY = alignments.ElectronOpticsAlignment.CorrUIStigUpperY.TargetValue.FromWindowsPoint();
                // The voltage point is cast to a Windows Point before FromWindowsPoint, the same
                // route GetStigmator uses.
                S.Stigmator = ((Point)microscope.Beams[beamType].Stigmator.TargetValue).FromWindowsPoint();

                Detector det = microscope.Imaging.DetectorManager.GetAttachedDetector(beamType, quad);
                S.DetMode = det.Detectormode.ToString();
                S.DetType = det.DetType.ToString();
                S.Contrast = det.Gain;
                S.Brightness = det.Offset;
            }
            catch (Exception exc)
            {
                Log.Error(typeof(SDB), "ReadSettings error", exc, nameof(ReadSettings));
                throw;
            }

            sw.Stop();
            var tm = sw.Elapsed;
            string stm = $"Time: {tm.Hours}h {tm.Minutes}m {tm.Seconds}s {tm.Milliseconds}ms";
            Log.Info(typeof(SDB), "Reading Settings execution time: " + stm, nameof(ReadSettings));

            return S;
        }

        /// <summary>
        /// Returns the specimen-frame stage X and Y, the electron beam shift and the raw scan
        /// rotation in degrees.
        /// </summary>
        internal static void Get_StagePositionXY_BeamShiftXY_Scanrotation(out tstMEA.DoubleXY stage,
            out tstMEA.DoubleXY beamshift, out double Scanrotation_DEG)
        {
            var pos = Microscope.Positioning.GetPosition(PositioningCoordinateSystem.Specimen);
            stage = new tstMEA.DoubleXY(pos.X.Value, pos.Y.Value);
            var bshift = Microscope.Beams.ElectronBeam.BeamShift.TargetValue;
            beamshift = new tstMEA.DoubleXY(bshift.X.Value, bshift.Y.Value);
            // This rotation is converted straight from radians with no calibration offset, unlike
            // GetScanRotationDeg.
            Scanrotation_DEG = Plugin.SEM.Infrastructure.MathEx.Rad2Deg(Microscope.Beams.ElectronBeam.ScanRotation.TargetValue.Value);
        }

        internal static Detector GetAttachedDetector(tstMEA.BeamType beamType, int quad)
        {
            return Microscope.Imaging.DetectorManager.GetAttachedDetector(beamType.ToSal(), quad);
        }

        internal static double GetBeamCurrent(tstMEA.BeamType beamType)
        {
            return Microscope.Beams[beamType.ToSal()].BeamCurrent.TargetValue.Value;
        }

        internal static void ThrowIfBeamNotAvailable(tstMEA.BeamType beamType)
        {
        }

        internal static void TurnBeamOnIfNeeded(tstMEA.BeamType beamType)
        {
            TurnBeam(beamType, true);
        }

        /// <summary>
        /// Brings the electron beam method to a certain desired state, taking into account safety and availability
        /// </summary>
        internal static void TurnBeam(tstMEA.BeamType beamType, bool on)
        {
            ThrowIfBeamNotAvailable(beamType);

            // Compares against the target value, not the actual state, to decide whether to log.
            var isAlreadyInDesiredSetting = Microscope.Beams[beamType.ToSal()].BeamIsOn.TargetValue == on;

            // Only the log depends on the comparison; the target below is written either way.
            if (!isAlreadyInDesiredSetting)
                Log.Info(typeof(SDB), "Turning " + (on ? "on" : "off") + "the beam: " + beamType, nameof(TurnBeam));

            if (beamType == tstMEA.BeamType.Electron)
            {
                var beam = Microscope.Beams.ElectronBeam;

                // Switching the electron beam on throws while overcurrent protection is both
                // available and active; switching it off always goes ahead.
                if (on && beam.ATubeOvercurrentProtectionIsActivated.IsAvailable && beam.ATubeOvercurrentProtectionIsActivated.ActualValue)
                {
                    throw new Exception("ATube overcurrent!! We can't turn on Electron Beam due to safety !!");
                }

                beam.BeamIsOn.TargetValue = on;
                return;
            }

            // any other beam than electron beam can be always safely turned on/off
            Microscope.Beams[beamType.ToSal()].BeamIsOn.TargetValue = on;
        }

        /// <summary>
        /// Converts a SAL angle to tstMEA degrees, subtracting the beam's calibration offset when
        /// calibration is on; with an offset of 2, a hardware 32 degrees reads as 30.
        /// </summary>
        private static double FromSalScanRotation(tstMEA.BeamType beamType, Angle angle)
        {
            // Rad2Deg is applied to angle.Value, so the stored value is taken as radians.
            double ret = angle.Value.Rad2Deg();

            ThrowIfBeamNotAvailable(beamType);
            if (StageRotationCalibrated) {
                double offset = GetStageRotationCalibrationOffset(beamType);
                ret -= offset;
            }

            return ret;
        }

        /// <summary>
        /// Inverse of FromSalScanRotation: adds the offset instead of subtracting it, so with an
        /// offset of 2 a request of 30 degrees is sent as 32 and reads back as 30.
        /// </summary>
        private static Angle ToSalScanRotation(tstMEA.BeamType beamType, double angle_deg)
        {
            ThrowIfBeamNotAvailable(beamType);
            if (StageRotationCalibrated) {
                double offset = GetStageRotationCalibrationOffset(beamType);
                return new Angle(angle_deg + offset, AngleUnit.Degree);
            }
            return new Angle(angle_deg, AngleUnit.Degree);
        }



        /// <summary>
        /// Overwrites any earlier offset for the same beam; the value is used only while
        /// StageRotationCalibrated is true.
        /// </summary>
        internal static void SetStageRotationCalibrationOffset( tstMEA.BeamType beamType, double angle_deg)
        {
            stageRotationCalibrationOffsets[beamType] = angle_deg;
        }
        /// <summary>
        /// Falls back to 0 for a beam that was never given an offset.
        /// </summary>
        internal static double GetStageRotationCalibrationOffset(tstMEA.BeamType beamType)
        {
            if (stageRotationCalibrationOffsets.ContainsKey(beamType)) {
                return stageRotationCalibrationOffsets[beamType];
            }
            return 0;
        }
        internal void ClearStageRotationCalibrationOffsets()
        {
            stageRotationCalibrationOffsets.Clear();            
        }

        /// <summary>
        /// Returns the calibrated rotation in degrees read from the beam's scan rotation target.
        /// </summary>
        internal static double GetScanRotationDeg(tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            ThrowIfBeamNotAvailable(beamType);
            return FromSalScanRotation(beamType, Microscope.Beams[beamType.ToSal()].ScanRotation.TargetValue);
        }

        internal static void SetScanRotationDeg(double angle_deg, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            ThrowIfBeamNotAvailable(beamType);
            Microscope.Beams[beamType.ToSal()].ScanRotation.TargetValue = ToSalScanRotation(beamType, angle_deg);
        }

        /// <summary>
        /// Skips the write when the current and requested rotations differ by 0.1 degrees or less,
        /// as measured by AngleDiffIn_180plus180.
        /// </summary>
        internal static void SetScanRotationIfNeeded(double scanRotation_Deg, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            if (Math.Abs(GetScanRotationDeg(beamType).AngleDiffIn_180plus180(scanRotation_Deg)) > 0.1)
                SetScanRotationDeg(scanRotation_Deg, beamType);
        }

        /// <summary>
        /// Reads the electron beam's stigmator whatever beamType is passed, and returns 0 when the
        /// auto rotation offset is not available.
        /// </summary>
        internal static double GetAutoRotationDeg( tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            ThrowIfBeamNotAvailable(beamType);
            // The cast to IElectronBeamStigmator throws InvalidCastException if the stigmator does
            // not implement it.
            var stig = (IElectronBeamStigmator)Microscope.Beams.ElectronBeam.Stigmator;
            if (stig.AutoRotationOffset.IsAvailable)
                return stig.AutoRotationOffset.ActualValue.GetValue(AngleUnit.Degree);
            return 0;
        }

        internal static void MoveRelative(tstMEA.DoubleXY value)
        {
            // A relative move in the specimen frame: only X and Y change, and the Z and both angle
            // components are zero.
            var pos = new Position(
                new Length(value.X),
                new Length(value.Y),
                new Length(0.0),
                new Angle(0.0),
                new Angle(0.0));
            Microscope.Positioning.Move(pos, PositioningMoveMode.Relative, PositioningCoordinateSystem.Specimen);
        }

        internal static void SetBeamShift(tstMEA.DoubleXY value, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            ThrowIfBeamNotAvailable(beamType);
            var shift = new Point<Length>(new Length(value.X), new Length(value.Y));
            Microscope.Beams[beamType.ToSal()].BeamShift.TargetValue = shift;
        }

        internal static tstMEA.DoubleXY GetBeamShift(tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            ThrowIfBeamNotAvailable(beamType);
            var pnt = Microscope.Beams[beamType.ToSal()].BeamShift.TargetValue;
            return new tstMEA.DoubleXY(pnt.X.Value, pnt.Y.Value);
        }


        internal static tstMEA.DoubleXY GetBeamShiftLimits(tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            ThrowIfBeamNotAvailable(beamType);

            var pnt = Microscope.Beams[beamType.ToSal()].BeamShift.LogicalLimits.Max;
            return new tstMEA.DoubleXY(pnt.X.Value, pnt.Y.Value);

        }

        internal static void SetHFV(double hfv, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            ThrowIfBeamNotAvailable(beamType);
            Microscope.Beams[beamType.ToSal()].HorizontalFieldWidth.TargetValue = new Length(hfv);
        }

        internal static double GetHFV(tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            ThrowIfBeamNotAvailable(beamType);
            return Microscope.Beams[beamType.ToSal()].HorizontalFieldWidth.TargetValue.Value;
        }

        /// <summary>
        /// Treats a field width with magnitude up to 1e-8 as not set, so a zero width from
        /// ComputeCorrectSizeOfReducedArea leaves the current width as it is.
        /// </summary>
        internal static void SetHFVIfNeeded(double hfv, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            if (Math.Abs(hfv) > 1e-8) {
                SetHFV(hfv, beamType);
            }  
        }

        internal static void GetHFVLimits(out double min, out double max, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            var range = Microscope.Beams[beamType.ToSal()].HorizontalFieldWidth.LogicalLimits;
            min = range.Min.Value;
            max = range.Max.Value;
        }

        internal static void SetWorkingDistance(double wd, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            Microscope.Beams[beamType.ToSal()].WorkingDistance.TargetValue = new Length(wd);
        }

        internal static void SetWorkingDistanceNoDegauss(double wd, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            Microscope.Beams[beamType.ToSal()].WorkingDistance.TargetValueNoDegauss = new Length(wd);
        }

        internal static double GetWorkingDistance(tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            return Microscope.Beams[beamType.ToSal()].WorkingDistance.TargetValue.Value;
        }

        internal static void GetWorkingDistanceLimits(out double min, out double max, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            var range = Microscope.Beams[beamType.ToSal()].WorkingDistance.LogicalLimits;
            min = range.Min.Value;
            max = range.Max.Value;
        }

        internal static double GetWorkingDistanceSensitivity(tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            // With the 1920 divisor, a full-range sensitivity of 1.92e-3 becomes 1e-6 per pixel.
            return Microscope.Beams[beamType.ToSal()].WorkingDistance.Sensitivity.Value / screenWidthPx;
        }

        internal static void SetStigmator(tstMEA.DoubleXY stig, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            Microscope.Beams[beamType.ToSal()].Stigmator.TargetValue =
                new Point<Voltage>(new Voltage(stig.X), new Voltage(stig.Y));
        }

        internal static tstMEA.DoubleXY GetStigmator( tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            return ((Point)Microscope.Beams[beamType.ToSal()].Stigmator.TargetValue).FromWindowsPoint();
        }

        internal static void GetStigmatorLimits(out tstMEA.DoubleXY min, out  tstMEA.DoubleXY max, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            var range = Microscope.Beams[beamType.ToSal()].Stigmator.LogicalLimits;
            min = ((Point)range.Min).FromWindowsPoint();
            max = ((Point)range.Max).FromWindowsPoint();
        }

        /// <summary>
        /// Both axes are divided by the same pixel width, as GetWorkingDistanceSensitivity does.
        /// </summary>
        internal static tstMEA.DoubleXY GetStigmatorSensitivity(tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            Point<Voltage> sensitivity = Microscope.Beams[beamType.ToSal()].Stigmator.Sensitivity;
            return new tstMEA.DoubleXY(sensitivity.X.Value / screenWidthPx, sensitivity.Y.Value / screenWidthPx);
        }

        internal static int GetLineIntegration(tstMEA.BeamType beamType)
        {
            return Microscope.Beams[beamType.ToSal()].Scanning.BeamScanStrategy.LineIntegration.ActualValue;
        }

        internal static ImageDataSourceState GetImageDataSourceState(BeamType beamType)
        {
            return Microscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).GetState();
        }

        /// <summary>
        /// Turns an AQSetting into SAL grab settings: picks a supported resolution, computes the
        /// reduced area and its field sizes, then fills averaging, dwell, drift correction, bit
        /// depth and interlacing. hfw and vfv return the field the full scan must cover so that the
        /// reduced area matches the desired field.
        /// </summary>
        private static ImageGrabSettings ConvertAQSettingsToImageGrabSettings( tstMEA.BeamType beamType, tstMEA.AQSetting desiredSettings, out double hfw, out double vfv)
        {
            ThrowIfBeamNotAvailable(beamType);
            // Missing parameters are filled on the MakeCopy result, not on desiredSettings itself.
            tstMEA.AQSetting set = desiredSettings.MakeCopy();
            set.FillMissingParametersSmartly();

            var grabSettings = new ImageGrabSettings();
            
            // A request larger than every supported size gets no match, and the zero width or
            // height check below turns that into an exception.
            ScanResolution resolution = SelectClosestBiggerResolution(set.Resolution.X, set.Resolution.Y);
            if (resolution.Width == 0 || resolution.Height == 0)
                throw new Exception("Invalid resolution");

            /* ### 2. Apply Reduced Frame ### */

            tstMEA.DoubleXY size_of_reduced_area = ComputeCorrectSizeOfReducedArea(set, grabSettings, resolution);
            // These are the fields of the whole scan, not of the desired image, and GrabImage
            // sends hfw to the beam as its field width.
            hfw = size_of_reduced_area.X;
            vfv = size_of_reduced_area.Y;

            // Line integration and interlacing are copied only when positive; otherwise they keep
            // the ImageGrabSettings defaults.
            grabSettings.ScanResolution = resolution;
            /* ### 3. apply average of frames ### */
            if (set.LineIntegration > 0)
                grabSettings.LineIntegration = set.LineIntegration;
            grabSettings.NumberOfFrames = set.NumberOfFrames;
            grabSettings.DwellTime = new Time(set.DwellTime);
            // Drift-corrected grabs use the special-scan strategy with default drift correction
            // settings; all others use full frame.
            if (set.DriftCorrected)
            {
                grabSettings.DciStrategy = DciStrategy.SpecialScan;
                grabSettings.DriftCorrectionSettings = new DriftCorrectionSettings();
            }
            else
                grabSettings.DciStrategy = DciStrategy.FullFrame;
            // Square scans of 4096 and above are forced to 8-bit depth and no interlacing,
            // whatever the request asked for.
            if (IsBigSnapshotResolution(resolution))
            {
                /* when we grab real big snapshot resolution like 8k we need to settle for lower requirements */
                grabSettings.ColorDepth = 8;
                grabSettings.ScanInterlacing = 1;
            }
            else
            {
                if (set.ScanInterlacing > 0)
                    grabSettings.ScanInterlacing = set.ScanInterlacing;
                grabSettings.ColorDepth = set.BitDepth;
            }
            // Has to run last, since it reads the reduced area, resolution and dwell time set
            // above.
            FixScanInterlacingIfNeeded(grabSettings);
           

            return grabSettings;
           
        }

        /// <summary>
        /// Scales the desired field up to the chosen scan resolution and, when the request does not
        /// match that resolution exactly, centres a reduced area of the desired pixel size in it.
        /// Example: 768x400 with field 100 by 52.08 picks 768x512, giving field 100 by 66.67 and
        /// region (0, 0.1094) to (1, 0.8916).
        /// </summary>
        private static tstMEA.DoubleXY ComputeCorrectSizeOfReducedArea(tstMEA.AQSetting set, ImageGrabSettings grabSettings, ScanResolution resolution)
        {
            
            int desiredWidth = set.Resolution.X;
            int desiredHeight = set.Resolution.Y;

            /* Compute reducedFov based on desired resolution and desired FOV. */
            double desiredFOVx = set.HFV;
            double desiredFOVy = set.VFV;
            double reducedFovx = 0;
            double reducedFovy = 0;
            // Picks which axis the scale follows by comparing aspect ratios through
            // cross-multiplication; in the example, 768*52.08 = 40000 is not above 512*100 =
            // 51200, so X leads.
            if (resolution.Width * desiredFOVy <= resolution.Height * desiredFOVx)
            {
                /* When we select closes bigger resolution of for a given aspect ratio, then this should always hold. */
                reducedFovx = desiredFOVx * resolution.Width / (desiredWidth * 1.0);
                // Y is derived from the scan's own aspect ratio, so the two fields always keep the
                // scan's proportions; in the example 100*512/768 = 66.67.
                reducedFovy = reducedFovx * resolution.Height / (resolution.Width * 1.0);
            }
            else
            {
                /* This should never be meet theorethically, check it */
                reducedFovy = desiredFOVy * resolution.Height / (desiredHeight * 1.0);
                reducedFovx = reducedFovy * resolution.Width / (resolution.Height * 1.0);
            }
            // An explicit reduced area from the settings is used as given, and no automatic region
            // is computed.
            if (set.ReducedArea != null) {
                /* This is probably used for the scanning of the whole chip on the first hardware version */
                Point start = new Point(set.ReducedArea.Value.X1, set.ReducedArea.Value.Y1);
                Point end = new Point(set.ReducedArea.Value.X2, set.ReducedArea.Value.Y2);
                grabSettings.ReducedAreaRegion = new System.Windows.Rect(start, end);
            }
            else
            {
                // A nonzero difference means the desired size is smaller than the scan on at least
                // one axis, so an automatic region is needed.
                if (MeasureOfResolutionDifference(desiredWidth, desiredHeight, resolution) > 0)
                {
                    /* AUTOMATIC reduced area. Calculate automaticaly when the result desired resolution is smaller than
                     * the closest bigger resolution camera can scan. Typically you just desire resolution 1331x999 and
                     * camera scans 1536x1024. Such situation is here detected and we derive reducedArea region based
                     * on the difference. In simple terms we need to achieve FOV 
                     * Desired FOV reformulated in terms of reduces frame.
                     * Note that we do NOT ADJUST SIZE of the whole reducedArea, but
                     * its shifted to the centre.  */
                    double shiftx = 0.5 - (desiredFOVx / 2.0) / reducedFovx;
                    // Each shift moves the region so the desired field sits in the middle: 0.5 -
                    // 50/100 = 0 for X and 0.5 - 26.04/66.67 = 0.1094 for Y.
                    double shifty = 0.5 - (desiredFOVy / 2.0) / reducedFovy;

                    double startx = 0;
                    double starty = 0;
                    // The extra half pixel keeps rounding from losing a line; 768.5/768 exceeds 1
                    // and is clamped below, and 400.5/512 = 0.7822 before shifting.
                    double endx = (desiredWidth * 1.0 + 0.5) / resolution.Width;
                    double endy = (desiredHeight * 1.0 + 0.5) / resolution.Height;
                    startx += shiftx;
                    starty += shifty;
                    endx += shiftx;
                    endy += shifty;
                    // Clamping keeps every coordinate within the normalised 0 to 1 frame, even
                    // when the shift or half pixel would push it outside.
                    startx = Clamp01(startx);
                    starty = Clamp01(starty);
                    endx = Clamp01(endx);
                    endy = Clamp01(endy);

                    grabSettings.ReducedAreaRegion =
                        new System.Windows.Rect(new Point(startx, starty), new Point(endx, endy));
                }
            }
            return new tstMEA.DoubleXY(reducedFovx, reducedFovy);
        }

        /// <summary>
        /// Drops interlacing to 1 when the scanned pixel count times dwell time reaches the limit
        /// in CanApplyScanInterlacing.
        /// </summary>
        private static void FixScanInterlacingIfNeeded(ImageGrabSettings grabSettings)
        {
            // With no reduced area the full resolution is counted; otherwise the region's
            // fractions are multiplied by the resolution and truncated.
            if (grabSettings.ReducedAreaRegion.IsEmpty)
            {
                if (!CanApplyScanInterlacing(new tstMEA.IntXY(grabSettings.ScanResolution.Width, grabSettings.ScanResolution.Height),
                                             grabSettings.DwellTime.Value))
                {
                    grabSettings.ScanInterlacing = 1;
                }
            }
            else
            {
                // In the example, a 1 by 0.7822 region of 768x512 counts as 768x400 pixels.
                if (!CanApplyScanInterlacing(new tstMEA.IntXY((int)(grabSettings.ReducedAreaRegion.Width * grabSettings.ScanResolution.Width), (int)(grabSettings.ReducedAreaRegion.Height * grabSettings.ScanResolution.Height)), grabSettings.DwellTime.Value))
                {
                    grabSettings.ScanInterlacing = 1;
                }
            }
        }

        
        /// <summary>
        /// Allows interlacing only when a single pass takes under 10/60 of a time unit; 768x512 at
        /// 1e-7 gives 0.039 and passes, while 1536x1024 at 1e-6 gives 1.57 and does not.
        /// </summary>
        internal static bool CanApplyScanInterlacing(tstMEA.IntXY resolution, double dwellTime)
        {
            // Compared directly with pixel count times dwell time, so it shares the unit of dwell
            // time.
            double maxTotalScanTime = (10.0 / 60.0);
            double totalScanTime = resolution.X * resolution.Y * dwellTime;
            return totalScanTime < maxTotalScanTime;
        }

        /// <summary>
        /// Distance between a request and a scan size: (|dx|+1)*(|dy|+1)-1, which is 0 only for an
        /// exact match; 1331x999 against 1536x1024 gives 206*26-1 = 5355.
        /// </summary>
        private static int MeasureOfResolutionDifference(int resx, int resy, ScanResolution r)
        {
            return (Math.Abs(resx - r.Width) + 1)*
                    (Math.Abs(resy - r.Height) + 1) - 1;
        }
        /// <summary>
        /// Limits a normalised region coordinate to the range 0 to 1.
        /// </summary>
        private static double Clamp01(double x)
        {
            if (x > 1) x = 1;
            if (x < 0) x = 0;
            return x;
        }

        /// <summary>
        /// Compares width-to-height ratios by cross-multiplication, avoiding division.
        /// </summary>
        internal static bool IsSameAspectRatio(int w1, int h1, int w2, int h2)
        {
            return w1 * h2 == w2 * h1;
        }

        /// <summary>
        /// Returns the supported size that covers the request on both axes with the smallest
        /// distance, or ScanResolution.NULL when none covers it.
        /// </summary>
        internal static ScanResolution SelectClosestBiggerResolution(int resx, int resy)
        {
            ScanResolution best = ScanResolution.NULL;
            int bestDistance = int.MaxValue;
            foreach (ScanResolution r in res_supported)
            {
                // Sizes smaller than the request on either axis are never chosen, so the reduced
                // area only ever trims a scan.
                if (resx <= r.Width && resy <= r.Height)
                {
                    int dist = MeasureOfResolutionDifference(resx, resy, r);
                    // Strict less-than keeps the first of equally distant sizes in table order.
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        best = r;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// True for square sizes from 4096 up; 4096x3536 is not square, so it does not count.
        /// </summary>
        internal static bool IsBigSnapshotResolution(ScanResolution r)
        {
            if ((r.Width == r.Height) && (r.Width >= 4096))
                return true;
            return false;
        }
       
        /// <summary>
        /// Grabs one image for the given AQSetting: converts settings, sets scan rotation and field
        /// width, makes sure the beam is on, waits 300 ms, grabs from the default image source and
        /// trims to the desired size.
        /// </summary>
        internal static Common.SimpleImageProcessing.Img GrabImage(tstMEA.AQSetting settings, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            ThrowIfBeamNotAvailable(beamType);

            // hfw is the field of the full scan, which may be larger than the desired field when a
            // reduced area is used.
            var imSettings = ConvertAQSettingsToImageGrabSettings(beamType, settings, out double hfw, out double vfv);
            
            // Rotation and field width are set before the beam is switched on and before the grab.
            SetScanRotationIfNeeded(settings.ScanRotationDEG, beamType);
            SetHFVIfNeeded(hfw, beamType);
            
            TurnBeamOnIfNeeded(beamType);
            // Fixed 300 ms pause after switching the beam on and before grabbing.
            System.Threading.Thread.Sleep(300);

            ImageGrabResult result = Microscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType.ToSal()).GrabImage(imSettings);

            var img = Common.SimpleImageProcessing.ImgAdornedTypeConvertor.CreateFrom(result);

            tstMEA.AQSetting set = settings.MakeCopy();

            /* The image may or may not be cropped. For snapshots it is often NOT cropped */
            set.FillMissingParametersSmartly();
            // Fills missing parameters on a fresh copy so the desired size can be compared with
            // the grabbed image, and calls SubImage from the origin with that size when they
            // differ.
            if (set.Resolution.X != img.width || set.Resolution.Y != img.height)
            {
                Common.SimpleImageProcessing.ImgGeometry.SubImage(img, Common.SimpleImageProcessing.ImageArea.CreateX1Y1WidthHeight(0, 0, set.Resolution.X, set.Resolution.Y));
            }
            
            return img;
        }

        internal static ScanSettings GetCurrentScanSettings(tstMEA.BeamType beamType)
        {
             return Microscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType.ToSal()).ReadCurrentScanSettings();
        }
        
        internal static void SetCurrentScanSettings(BeamType beamType, ScanSettings scanSettings)
        {
            Microscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).ApplyCurrentScanSettings(scanSettings);
        }

        internal static tstMEA.Resolution GetCurrentResolution( tstMEA.BeamType beamType)
        {
            ScanSettings settings = GetCurrentScanSettings(beamType);
            return new tstMEA.Resolution(settings.ScanResolution.Width, settings.ScanResolution.Height);
        }

        /// <summary>
        /// Derives a height from the field aspect ratio and returns the smallest covering supported
        /// size; 1000 with field 100 by 75 gives 1000x750 and picks 1024x884 at distance 3374.
        /// </summary>
        internal static tstMEA.Resolution GetClosestResolution(double HFV, double VFV, int resolutionX)
        {
            // The cast truncates toward zero, so a fractional height is rounded down before the
            // search.
            int resolutionY = (int)((resolutionX * VFV) / HFV);

            ScanResolution res = SelectClosestBiggerResolution(resolutionX, resolutionY);
            return new tstMEA.Resolution(res.Width, res.Height);
        }

        internal static IImgSource GetImageDataSource(tstMEA.BeamType beamType, int quadIndex)
        {
            return ImgSource.TryCreateImgSource(beamType, quadIndex);
        }

        internal static tstMEA.ScanMode GetScanningMode(tstMEA.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return (tstMEA.ScanMode)Microscope.Beams[beamType.ToSal()].Scanning.ScanMode.Mode;
        }

        internal static tstMEA.Resolution GetScanResolution(tstMEA.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);

            ScanResolution res = Microscope.Beams[beamType.ToSal()].Scanning.Resolution;
            return new tstMEA.Resolution(res.Width, res.Height);
        }

        internal static bool IsLineIntegrationSupported(tstMEA.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return Microscope.Beams[beamType.ToSal()].Scanning.BeamScanStrategy.LineIntegration.IsAvailable;
        }

        internal static bool IsScanInterlacingApplied(BeamType beamType)
        {
            return microscope.Beams[beamType].Scanning.BeamScanStrategy.ScanInterlacing.IsApplied;
        }
        
        internal static void SetDwellTime(double dwellTime_s, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {           
            ThrowIfBeamNotAvailable(beamType);
            Microscope.Beams[beamType.ToSal()].Scanning.DwellTime.ActualValue = new Time(dwellTime_s);
        }

        internal static void SetLineIntegration(int integration, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {           
            ThrowIfBeamNotAvailable(beamType);
            Microscope.Beams[beamType.ToSal()].Scanning.BeamScanStrategy.LineIntegration.ActualValue = integration;
        }

        internal static void SetNumberOfFrames(uint frames, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            ThrowIfBeamNotAvailable(beamType);

            Microscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType.ToSal()).SetFilterSetting(tstMEA.FilterType.FilterTypeAverage.ToSal(), (int)frames);
        }

        internal static void SetScanInterlacing(int interlace, tstMEA.BeamType beamType = tstMEA.BeamType.Electron)
        {
            ThrowIfBeamNotAvailable(beamType);
            Microscope.Beams[beamType.ToSal()].Scanning.BeamScanStrategy.ScanInterlacing.ActualValue = interlace;
        }

        internal static void SetScanningMode(tstMEA.BeamType beamType, tstMEA.ScanMode mode)
        {
            ThrowIfBeamNotAvailable(beamType);
            Microscope.Beams[beamType.ToSal()].Scanning.ScanMode.Mode = mode.ToSal();
        }

        internal static void SetScanResolution(tstMEA.BeamType beamType, tstMEA.Resolution scanResolution)
        {
            ThrowIfBeamNotAvailable(beamType);
            Microscope.Beams[beamType.ToSal()].Scanning.Resolution = new ScanResolution(scanResolution.Width, scanResolution.Height);
        }

        internal static double GetDwellTime(tstMEA.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return Microscope.Beams[beamType.ToSal()].Scanning.DwellTime.ActualValue.Value;
        }

        internal static uint GetNumberOfFrames(tstMEA.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            // Reads the frame count from the full-frame scan settings, while SetNumberOfFrames
            // writes it through the average filter setting.
            return (uint)Microscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType.ToSal()).ReadFullFrameScanSettings().NumberOfFrames;
        }

        /// <summary>
        /// Returns each knife velocity available for a move, or an empty list when the slicer is
        /// not available.
        /// </summary>
        internal static List<double> Slicer_GetCuttingVelocities()
        {
            if (slicer.IsAvailable)
            {
                List<double> velocities = new List<double>();
                foreach (var vel in slicer.Knife.AvailableVelocitiesForMove)
                {
                    velocities.Add(vel.Value);
                }
                return velocities;
            }
            else
            {
                return new List<double>();
            }
        }

        internal static void Slicer_MoveSlicerFeed(double distance)
        {
            slicer.Feed.Move(new Length(distance));
        }

        internal static void Slicer_MoveSlicerKnife(double distance, double velocity)
        {
            slicer.Knife.MoveWithDesiredVelocity(new Length(distance), new Velocity(velocity));
        }

        internal static void Slicer_MoveSlicerKnife(double distance)
        {
            slicer.Knife.Move(new Length(distance));
        }

        internal static void Slicer_GetKnifePositionLimits(out double min, out double max)
        {
            Limits<Length> knifeLimits = slicer.Knife.PositionLimits;
            min = knifeLimits.Min.Value;
            max = knifeLimits.Max.Value;
        }

        internal static void Slicer_GetPosition(out double feed, out double knife)
        {
            // An unavailable slicer reports feed and knife positions of 0 instead of reading them.
            if (!slicer.IsAvailable)
            {
                feed = 0;
                knife = 0;
                return;
            }
            feed = slicer.Feed.Position.Value;
            knife = slicer.Knife.Position.Value;
        }
    }
}
