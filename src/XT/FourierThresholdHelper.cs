/*
 * Chooses an intensity threshold for a pair of Fourier images, OF and UF, and scores the pair at
 * that threshold. GetFourierThreshold creates one helper per call and feeds every pixel of both
 * images to AddPoint. ComputeResults then turns the accumulated counts into the best
 * ThresholdData, or null. AddPoint sorts each pixel into one of eight 45-degree sectors around the
 * image centre and counts it, for each candidate threshold, when its value lies above that
 * threshold. Each ThresholdData compares the OF and UF sector shares to derive Ax, Ay, R and the
 * combined score Delta.
 */
using Common.SimpleImageProcessing;
using System;

namespace XTCopied
{
    internal class FourierThresholdHelper
    {
        /// <summary>
        /// Candidate thresholds run from thresholdMin up to thresholdMax - 1; thresholdMax itself
        /// is excluded.
        /// </summary>
        byte thresholdMin;
        byte thresholdMax;

        /// <summary>
        /// Image centre in pixel coordinates, the origin for the sector angles in AddPoint.
        /// </summary>
        double widthDiv2;
        double heightDiv2;

        /// <summary>
        /// One entry per candidate threshold, indexed by threshold - thresholdMin; as an array of
        /// structs, its elements are updated in place through the index.
        /// </summary>
        ThresholdData[] thresholdData;

        bool swapAxes;
        bool swapXPolarity;
        bool swapYPolarity;

        /// <summary>
        /// With thresholdMin 10 and thresholdMax 14 this prepares four entries for thresholds 10,
        /// 11, 12 and 13. Equal limits give an empty array, and a maximum below the minimum gives a
        /// negative length, which array creation rejects with an OverflowException.
        /// </summary>
        private FourierThresholdHelper(int width, int height, byte thresholdMin, byte thresholdMax,
            bool swapAxes, bool swapXPolarity, bool swapYPolarity)
        {
            this.widthDiv2 = width / 2.0;
            this.heightDiv2 = height / 2.0;
            this.thresholdMin = thresholdMin;
            this.thresholdMax = thresholdMax;

            int threshCount = thresholdMax - thresholdMin;
            this.thresholdData = new ThresholdData[threshCount];

            for (int i = 0; i < threshCount; i++)
            {
                this.thresholdData[i] = new ThresholdData((byte)(i + thresholdMin));
            }

            this.swapAxes = swapAxes;
            this.swapXPolarity = swapXPolarity;
            this.swapYPolarity = swapYPolarity;
        }

        /// <summary>
        /// Per-sector pixel counts for one image at one threshold: r1 and r2 are the horizontal
        /// sectors, r3 and r4 the vertical ones, s1 and s2 the diagonal through upper right and
        /// lower left, and s3 and s4 the other diagonal.
        /// </summary>
        internal struct PixelCountInOctants
        {
            public int r1;
            public int r2;
            public int r3;
            public int r4;
            public int s1;
            public int s2;
            public int s3;
            public int s4;

            public int GetTotal()
            {
                return r1 + r2 + r3 + r4 +
                    s1 + s2 + s3 + s4;
            }
        }

        /// <summary>
        /// Angle ranges in radians, each π/4 wide and centred on a multiple of π/4, matching the -π
        /// to π range of Math.Atan2.
        /// </summary>
        static class OctantLimits
        {
            public const double r1Min = -Math.PI / 8;
            public const double r1Max = Math.PI / 8;

            public const double s1Min = Math.PI / 8;
            public const double s1Max = 3 * Math.PI / 8;

            public const double r3Min = 3 * Math.PI / 8;
            public const double r3Max = 5 * Math.PI / 8;

            public const double s3Min = 5 * Math.PI / 8;
            public const double s3Max = 7 * Math.PI / 8;

            /// <summary>
            /// r2Min is larger than r2Max because this sector wraps across ±π; AddPoint tests it
            /// with || instead of &amp;&amp;.
            /// </summary>
            public const double r2Min = 7 * Math.PI / 8;
            public const double r2Max = -7 * Math.PI / 8;

            public const double s2Min = -7 * Math.PI / 8;
            public const double s2Max = -5 * Math.PI / 8;

