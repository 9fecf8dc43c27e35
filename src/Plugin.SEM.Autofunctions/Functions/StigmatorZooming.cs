/*
 * Makes the Ong et al. stigmator autofunction more robust by changing the horizontal field width
 * (HFV). It runs the autofunction at 1, 2, 3 and 4 times the starting HFV (capped at the maximum)
 * until a run improves sharpness. It then steps back down through each smaller multiplier and
 * reruns at each. Every run is judged by the sharpness change read from the autofunction's result
 * data. An abort, or a loss bigger than the given tolerance, restores the starting HFV and ends
 * the search.
 */
namespace Plugin.SEM.Autofunctions.Stigmator
{
    using System;

    using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl;
    using AutoFunctionLibrarySem.Interfaces;
    using AutoFunctionLibrarySem.Interfaces.Types;

    using Rendario.Common.Metadata;

    using Maps.LoggingService;

    using Plugin.SEM.Interfaces.Enums;

    using SDBTool;

#pragma warning disable S1118 // Utility classes should not have public constructors

    public class StigmatorZooming
    {
        /// <summary>
        /// Flag that forces bad results in the autofunction for testing purposes.
        /// </summary>
        private readonly bool simulateBadResultsOfStigmatorAF = false;

        /// <summary>
        /// Autofunction object.
        /// </summary>
        private IAutoFunction af;

        /// <summary>
        /// Simulate (if YouAskFor) bad result on the of iteration.
        /// </summary>
        /// <param name="result">
        /// Result returned from autofunction.
        /// </param>
        /// <param name="iter">
        /// Number of iteration.
        /// </param>
        /// <param name="len">
        /// Total numberoff iterations.
        /// </param>
        /// <returns>
        /// </returns>
        private AutoFunctionResult SimulateBadResultOnZoomOut(AutoFunctionResult result, int iter, int len)
        {
            // simulateBadResultsOfStigmatorAF is readonly and false here, so the result passes
            // through unchanged.
            if (!this.simulateBadResultsOfStigmatorAF)
            {
                return result;
            }

            // Iterations run from 1 to len, so with four multipliers only iteration 3 keeps its
            // real result and every other one is forced to FAILED.
            if (iter != len - 1)
            {
                result = AutoFunctionResult.FAILED;
            }

            return result;
        }

        /// <summary>
        /// Simulate (if YouAskFor) bad result on the of iteration.
        /// </summary>
        /// <param name="result">
        /// Result returned from autofunction.
        /// </param>
        /// <param name="iter">
        /// Number of iteration.
        /// </param>
        /// <param name="len">
        /// Total numberoff iterations.
        /// </param>
        /// <returns>
        /// </returns>
        private AutoFunctionResult SimulateBadResultOnZoomIn(AutoFunctionResult result, int iter, int len)
        {
            if (!this.simulateBadResultsOfStigmatorAF)
            {
                return result;
            }

            // Forces FAILED on the last zoom-in step, the run back at the starting HFV.
            if (iter == 1)
            {
                result = AutoFunctionResult.FAILED;
            }

            return result;
        }

        /// <summary>
        /// Returns values about delta of sharpnes, num of iterations etc.
        /// which are needed to determine result of autofunction.
        /// </summary>
        /// <param name="af"></param>
        /// <returns>
        /// Structure which contais delta, absolute value of delta in percent,
        /// number of iteration and maximum number of iterations.
        /// </returns>
        private RecordAboutRun GetRecordAboutRun(IAutoFunction af)
        {
            // When there is no result data, these defaults (delta 0, 5 of 10 iterations) count as
            // neither an improvement nor a loss, so the caller carries on to the next HFV.
            RecordAboutRun record = new RecordAboutRun();

            StigmatorOngEtAlResult result = af.GetResultData() as StigmatorOngEtAlResult;
            if (result == null)
            {
                Log.Warning(this, "        Autofunction didn't return result data... suspected state.");
                return record;
            }

            record.delta = result.Ending_sharpness - result.Starting_sharpness;

            // Example: a start of 4 and an end of 3 give a delta of -1 and 100 × 1 / 5 = 20%; the
            // +1 keeps the denominator nonzero when the starting sharpness is 0.
            record.absDeltaPercent = 100.0 * Math.Abs(record.delta)
                                    / (Math.Abs(result.Starting_sharpness) + 1);

            record.numiter = result.NumberOfIterationPerformed;
            record.maxnumiter = result.MaxNumberOfIterationPerformed;

            return record;
        }

