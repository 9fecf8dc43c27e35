/*
 * Holds pixel width and height; Clone returns a new value with both copied.
 */
namespace tstMEA
{
    public struct Resolution
    {
        public int Width;
        public int Height;

        public Resolution(int w, int h)
        {
            Width = w; Height = h;
        }

        public Resolution Clone()
        {
            return new Resolution(Width, Height);
        }
    }
}
