/*
 * Holds a rectangle as two corner coordinates, which the pixel conversion and area limiting code
 * treat as fractions of the image size.
 */
namespace tstMEA
{
    public struct Rect
    {
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;

        public Rect(double ax1, double ay1, double ax2, double ay2)
        {
            X1 = ax1; Y1 = ay1; X2 = ax2; Y2 = ay2;
        }

        public void Set(double ax1, double ay1, double ax2, double ay2)
        {
            X1 = ax1; Y1 = ay1; X2 = ax2; Y2 = ay2;
        }

        public Rect Clone()
        {
            return new Rect()
            {
                X1 = this.X1,
                X2 = this.X2,
                Y1 = this.Y1,
                Y2 = this.Y2
            };
        }
    }
}
