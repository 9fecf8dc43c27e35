/*
 * Scales each fractional coordinate by size minus one and truncates it. Width and height count
 * both end pixels. Example: at width 1001, X1 = 0.25 and X2 = 0.5 give x1 = 250, x2 = 500, and a
 * width of 251.
 */
using Common.SimpleImageProcessing;

namespace tstMEA
{
    public class TypeConvertor
    {
        public static ImageArea GetReducedAreaLocationInPixels(Rect reducedAreaLocation, Resolution imageResolution)
        {
            int x1 = (int)((imageResolution.Width - 1) * reducedAreaLocation.X1);
            int y1 = (int)((imageResolution.Height - 1) * reducedAreaLocation.Y1);
            int x2 = (int)((imageResolution.Width - 1) * reducedAreaLocation.X2);
            int y2 = (int)((imageResolution.Height - 1) * reducedAreaLocation.Y2);
            int wm = x2 - x1 + 1;
            int hm = y2 - y1 + 1;
            return ImageArea.CreateX1Y1WidthHeight(x1, y1, wm, hm);
        }
    }
}
