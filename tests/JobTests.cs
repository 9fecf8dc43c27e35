using AutoFunctionLibrarySem;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using AutoContrastBrightnessType = Plugin.SEM.Interfaces.Autofunctions.ACB.AutoContrastBrightnessType;
using Common.SimpleImageProcessing;
using Plugin.SEM.Autofunctions;
using Plugin.SEM.Autofunctions.ACB;
using Plugin.SEM.Autofunctions.Focus;
using Plugin.SEM.Autofunctions.Stigmator;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces.Autofunctions.Focus;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Plugins;
using Rendario.Applications.Perseus.Plugin.SEM.Autofunctions;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Perseus.Plugin.SEM.Autofunctions.Tests
{
    public class FactoryTests
    {
        [Fact]
        public void CreatesEachAutofunctionWithCopiedAndInjectedSettings()
        {
            // Each test builds its own rig, so settings changed here never reach another test.
            var rig = new Rig();
            // These stigmator values are set on the settings service, not on the settings passed
            // to Create. They must still show up in the created stigmator's settings (see the
            // assert further down).
            rig.SettingsService.Settings.AligningSettings.Stigmator_DoSampling = true;
            rig.SettingsService.Settings.AligningSettings.Stigmator_SamplingResolution = 2;
            rig.SettingsService.Settings.AligningSettings.Stigmator_PercentualToleranceToAvoidOutZooming = 7;

            var acbSettings = new AutoContrastBrightnessSettings { DwellTime = 3e-6, AutoContrastBrightnessType = AutoContrastBrightnessType.UseServerACB };
            var acb = rig.Create(AutofunctionsHelper.contrastBrightnessInfo.ClassName, acbSettings);
            var copied = Assert.IsType<AutoContrastBrightnessSettings>(acb.Settings);
            Assert.IsType<AutoContrastBrightness>(acb);
            // The factory hands the autofunction a copy, so later edits to acbSettings do not
            // reach the running autofunction.
            Assert.NotSame(acbSettings, copied);
            Assert.Equal((3e-6, AutoContrastBrightnessType.UseServerACB), (copied.DwellTime, copied.AutoContrastBrightnessType));

            // Both the focus and the focus-maps class names must produce an AutoFocus.
            foreach (string focus in new[] { AutofunctionsHelper.focusInfo.ClassName, AutofunctionsHelper.focusMapsInfo.ClassName })
            {
                var af = rig.Create(focus, new AutoFocusSettings { CurrentAutoFunctionsFocusMode = AutoFunctionsFocusOption.FocusCalibrationOff });
                Assert.IsType<AutoFocus>(af);
                Assert.Equal(AutoFunctionsFocusOption.FocusCalibrationOff, ((AutoFocusSettings)af.Settings).CurrentAutoFunctionsFocusMode);
            }

            var stigmator = rig.Create(AutofunctionsHelper.stigmatorInfo.ClassName, new StigmatorSettings { StigmatorType = StigmatorType.CUSTOM });
            var stigmatorSettings = (StigmatorSettings)stigmator.Settings;
            Assert.IsType<Stigmator>(stigmator);
            // DoSpiralSampling comes from Stigmator_DoSampling, and DiagnosticDir is the directory
            // the rig passes as the last factory argument.
            Assert.Equal((StigmatorType.CUSTOM, true, 2, 7.0, rig.Dir),
                (stigmatorSettings.StigmatorType, stigmatorSettings.DoSpiralSampling, stigmatorSettings.SamplingResolution,
                 stigmatorSettings.PercentualToleranceToAvoidOutZooming, stigmatorSettings.DiagnosticDir));

            var alignment = rig.Create(AutofunctionsHelper.positionAlignmentInfo.ClassName, new PositionAlignmentSettings(), energy: 3);
            var alignmentSettings = (PositionAlignmentSettings)alignment.Settings;
            Assert.IsType<PositionAlignment>(alignment);
            // 3 is the energy given here, 0 is the reference index Rig.Create always passes, and
            // 512 is the height of the rig's 768 × 512 tileset resolution.
            Assert.Equal((3, 0, "tiles", 512), (alignmentSettings.CurrentEnergyIndex, alignmentSettings.ReferenceEnergyIndex, alignmentSettings.TilesetName, alignmentSettings.TilesetResolution.Height));
            Assert.NotNull(alignmentSettings.SaveAligningImage);

            // An unknown class name yields null rather than an exception.
            Assert.Null(rig.Create("NoSuchAutofunction", new PositionAlignmentSettings()));
        }
    }

    public class PositionAlignmentTests
    {
        [Fact]
        public void ReferenceEnergyStoresItsImageAndADriftedEnergyIsShiftedBack()
        {
            var rig = new Rig();
            var settings = new PositionAlignmentSettings();
            var correction = new BeamShiftXYCorrection(0, 0);
            // Energy 0 equals the reference index, so this run stores the image that later runs
            // register against.
            Assert.Equal(AutofunctionResult.Success, Rig.Run(rig.Create("PositionAlignment", settings, 0, correction), 1));
            var reference = rig.Storage.LoadAligningImage("", "tiles", 0, 20);
            Assert.NotNull(reference);

            // After a stage move of (+0.5, −0.3) µm, the run at energy 1 must set the correction
            // to the opposite, (−0.5, +0.3) µm.
            rig.MoveStage(0.5e-6, -0.3e-6);
            Assert.Equal(AutofunctionResult.Success, Rig.Run(rig.Create("PositionAlignment", settings, 1, correction), 1));

            // Eight decimal places means agreement to about 1e-8 m.
            Assert.Equal(-0.5e-6, correction.DeltaX, 8);
            Assert.Equal(0.3e-6, correction.DeltaY, 8);
            var fresh = rig.Manager.GrabImage(BeamType.Electron, AqSetting.CreateAndFillMissing(0, 20e-6, 768, 512, 1), 0, 1);
            RegistrationInfo registration = PositionAlignmentHelper.RegisterImages(reference, fresh, settings);
            // One pixel of a 20 µm field over 768 columns is about 26 nm. The residual shift after
            // correction must stay within that.
            double pixel = 20e-6 / 768;
            Assert.True(registration.Successfull);
            Assert.InRange(Math.Abs(registration.ShiftInMeters.X), 0, pixel);
            Assert.InRange(Math.Abs(registration.ShiftInMeters.Y), 0, pixel);
        }

        [Fact]
        public void MissingReferenceOrNoHfwLeavesTheBeamShift()
        {
            var rig = new Rig();
            var correction = new BeamShiftXYCorrection(1e-7, 2e-7);
            rig.MoveStage(0.5e-6, 0);

            // Energy 0 was never stored in this rig, so registration has nothing to compare with
            // and fails. The energy 1 image is stored all the same.
            Assert.Equal(AutofunctionResult.Failure, Rig.Run(rig.Create("PositionAlignment", new PositionAlignmentSettings(), 1, correction), 1));
            Assert.NotNull(rig.Storage.LoadAligningImage("", "tiles", 1, 20));
            // With no field widths to use, the run succeeds without grabbing or storing anything.
            Assert.Equal(AutofunctionResult.Success, Rig.Run(rig.Create("PositionAlignment", new PositionAlignmentSettings { HFWsToUse = new double[0] }, 2, correction), 1));
            Assert.Null(rig.Storage.LoadAligningImage("", "tiles", 2, 20));

            // Neither the failed nor the empty run may change the beam shift or the correction,
            // both still at (1e-7, 2e-7).
            var shift = rig.Microscope.Beams.ElectronBeam.BeamShift.TargetValue;
            Assert.Equal((1e-7, 2e-7), (shift.X.Value, shift.Y.Value));
            Assert.Equal((1e-7, 2e-7), (correction.DeltaX, correction.DeltaY));
        }

        [Fact]
        public void AbortIsRaisedAfterTheFieldWidthIsRestored()
        {
            var rig = new Rig();
            // A field width of 40 µm differs from the 20 µm checked at the end, so that check only
            // passes if the run put the field width back.
            var settings = new PositionAlignmentSettings { HFWsToUse = new[] { 40e-6 } };
            Assert.Equal(AutofunctionResult.Success, Rig.Run(rig.Create("PositionAlignment", settings, 0), 1));

            var alignment = rig.Create("PositionAlignment", settings, 1);
            var alignmentSettings = (PositionAlignmentSettings)alignment.Settings;
            var save = alignmentSettings.SaveAligningImage;
            // The abort is raised from inside the save step, and the image is still saved.
            alignmentSettings.SaveAligningImage = (image, prefix, tileset, energy, hfw) => { alignment.Abort(); return save(image, prefix, tileset, energy, hfw); };

            // An abort surfaces as an AbortException, not as a result value.
            Assert.Throws<AbortException>(() => Rig.Run(alignment, 1));
            Assert.Equal(20e-6, rig.Microscope.Beams.ElectronBeam.HorizontalFieldWidth.TargetValue.Value, 12);
        }
    }

    public class AutoContrastBrightnessTests
    {
        [Fact]
        public void ServerAcbOverTwoDisplaysSetsGainAndOffsetAndKeepsScanning()
        {
            var rig = new Rig();
            var scanning = rig.Microscope.Beams.ElectronBeam.Scanning;
            // A known dwell time, so the test can show ACB leaves it and the full-frame scan as
            // they were.
            scanning.DwellTime.ActualValue = new Time(2e-6);
            var settings = new AutoContrastBrightnessSettings { AutoContrastBrightnessType = AutoContrastBrightnessType.UseServerACB };

            Assert.Equal(AutofunctionResult.Ok, Rig.Run(rig.Create(AutofunctionsHelper.contrastBrightnessInfo.ClassName, settings), 1, 2));

            foreach (int display in new[] { 1, 2 })
            {
                Detector detector = rig.Microscope.Imaging.DetectorManager.GetAttachedDetector(BeamType.Electron, display);
                Assert.True(detector.Gain > 1);
                Assert.True(detector.Offset < 0);
            }
            Assert.Equal(2e-6, scanning.DwellTime.ActualValue.Value);
            Assert.Equal(ScanMode.FullFrame, scanning.ScanMode.Mode);
        }

        [Fact]
        public void ServerAcbOnAReducedAreaRestoresTheArea()
        {
            var rig = new Rig();
            var areaSettings = rig.Microscope.Beams.ElectronBeam.Scanning.ReducedAreaScanSettings;
            // Rect takes (left, top, width, height). GetScanArea below returns left, width, top,
            // height, hence the reordered expected tuple.
            areaSettings.SetScanArea(new System.Windows.Rect(0.3, 0.2, 0.4, 0.5));
            var settings = new AutoContrastBrightnessSettings { AutoContrastBrightnessType = AutoContrastBrightnessType.UseServerACB };
            settings.ReducedAreaSettings.Use = true;

            Assert.Equal(AutofunctionResult.Ok, Rig.Run(rig.Create(AutofunctionsHelper.contrastBrightnessInfo.ClassName, settings), 1));

            areaSettings.GetScanArea(out double left, out double width, out double top, out double height);
            // Rounded to 9 decimals because the area makes a floating-point round trip.
            Assert.Equal((0.3, 0.4, 0.2, 0.5), (Math.Round(left, 9), Math.Round(width, 9), Math.Round(top, 9), Math.Round(height, 9)));
            Assert.NotEqual(0.6, rig.Microscope.Imaging.DetectorManager.GetAttachedDetector(BeamType.Electron, 1).Gain);
        }

        [Fact]
        public void LibraryAcbStretchesTheImageAndAbortRestoresTheLut()
        {
            var rig = new Rig();
            var source = rig.Microscope.Imaging.ImageDataSourceManager.GetImageDataSource(BeamType.Electron, 1);
            // A digital gain other than 1, so both the reset during the run and the restore on
            // abort are visible.
            source.LUT.DigitalGain = 1.7;
            var acb = rig.Create(AutofunctionsHelper.contrastBrightnessInfo.ClassName, new AutoContrastBrightnessSettings());

            Assert.Equal(AutofunctionResult.Ok, Rig.Run(acb, 1));
            Assert.Equal(1, source.LUT.DigitalGain);
            // An 8-bit grab whose minimum and maximum must lie near 0 and 255 once the image is
            // stretched.
            ImgStatistics.MinMax(ImgAdornedTypeConvertor.CreateFrom(source.GetImage(0, 1, 1, 8)), out float min, out float max);
            Assert.InRange(min, 5, 25);
            Assert.InRange(max, 230, 250);

            // Abort after a finished run still restores the LUT's digital gain to 1.7.
            acb.Abort();
            Assert.Equal(1.7, source.LUT.DigitalGain);
        }

        [Fact]
        public void PerDisplayResultsAreMerged()
        {
            var rig = new Rig();
            // One scripted library answer per display, with displays numbered from 1.
            AutofunctionResult Merge(params AutoFunctionResult[] results)
            {
                var library = new ScriptedFunction(new AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_VolumeScope.Settings.AutoContrastBrightnessSettings(), results);
                var acb = new AutoContrastBrightness(rig.Microscope, library);
                return acb.Start(1, Enumerable.Range(1, results.Length).ToList(), BeamType.Electron, false);
            }

            Assert.Equal(AutofunctionResult.Ok, Merge(AutoFunctionResult.OK, AutoFunctionResult.OK));
            // A single FAILED makes the merged result Failed, even when a later display is OK.
            Assert.Equal(AutofunctionResult.Failed, Merge(AutoFunctionResult.OK, AutoFunctionResult.FAILED, AutoFunctionResult.OK));
            // ABORTED on any display maps to UserCanceled.
            Assert.Equal(AutofunctionResult.UserCanceled, Merge(AutoFunctionResult.OK, AutoFunctionResult.ABORTED));
        }
    }

    public class FocusTests
    {
        /// <summary>
        /// The volume-scope focus is tested in both modes, the maps focus only with Off.
        /// </summary>
        [Theory]
        [InlineData("AutoFocus_VolumeScope", AutoFunctionsFocusOption.FocusCalibrationOff)]
        [InlineData("AutoFocus_VolumeScope", AutoFunctionsFocusOption.Off)]
        [InlineData("AutoFocus_Maps", AutoFunctionsFocusOption.Off)]
        public void ServerAndLibraryFocusBringTheWorkingDistanceNearer(string className, AutoFunctionsFocusOption mode)
        {
            var rig = new Rig();
            double before = rig.DefocusError;

            var result = Rig.Run(rig.Create(className, new AutoFocusSettings { CurrentAutoFunctionsFocusMode = mode }), 1);

            Assert.Equal(AutofunctionResult.Ok, result);
            // The working-distance error must shrink by more than a factor of 1.4.
            Assert.True(rig.DefocusError < before / 1.4, $"{rig.DefocusError} not nearer than {before}");
        }
    }

    public class StigmatorTests
    {
        [Theory]
        [InlineData(StigmatorType.LIBRARY, null)]
        [InlineData(StigmatorType.CUSTOM, "xEnd_FFT.png")]
        [InlineData(StigmatorType.CUSTOM_ROBUST, null)]
        [InlineData(StigmatorType.SAMPLING, "xeval.csv")]
        public void EachStrategyBringsTheStigmatorNearerAndRestoresTheBeamShift(StigmatorType type, string diagnosticFile)
        {
            var rig = new Rig();
            // Injected as DoSpiralSampling, as the factory test shows.
            rig.SettingsService.Settings.AligningSettings.Stigmator_DoSampling = true;
            var beamShift = rig.Microscope.Beams.ElectronBeam.BeamShift;
            // A non-zero beam shift, so the test can show each strategy puts it back exactly.
            beamShift.TargetValue = new Point<Length>(new Length(1e-7), new Length(-2e-7));
            double before = rig.StigmatorError;

            var result = Rig.Run(rig.Create(AutofunctionsHelper.stigmatorInfo.ClassName, new StigmatorSettings { StigmatorType = type }), 1);

            Assert.Equal(AutofunctionResult.Ok, result);
            Assert.True(rig.StigmatorError < before / 2, $"{rig.StigmatorError} not nearer than {before}");
            Assert.Equal((1e-7, -2e-7), (beamShift.TargetValue.X.Value, beamShift.TargetValue.Y.Value));
            // Only CUSTOM and SAMPLING are expected to write a diagnostic file.
            if (diagnosticFile != null)
                Assert.True(File.Exists(Path.Combine(rig.Dir, diagnosticFile)), diagnosticFile);
            if (type == StigmatorType.SAMPLING)
                Assert.True(File.Exists(Path.Combine(rig.Dir, "b_0001.png")));
        }

        [Fact]
        public void ReducedAreaIsShrunkIntoTheBeamShiftCircleAndCentredOnATileset()
        {
            var rig = new Rig();
            var library = new ScriptedFunction(new AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Settings.AutoStigmatorSettings(), AutoFunctionResult.OK);
            var stigmator = new Stigmator(rig.Microscope, library);
            stigmator.Settings.StigmatorType = StigmatorType.LIBRARY;
            // Left 0.1 and right 0.35 (see the last assert), top 0.2 and bottom 0.49: 0.25 wide,
            // 0.29 tall, and off centre.
            stigmator.Settings.ReducedAreaLocation = new ReducedAreaLocation(0.1, 0.2, 0.35, 0.49);

            Assert.Equal(AutofunctionResult.Ok, stigmator.Start(1, new List<int> { 1 }, BeamType.Electron, true));

            var area = ((IAutoStigmatorSettings)library.Settings).ReducedAreaLocation;
            // The library receives a square centred on the frame. Its side, 256/√2 ≈ 181 of 1024,
            // is the side of a square inscribed in a circle 256 across.
            Assert.Equal(0.5, (area.Left + area.Right) / 2, 9);
            Assert.Equal(0.5, (area.Top + area.Bottom) / 2, 9);
            Assert.Equal(256 / Math.Sqrt(2), area.Width * 1024, 0);
            // The caller's settings keep their own area; only the library's copy is changed.
            Assert.Equal((0.1, 0.35), (stigmator.Settings.ReducedAreaLocation.Left, stigmator.Settings.ReducedAreaLocation.Right));
        }

        [Fact]
        public void CompensationIsUndoneOnceOnTheSelectedBeamAndTheRobustResultIsKept()
        {
            var rig = new Rig();
            var beams = rig.Microscope.Beams;
            // Different shifts on the two beams show which one the compensation was undone on.
            beams.ElectronBeam.BeamShift.TargetValue = new Point<Length>(new Length(1e-7), new Length(0));
            beams[BeamType.Ion].BeamShift.TargetValue = new Point<Length>(new Length(0), new Length(2e-7));
            var library = new ScriptedFunction(new AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Settings.AutoStigmatorSettings(), AutoFunctionResult.OK);
            var stigmator = new Stigmator(rig.Microscope, library);
            stigmator.Settings.StigmatorType = StigmatorType.LIBRARY;
            stigmator.Settings.BeamType = BeamType.Ion;

            Assert.Equal(AutofunctionResult.Ok, stigmator.Start(1, new List<int> { 1 }, BeamType.Ion, false));
            // The ion beam is back at its own shift, and the electron beam was never touched.
            Assert.Equal((0, 2e-7), (beams[BeamType.Ion].BeamShift.TargetValue.X.Value, beams[BeamType.Ion].BeamShift.TargetValue.Y.Value));
            Assert.Equal(1e-7, beams.ElectronBeam.BeamShift.TargetValue.X.Value);

            // an area far off the centre of a wide field needs the stage; an abort during the run moves it back once
            beams.ElectronBeam.HorizontalFieldWidth.TargetValue = new Length(100e-6);
            Position before = rig.Microscope.Positioning.GetPosition(PositioningCoordinateSystem.Specimen);
            library = new ScriptedFunction(new AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Settings.AutoStigmatorSettings(), AutoFunctionResult.OK)
            {
                Results = new[] { new StigmatorOngEtAlResult { Starting_sharpness = 100, Ending_sharpness = 50, NumberOfIterationPerformed = 2, MaxNumberOfIterationPerformed = 6 } },
            };
            stigmator = new Stigmator(rig.Microscope, library);
            // The abort arrives while the library is running.
            library.OnStart = () => stigmator.Abort();
            stigmator.Settings.StigmatorType = StigmatorType.CUSTOM_ROBUST;
            stigmator.Settings.ReducedAreaLocation = new ReducedAreaLocation(0.1, 0.1, 0.35, 0.39);

            // Sharpness fell from 100 to 50, and Start returns the FAILED of that robust run, not
            // a cancel.
            Assert.Equal(AutofunctionResult.FAILED, stigmator.Start(1, new List<int> { 1 }, BeamType.Electron, true));
            Position after = rig.Microscope.Positioning.GetPosition(PositioningCoordinateSystem.Specimen);
            // The stage moved for the off-centre area and must end exactly where it started.
            Assert.Equal((before.X.Value, before.Y.Value), (after.X.Value, after.Y.Value));
        }

        [Fact]
        public void SamplingAbortedOutsideAConvergenceStopsAsAbortAndRestoresTheScan()
        {
            var rig = new Rig();
            SDBTool.SDB.Initialize(rig.Microscope);
            var source = rig.Microscope.Imaging.ImageDataSourceManager.GetImageDataSource(BeamType.Electron, 1);
            var scanBefore = source.ReadCurrentScanSettings();
            var sampling = new tstMEA.TestStigmatorSampling();
            sampling.SetParameters(new StigmatorSettings(), 1, tstMEA.BeamType.Electron);
            sampling.SetDiagnosticsDir(rig.Dir);

            // Aborted before Execute, so no convergence is under way.
            sampling.Abort();

            Assert.Equal(AutofunctionResult.Abort, sampling.Execute());
            var scanAfter = source.ReadCurrentScanSettings();
            Assert.Equal((scanBefore.ScanMode, scanBefore.ScanResolution, scanBefore.ReducedArea), (scanAfter.ScanMode, scanAfter.ScanResolution, scanAfter.ReducedArea));
        }

        [Fact]
        public void TooSmallAndNotSquareAreaFailsAndRestoresTheMicroscope()
        {
            var rig = new Rig();
            var beam = rig.Microscope.Beams.ElectronBeam;
            beam.ScanRotation.TargetValue = new Angle(10, AngleUnit.Degree);
            var source = rig.Microscope.Imaging.ImageDataSourceManager.GetImageDataSource(BeamType.Electron, 1);
            var scanBefore = source.ReadCurrentScanSettings();
            // Only 0.05 wide against 0.1 tall: too small and not square, so the run fails.
            var settings = new StigmatorSettings { StigmatorType = StigmatorType.CUSTOM, ReducedAreaLocation = new ReducedAreaLocation(0.45, 0.45, 0.5, 0.55) };

            var result = Rig.Run(rig.Create(AutofunctionsHelper.stigmatorInfo.ClassName, settings), 1);

            Assert.Equal(AutofunctionResult.Failed, result);
            var scanAfter = source.ReadCurrentScanSettings();
            Assert.Equal((scanBefore.ScanMode, scanBefore.ScanResolution, scanBefore.ReducedArea), (scanAfter.ScanMode, scanAfter.ScanResolution, scanAfter.ReducedArea));
            // Rotation, working distance and stigmator must be back at the values before the run.
            Assert.Equal(10, beam.ScanRotation.TargetValue.GetValue(AngleUnit.Degree), 9);
            Assert.Equal(4e-3, beam.WorkingDistance.TargetValue.Value, 12);
            Assert.Equal(0, ((System.Windows.Point)beam.Stigmator.TargetValue).X);
        }

        [Fact]
        public void CustomRunOnTheIonBeamStepsAndRestoresOnlyItsWorkingDistance()
        {
            var rig = new Rig();
            var beams = rig.Microscope.Beams;
            // 5 mm on the ion beam, distinct from the electron beam's 4 mm, so a restore onto the
            // wrong beam would show.
            beams[BeamType.Ion].WorkingDistance.TargetValue = new Length(5e-3);
            var settings = new StigmatorSettings { StigmatorType = StigmatorType.CUSTOM };

            // The result is ignored; only the working distances are checked.
            rig.Create(AutofunctionsHelper.stigmatorInfo.ClassName, settings).Start(1, new List<int> { 1 }, BeamType.Ion, false);

            Assert.Equal(5e-3, beams[BeamType.Ion].WorkingDistance.TargetValue.Value, 6);
            Assert.Equal(4e-3, beams.ElectronBeam.WorkingDistance.TargetValue.Value, 12);
        }

        [Fact]
        public void ZoomingOutAndInFollowsTheRunResults()
        {
            var rig = new Rig();
            SDBTool.SDB.Initialize(rig.Microscope);
            var hfw = rig.Microscope.Beams.ElectronBeam.HorizontalFieldWidth;
            // Every scripted run allows at most 6 iterations.
            StigmatorOngEtAlResult Run(double start, double end, int iterations) =>
                new StigmatorOngEtAlResult { Starting_sharpness = start, Ending_sharpness = end, NumberOfIterationPerformed = iterations, MaxNumberOfIterationPerformed = 6 };
            void Zoom(AutofunctionResult expected, double[] expectedFields, params (AutoFunctionResult, StigmatorOngEtAlResult)[] runs)
            {
                var fields = new List<double>();
                var function = new ScriptedFunction(null, runs.Select(r => r.Item1).ToArray())
                {
                    Results = runs.Select(r => r.Item2).ToArray(),
                    OnStart = () => fields.Add(hfw.TargetValue / 20e-6),
                };
                Assert.Equal(expected, new StigmatorZooming().Do_AutoStigmator_OngEtAl_MoreRobustly(function, 1, BeamType.Electron, 5));
                Assert.Equal(expectedFields, fields);
                // Whatever the path, the field width ends at 20 µm.
                Assert.Equal(20e-6, hfw.TargetValue.Value, 12);
            }

            // Sharpness rose, so one run at the start field suffices.
            Zoom(AutofunctionResult.OK, new[] { 1.0 }, (AutoFunctionResult.OK, Run(100, 150, 2)));
            // Sharpness fell: FAILED with no zooming.
            Zoom(AutofunctionResult.FAILED, new[] { 1.0 }, (AutoFunctionResult.OK, Run(100, 50, 2)));
            Zoom(AutofunctionResult.ABORTED, new[] { 1.0 }, (AutoFunctionResult.ABORTED, Run(100, 100, 2)));
            // no gain at the start: zoom out to twice the field, where it works, then back in
            Zoom(AutofunctionResult.OK, new[] { 1.0, 2.0, 1.0 },
                (AutoFunctionResult.OK, Run(100, 100, 6)), (AutoFunctionResult.OK, Run(100, 130, 3)), (AutoFunctionResult.OK, Run(100, 120, 3)));
            // works at three times the field: zoom in step by step, each step good, back to the start
            Zoom(AutofunctionResult.OK, new[] { 1.0, 2.0, 3.0, 2.0, 1.0 }, (AutoFunctionResult.OK, Run(100, 100, 6)), (AutoFunctionResult.OK, Run(100, 100, 6)),
                (AutoFunctionResult.OK, Run(100, 130, 3)), (AutoFunctionResult.OK, Run(100, 120, 3)), (AutoFunctionResult.OK, Run(100, 110, 3)));
        }
    }

    public class AdapterTests
    {
        [Fact]
        public void AdapterForwardsProgressResultAbortAndResultData()
        {
            var microscope = new Microscope();
            var function = new AutoFunctionLibrary(microscope, microscope, "").CreateAutoFunction(AutofunctionsHelper.stigmatorInfo.ClassName);
            var adapter = new AutofunctionAdapter(function);
            var progress = new List<double>();
            adapter.ProgressChanged += (s, e) => progress.Add(e.Progress);

            Assert.Equal(AutofunctionResult.Ok, adapter.Start(1, new List<int> { 1 }, BeamType.Electron, false));
            // Progress ends at 1.0 after several reports.
            Assert.Equal(1.0, progress.Last());
            Assert.True(progress.Count > 2);
            var data = Assert.IsType<StigmatorOngEtAlResult>(adapter.GetResultData());
            Assert.True(data.Ending_sharpness > data.Starting_sharpness);

            ((IAutoStigmatorSettings)adapter.Settings).ReducedAreaLocation.Left = 0.01;
            adapter.ResetSettings();
            // ResetSettings brings Left back to 0.375.
            Assert.Equal(0.375, ((IAutoStigmatorSettings)adapter.Settings).ReducedAreaLocation.Left);

            // Aborts on the first positive progress of the next run. The earlier handler keeps
            // recording.
            adapter.ProgressChanged += (s, e) => { if (e.Progress > 0) adapter.Abort(); };
            Assert.Equal(AutofunctionResult.UserCanceled, adapter.Start(1, new List<int> { 1 }, BeamType.Electron, false));
        }
    }

    /// <summary>A library function that answers the given results in turn, for the plug-in's decisions on them.</summary>
    internal class ScriptedFunction : IAutoFunction
    {
        /// <summary>
        /// Answers are used in order. A Start beyond the last answer throws
        /// IndexOutOfRangeException.
        /// </summary>
        private readonly AutoFunctionResult[] answers;
        private int run;

        public ScriptedFunction(ISettings settings, params AutoFunctionResult[] answers)
        {
            Settings = settings;
            this.answers = answers;
        }

        public StigmatorOngEtAlResult[] Results { get; set; }
        public Action OnStart { get; set; }
        public double Progress { get; set; }
        public ISettings Settings { get; }
        public event EventHandler<ProgressEventArgs> ProgressChanged;

        public AutoFunctionResult Start(int quadIndex)
        {
            // OnStart runs first, so an abort raised from it lands while the run is in progress.
            OnStart?.Invoke();
            ProgressChanged?.Invoke(this, new ProgressEventArgs(1));
            // The first call answers answers[0].
            return answers[run++];
        }

        /// <summary>
        /// Abort is ignored; the caller sees only the scripted answer.
        /// </summary>
        public void Abort()
        {
        }

        public void ResetSettings()
        {
        }

        /// <summary>
        /// The result for the latest Start. Before any Start, index −1 throws unless Results is
        /// null.
        /// </summary>
        public object GetResultData() => Results?[run - 1];
    }
}
