/*
 * Holds the plain data types for 2D vectors, energy levels, optical settings and a depth/energy
 * material model. DoubleXY and IntXY give componentwise vector arithmetic. EnergyLevels maps a
 * visiting order onto level indices, starting at a reference level. FullOpticalSettings stores
 * nullable instrument settings and writes them as CSV columns or an indented text block,
 * converting units as it goes. Material converts between depth and energy with a power law, and
 * Materials hands out one shared Material instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Imaging;

namespace tstMEA {
	public struct DoubleXY {
		public double X;
		public double Y;

		public DoubleXY(double x=0, double y=0) {
			X = x;
			Y = y;
		}

		public DoubleXY Clone() {
			return new DoubleXY() {X = X, Y= Y};
		}

		public static DoubleXY operator *(double alpha, DoubleXY input1) {
			return new DoubleXY(alpha * input1.X, alpha * input1.Y);
		}

		public static DoubleXY operator *(DoubleXY input1, double alpha) {
			return new DoubleXY(alpha * input1.X, alpha * input1.Y);
		}
		public static DoubleXY operator /(DoubleXY input1, double alpha) {
			return new DoubleXY(input1.X / alpha, input1.Y / alpha);
		}
		public static DoubleXY operator +(DoubleXY input1, DoubleXY input2) {
			return new DoubleXY(input1.X + input2.X, input1.Y + input2.Y);
		}

		public static DoubleXY operator -(DoubleXY input1, DoubleXY input2) {
			return new DoubleXY(input1.X - input2.X, input1.Y - input2.Y);
		}
		/// <summary>
		/// Unary minus flips both components; IntXY has no counterpart.
		/// </summary>
		public static DoubleXY operator -(DoubleXY input1) {
			return new DoubleXY(-input1.X, -input1.Y);
		}
		/// <summary>
		/// Treats a missing vector as the zero vector, so null settings can be used in arithmetic
		/// without checks.
		/// </summary>
		public static DoubleXY Optional(DoubleXY? optional) {
			if (optional == null)
				return new DoubleXY(0, 0); 
			else
				return (DoubleXY)optional;
		}
		/// <summary>
		/// Euclidean length; for (3,4) this gives 5, Norm1 gives 7 and Norm2 gives 25.
		/// </summary>
		public double Norm() {
			return Math.Sqrt(X * X + Y * Y);
		}

		public double Norm1() {
			return Math.Abs(X) + Math.Abs(Y);
		}
		/// <summary>
		/// Squared length with no square root, for comparing magnitudes cheaply.
		/// </summary>
		public double Norm2() {
			return X * X + Y * Y;
		}
	}


	public class EnergyLevel {
		public int Index;
		public double Depth;
		public double Energy;

		public EnergyLevel Clone() {
			return new EnergyLevel() { Index = Index, Depth = Depth, Energy = Energy };
		}
	}

	/// <summary>
	/// The levels list and ReferenceIndex are read together, so ReferenceIndex is expected to point
	/// into Levels.
	/// </summary>
	public class EnergyLevels {
		public int ReferenceIndex;
		public List<EnergyLevel> Levels = new List<EnergyLevel>();

		/// <summary>
		/// Walks from the reference level down to index 0, then upward from just above the
		/// reference. With ReferenceIndex 2 and five levels, this gives [2,1,0,3,4].
		/// </summary>
		private List<int> MakeCorrectOrderList() {
			var order = new List<int>();
			for (int i = ReferenceIndex; i >= 0; i--) {
				order.Add(i);
			}

			for (int i = ReferenceIndex + 1; i < Levels.Count; i++) {
				order.Add(i);
			}
			return order;
		}

		/// <summary>
		/// Rebuilds the order list on every call. Any order outside 0..Count-1 returns -1 instead
		/// of throwing. In the five-level example, order 0 maps to index 2 and order 3 maps to
		/// index 3.
		/// </summary>
		public int GetEnergyIndexFromOrder(int order) {
			var orderList = MakeCorrectOrderList();
			if (order < 0 || order >= Levels.Count)
				return -1;
			return orderList[order];
		}


		/// <summary>
		/// Clones each level, so editing levels in the copy leaves the original untouched.
		/// </summary>
		public EnergyLevels Clone() {
			var clone = new EnergyLevels();
			clone.ReferenceIndex = ReferenceIndex;
			foreach(var level in Levels) {
				clone.Levels.Add(level.Clone());
			}
			return clone;
		}
	}




	public class EnergyStackDefinition {
		public double StartingEnergy;
		public double StartingDepth;
		public double OpticalSpacing;
		public int NumberOfEnergies;



		public EnergyStackDefinition Clone() {
			return new EnergyStackDefinition() {StartingEnergy = StartingEnergy, 
				StartingDepth = StartingDepth, 
				OpticalSpacing = OpticalSpacing, 
				NumberOfEnergies = NumberOfEnergies };
		}
	}


	public class FullOpticalSettings {
		public BeamMode? BeamMode { get; set; }
		public double? Energy { get; set; }
		public double? WD { get; set; }
		public double? BeamCurrent { get; set; }
		public DoubleXY? SourceTilt { get; set; }
		public DoubleXY? LensAlign { get; set; }
		public DoubleXY? StigmatorCenteringX { get; set; }
		public DoubleXY? StigmatorCenteringY { get; set; }
		public DoubleXY? Stigmator { get; set; }
		public DoubleXY? ImageShift { get; set; }
		public DoubleXY? StagePosition { get; set; }
		public DoubleXY? BeamShift { get; set; }
		public string DetType { get; set; }
		public string DetMode { get; set; }
		public double? Contrast { get; set; }
		public double? Brightness { get; set; }


		/// <summary>
		/// Every property starts as null, which means "not set". In the CSV and info output, a null
		/// prints as an empty value.
		/// </summary>
		public FullOpticalSettings() {
			BeamMode = null;
			Energy = null;
			WD = null;
			BeamCurrent = null;
			SourceTilt = null;
			LensAlign = null;
			StigmatorCenteringX = null;
			StigmatorCenteringY = null;
			Stigmator = null;
			ImageShift = null;
			StagePosition = null;
			BeamShift = null;
			DetType = null;
			DetMode = null;
			Contrast = null;
			Brightness = null;
		}

		/// <summary>
		/// Writes 24 comma-separated column names, each followed by ", ", so the line ends with a
		/// trailing separator. MakeCSVRecord must keep exactly this order and count.
		/// </summary>
		public string MakeCSVHeader() {
			var s = "";
			s += $"BeamMode, ";
			s += $"Energy, ";
			s += $"WD [mm], ";
			s += $"BeamCurrent, ";
			s += $"SourceTiltX, ";
			s += $"SourceTiltY, ";
			s += $"LensAlignX, ";
			s += $"LensAlignY, ";
			s += $"StigmatorCenteringXX, ";
			s += $"StigmatorCenteringXY, ";
			s += $"StigmatorCenteringYX, ";
			s += $"StigmatorCenteringYY, ";
			s += $"StigmatorX, ";
			s += $"StigmatorY, ";
			s += $"ImageShiftX[um], ";
			s += $"ImageShiftY[um], ";
			s += $"StagePosX[mm], ";
			s += $"StagePosY[mm], ";
			s += $"BeamShiftX[um], ";
			s += $"BeamShiftY[um], ";
			s += $"DetType, ";
			s += $"DetMode, ";
			s += $"Contrast (%), ";
			s += $"Brightness(%), ";
			return s;
		}
		/// <summary>
		/// Keeps the same 24-column order as MakeCSVHeader. Energy and BeamCurrent are written
		/// unscaled. WD and StagePosition are multiplied by 1000, and ImageShift and BeamShift by
		/// 1e6, to match the [mm] and [um] header units. It is virtual so derived types can change
		/// the record.
		/// </summary>
		public virtual string MakeCSVRecord() {
			var s = "";
			s += $"{BeamMode}, ";
			s += $"{Energy}, ";
			s += $"{1000.0*WD:F6}, ";
			s += $"{BeamCurrent}, ";
			s += $"{SourceTilt?.X}, ";
			s += $"{SourceTilt?.Y}, ";
			s += $"{LensAlign?.X}, ";
			s += $"{LensAlign?.Y}, ";
			s += $"{StigmatorCenteringX?.X}, ";
			s += $"{StigmatorCenteringX?.Y}, ";
			s += $"{StigmatorCenteringY?.X}, ";
			s += $"{StigmatorCenteringY?.Y}, ";
			s += $"{Stigmator?.X}, ";
			s += $"{Stigmator?.Y}, ";
			// Null-conditional access leaves the whole product null when ImageShift is unset, so
			// the field prints empty rather than 0.0000.
			s += $"{ImageShift?.X*1e6:F4}, ";
			s += $"{ImageShift?.Y*1e6:F4}, ";
			s += $"{StagePosition?.X * 1000.0:F6}, ";
			s += $"{StagePosition?.Y*1000.0:F6}, ";
			s += $"{BeamShift?.X * 1e6:F4}, ";
			s += $"{BeamShift?.Y * 1e6:F4}, ";

			s += $"{DetType}, ";
			s += $"{DetMode}, ";
			s += $"{Contrast}, ";
			s += $"{Brightness}, ";
			return s;
		}

		public FullOpticalSettings Clone() {
			var tmp = new FullOpticalSettings();
			CopyPropertiesTo(tmp);
			return tmp;
		}
		/// <summary>
		/// Protected so derived types can reuse it in their own cloning. Nullable vectors are
		/// copied through ?.Clone, which keeps null as null.
		/// </summary>
		protected void CopyPropertiesTo(FullOpticalSettings set) {
			set.BeamMode = BeamMode;
			set.Energy = Energy;
			set.BeamCurrent = BeamCurrent;
			set.WD = WD;
			set.SourceTilt = SourceTilt?.Clone();
			set.LensAlign = LensAlign?.Clone();
			set.StigmatorCenteringX = StigmatorCenteringX?.Clone();
			set.StigmatorCenteringY = StigmatorCenteringY?.Clone();
			set.Stigmator = Stigmator?.Clone();
			set.ImageShift = ImageShift?.Clone();
			set.StagePosition = StagePosition?.Clone();
			set.BeamShift = BeamShift?.Clone();
			set.DetType = DetType;
			set.DetMode = DetMode;
			set.Contrast = Contrast;
			set.Brightness = Brightness;
		}

		/// <summary>
		/// Unlike the CSV record, this scales Energy by 1e-3 and BeamCurrent by 1e9 to show them in
		/// kV and nA. Each setting goes on its own line, ending with the platform newline.
		/// </summary>
		public string MakeInfo() {
			var sep = Environment.NewLine;
			var s = "";
			s += $"    BeamMode                =  {BeamMode}" + sep;
			s += $"    Energy [kV]             =  {1e-3 * Energy:F4}" + sep;
			s += $"    WD [mm]                 =  {1e3 * WD:F6}" + sep;
			s += $"    BeamCurrent [nA]        =  {1e9 * BeamCurrent:F2}" + sep;
			s += $"    SourceTiltXY            =  {SourceTilt?.X}, {SourceTilt?.Y}"+ sep;
			s += $"    LensAlignXY             =  {LensAlign?.X}, {LensAlign?.Y}"+ sep;
			s += $"    StigmatorCenteringX     =  {StigmatorCenteringX?.X}, {StigmatorCenteringX?.Y}"+ sep;
			s += $"    StigmatorCenteringY     =  {StigmatorCenteringY?.X}, {StigmatorCenteringY?.Y}"+ sep;
			s += $"    Stigmator               =  {Stigmator?.X}, {Stigmator?.Y}"+ sep;
			s += $"    ImageShiftXY[um]        =  {ImageShift?.X * 1e6:F4}, {ImageShift?.Y * 1e6:F4}" + sep;
			s += $"    StagePosXY[mm]        =  {StagePosition?.X * 1e3:F6}, {StagePosition?.Y * 1e3:F6}" + sep;
			s += $"    BeamShiftXY[um]        =  {BeamShift?.X * 1e6:F4}, {BeamShift?.Y * 1e6:F4}" + sep;
			s += $"    DetType                 =  {DetType}" + sep;
			s += $"    DetMode                 =  {DetMode}" + sep;
			s += $"    Contrast (%)            =  {Contrast}" + sep;
			s += $"    Brightness(%)           =  {Brightness}" + sep;
			return s;
		}
	}


	public class IntXY {
		public int X;
		public int Y;

		public IntXY() {
			X = 0;
			Y = 0;
		}
		/// <summary>
		/// A call written as new IntXY() picks the parameterless constructor above, not this one
		/// with its defaults. Both give (0,0).
		/// </summary>
		public IntXY(int x=0, int y=0) {
			X = x;
			Y = y;
		}

		/// <summary>
		/// IntXY is a reference type, so Clone is needed to get an independent copy.
		/// </summary>
		public IntXY Clone() {
			return new IntXY() { X = X, Y = Y };
		}

		public static IntXY operator *(int alpha, IntXY input1) {
			return new IntXY(alpha * input1.X, alpha * input1.Y);
		}

		public static IntXY operator *(IntXY input1, int alpha) {
			return new IntXY(alpha * input1.X, alpha * input1.Y);
		}
		/// <summary>
		/// Integer division truncates toward zero, so (7,-7)/2 gives (3,-3). A zero divisor throws
		/// DivideByZeroException.
		/// </summary>
		public static IntXY operator /(IntXY input1, int alpha) {
			return new IntXY(input1.X / alpha, input1.Y / alpha);
		}
		public static IntXY operator +(IntXY input1, IntXY input2) {
			return new IntXY(input1.X + input2.X, input1.Y + input2.Y);
		}

		public static IntXY operator -(IntXY input1, IntXY input2) {
			return new IntXY(input1.X - input2.X, input1.Y - input2.Y);
		}
	}


	/// <summary>
	/// Get and GetDefault both return the same single Material instance. Material holds no fields,
	/// so every caller shares identical behavior.
	/// </summary>
	public static class Materials {
		static Material defaultMat = new Material();

		public static Material Get() {
			return GetDefault();
		}
		public static Material GetDefault() {
			return defaultMat;
		}
	}
	public class Material {
		/// <summary>
		/// Inverse of GetDepthFromEnergy: it divides by the same scaling factor and takes the 1/n
		/// root, then multiplies by 1000. Both methods must keep identical constants, or a round
		/// trip will no longer return the starting value.
		/// </summary>
		public double GetEnergyFromDepth(double depth) {
			//depth [nm] maximum depth of the interaction volume before data emission
			//E0=3.5949 (gr keV^1.29 cm^-3)
			var k = 6.668;  //(nm gr^1.38  cm^3/cal^1.3)
			var E0 = 3.5949; //(gr keV^1.29 cm^-3)
			var p = 1.29;
			var r = 4.6;  // nm g cm−3 keV−1
			var n = 1.67;
			var m = 0.89;
			var scalingFactor = r * k * 1.0 / (p * Math.Pow(E0, m));
			return 1000 * Math.Pow(depth / scalingFactor, 1 / n);
		}
		/// <summary>
		/// Divides the energy by 1000 before raising it to n, so an input of 1000 yields exactly
		/// scalingFactor as the depth.
		/// </summary>
		public double GetDepthFromEnergy(double en) {
			//depth [nm] maximum depth of the interaction volume before data emission
			//E0=3.5949 (gr keV^1.29 cm^-3)
			var k = 6.668;  //(nm gr^1.38  cm^3/cal^1.3)
			var E0 = 3.5949; //(gr keV^1.29 cm^-3)
			var p = 1.29;
			var r = 4.6;  // nm g cm−3 keV−1
			var n = 1.67;
			var m = 0.89;
			var scalingFactor = r * k * 1.0 / (p * Math.Pow(E0, m));
			return scalingFactor*Math.Pow(en/1000, n);
		}
	}
}
