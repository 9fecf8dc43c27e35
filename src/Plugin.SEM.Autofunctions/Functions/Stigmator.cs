/*
 * Runs one automatic stigmation pass, picking by StigmatorType a library autofunction, a custom
 * Ong et al. routine, a zooming wrapper around the library routine, or a sampling job. Start works
 * on a copy of the settings. It shrinks the reduced area (RA), turns the offset of the RA centre
 * from the frame centre into a beam shift (or a stage move when that shift is beyond the limits),
 * applies it, runs the chosen routine and then restores the original beam shift. The
 * neededCompensation fields and originalBeamshift carry this move from
 * ComputeReducedAreaMoveAndGetNewOne to ApplyReducedAreaMoveIfNeeded, so the compute step must run
 * first.
 */
namespace Plugin.SEM.Autofunctions.Stigmator
{
    using System;
    using System.Collections.Generic;

    using AutoFunctionLibrarySem.Interfaces;
    using AutoFunctionLibrarySem.Interfaces.Settings;
    using AutoFunctionLibrarySem.Interfaces.Structures;

    using Rendario.Common.Metadata;

    using Maps.LoggingService;

    using Plugin.SEM.Infrastructure;
    using Plugin.SEM.Interfaces;
    using Plugin.SEM.Interfaces.DataStructures;
    using Plugin.SEM.Interfaces.Enums;
    using Plugin.SEM.Plugins;

    using SDBTool;

    using XTCopied;

    using tstMEA;

    using BeamType = Rendario.Common.Metadata.BeamType;
    using Convert = SDBTool.Convert;
    using DoubleXY = tstMEA.DoubleXY;

    public class Stigmator : Autofunction<StigmatorSettings>
    {
        /// <summary>
        /// Library autofunction, run directly for LIBRARY and handed to StigmatorZooming for
        /// CUSTOM_ROBUST; Start copies the prepared settings into it before each run.
        /// </summary>
        private readonly IAutoFunction afLibStigmator;

        /// <summary>
        /// This and the next two job fields are non-null only while their Do_ method runs, because
        /// each finally block clears them; Abort's null-conditional calls then do nothing outside a
        /// run.
        /// </summary>
        private TestStigmatorSampling samplingStigmatorJob;

        private StigmatorOngEtAl customStigmator_af;

        private StigmatorZooming zoomingStigmator_af;

        /// <summary>
        /// Beam shift set while the routine runs: the original shift plus the RA offset on a
        /// tileset, otherwise the original shift itself.
        /// </summary>
        private DoubleXY neededCompensation;

        /// <summary>
        /// Stage move used instead of neededCompensation when either axis of neededCompensation
        /// exceeds the beam-shift limits; it is zero when not on a tileset.
        /// </summary>
        private DoubleXY neededCompensation_stage;

        /// <summary>
        /// Beam shift read at the start of each run and written back once the routine has finished
        /// or been aborted.
        /// </summary>
        private DoubleXY originalBeamshift;

        private readonly Rendario.Applications.SAL.IMicroscope salMicroscope;


        public Stigmator(Rendario.Applications.SAL.IMicroscope salMicroscope, IAutoFunction afLibStigmator)
            : base(salMicroscope)
        {
            this.afLibStigmator = afLibStigmator;
            this.salMicroscope = salMicroscope;

            // SDB is initialized here, before any Start, because every beam-shift, HFV and stage
            // call below goes through it.
            SDB.Initialize(salMicroscope);

            this.ResetSettings();
        }

        public override void ResetSettings()
        {
            this.Settings = new StigmatorSettings();
        }