        /// <summary>
        /// Run stigmmator until better quality (using some HFV (magnification level) multipliers).
        /// </summary>
        /// <param name="af">_ac_Autofunction_Stigmator_Ong object.</param>
        /// <param name="quad">
        /// Number of quadrant that should be reviewed.
        /// </param>
        /// <returns>
        /// False if outzooming stoped due to bad result otherwise True.
        /// </returns>
        public AutofunctionResult Do_AutoStigmator_OngEtAl_MoreRobustly(IAutoFunction af, int quad, BeamType beamType, double percentualToleranceToAvoidOutZooming)
        {
            // Stored so that Abort can stop the run in progress.
            this.af = af;
            Log.Info(this, "Starting 'Do_AutoStigmator_OngEtAl_MoreRobustly'");
            tstMEA.BeamType beam = SDBTool.Convert.FromSal(beamType);

            SDB.GetHFVLimits(out double minHfw, out double maxHfw, beam);

            // Every early return below sets this HFV back.
            double hfwWhenStarted = SDB.GetHFV(beam);

            double[] hfwMultipliers = new[] { 1.0, 2.0, 3.0, 4.0 };

            int iter = 1;
            for (iter = 1; iter <= hfwMultipliers.Length; ++iter)
            {
                double multiplier = hfwMultipliers[iter - 1];
                // Example: starting at 50 µm with a maximum of 120 µm gives 50, 100, 120 and 120
                // µm.
                double hfw = Math.Min(maxHfw, multiplier * hfwWhenStarted);

                SDB.SetHFV(hfw, beam);

                Log.Info(this, $"   Running Ongs' stigmator at HFV = {hfw * 1e6:F2} [um]   ({iter}.)");
                AutoFunctionResult result = af.Start(quad);
                RecordAboutRun record = this.GetRecordAboutRun(af);
                // Simulation changes only the result code and not record, so the checks on delta
                // below still use the real data.
                result = this.SimulateBadResultOnZoomOut(result, iter, hfwMultipliers.Length);

                // An improvement that stopped before the iteration limit counts as a good point,
                // so zooming out stops at this multiplier.
                if (result == AutoFunctionResult.OK
                    && record.delta > 0
                    && record.numiter < record.maxnumiter)
                {
                    // 1st iter - ok
                    Log.Info(this, $"      Better quality, improvement by {record.absDeltaPercent:0.0}%. Autofunction stopped in internal iteration {record.numiter}/{record.maxnumiter}");
                    Log.Info(this, $"      We are probably in good point.");
                    break;
                }
                else if (result == AutoFunctionResult.OK
                         && record.delta > 0
                         && (record.maxnumiter == record.numiter))
                {
                    // just 1 internal hop from the AF => try again and afterwards decide:
                    Log.Info(this, $"      Better quality, improvement by {record.absDeltaPercent:0.0}%. But max. number of iterations reached ({record.numiter}/{record.maxnumiter}). Lets' do one more Run!");
                    // The limit was reached, so the autofunction runs once more at the same HFV.
                    // OK or FAILED ends zooming out; any other result goes on to the checks below.
                    result = af.Start(quad);
                    record = this.GetRecordAboutRun(af);
                    if (result == AutoFunctionResult.OK)
                    {
                        Log.Info(this, $"      Second run is better.");
                        break;
                    }
                    else if (result == AutoFunctionResult.FAILED)
                    {
                        Log.Info(this, $"      Second run not better.");
                        break;
                    }
                }

                if (result == AutoFunctionResult.ABORTED)
                {
                    SDB.SetHFV(hfwWhenStarted, beam);
                    return AutofunctionResult.ABORTED;
                }

                // Example: with a tolerance of 10, a 20% loss fails at once, while a 5% loss or no
                // change goes on to the next, larger HFV.
                if (record.delta < 0 && record.absDeltaPercent > percentualToleranceToAvoidOutZooming)
                {
                    Log.Warning(this, $"        Autofunction is working badly, at HFV = {hfw * 1e6:F2} [um].  Imagequality worse by {record.absDeltaPercent:0.0}%");
                    Log.Error(this, $"          No way to get good result...:(. I'm sorry.");
                    SDB.SetHFV(hfwWhenStarted, beam);
                    return AutofunctionResult.FAILED;
                }

                Log.Warning(this, $"    No good result ... Lets' try outzooming.");
            }

            // Only true when the loop never broke, that is, no multiplier gave a good run.
            if (iter > hfwMultipliers.Length)
            {
                Log.Error(this, $"        No way to get good result...:(. I'm sorry.");
                SDB.SetHFV(hfwWhenStarted, beam);
                return AutofunctionResult.FAILED;
            }

            // The starting HFV was already good, so nothing needs to be rerun at smaller fields.
            if (iter == 1)
            {
                Log.Info(this, $"        Looks good.");
                SDB.SetHFV(hfwWhenStarted, beam);
                return AutofunctionResult.OK;
            }

            iter--;

            // Example: a break at iteration 3 (3×) reruns at 2× and then at 1×. Improvements and
            // small losses both continue; only an abort or a loss beyond the tolerance returns
            // early.
            for (; iter >= 1; iter--)
            {
                double multiplier = hfwMultipliers[iter - 1];
                double hfw = Math.Min(maxHfw, multiplier * hfwWhenStarted);

                SDB.SetHFV(hfw, beam);

                Log.Warning(this, $"   Running Ongs' stigmator at HFV = {hfw * 1e6:F2} [um]   ({iter}.)");
                AutoFunctionResult result = af.Start(quad);
                RecordAboutRun record = this.GetRecordAboutRun(af);

                // Simulation again changes only the result code, so the loss check below uses the
                // real record.
                result = this.SimulateBadResultOnZoomIn(result, iter, hfwMultipliers.Length);

                if (result == AutoFunctionResult.OK
                   && record.delta > 0
                   && record.numiter < record.maxnumiter)
                {
                    // 2nd iter - ok
                    Log.Info(this, $"      Better quality, improvement by {record.absDeltaPercent:0.0}%. Autofunction stopped in internal iteration {record.numiter}/{record.maxnumiter}");
                    Log.Info(this, $"      Autofunction has good result at HFV = {hfw * 1e6:F2} [um]");
                    Log.Info(this, $"      Continue zooming.");
                    continue;
                }
                else if (result == AutoFunctionResult.OK
                        && record.delta > 0
                        && (record.maxnumiter == record.numiter))
                {
                    Log.Info(this, $"      Better quality, improvement by {record.absDeltaPercent:0.0}%. But max. number of iterations reached ({record.numiter}/{record.maxnumiter}). Lets' do one more Run!");
                    Log.Info(this, $"      Autofunction has good result at HFV = {hfw * 1e6:F2} [um]");
                    result = af.Start(quad);
                    record = this.GetRecordAboutRun(af);

                    if (result == AutoFunctionResult.OK)
                    {
                        Log.Info(this, $"      Second run is better.");
                    }
                    else if (result == AutoFunctionResult.FAILED)
                    {
                        Log.Info(this, $"      Second run not better.");
                    }

                    Log.Info(this, $"      Continue zooming.");
                    continue;
                }

                if (result == AutoFunctionResult.ABORTED)
                {
                    SDB.SetHFV(hfwWhenStarted, beam);
                    return AutofunctionResult.ABORTED;
                }

                if (record.delta < 0 && record.absDeltaPercent > percentualToleranceToAvoidOutZooming)
                {
                    Log.Warning(this, $"        Autofunction is working badly, at HFV = {hfw * 1e6:F2} [um].  Imagequality worse by {record.absDeltaPercent:0.0}%");
                    Log.Error(this, $"          No way to get good result...:(. I'm sorry.");
                    SDB.SetHFV(hfwWhenStarted, beam);
                    return AutofunctionResult.FAILED;
                }

                Log.Info(this, $"      Continue zooming.");
            }

            // The loop ends only when iter reaches 0 or by returning, so iter is always 0 here.
            if (iter == 0)
            {
                Log.Info(this, $"    Zooming helped.");
            }

            // The last zoom-in step uses multiplier 1, so the HFV is back at the starting value,
            // or at the maximum if that is lower.
            return AutofunctionResult.OK;
        }

        /// <summary>
        /// Canceles operatin on autofunction object (call its Abort()).
        /// </summary>
        public void Abort()
        {
            // Valid only after Do_AutoStigmator_OngEtAl_MoreRobustly has stored an autofunction;
            // the reference is cleared after the call.
            this.af.Abort();
            this.af = null;
        }

        /// <summary>
        /// Sharpness summary of one autofunction run, with defaults that are used when the run
        /// returned no result data.
        /// </summary>
        private class RecordAboutRun
        {
            public double delta = 0;
            public double absDeltaPercent = 0;
            public double numiter = 5;
            public double maxnumiter = 10;
        }
    }

#pragma warning restore S1118
}
