/*
 * Small shared helpers: degree conversion and wrapping of angle differences, a relative
 * floating-point comparison, directory creation and clearing, and an exception type for aborting.
 */
using System;
using System.IO;

namespace Plugin.SEM.Infrastructure
{
    public static class MathEx
    {
        public static double Rad2Deg(this double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        /// <summary>
        /// Difference a - b of two angles in degrees, brought into [-180, 180).
        /// </summary>
        public static double AngleDiffIn_180plus180(this double a, double b)
        {
            // C#'s % keeps the sign of a - b, so d lies in (-360, 360) before the shifts. Example:
            // a=10, b=350 gives -340, which is shifted to 20. A difference of exactly 180 becomes
            // -180.
            double d = (a - b) % 360.0;
            if (d < -180.0) d += 360.0;
            if (d >= 180.0) d -= 360.0;
            return d;
        }
    }

    public static class Utils
    {
        public static bool DoublesAreCloseEnough(double a, double b)
        {
            // The tolerance is 1e-12 relative to the larger magnitude, and an absolute 1e-12 when
            // both values are below 1.
            return Math.Abs(a - b) <= 1e-12 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
        }
    }

    public static class DirUtils
    {
        public static void CreateDirectoryRecursively(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Deletes every file and folder inside the directory, keeping the directory.
        /// </summary>
        public static void ClearDirectory(string path)
        {
            // Throws DirectoryNotFoundException if the folder does not exist.
            var dir = new DirectoryInfo(path);
            foreach (FileInfo file in dir.GetFiles())
                file.Delete();
            foreach (DirectoryInfo sub in dir.GetDirectories())
                sub.Delete(true);
        }
    }

    public class AbortException : Exception
    {
        public AbortException() : base("Aborted.")
        {
        }

        public AbortException(string message) : base(message)
        {
        }
    }
}