        public override AutofunctionResult Start(int referenceDisplayIndex, IList<int> selectedDisplays, BeamType beamType, bool runsOnTileset)
        {
            AutofunctionResult result = (AutofunctionResult)9999;

            // prepare settings - make copy, since we may modify
            StigmatorSettings settings = new StigmatorSettings();
            // this.Settings stays as it is and is still what the switch below reads StigmatorType
            // from.
            settings.CopyFrom(this.Settings);

            // Shrinks the RA about its centre before the move is computed, so the move is based on
            // the reduced area.
            IReducedAreaLocation raOriginal = AlterRaToAlwaysFallWithinCircle(settings);

            // here correct RA is need, since the risk that RA is outside of beam-shift limits is impossible
            IReducedAreaLocation ra = this.ComputeReducedAreaMoveAndGetNewOne(runsOnTileset, raOriginal, settings.Resolution);

            // in stigmator settings, legacy values are used, but in AF library we prepared for RA drift by abmitting a new floating-point RA
            if (this.ApplyReducedAreaMoveIfNeeded(true) && runsOnTileset)
            {
                // ApplyReducedAreaMoveIfNeeded(true) is the left operand, so it runs whether or
                // not runsOnTileset is set; the moved RA replaces the copy's RA only when the move
                // was handled and a tileset is used.
                settings.ReducedAreaLocation = ra;
            }

            // now go for
            switch (this.Settings.StigmatorType)
            {
                case StigmatorType.LIBRARY:
                    this.afLibStigmator.Settings.CopyFrom(settings);
                    result = (AutofunctionResult)this.afLibStigmator.Start(referenceDisplayIndex);
                    break;

                case StigmatorType.CUSTOM:
                    result = this.Do_AutoStigmator_OngEtAl_CustomImplementation(settings, referenceDisplayIndex, beamType);
                    break;

                case StigmatorType.CUSTOM_ROBUST:
                    // The zooming wrapper reruns this library object, so it needs the same
                    // prepared settings as the LIBRARY branch.
                    this.afLibStigmator.Settings.CopyFrom(settings);
                    result = this.Do_AutoStigmator_OngEtAl_MoreRobustly(this.afLibStigmator, referenceDisplayIndex, beamType);
                    break;

                case StigmatorType.SAMPLING:
                    result = this.Do_SamplingStigmator(settings, referenceDisplayIndex, beamType);
                    break;

                // An unknown StigmatorType runs nothing, and result keeps its initial value.
                default:
                    break;
            }

            // back to the original beam shift
            this.ApplyReducedAreaMoveIfNeeded(false);

            return result;
        }

        /// <summary>
        /// RA always falls into square enclosed within circle, that comes from edges of maximum
        /// beam drift distances.
        /// NB: assumption: beamshifx are equal in both direction - as Speedy's count
        /// </summary>
        private static IReducedAreaLocation AlterRaToAlwaysFallWithinCircle(StigmatorSettings settings)
        {
            // Worked example at 1000x1000 pixels with an RA 0.4 wide and 0.2 high: the sides are
            // 400 and 200, the fractions are 2/3 and 1/3, radiusSquare is 200² = 40000, the circle
            // sides are about 163.3 and 115.5, the width shrinks by 0.2367 and the height by
            // 0.0845, and the new RA is about 0.163 by 0.115.
            IReducedAreaLocation ra = settings.ReducedAreaLocation;

            // side lengths, not diagonal
            double raWidth_m = ra.Width * settings.Resolution.Width;
            double raHeight_m = ra.Height * settings.Resolution.Height;

            // percentual fraction
            double widthPercentual = raWidth_m / (raWidth_m + raHeight_m);
            // The two fractions add up to 1, so the new sides satisfy w² + h² = radiusSquare: the
            // new diagonal equals the shorter original side, and the aspect split follows the old
            // sides. If both sides are zero, these divisions are 0/0 and give NaN.
            double heightPercentual = raHeight_m / (raWidth_m + raHeight_m);

            // side lengths in circle
            double radiusSquare_m = Math.Pow(Math.Min(raWidth_m, raHeight_m), 2);

            // width and height in circle...
            double w_circle_m = Math.Sqrt(radiusSquare_m * widthPercentual);
            double h_circle_m = Math.Sqrt(radiusSquare_m * heightPercentual);

            // half widths and heights of the reduced areas
            double halfWidthChange_pix = ((raWidth_m - w_circle_m) / settings.Resolution.Width);
            // Dividing by the resolution turns the pixel reduction back into a fraction of the
            // frame, the same unit as Left, Right, Top and Bottom.
            double halfHeightChange_pix = ((raHeight_m - h_circle_m) / settings.Resolution.Height);

            // Half the reduction comes off each edge, so the RA centre does not move.
            ra.Left = ra.Left + halfWidthChange_pix / 2;
            ra.Right = ra.Right - halfWidthChange_pix / 2;
            ra.Top = ra.Top + halfHeightChange_pix / 2;
            ra.Bottom = ra.Bottom - halfHeightChange_pix / 2;

            return ra;
        }

