/*
 * Describes one scan acquisition: horizontal and vertical field width, pixel resolution, optional
 * reduced area and scan parameters, with defaults for a 1024x1024 scan.
 * FillMissingParametersSmartly completes a partly known setting. It derives missing field sizes or
 * resolution from the proportion HFV/VFV = ResX/ResY and uses placeholders where too little is
 * known, treating zero or negative values as missing. CreateAndFillMissing combines construction
 * with that step, while MakeCopy, ToString and Info cover copying and text output.
 */
using System;

namespace tstMEA
{
    public class AQSetting
    {
		public double HFV { get; set; }
		public double VFV { get; set; }
		public double ScanRotationDEG { get; set; }
		public IntXY Resolution { get; set; }
		public Rect? ReducedArea { get; set; }
		public int LineIntegration { get; set; }
		public int ScanInterlacing { get; set; }
		public bool DriftCorrected { get; set; }
		public int NumberOfFrames { get; set; }
		public double DwellTime { get; set; }  
		public int BitDepth { get; set; }  

		public AQSetting()
		{
			this.HFV = 2.0e-5;
			this.VFV = 2.0e-5;
			this.ScanRotationDEG = 0;
			this.Resolution = new IntXY(1024, 1024);

			this.LineIntegration = 1;
			this.ScanInterlacing = 1;
			this.DriftCorrected = false;
			this.NumberOfFrames = 1;
			this.DwellTime = 0.8e-6;
			this.BitDepth = 8;

			this.ReducedArea = null;
		}

		public AQSetting MakeCopy()
        {
			AQSetting s = new AQSetting();
			s.HFV = this.HFV;
			s.VFV = this.VFV;
			s.ScanRotationDEG = this.ScanRotationDEG;
			// Resolution goes through Clone and may be null; every other member is assigned
			// directly.
			s.Resolution = this.Resolution?.Clone();
			s.LineIntegration = this.LineIntegration;
			s.ScanInterlacing = this.ScanInterlacing;
			s.DriftCorrected = this.DriftCorrected;
			s.NumberOfFrames = this.NumberOfFrames;
			s.DwellTime = this.DwellTime;
			s.BitDepth = this.BitDepth;
			s.ReducedArea = this.ReducedArea;
			return s;
		}

		public static AQSetting CreateAndFillMissing(double hfv, double vfv, int aresX, int aresY, double aScanrotationDEG=0.0)
        {
			AQSetting s = new AQSetting(hfv, vfv, aresX, aresY, aScanrotationDEG);
			s.FillMissingParametersSmartly();
			return s;
		}

		public AQSetting(double aHFV, double aVFV, int aresX, int aresY, double aScanrotationDEG = 0.0)
		{
			this.HFV = aHFV;
			this.VFV = aVFV;
			this.ScanRotationDEG = aScanrotationDEG;
			this.Resolution = new IntXY(aresX, aresY);

			this.LineIntegration = 1;
			this.ScanInterlacing = 1;
			this.DriftCorrected = false;
			this.NumberOfFrames = 1;
			this.DwellTime = 0.8e-6;
			this.BitDepth = 8;

			this.ReducedArea = null;
		}

		//FOR TESTING PURPOSES
		public override string ToString()
        {
			// Placeholders are not in argument order: dwell is index 6 and li index 4, so changing
			// the arguments means keeping the indices matched.
			return string.Format("    <scan HFV=\"{0}\" VFV=\"{1}\" resX=\"{2}\" resY=\"{3}\" dwell=\"{6}\" li=\"{4}\" nof=\"{5}\" scanrotDEG=\"{7}\" />", HFV, VFV, Resolution.X, Resolution.Y, LineIntegration, NumberOfFrames,DwellTime,ScanRotationDEG);
        }

