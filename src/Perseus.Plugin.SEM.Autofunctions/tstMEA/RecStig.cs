/*
 * One sampled state: stigmator X/Y and working distance as read back at grab time, the grabbed
 * image part, and sharpness and variance, which are valid only once evaluated is true.
 */
using Common.SimpleImageProcessing;

namespace tstMEA
{
    class RecStig
    {
        public double sx;
        public double sy;
        public double wd;

        public double sharpness;
        public double variance;
        public bool evaluated;
        public long timestamp;
        public Img img;

        public string MakeInfo()
        {
            return $"{Fmt.FormatWD(wd)}, {Fmt.FormatStig(sx)}, {Fmt.FormatStig(sy)}   : {sharpness:0000000}, {variance:0000}";
        }
    }


}