        public override void Abort()
        {
            // Only the job that matches the current StigmatorType is aborted; the beam shift is
            // then restored as at the end of Start.
            switch (this.Settings.StigmatorType)
            {
                case StigmatorType.LIBRARY:
                    this.afLibStigmator?.Abort();
                    break;

                case StigmatorType.CUSTOM:
                    this.customStigmator_af?.Abort();
                    break;

                case StigmatorType.CUSTOM_ROBUST:
                    this.zoomingStigmator_af?.Abort();
                    break;

                case StigmatorType.SAMPLING:
                    this.samplingStigmatorJob?.Abort();
                    break;

                default:
                    break;
            }

            // back to the original beam shift
            this.ApplyReducedAreaMoveIfNeeded(false);
        }

        /// <summary>
        /// Result comes from the job's Execute. An AbortException maps to ABORTED and any other
        /// exception to FAILED.
        /// </summary>
        private AutofunctionResult Do_SamplingStigmator(IStigmatorSettings afSettings, int quad, BeamType beamType)
        {
            AutofunctionResult result = (AutofunctionResult)9999;

            try
            {
                // Kept in a field so that Abort, called while Execute runs, can reach this job.
                samplingStigmatorJob = new TestStigmatorSampling();

                samplingStigmatorJob.SetParameters(afSettings, quad, Convert.FromSal(beamType));
                samplingStigmatorJob.SetDiagnosticsDir(Settings.DiagnosticDir);

                result = samplingStigmatorJob.Execute();
            }
            catch (AbortException e)
            {
                Log.Error(this, "Abortion sampling stigmator", e);
                result = AutofunctionResult.ABORTED;
            }
            catch (Exception e)
            {
                Log.Error(this, "other exception on sampling stigmator", e);
                result = AutofunctionResult.FAILED;
            }
            finally
            {
                samplingStigmatorJob = null;
            }

            return result;
        }

        /// <summary>
        /// Copies the timing, RA and resolution into the custom routine's own settings types, then
        /// runs it with the diagnostic directory, converted beam type and quadrant.
        /// </summary>
        private AutofunctionResult Do_AutoStigmator_OngEtAl_CustomImplementation(IAutoStigmatorSettings par, int quad, BeamType beamType)
        {
            AutofunctionResult result = (AutofunctionResult)9999;

            try
            {
                customStigmator_af = new StigmatorOngEtAl();

                StigmatorOngEtAlSettings set = new StigmatorOngEtAlSettings();

                set.DwellTime = par.DwellTime;
                set.LineIntegration = par.LineIntegration;
                set.FrameCount = par.FrameCount;

                // Rect is filled as left, top, right, bottom, taken straight from the copy's
                // edges.
                set.ReducedAreaLocation = new tstMEA.Rect(
                                                        par.ReducedAreaLocation.Left,
                                                        par.ReducedAreaLocation.Top,
                                                        par.ReducedAreaLocation.Right,
                                                        par.ReducedAreaLocation.Bottom);

                set.Resolution = new tstMEA.Resolution(par.Resolution.Width, par.Resolution.Height);

                string diagnosticDir = Settings.DiagnosticDir;

                customStigmator_af.Execute(set, diagnosticDir, Convert.FromSal(beamType), quad);

                // OK means only that Execute returned without throwing; no result data is checked.
                result = AutofunctionResult.OK;
            }
            catch (AbortException e)
            {
                Log.Error(this, "Abortion custom stigmator", e);
                result = AutofunctionResult.ABORTED;
            }
            catch (Exception e)
            {
                Log.Error(this, "other exception on custom stigmator", e);
                result = AutofunctionResult.FAILED;
            }
            finally
            {
                customStigmator_af = null;
            }

            return result;
        }

