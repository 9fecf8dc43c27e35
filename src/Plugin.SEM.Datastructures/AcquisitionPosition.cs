/*
 * Holds a scan position as X and Y plus a scan rotation in degrees, all zero by default, with a
 * Clone that copies the three fields into a new instance.
 */
using System;

namespace tstMEA
{
    public class AcquisitionPosition
    {
		public Double X;
		public Double Y;
		public Double ScanRotation_Deg;

		public AcquisitionPosition()
        {
			this.X = 0; this.Y = 0;
			this.ScanRotation_Deg = 0;
        }

		/// <summary>
		/// A call with no arguments binds to the parameterless constructor, not to this one.
		/// </summary>
		public AcquisitionPosition(double x = 0, double y = 0, double scanrotation_deg = 0)
		{
			this.X = x; this.Y = y;
			this.ScanRotation_Deg = scanrotation_deg;
		}


       
        public AcquisitionPosition Clone()
        {
			return new AcquisitionPosition { X = this.X, Y = this.Y , ScanRotation_Deg=this.ScanRotation_Deg};
        }
    }
}