            public const double r4Min = -5 * Math.PI / 8;
            public const double r4Max = -3 * Math.PI / 8;

            public const double s4Min = -3 * Math.PI / 8;
            public const double s4Max = -Math.PI / 8;
        }

        /// <summary>
        /// Saturates a float to 0..255 and truncates the fraction, so 37.9 becomes 37 and -3
        /// becomes 0.
        /// </summary>
        static byte ClampToByte(float f)
        {
            if (f < 0.0f)
                return 0;
            else if (f > 255.0f)
                return 255;
            else
                return (byte)f;
        }

        /// <summary>
        /// Both images must have the OF image's size, because the UF image is indexed with the OF
        /// width and height. Thresholds are tried from minimumIntensity up to maximumIntensity - 1,
        /// and the swap flags reach every ThresholdData.ComputeResults call unchanged.
        /// </summary>
        public static ThresholdData? GetFourierThreshold(byte minimumIntensity, byte maximumIntensity, bool swapAxes, bool swapXPolarity, bool swapYPolarity, Img fourierImageOF, Img fourierImageUF)
        {
            var ofWidth = fourierImageOF.width;
            var ofHeight = fourierImageOF.height;

            FourierThresholdHelper thresholdHelper = new FourierThresholdHelper(ofWidth, ofHeight, minimumIntensity, maximumIntensity,
                swapAxes, swapXPolarity, swapYPolarity);

            for (int y = 0; y < ofHeight; y++)
            {
                for (int x = 0; x < ofWidth; x++)
                {
                    // Pixels are read row-major at y * width + x and clamped to a byte before
                    // counting.
                    thresholdHelper.AddPoint(x, y,
                        ClampToByte(fourierImageOF.data[y * ofWidth + x]),
                        ClampToByte(fourierImageUF.data[y * ofWidth + x]));
                }
            }

            return thresholdHelper.ComputeResults();
        }

        /// <summary>
        /// The y term is reversed so that up on screen gives positive angles; the centre pixel gets
        /// Atan2(0, 0) = 0 and lands in r1. Every comparison is strict, so a pixel whose angle
        /// equals a sector boundary exactly matches no branch and is counted nowhere.
        /// </summary>
        private void AddPoint(int x, int y, byte oFValue, byte uFValue)
        {
            double dx = x - this.widthDiv2;
            double angle = Math.Atan2(this.heightDiv2 - y, dx);

            if (angle > OctantLimits.r1Min && angle < OctantLimits.r1Max)
            {
                for (int i = thresholdMin; i < thresholdMax; i++)
                {
                    int meaIndex = i - thresholdMin;

                    // A pixel counts at threshold i only when its value is strictly above i: a
                    // value of 12 with thresholds 10 to 13 adds one to the entries for 10 and 11
                    // only, so counts never rise as the threshold rises.
                    if (oFValue > i)
                        this.thresholdData[meaIndex].oFPixelsCount.r1++;
                    if (uFValue > i)
                        this.thresholdData[meaIndex].uFPixelsCount.r1++;
                }
            }
            else if (angle > OctantLimits.s1Min && angle < OctantLimits.s1Max)
            {
                for (int i = thresholdMin; i < thresholdMax; i++)
                {
                    int meaIndex = i - thresholdMin;

                    if (oFValue > i)
                        this.thresholdData[meaIndex].oFPixelsCount.s1++;
                    if (uFValue > i)
                        this.thresholdData[meaIndex].uFPixelsCount.s1++;
                }
            }
            else if (angle > OctantLimits.r3Min && angle < OctantLimits.r3Max)
            {
                for (int i = thresholdMin; i < thresholdMax; i++)
                {
                    int meaIndex = i - thresholdMin;

                    if (oFValue > i)
                        this.thresholdData[meaIndex].oFPixelsCount.r3++;
                    if (uFValue > i)
                        this.thresholdData[meaIndex].uFPixelsCount.r3++;
                }
            }
            else if (angle > OctantLimits.s3Min && angle < OctantLimits.s3Max)
            {
                for (int i = thresholdMin; i < thresholdMax; i++)
                {
                    int meaIndex = i - thresholdMin;

                    if (oFValue > i)
                        this.thresholdData[meaIndex].oFPixelsCount.s3++;
                    if (uFValue > i)
                        this.thresholdData[meaIndex].uFPixelsCount.s3++;
                }
            }
            else if (angle > OctantLimits.r2Min || angle < OctantLimits.r2Max)
            {
                // This is the wrapping r2 sector, which accepts angles above 7π/8 or below -7π/8,
                // including exactly π for pixels straight left of the centre.
                for (int i = thresholdMin; i < thresholdMax; i++)
                {
                    int meaIndex = i - thresholdMin;

                    if (oFValue > i)
                        this.thresholdData[meaIndex].oFPixelsCount.r2++;
                    if (uFValue > i)
                        this.thresholdData[meaIndex].uFPixelsCount.r2++;
                }
            }
            else if (angle > OctantLimits.s2Min && angle < OctantLimits.s2Max)
            {
                for (int i = thresholdMin; i < thresholdMax; i++)
                {
                    int meaIndex = i - thresholdMin;

                    if (oFValue > i)
                        this.thresholdData[meaIndex].oFPixelsCount.s2++;
                    if (uFValue > i)
                        this.thresholdData[meaIndex].uFPixelsCount.s2++;
                }
            }
            else if (angle > OctantLimits.r4Min && angle < OctantLimits.r4Max)
            {
                for (int i = thresholdMin; i < thresholdMax; i++)
                {
                    int meaIndex = i - thresholdMin;

                    if (oFValue > i)
                        this.thresholdData[meaIndex].oFPixelsCount.r4++;
                    if (uFValue > i)
                        this.thresholdData[meaIndex].uFPixelsCount.r4++;
                }
            }
            else if (angle > OctantLimits.s4Min && angle < OctantLimits.s4Max)
            {
                for (int i = thresholdMin; i < thresholdMax; i++)
                {
                    int meaIndex = i - thresholdMin;

                    if (oFValue > i)
                        this.thresholdData[meaIndex].oFPixelsCount.s4++;
                    if (uFValue > i)
                        this.thresholdData[meaIndex].uFPixelsCount.s4++;
                }
            }
        }

