// Stand-in for Rendario's quantity and metadata types (Rendario.Common.Quantities, Rendario.Common.Metadata,
// Rendario.Imaging), which come with the microscope platform and are not available here.
using System;

namespace Rendario.Common.Quantities
{
    public class Quantity
    {
        public double Value { get; }

        public Quantity(double value)
        {
            Value = value;
        }

        public static implicit operator double(Quantity q)
        {
            return q.Value;
        }

        public override string ToString()
        {
            return Value.ToString("G6");
        }
    }

    public class Length : Quantity
    {
        public Length(double value) : base(value)
        {
        }
    }

    public class Time : Quantity
    {
        public Time(double value) : base(value)
        {
        }
    }

    public class Voltage : Quantity
    {
        public Voltage(double value) : base(value)
        {
        }
    }

    public class Current : Quantity
    {
        public Current(double value) : base(value)
        {
        }
    }

    public class Velocity : Quantity
    {
        public Velocity(double value) : base(value)
        {
        }
    }

    public enum AngleUnit
    {
        Radian,
        Degree,
    }

    /// <summary>An angle; Value is in radians.</summary>
    public class Angle : Quantity
    {
        public Angle(double value, AngleUnit unit = AngleUnit.Radian) : base(unit == AngleUnit.Degree ? value * Math.PI / 180.0 : value)
        {
        }

        public double GetValue(AngleUnit unit)
        {
            return unit == AngleUnit.Degree ? Value * 180.0 / Math.PI : Value;
        }
    }

    public struct Point<T> where T : Quantity
    {
        public T X { get; }
        public T Y { get; }

        public Point(T x, T y)
        {
            X = x;
            Y = y;
        }

        public static explicit operator System.Windows.Point(Point<T> p)
        {
            return new System.Windows.Point(p.X.Value, p.Y.Value);
        }
    }

    public class Limits<T>
    {
        public T Min { get; }
        public T Max { get; }

        public Limits(T min, T max)
        {
            Min = min;
            Max = max;
        }
    }
}

namespace Rendario.Common.Metadata
{
    /// <summary>Values in the order of tstMEA.BeamType, which is cast onto it.</summary>
    public enum BeamType
    {
        Electron = 1,
        Ion = 2,
        Photon = 3,
        Infrared = 4,
        Optical = 5,
        Unknown = 6
    }
}

namespace Rendario.Imaging
{
    using Rendario.Common.Quantities;

    /// <summary>An 8-bit image with the metadata of its acquisition.</summary>
    public class AdornedImage
    {
        public ImageData Image { get; }
        public ImageMetadata Metadata { get; }

        public AdornedImage(int width, int height, byte[] pixels, double hfw, double vfw)
        {
            Image = new ImageData { Size = new System.Drawing.Size(width, height), Pixels = pixels };
            Metadata = new ImageMetadata { Optics = new OpticsMetadata { ScanFieldOfView = new Point<Length>(new Length(hfw), new Length(vfw)) } };
        }
    }

    public class ImageData
    {
        public System.Drawing.Size Size { get; set; }
        public byte[] Pixels { get; set; }
    }

    public class ImageMetadata
    {
        public OpticsMetadata Optics { get; set; }
    }

    public class OpticsMetadata
    {
        public Point<Length>? ScanFieldOfView { get; set; }
    }
}