        /// <summary>
        /// Delegates to StigmatorZooming, passing the tolerance that stops it from zooming out
        /// after a large loss in sharpness, and maps its exceptions as the other Do_ methods do.
        /// </summary>
        private AutofunctionResult Do_AutoStigmator_OngEtAl_MoreRobustly(IAutoFunction af, int quad, BeamType beamType)
        {
            AutofunctionResult result = (AutofunctionResult)9999;

            try
            {
                zoomingStigmator_af = new StigmatorZooming();

                result = zoomingStigmator_af.Do_AutoStigmator_OngEtAl_MoreRobustly(af, quad, beamType, Settings.PercentualToleranceToAvoidOutZooming);
            }
            catch (AbortException e)
            {
                Log.Error(this, "Abortion zooming stigmator", e);
                result = AutofunctionResult.ABORTED;
            }
            catch (Exception e)
            {
                Log.Error(this, "other exception on zooming stigmator", e);
                result = AutofunctionResult.FAILED;
            }
            finally
            {
                zoomingStigmator_af = null;
            }

            return result;
        }

        private IReducedAreaLocation ComputeReducedAreaMoveAndGetNewOne(
            bool runsOnTileset,
            IReducedAreaLocation reducedArea,
            IImageResolution resolution)
        {
            // RA centre in frame fractions. The frame centre is 0.5, 0.5, as the beam-shift deltas
            // below assume.
            Pair<double> targetRAPos = new Pair<double>(
                                            (reducedArea.Right - reducedArea.Left) / 2 + reducedArea.Left,
                                            (reducedArea.Bottom - reducedArea.Top) / 2 + reducedArea.Top);

            double hfw = SDB.GetHFV(Convert.FromSal(this.Settings.BeamType));
            // Vertical field width comes from the aspect ratio, for example 100 µm × 768 / 1024 =
            // 75 µm.
            double vfw = hfw / resolution.Width * resolution.Height;

            // For an RA centred at (0.7, 0.4) this gives (-0.2, -0.1), which becomes (-20 µm, -7.5
            // µm) at a field of 100 µm by 75 µm; X is negated but Y is not.
            BeamShiftXYCorrection beamShiftScanDims = new BeamShiftXYCorrection((0.5 - targetRAPos.X), (targetRAPos.Y - 0.5));

            BeamShiftXYCorrection beamShiftPhysicalDims = new BeamShiftXYCorrection(beamShiftScanDims.DeltaX * hfw, beamShiftScanDims.DeltaY * vfw);

            // used by "SAMPLING" type of stigmator => operations correct => valuable for diagnostic (no other uses)
            originalBeamshift = SDB.GetBeamShift(Convert.FromSal(this.Settings.BeamType));
            // The RA offset is added to the current beam shift, so the total shift is absolute and
            // not relative.
            BeamShiftXYCorrection originalBeamShiftOnQuad = new BeamShiftXYCorrection(originalBeamshift.X, originalBeamshift.Y);
            BeamShiftXYCorrection bsOnQuadWithRASet = originalBeamShiftOnQuad + beamShiftPhysicalDims;

            // stigmator-functions worked fine with settings on quad
            double scanRotDeg = SDB.GetScanRotationDeg(Convert.FromSal(this.Settings.BeamType));
            // Same total shift expressed as a stage move, rotated by the current scan rotation; it
            // is used only when the beam shift would be beyond its limits.
            StageXYCorrection stageCorrection = bsOnQuadWithRASet.ToStage(scanRotDeg);

            // different cases: first: no RA was moved:
            if (!runsOnTileset)
            {
                // keeps originalBeamshift
                this.neededCompensation = originalBeamshift;
                // Applying this later writes the current beam shift back, so off a tileset the
                // beam stays where it was and the stage does not move.
                this.neededCompensation_stage = new DoubleXY();
            }
            else
            {
                // Example: a centre at (0.7, 0.4) gives the returned RA an offset of (-0.2, +0.1),
                // so its centre lands on (0.5, 0.5), where the beam shift has moved the area.
                this.neededCompensation = new DoubleXY(bsOnQuadWithRASet.DeltaX, bsOnQuadWithRASet.DeltaY);
                this.neededCompensation_stage = new DoubleXY(stageCorrection.DeltaX, stageCorrection.DeltaY);
            }

            // NB!!! keeps track about RA improvement/move - most important improvement of this functionality is here
            DoubleXY newSpeedySettings = new DoubleXY(beamShiftScanDims.DeltaX, -beamShiftScanDims.DeltaY);

            // it returns "fresh new" Left, Right, Top, Bottom
            return new AutoFunctionLibrarySem.Infrastructure.Structures.ReducedAreaLocation(
                reducedArea.Left + newSpeedySettings.X,
                reducedArea.Top + newSpeedySettings.Y,
                reducedArea.Right + newSpeedySettings.X,
                reducedArea.Bottom + newSpeedySettings.Y);
        }

