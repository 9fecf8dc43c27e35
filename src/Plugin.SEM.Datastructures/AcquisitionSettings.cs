/*
 * Holds optional acquisition parameters, where null means not specified. The constructor leaves
 * everything null except an empty detector, while Create fills typical scan defaults and still
 * leaves beam current and the detector fields unset.
 */
namespace tstMEA
{
	public class AcquisitionSettings
	{
		public DetectorSettings Detector;
		
		public double? BeamCurrent;

		public int? LineIntegration;
		
		public int? ScanInterlacing;
		
		public bool? DriftCorrected;
		
		public int? NumberOfFrames;

		public double? DwellTime;

		public int? BitDepth;


		public AcquisitionSettings()
        {
			this.Detector = new DetectorSettings();
			this.BeamCurrent = null;
			this.LineIntegration = null;
			this.ScanInterlacing = null;
			this.DriftCorrected = null;
			this.NumberOfFrames = null;
			this.DwellTime = null;
			this.BitDepth = null;
		}
		

		public static AcquisitionSettings Create()
		{			
			return new AcquisitionSettings
			{
				LineIntegration = 1,
				ScanInterlacing = 1,
				DriftCorrected = false,
				NumberOfFrames = 1,
				DwellTime = 0.8e-06,
				BitDepth = 8
			};
		}
		/// <summary>
		/// Detector is cloned through its own Clone and must not be null here, otherwise the call
		/// throws; the nullable values are copied as they are.
		/// </summary>
		public AcquisitionSettings Clone()
		{
			return new AcquisitionSettings
			{
				Detector = Detector.Clone(),
				BeamCurrent = BeamCurrent,
				LineIntegration = LineIntegration,
				ScanInterlacing = ScanInterlacing,
				DriftCorrected = DriftCorrected,
				NumberOfFrames = NumberOfFrames,
				DwellTime = DwellTime,
				BitDepth = BitDepth
			};
		}
	}
}
