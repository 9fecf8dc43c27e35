/*
 * Names a detector type and mode as strings that stay null unless given; Clone copies both into a
 * new instance.
 */
namespace tstMEA
{
	public class DetectorSettings
	{
		public string DetType;
		
		public string DetMode;

		public DetectorSettings()
		{
		}
		public DetectorSettings(string detType = null, string detMode = null)
        {
			this.DetType = detType;
			this.DetMode = detMode;
		}

		public DetectorSettings Clone()
		{
			return new DetectorSettings { DetType = DetType, DetMode = DetMode };
		}
	}
}