        /// <summary>
        /// Returns false without touching the microscope when KeepScanrotation is set and the type
        /// is LIBRARY; otherwise it applies or undoes the move and returns true, which Start uses
        /// to decide whether the moved RA is used.
        /// </summary>
        private bool ApplyReducedAreaMoveIfNeeded(bool apply)
        {
            DoubleXY beamShiftLimits = SDB.GetBeamShiftLimits(Convert.FromSal(this.Settings.BeamType));

            // NB: Functionality of applying computed beamshift back and forth...
            if (Settings.KeepScanrotation && this.Settings.StigmatorType == StigmatorType.LIBRARY)
            {
            }
            else
            {
                if (apply)
                {
                    // Either axis beyond its limit sends the whole move to the stage.
                    if (Math.Abs(neededCompensation.X) > beamShiftLimits.X || Math.Abs(neededCompensation.Y) > beamShiftLimits.Y)
                    {
                        SDB.MoveRelative(neededCompensation_stage);
                        // The stage carries the full offset, so the beam shift is zeroed instead
                        // of being set.
                        SDB.SetBeamShift(new DoubleXY(), Convert.FromSal(Settings.BeamType));
                    }
                    else
                    {
                        SDB.SetBeamShift(neededCompensation, Convert.FromSal(Settings.BeamType));
                    }
                }
                else
                {
                    // Uses the same limit test as the apply branch, so the undo takes the path
                    // that the apply took.
                    if (Math.Abs(neededCompensation.X) > beamShiftLimits.X || Math.Abs(neededCompensation.Y) > beamShiftLimits.Y)
                    {
                        SDB.MoveRelative(-neededCompensation_stage);
                        // Zeroing the stage offset means a second restore, such as Abort followed
                        // by the end of Start, moves the stage by zero.
                        this.neededCompensation_stage = new DoubleXY();

                        SDB.SetBeamShift(this.originalBeamshift, Convert.FromSal(this.Settings.BeamType));
                    }
                    else
                    {
                        SDB.SetBeamShift(this.originalBeamshift, Convert.FromSal(this.Settings.BeamType));
                    }
                }

                return true;
            }

            return false;
        }
    }
}
