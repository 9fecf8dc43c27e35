/*
 * Holds optional beam energy, current and mode, each null when unspecified.
 */
namespace tstMEA
{
	public class BeamSettings
	{
		public double? Energy;
		
		public double? BeamCurrent;

		public BeamMode? BeamMode;
		public BeamSettings()
		{
		}
	}
}