        /// <summary>
        /// Scans thresholds upward and stops at the first one that is not useful; since counts only
        /// fall as the threshold rises, no later threshold could pass either, and those entries
        /// never get their results computed. The best entry has the largest Delta, ties keep the
        /// lower threshold, and null is returned when the first threshold already fails or there
        /// are none.
        /// </summary>
        private ThresholdData? ComputeResults()
        {
            int threshCount = thresholdMax - thresholdMin;
            int bestIndex = -1;

            for (int i = 0; i < threshCount; i++)
            {
                this.thresholdData[i].ComputeResults(swapAxes, swapXPolarity, swapYPolarity);

                if (!this.thresholdData[i].IsUseful())
                    break;

                if (bestIndex == -1 || this.thresholdData[bestIndex].Delta < this.thresholdData[i].Delta)
                    bestIndex = i;
            }

            // The returned value is a copy of the array element.
            if (bestIndex != -1)
                return this.thresholdData[bestIndex];

            return null;
        }

        /// <summary>
        /// Results for one threshold: the raw sector counts filled by AddPoint, then the
        /// percentages, differences and scores that ComputeResults derives from them.
        /// </summary>
        public struct ThresholdData
        {
            public double POF { get; private set; }
            public double PUF { get; private set; }
            public double PR12OF { get; private set; }
            public double PR12UF { get; private set; }
            public double PR34OF { get; private set; }
            public double PR34UF { get; private set; }
            public double PS12OF { get; private set; }
            public double PS12UF { get; private set; }
            public double PS34OF { get; private set; }
            public double PS34UF { get; private set; }

            public double DeltaS12 { get; private set; }
            public double DeltaS34 { get; private set; }

            public double DeltaR12 { get; private set; }
            public double DeltaR34 { get; private set; }

            public double Ax { get; private set; }
            public double Ay { get; private set; }
            public double R { get; private set; }
            public double Delta { get; private set; }
            public byte Threshold { get; private set; }

            internal PixelCountInOctants oFPixelsCount;
            internal PixelCountInOctants uFPixelsCount;

            public ThresholdData(byte threshold) : this()
            {
                this.Threshold = threshold;
            }

