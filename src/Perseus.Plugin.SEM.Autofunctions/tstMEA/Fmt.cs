/*
 * Formats stigmator and working-distance values for log lines with zero padding and an explicit
 * "+" for non-negative values; working distance is shown in millimetres.
 */
namespace tstMEA
{
    class Fmt
    {
        public static string FormatStig(double x)
        {
            return (x >= 0 ? "+" : "") + $"{x:000.0000}";
        }

        public static string FormatWD(double x)
        {
            return (x >= 0 ? "+" : "") + $"{x*1000:00.000}";    // unit is mm
        }
    }
}
