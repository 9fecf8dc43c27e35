/*
 * Holds a set of optional settings, each null until assigned, and renders them either as one CSV
 * row or as an indented text block. The row's column order matches the header built here. A
 * protected helper copies the values into another instance. Both renderers multiply WD by 1000 and
 * ImageShift by 1E6 to print them in the units their labels name, and an unset value prints as an
 * empty field.
 */
using Common.SimpleImageProcessing;
using System;

namespace tstMEA
{
    public class OpticalSettings
    {
        /// <summary>
        /// Every value starts unset, so a record made before anything is assigned holds only empty
        /// fields between its commas.
        /// </summary>
        public OpticalSettings()
        {
            WD = null;
            SourceTilt = null;
            LensAlign = null;
            StigmatorCenteringX = null;
            StigmatorCenteringY = null;
            Stigmator = null;
            ImageShift = null;
            Contrast = null;
            Brightness = null;
        }

        /// <summary>
        /// Output multiplies this by 1000 under a "[mm]" label.
        /// </summary>
        public double? WD { get; set; }
        public DoubleXY? SourceTilt { get; set; }
        public DoubleXY? LensAlign { get; set; }
        public DoubleXY? StigmatorCenteringX { get; set; }
        public DoubleXY? StigmatorCenteringY { get; set; }
        public DoubleXY? Stigmator { get; set; }
        /// <summary>
        /// Output multiplies both components by 1E6 under a "[um]" label.
        /// </summary>
        public DoubleXY? ImageShift { get; set; }
        public double? Contrast { get; set; }
        public double? Brightness { get; set; }

        /// <summary>
        /// Builds fifteen column names, each followed by ", " including the last, in the same order
        /// as the values from MakeCSVRecord. Unlike MakeCSVRecord, this method is not virtual.
        /// </summary>
        public String MakeCSVHeader()
        {
            String s = ""
                + String.Format("WD [mm], ")
                + String.Format("SourceTiltX, ")
                + String.Format("SourceTiltY, ")
                + String.Format("LensAlignX, ")
                + String.Format("LensAlignY, ")
                + String.Format("StigmatorCenteringXX, ")
                + String.Format("StigmatorCenteringXY, ")
                + String.Format("StigmatorCenteringYX, ")
                + String.Format("StigmatorCenteringYY, ")
                + String.Format("StigmatorX, ")
                + String.Format("StigmatorY, ")
                + String.Format("ImageShiftX[um], ")
                + String.Format("ImageShiftY[um], ")
                + String.Format("Contrast (%), ")
                + String.Format("Brightness(%), ");

            return s;
        }

        /// <summary>
        /// Formats the same fifteen values in header order. A null scalar or vector makes the
        /// lifted arithmetic or ?. yield null, which String.Format writes as an empty string, so
        /// the column count stays fixed. Example: WD = 0.0051 gives "5.100000, " and ImageShift.X =
        /// 2.5E-7 gives "0.2500, ".
        /// </summary>
        virtual public String MakeCSVRecord()
        {
            String s = ""
                + String.Format("{0:F6}, ", WD * 1000)
                + String.Format("{0}, ", SourceTilt?.X)
                + String.Format("{0}, ", SourceTilt?.Y)
                + String.Format("{0}, ", LensAlign?.X)
                + String.Format("{0}, ", LensAlign?.Y)
                + String.Format("{0}, ", StigmatorCenteringX?.X)
                + String.Format("{0}, ", StigmatorCenteringX?.Y)
                + String.Format("{0}, ", StigmatorCenteringY?.X)
                + String.Format("{0}, ", StigmatorCenteringY?.Y)
                + String.Format("{0}, ", Stigmator?.X)
                + String.Format("{0}, ", Stigmator?.Y)
                + String.Format("{0:F4}, ", ImageShift?.X * 1E6)
                + String.Format("{0:F4}, ", ImageShift?.Y * 1E6)
                + String.Format("{0}, ", Contrast)
                + String.Format("{0}, ", Brightness);
            return s;
        }

        /// <summary>
        /// Writes this instance's values into the target passed in, not the other way round;
        /// vectors go through Clone instead of being assigned directly.
        /// </summary>
        protected void CopyProperties(OpticalSettings set)
        {
            set.SourceTilt = SourceTilt?.Clone();
            set.Contrast = Contrast;
            set.Brightness = Brightness;
            set.WD = WD;
            set.LensAlign = LensAlign?.Clone();
            set.StigmatorCenteringX = StigmatorCenteringX?.Clone();
            set.StigmatorCenteringY = StigmatorCenteringY?.Clone();
            set.Stigmator = Stigmator?.Clone();
            set.ImageShift = ImageShift?.Clone();
        }

        /// <summary>
        /// Uses the same values and scaling as the CSV record, but prints one labelled,
        /// four-space-indented line per setting, with both components of a vector on the same line.
        /// Every line, including the last, ends with Environment.NewLine.
        /// </summary>
        public String MakeInfo()
        {
            String NewLine = Environment.NewLine;
            String info = ""
                + String.Format("    WD [mm]                 =  {0:F6}", WD * 1000) + NewLine
                + String.Format("    SourceTiltXY            =  {0}, {1}", SourceTilt?.X, SourceTilt?.Y) + NewLine
                + String.Format("    LensAlignXY             =  {0}, {1}", LensAlign?.X, LensAlign?.Y) + NewLine
                + String.Format("    StigmatorCenteringX     =  {0}, {1}", StigmatorCenteringX?.X, StigmatorCenteringX?.Y) + NewLine
                + String.Format("    StigmatorCenteringY     =  {0}, {1}", StigmatorCenteringY?.X, StigmatorCenteringY?.Y) + NewLine
                + String.Format("    Stigmator               =  {0}, {1}", Stigmator?.X, Stigmator?.Y) + NewLine
                + String.Format("    ImageShiftXY[um]        =  {0:F4}, {1:F4}", ImageShift?.X * 1E6, ImageShift?.Y * 1E6) + NewLine
                + String.Format("    Contrast (%)            =  {0}", Contrast) + NewLine
                + String.Format("    Brightness(%)           =  {0}", Brightness) + NewLine;
            return info;
        }
    }
}