		//FOR LOGGING OR DISPLAY
		public string Info()
		{
			string info = string.Empty;
			string delimiter = " ";
			// Converts metres to micrometres and seconds to nanoseconds, e.g. HFV 2e-5 prints
			// 20.00 [um] and dwell 0.8e-6 prints 800.0 [ns]; every item, the last included, ends
			// with a space.
			info +=  String.Format("HFV={0:0.00} [um]", this.HFV*1e6) + delimiter;
			info += String.Format("VFV={0:0.00} [um]", this.VFV*1e6) + delimiter;
			info += String.Format("ScanRotation={0:0.00} [deg]", this.ScanRotationDEG) + delimiter;
			info += String.Format("Resolution={0}x{1}", this.Resolution.X, this.Resolution.Y) + delimiter;
			info += String.Format("Dwell={0:0.0} [ns]", this.DwellTime*1e9) + delimiter;
			info += String.Format("LineIntegration={0}", this.LineIntegration) + delimiter;
			info += String.Format("ScanInterlacing={0}", this.ScanInterlacing) + delimiter;
			info += String.Format("DriftCorrected={0}", this.DriftCorrected) + delimiter;
			info += String.Format("NumberOfFrames={0}", this.NumberOfFrames) + delimiter;
			info += String.Format("BitDepth={0}", this.BitDepth) + delimiter;

			return info;
		}

		bool SomethingIsMissing()
        {
			return (this.Resolution.X <= 0 || this.Resolution.Y <= 0 || HFV <= 0 || VFV <= 0);
        }

		/// <summary>
		/// Each rule fills one missing value from the other three, using HFV/VFV = ResX/ResY; the
		/// rules run once in order, so a value derived early can feed a later rule. For example,
		/// ResX 1000, ResY 500, VFV 1e-6 and HFV 0 give HFV 2e-6.
		/// </summary>
		void TryCalculateWhatYouCan()
        {
			//If you delete/renew calculation of something that is there, zero something and use this method
			if(HFV <= 0 && this.Resolution.X != 0 && this.Resolution.Y != 0 && VFV > 0)
            {
				HFV = this.Resolution.X * VFV / this.Resolution.Y;
            }
			if (VFV <= 0 && this.Resolution.X != 0 && this.Resolution.Y != 0 && HFV > 0)
			{
				VFV = this.Resolution.Y * HFV / this.Resolution.X;
			}
			if (this.Resolution.X <= 0 && this.Resolution.Y > 0 && VFV > 0 && HFV > 0)
			{
				// Adding 0.5 before truncating rounds positive values to nearest, e.g. 767.6
				// becomes 768.
				double resx = (this.Resolution.Y * HFV / VFV)+0.5;
				this.Resolution.X = (int)(resx);
			}
			if (this.Resolution.Y <= 0 && this.Resolution.X > 0 && VFV > 0 && HFV > 0)
			{
				double resy = (this.Resolution.X * VFV / HFV)+0.5;
				this.Resolution.Y = (int)(resy);
			}
		}

		//zero everythis (or only some parameters) and FillMissingParametersSmartly
		public void FillMissingParametersSmartly()
        {
			//if absolutely nothing is calculable, fill it with just something which is smaller than 0 and do calculations
			if(this.Resolution.X <= 0 && this.Resolution.Y <= 0 && HFV<=0 && VFV <= 0)
            {
				// With nothing known, fixed placeholders are set and no derivation runs.
				this.Resolution.X = 1000;
				this.Resolution.Y = 1000;
				HFV = 1e-6;
				VFV = 1e-6;
				return;
			}

			// Each fallback runs only while something is still missing and its own case applies,
			// and each is followed by another derivation pass. For example, HFV 2e-6 and VFV 1e-6
			// with no resolution set ResX to 1000, which then gives ResY 500.
			TryCalculateWhatYouCan();
			if(SomethingIsMissing() && HFV <= 0 && VFV<=0)
            {
				//resolution is set
				HFV = 1e-6;
				TryCalculateWhatYouCan();
			}
			if (SomethingIsMissing() && this.Resolution.X <= 0 && this.Resolution.Y <= 0)
			{
				//hfv and vfv is set
				this.Resolution.X = 1000;
				TryCalculateWhatYouCan();
			}
			if (SomethingIsMissing() && this.Resolution.Y <= 0)
			{
				//resolution.x is set
				this.Resolution.Y = this.Resolution.X;
				TryCalculateWhatYouCan();
			}
			if (SomethingIsMissing() && this.Resolution.X <= 0)
			{
				//resolution.y is set
				this.Resolution.X = this.Resolution.Y;
				TryCalculateWhatYouCan();
			}
			if (SomethingIsMissing() && HFV <= 0)
			{
				//vfv is set
				HFV = VFV;
				TryCalculateWhatYouCan();
			}
			if (SomethingIsMissing() && VFV <= 0)
			{
				//hfv is set
				VFV = HFV;
				TryCalculateWhatYouCan();
			}
		}
	}
}
