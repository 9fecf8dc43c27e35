/*
 * Extension methods translate tstMEA values to and from types in other libraries: enums by numeric
 * cast, and the two-double point type to and from the System.Windows Point.
 */
using Rendario.Common.Metadata;
using System.Windows;

namespace SDBTool
{
    public static class Convert
    {
        /// <summary>
        /// Enum casts carry the underlying number, not the member name, so both enums must keep
        /// matching values; an unmatched number passes through unchanged with no exception.
        /// </summary>
        public static BeamType ToSal(this tstMEA.BeamType bt)
        {
            return (BeamType)bt;
        }
        public static tstMEA.BeamType FromSal(this BeamType bt)
        {
            return (tstMEA.BeamType)bt;
        }

        public static Rendario.Applications.SAL.BeamMode ToSal(this tstMEA.BeamMode bm)
        {
            return (Rendario.Applications.SAL.BeamMode)bm;
        }

        public static Rendario.Applications.SAL.ScanMode ToSal(this tstMEA.ScanMode sm)
        {
            return (Rendario.Applications.SAL.ScanMode)sm;
        }
        public static Rendario.Applications.SAL.Imaging.FilterType ToSal(this tstMEA.FilterType ft)
        {
            return (Rendario.Applications.SAL.Imaging.FilterType)ft;
        }
    }

    public static class TypeConvertor
    {
        /// <summary>
        /// X and Y are copied as is, with no scaling.
        /// </summary>
        public static Point ToWindowsPoint(this tstMEA.DoubleXY point)
        {
            return new Point(point.X, point.Y);
        }
        public static tstMEA.DoubleXY FromWindowsPoint(this Point point)
        {
            return new tstMEA.DoubleXY(point.X, point.Y);
        }
    }
}