            public void ComputeResults(bool swapAxes, bool swapXPolarity, bool swapYPolarity)
            {
                this.POF = this.oFPixelsCount.GetTotal();
                this.PUF = this.uFPixelsCount.GetTotal();

                // Shares are percentages of each image's own total, so DeltaR12 is how many
                // percentage points more of the OF pixels than of the UF pixels lie in r1 and r2.
                // The totals are doubles, so a zero total yields NaN or infinite shares rather
                // than an exception.
                this.PR12OF = ((this.oFPixelsCount.r1 + this.oFPixelsCount.r2) / this.POF) * 100;
                this.PR12UF = ((this.uFPixelsCount.r1 + this.uFPixelsCount.r2) / this.PUF) * 100;
                this.PR34OF = ((this.oFPixelsCount.r3 + this.oFPixelsCount.r4) / this.POF) * 100;
                this.PR34UF = ((this.uFPixelsCount.r3 + this.uFPixelsCount.r4) / this.PUF) * 100;

                this.PS12OF = ((this.oFPixelsCount.s1 + this.oFPixelsCount.s2) / this.POF) * 100;
                this.PS12UF = ((this.uFPixelsCount.s1 + this.uFPixelsCount.s2) / this.PUF) * 100;
                this.PS34OF = ((this.oFPixelsCount.s3 + this.oFPixelsCount.s4) / this.POF) * 100;
                this.PS34UF = ((this.uFPixelsCount.s3 + this.uFPixelsCount.s4) / this.PUF) * 100;

                this.DeltaR12 = this.PR12OF - this.PR12UF;
                this.DeltaR34 = this.PR34OF - this.PR34UF;
                this.DeltaS12 = this.PS12OF - this.PS12UF;
                this.DeltaS34 = this.PS34OF - this.PS34UF;

                // The swaps run in this order: axes first, then X polarity within the R pair, then
                // Y polarity within the S pair, so with swapAxes set the polarity swaps act on the
                // already exchanged values.
                if (swapAxes)
                {
                    var tmp = this.DeltaR12;
                    this.DeltaR12 = this.DeltaS12;
                    this.DeltaS12 = tmp;

                    tmp = this.DeltaR34;
                    this.DeltaR34 = this.DeltaS34;
                    this.DeltaS34 = tmp;
                }

                if (swapXPolarity)
                {
                    var tmp = this.DeltaR12;
                    this.DeltaR12 = this.DeltaR34;
                    this.DeltaR34 = tmp;
                }

                if (swapYPolarity)
                {
                    var tmp = this.DeltaS12;
                    this.DeltaS12 = this.DeltaS34;
                    this.DeltaS34 = tmp;
                }

                // Ax is non-zero only when the two R differences have opposite signs: DeltaR12 =
                // -4 and DeltaR34 = 6 give Ax = (6 - (-4)) / 2 = 5, while -4 and -2 give 0. Ay
                // uses the reverse order, S12 minus S34.
                if (this.DeltaR12 * this.DeltaR34 < 0)
                {
                    this.Ax = (this.DeltaR34 - this.DeltaR12) / 2;
                }
                else
                {
                    this.Ax = 0;
                }

                if (this.DeltaS12 * this.DeltaS34 < 0)
                {
                    this.Ay = (this.DeltaS12 - this.DeltaS34) / 2;
                }
                else
                {
                    this.Ay = 0;
                }

                // R compares the two totals and lies in -1..1 unless both are zero; Delta weights
                // it by 10 against Ax and Ay, so Ax 5, Ay 0 and R 0.2 give (5 + 0 + 2) / 3 ≈ 2.33.
                this.R = (this.POF - this.PUF) / (this.POF + this.PUF);
                this.Delta = (Math.Abs(this.Ax) + Math.Abs(this.Ay) + 10 * Math.Abs(this.R)) / 3;
            }

            /// <summary>
            /// Requires the mean of the two totals to reach 100: OF 150 and UF 50 pass, while OF
            /// 120 and UF 70 do not. It recounts from the raw counts, so it works whether or not
            /// ComputeResults has run.
            /// </summary>
            public bool IsUseful()
            {
                return (oFPixelsCount.GetTotal() + uFPixelsCount.GetTotal()) / 2.0 >= 100.0;
            }
        }

    }
}
