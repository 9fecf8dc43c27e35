/*
 * Turns a distance in metres into text, choosing the unit by magnitude: m from 1, mm from 0.001,
 * µm from 0.000001, and nm below that. The sign is stripped first and added back as a prefix. When
 * the scaled value's fractional part is close enough to zero, it prints without decimals.
 * Otherwise it uses 9, 6 or 3 decimals, and nm is always rounded.
 */
using System;
using Plugin.SEM.Infrastructure;

namespace Plugin.SEM.Autofunctions
{
    class Formatting
    {
        public static string DistanceToString(double value)
        {
            string prefix = "";
            if (value < 0)
            {
                value *= -1;
                prefix = "-";
            }

            if (value >= 1)
                return Utils.DoublesAreCloseEnough(0, (value - (int) value)) ? String.Format("{0}{1:0}{2}", prefix, value, " m")
                                                                             : String.Format("{0}{1:0.000000000}{2}", prefix, value, " m");
            // Example: -0.0025 becomes 0.0025 with prefix "-", then tmp = 2.5, which has a
            // fractional part, so the result is "-2.500000 mm". 0.003 gives "3 mm".
            if (value >= 0.001)
            {
                double tmp = value * 1000;
                return Utils.DoublesAreCloseEnough(0, (tmp - (int) tmp)) ? String.Format("{0}{1:0}{2}", prefix, tmp, " mm")
                                                                        : String.Format("{0}{1:0.000000}{2}", prefix, tmp, " mm");
            }

            if (value >= 0.000001)
            {
                double tmp = value * 1000000;
                return Utils.DoublesAreCloseEnough(0, (tmp - (int) tmp)) ? String.Format("{0}{1:0}{2}", prefix, tmp, " µm")
                                                                        : String.Format("{0}{1:0.000}{2}", prefix, tmp, " µm");
            }
            return String.Format("{0}{1:0}{2}", prefix, value * 1000000000, " nm");
        }
    }
}
