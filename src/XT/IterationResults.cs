/*
 * Keeps a sliding window of the latest ThresholdData results, newest at the front, and answers
 * alignment questions from it. The window holds up to AlignedNumOfAveragedResults entries.
 * WeAreAligned and the log line use window averages only once the window is full, while
 * ShouldCorrectWD and ShouldChangeStigmation look at the newest entry alone. Every member except
 * AddResult reads First.Value, so at least one result must be added before they are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace XTCopied
{
    internal class IterationResults
    {
        StigmatorOngEtAlSettings settings;

        LinkedList<FourierThresholdHelper.ThresholdData> stigAndFocResults = new LinkedList<FourierThresholdHelper.ThresholdData>();

        public FourierThresholdHelper.ThresholdData LastResult { get { return stigAndFocResults.First.Value; } }

        public IterationResults(StigmatorOngEtAlSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// When the window is full, the oldest entry at the back is dropped before the new one goes
        /// to the front; with a window of 3, adding a fourth result leaves the three most recent.
        /// </summary>
        public void AddResult(FourierThresholdHelper.ThresholdData newResult)
        {
            if (stigAndFocResults.Count == settings.AlignedNumOfAveragedResults)
            {
                stigAndFocResults.RemoveLast();
            }
            stigAndFocResults.AddFirst(newResult);
        }

        /// <summary>
        /// With a full window, every entry's |Ax| and |Ay| must be below
        /// AlignedAveragingThresholdForEach and both averages at most AlignedThreshold; Ax values
        /// 0.2, -0.1 and 0.05, for example, average 0.05. Before the window fills, only the newest
        /// result is compared with AlignedThreshold.
        /// </summary>
        public bool WeAreAligned()
        {
            double avgAx;
            double avgAy;

            bool allAligned = true;

            if (stigAndFocResults.Count == settings.AlignedNumOfAveragedResults)
            {
                avgAx = stigAndFocResults.Average(x => x.Ax);
                avgAy = stigAndFocResults.Average(x => x.Ay);
                allAligned = stigAndFocResults.All(x => Math.Abs(x.Ax) < settings.AlignedAveragingThresholdForEach);
                allAligned &= stigAndFocResults.All(x => Math.Abs(x.Ay) < settings.AlignedAveragingThresholdForEach);
            }
            else
            {
                var sfResult = stigAndFocResults.First.Value;
                avgAx = sfResult.Ax;
                avgAy = sfResult.Ay;
            }

            return allAligned && Math.Abs(avgAx) <= settings.AlignedThreshold && Math.Abs(avgAy) <= settings.AlignedThreshold;
        }

        /// <summary>
        /// Each value is printed with six decimals, and the averages are appended only once the
        /// window is full.
        /// </summary>
        public string GetLastResultLogLine()
        {
            double averageXs;
            double averageYs;
            FourierThresholdHelper.ThresholdData lastResult;

            if (stigAndFocResults.Count == settings.AlignedNumOfAveragedResults)
            {
                averageXs = stigAndFocResults.Average(x => x.Ax);
                averageYs = stigAndFocResults.Average(x => x.Ay);
                lastResult = stigAndFocResults.First.Value;
                return $"Th: {lastResult.Threshold}, Ax: {lastResult.Ax:0.000000}, Ay: {lastResult.Ay:0.000000}, R: {lastResult.R:0.000000}, AvgAx: {averageXs:0.000000}, AvgAy: {averageYs:0.000000}";
            }
            else
            {
                lastResult = stigAndFocResults.First.Value;
                return $"Th: {lastResult.Threshold}, Ax: {lastResult.Ax:0.000000}, Ay: {lastResult.Ay:0.000000}, R: {lastResult.R:0.000000}";
            }
        }

        /// <summary>
        /// True only when correction is enabled and the newest |R| exceeds 0.1, so an R of exactly
        /// 0.1 gives false.
        /// </summary>
        public bool ShouldCorrectWD()
        {
            var result = stigAndFocResults.First.Value;

            return settings.DoWDCorrection && Math.Abs(result.R) > 0.1;
        }

        /// <summary>
        /// Each axis is flagged from the newest result alone, not the window average, using &gt;
        /// where WeAreAligned uses &lt;=.
        /// </summary>
        public void ShouldChangeStigmation(out bool x, out bool y)
        {
            var result = stigAndFocResults.First.Value;
            x = Math.Abs(result.Ax) > settings.AlignedThreshold;
            y = Math.Abs(result.Ay) > settings.AlignedThreshold;
        }
    }
}
