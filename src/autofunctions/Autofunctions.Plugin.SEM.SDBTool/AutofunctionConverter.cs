using Rendario.Common.Metadata;
using System.Windows;

namespace SDBTool
{
    public class Convert
    {
        public static BeamType ToSal(tstMEA.BeamType bt)
        {
            return (BeamType)bt;
        }
        public static tstMEA.BeamType FromSal(BeamType bt)
        {
            return (tstMEA.BeamType)bt;
        }

        public static Rendario.Applications.SAL.BeamMode ToSal(tstMEA.BeamMode bm)
        {
            return (Rendario.Applications.SAL.BeamMode)bm;
        }

        public static Rendario.Applications.SAL.ScanMode ToSal(tstMEA.ScanMode bm)
        {
            return (Rendario.Applications.SAL.ScanMode)bm;
        }
        public static Rendario.Applications.SAL.Imaging.FilterType ToSal(tstMEA.FilterType bm)
        {
            return (Rendario.Applications.SAL.Imaging.FilterType)bm;
        }
    }

    public static class TypeConvertor
    {
        public static Point ToWindowsPoint(tstMEA.DoubleXY point)
        {
            return new Point(point.X, point.Y);
        }
        public static tstMEA.DoubleXY FromWindowsPoint(Point point)
        {
            return new tstMEA.DoubleXY(point.X, point.Y);
        }
    }
}
