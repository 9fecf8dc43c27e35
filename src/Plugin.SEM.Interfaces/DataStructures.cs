using System;

namespace Plugin.SEM.Interfaces.DataStructures
{
    /// <summary>
    /// Correction of the view position by beam shift, in metres.
    /// </summary>
    public class BeamShiftXYCorrection
    {
        public double DeltaX { get; set; }
        public double DeltaY { get; set; }

        public BeamShiftXYCorrection(double deltaX, double deltaY)
        {
            DeltaX = deltaX;
            DeltaY = deltaY;
        }

        public static BeamShiftXYCorrection operator +(BeamShiftXYCorrection a, BeamShiftXYCorrection b)
        {
            return new BeamShiftXYCorrection(a.DeltaX + b.DeltaX, a.DeltaY + b.DeltaY);
        }

        /// <summary>
        /// The same correction done by the stage: the beam shift turned through the scan rotation.
        /// </summary>
        public StageXYCorrection ToStage(double scanRotationDeg)
        {
            double r = scanRotationDeg * Math.PI / 180.0;
            return new StageXYCorrection(DeltaX * Math.Cos(r) - DeltaY * Math.Sin(r), DeltaX * Math.Sin(r) + DeltaY * Math.Cos(r));
        }
    }

    /// <summary>
    /// Correction of the view position by the stage, in metres.
    /// </summary>
    public class StageXYCorrection
    {
        public double DeltaX { get; set; }
        public double DeltaY { get; set; }

        public StageXYCorrection(double deltaX, double deltaY)
        {
            DeltaX = deltaX;
            DeltaY = deltaY;
        }
    }

    public class DoublePair
    {
        public double X { get; set; }
        public double Y { get; set; }

        public DoublePair(double x, double y)
        {
            X = x;
            Y = y;
        }

        public DoublePair(DoublePair source) : this(source.X, source.Y)
        {
        }

        public override string ToString()
        {
            return $"{X}, {Y}";
        }
    }

    /// <summary>
    /// Acquisition settings the host grabs an image with: the tstMEA acquisition settings plus
    /// a working-distance offset, the energy index and the number of frames to use.
    /// </summary>
    public class AqSetting : tstMEA.AQSetting
    {
        public double DeltaWD { get; set; }
        public int EnergyIndex { get; set; }
        public bool UseNumberOfFrames { get; set; }
        public int ReferenceNumberOfFrames { get; set; }

        public static AqSetting CreateAndFillMissing(double dWD, double hFW, int width, int height, int energyIndex)
        {
            var s = new AqSetting { DeltaWD = dWD, HFV = hFW, VFV = 0, Resolution = new tstMEA.IntXY(width, height), EnergyIndex = energyIndex };
            s.FillMissingParametersSmartly();
            return s;
        }
    }
}
