/*
 * Checks a fractional acquisition rectangle against a minimum pixel size and, when it passes but
 * is not square, rewrites it in place as a square. TypeConvertor converts the rectangle to pixels;
 * an area that is too small is logged and rejected with an ArgumentException.
 */
using Common.SimpleImageProcessing;
using Maps.LoggingService;
using System;
using System.Linq;

namespace tstMEA
{
    public class ReducedAreaLimitter
    {
        public static void CheckAndFixSquareReducedAreaAndMinimalSize(
            Resolution resolution, ref Rect raLocation, string AutoFunctionName, int squareSizeMinLimit = 100)
        {
            ImageArea imageArea = TypeConvertor.GetReducedAreaLocationInPixels(raLocation, resolution);
            int s = Math.Min(imageArea.Width, imageArea.Height);
            string MinimalSizeErrorMessage = $"{AutoFunctionName} - Acquisition area has to be square, and at least {squareSizeMinLimit}px x {squareSizeMinLimit}px, now it is {imageArea.Width}x{imageArea.Height}.\r\nPlease, modify the area.";

            // Only the shorter side is compared, so both sides must reach the limit.
            if (s < squareSizeMinLimit)
            {
                Log.Warning(typeof(ReducedAreaLimitter), AutoFunctionName + MinimalSizeErrorMessage);
                throw new ArgumentException(MinimalSizeErrorMessage);
            }

            // Keeps the top-left corner and trims the longer side to s, turning the new end pixel
            // back into a fraction of size minus one. Example: at 1025x1025, rect (0, 0, 0.5,
            // 0.25) is 513x257 pixels, so s = 257, rx2 = 256/1024 = 0.25, and the area becomes
            // 257x257.
            if (imageArea.Width != imageArea.Height)  // correct area that is not square, make it square
            {
                Log.Warning(typeof(ReducedAreaLimitter), AutoFunctionName + MinimalSizeErrorMessage + "  Trying to fix it.");
                int tx1 = (int)((resolution.Width - 1) * raLocation.X1);
                int ty1 = (int)((resolution.Height - 1) * raLocation.Y1);
                double rx1 = raLocation.X1;
                double ry1 = raLocation.Y1;
                double rx2 = (double)(tx1 + s - 1) / (resolution.Width - 1);
                double ry2 = (double)(ty1 + s - 1) / (resolution.Height - 1);
                raLocation.Set(rx1, ry1, rx2, ry2);
            }
        }
    }
}
