// Stand-in for the Common.SimpleImageProcessing image library, which is not available here: the members the
// plug-in calls, computing for real (FFTs handed on to MathNet.Numerics, PNG export through System.Drawing).
using MathNet.Numerics.IntegralTransforms;
using Rendario.Imaging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;

namespace Common.SimpleImageProcessing
{
    /// <summary>A grey image of floats, row by row.</summary>
    public class Img
    {
        public int width;
        public int height;
        public float[] data;

        public Img(int width, int height)
        {
            this.width = width;
            this.height = height;
            data = new float[width * height];
        }

        public Img EmptyClone()
        {
            return new Img(width, height);
        }

        public Img SubImage(ImageArea area)
        {
            return ImgGeometry.SubImage(this, area);
        }

        public static Img operator /(Img img, float divisor)
        {
            Img result = img.EmptyClone();
            for (int i = 0; i < img.data.Length; i++)
                result.data[i] = img.data[i] / divisor;
            return result;
        }
    }

    public class ImageArea
    {
        public int X1 { get; private set; }
        public int Y1 { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public static ImageArea CreateX1Y1WidthHeight(int x1, int y1, int width, int height)
        {
            return new ImageArea { X1 = x1, Y1 = y1, Width = width, Height = height };
        }

        public ImageArea Clone()
        {
            return CreateX1Y1WidthHeight(X1, Y1, Width, Height);
        }
    }

    public class ImgCplx
    {
        public Img Re { get; }
        public Img Im { get; }

        public ImgCplx(Img re) : this(ImgGeometry.SubImage(re, ImageArea.CreateX1Y1WidthHeight(0, 0, re.width, re.height)), re.EmptyClone())
        {
        }

        private ImgCplx(Img re, Img im)
        {
            Re = re;
            Im = im;
        }

        /// <summary>Moves the zero frequency to the centre of the image.</summary>
        public ImgCplx FFTShift()
        {
            Img re = Re.EmptyClone(), im = Im.EmptyClone();
            int w = Re.width, h = Re.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int to = ((y + h / 2) % h) * w + (x + w / 2) % w;
                    re.data[to] = Re.data[y * w + x];
                    im.data[to] = Im.data[y * w + x];
                }
            return new ImgCplx(re, im);
        }
    }

    public enum FftDirection
    {
        Forward,
        Backward,
    }

    public static class ImgFftw
    {
        /// <summary>The 2-D discrete Fourier transform of re + i im in place, any size; unscaled forward, scaled by 1/n backward.</summary>
        public static void Fftw2d(FftDirection direction, float[] re, float[] im, int width, int height)
        {
            var samples = new Complex[width * height];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = new Complex(re[i], im[i]);
            Transform(samples, width, height, direction == FftDirection.Backward);
            double scale = direction == FftDirection.Backward ? 1.0 / samples.Length : 1.0;
            for (int i = 0; i < samples.Length; i++)
            {
                re[i] = (float)(samples[i].Real * scale);
                im[i] = (float)(samples[i].Imaginary * scale);
            }
        }

        /// <summary>Unscaled 2-D transform of row-wise samples, as 1-D transforms of the rows and then of the columns.</summary>
        internal static void Transform(Complex[] samples, int width, int height, bool inverse)
        {
            var row = new Complex[width];
            for (int y = 0; y < height; y++)
            {
                Array.Copy(samples, y * width, row, 0, width);
                Transform(row, inverse);
                Array.Copy(row, 0, samples, y * width, width);
            }
            var column = new Complex[height];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                    column[y] = samples[y * width + x];
                Transform(column, inverse);
                for (int y = 0; y < height; y++)
                    samples[y * width + x] = column[y];
            }
        }

        private static void Transform(Complex[] samples, bool inverse)
        {
            if (inverse)
                Fourier.Inverse(samples, FourierOptions.NoScaling);
            else
                Fourier.Forward(samples, FourierOptions.NoScaling);
        }
    }

    public static class ImgMath
    {
        /// <summary>Scales the image linearly onto [min, max].</summary>
        public static void Normalize(Img img, float min, float max)
        {
            ImgStatistics.MinMax(img, out float lo, out float hi);
            float scale = hi > lo ? (max - min) / (hi - lo) : 0;
            for (int i = 0; i < img.data.Length; i++)
                img.data[i] = min + (img.data[i] - lo) * scale;
        }
    }

    public static class ImgStatistics
    {
        public static float Mean(Img img)
        {
            double sum = 0;
            foreach (float v in img.data)
                sum += v;
            return (float)(sum / img.data.Length);
        }

        public static void MinMax(Img img, out float min, out float max)
        {
            min = float.MaxValue;
            max = float.MinValue;
            foreach (float v in img.data)
            {
                if (v < min) min = v;
                if (v > max) max = v;
            }
        }

        public static double Variance(Img img)
        {
            double mean = Mean(img), sum = 0;
            foreach (float v in img.data)
                sum += (v - mean) * (v - mean);
            return sum / img.data.Length;
        }

        /// <summary>Sharpness: the sum of the absolute differences of neighbouring pixels in x and in y.</summary>
        public static double SharpnessL1NormXy(Img img)
        {
            double sum = 0;
            for (int y = 0; y < img.height; y++)
                for (int x = 0; x < img.width; x++)
                {
                    int i = y * img.width + x;
                    if (x + 1 < img.width) sum += Math.Abs(img.data[i + 1] - img.data[i]);
                    if (y + 1 < img.height) sum += Math.Abs(img.data[i + img.width] - img.data[i]);
                }
            return sum;
        }
    }

    public static class ImgProofOfConcepts
    {
        /// <summary>Median filter over a square window of the given size (pixels), edges clamped.</summary>
        public static Img Median(Img img, float size)
        {
            int r = Math.Max(0, (int)size / 2);
            Img result = img.EmptyClone();
            var window = new float[(2 * r + 1) * (2 * r + 1)];
            for (int y = 0; y < img.height; y++)
                for (int x = 0; x < img.width; x++)
                {
                    int n = 0;
                    for (int dy = -r; dy <= r; dy++)
                        for (int dx = -r; dx <= r; dx++)
                        {
                            int xx = Math.Max(0, Math.Min(img.width - 1, x + dx)), yy = Math.Max(0, Math.Min(img.height - 1, y + dy));
                            window[n++] = img.data[yy * img.width + xx];
                        }
                    Array.Sort(window);
                    result.data[y * img.width + x] = window[n / 2];
                }
            return result;
        }
    }

    public static class ImgGeometry
    {
        public static Img SubImage(Img img, ImageArea area)
        {
            var result = new Img(area.Width, area.Height);
            for (int y = 0; y < area.Height; y++)
                Array.Copy(img.data, (area.Y1 + y) * img.width + area.X1, result.data, y * area.Width, area.Width);
            return result;
        }
    }

    public static class ImgAdornedTypeConvertor
    {
        public static Img CreateFrom(AdornedImage image)
        {
            var img = new Img(image.Image.Size.Width, image.Image.Size.Height);
            for (int i = 0; i < img.data.Length; i++)
                img.data[i] = image.Image.Pixels[i];
            return img;
        }
    }

    public static class ImgFormatExporter
    {
        /// <summary>Writes the image as an 8-bit grey PNG, values clamped to 0-255.</summary>
        public static void Save(Img img, string path)
        {
            using (var bitmap = new Bitmap(img.width, img.height, PixelFormat.Format24bppRgb))
            {
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, img.width, img.height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                var row = new byte[bits.Stride];
                for (int y = 0; y < img.height; y++)
                {
                    for (int x = 0; x < img.width; x++)
                        row[3 * x] = row[3 * x + 1] = row[3 * x + 2] = (byte)Math.Max(0, Math.Min(255, img.data[y * img.width + x]));
                    System.Runtime.InteropServices.Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, bits.Stride);
                }
                bitmap.UnlockBits(bits);
                bitmap.Save(path, ImageFormat.Png);
            }
        }
    }

    public enum Strategy
    {
        Hybrid,
        ForwardFourierMellin,
        Default,
    }

    public class RegistrationInfo
    {
        public bool Successfull { get; set; }

        /// <summary>How far the test image's content lies from the reference's, image x right and y down, in metres.</summary>
        public PointF ShiftInMeters { get; set; }

        /// <summary>How clearly the correlation peak stands out of the rest, 0 to 1.</summary>
        public float Confidence { get; set; }
    }

    /// <summary>Image registration by phase correlation.</summary>
    public static class RegistrationX
    {
        private const float ClearPeakConfidence = 0.2f;

        public static RegistrationInfo Register(Img reference, Img test, double pixelSize, double maxShift, double gaussBlurRadius,
            Strategy strategy, List<Strategy> otherStrategies, double maxDifference)
        {
            RegistrationInfo info = Correlate(reference, test, pixelSize, gaussBlurRadius);
            double shift = Math.Sqrt(info.ShiftInMeters.X * info.ShiftInMeters.X + info.ShiftInMeters.Y * info.ShiftInMeters.Y) / pixelSize;
            info.Successfull = info.Confidence >= ClearPeakConfidence && shift <= maxShift;
            return info;
        }

        public static RegistrationInfo RegisterRobust(Img reference, Img test, double pixelSize, double maxShift, double gaussBlurRadius,
            Strategy strategy, List<Strategy> otherStrategies, double maxDifference, float minConfidence)
        {
            RegistrationInfo info = Register(reference, test, pixelSize, maxShift, gaussBlurRadius, strategy, otherStrategies, maxDifference);
            info.Successfull &= info.Confidence >= minConfidence;
            return info;
        }

        private static RegistrationInfo Correlate(Img reference, Img test, double pixelSize, double gaussBlurRadius)
        {
            int w = reference.width, h = reference.height;
            Complex[] a = Spectrum(reference, gaussBlurRadius), b = Spectrum(test, gaussBlurRadius);
            // cross-power spectrum, whitened; the floor keeps the frequencies the blur removed from weighing in
            double floor = 0;
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = b[i] * Complex.Conjugate(a[i]);
                floor += a[i].Magnitude;
            }
            floor *= 0.3 / a.Length;
            for (int i = 0; i < a.Length; i++)
                a[i] /= a[i].Magnitude + floor;
            ImgFftw.Transform(a, w, h, true);

            int best = 0;
            for (int i = 1; i < a.Length; i++)
                if (a[i].Real > a[best].Real) best = i;
            int px = best % w, py = best / w;
            // the highest value away from the peak (further than the blur spreads it) tells how clear the peak is
            double second = 0;
            int near = (int)Math.Max(3, 3 * gaussBlurRadius);
            for (int i = 0; i < a.Length; i++)
            {
                int dx = Math.Abs(i % w - px), dy = Math.Abs(i / w - py);
                if (Math.Min(dx, w - dx) > near || Math.Min(dy, h - dy) > near)
                    second = Math.Max(second, a[i].Real);
            }
            double peak = a[best].Real;
            // sub-pixel position from a parabola through the peak and its neighbours
            double sx = px + Parabola(a[(py * w + (px + w - 1) % w)].Real, peak, a[py * w + (px + 1) % w].Real);
            double sy = py + Parabola(a[((py + h - 1) % h) * w + px].Real, peak, a[((py + 1) % h) * w + px].Real);
            if (sx > w / 2.0) sx -= w;
            if (sy > h / 2.0) sy -= h;
            return new RegistrationInfo
            {
                ShiftInMeters = new PointF((float)(sx * pixelSize), (float)(sy * pixelSize)),
                Confidence = peak > 0 ? (float)(1 - second / peak) : 0,
            };
        }

        private static double Parabola(double left, double centre, double right)
        {
            double d = left - 2 * centre + right;
            return d < 0 ? 0.5 * (left - right) / d : 0;
        }

        private static Complex[] Spectrum(Img img, double gaussBlurRadius)
        {
            Img blurred = GaussBlur(img, gaussBlurRadius);
            float mean = ImgStatistics.Mean(blurred);
            var samples = new Complex[blurred.data.Length];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = blurred.data[i] - mean;
            ImgFftw.Transform(samples, img.width, img.height, false);
            return samples;
        }

        private static Img GaussBlur(Img img, double sigma)
        {
            int r = (int)Math.Ceiling(3 * sigma);
            if (r < 1)
                return img;
            var kernel = new float[2 * r + 1];
            for (int i = -r; i <= r; i++)
                kernel[i + r] = (float)Math.Exp(-0.5 * i * i / (sigma * sigma));
            float sum = 0;
            foreach (float k in kernel) sum += k;
            Img rows = img.EmptyClone(), result = img.EmptyClone();
            for (int y = 0; y < img.height; y++)
                for (int x = 0; x < img.width; x++)
                {
                    float v = 0;
                    for (int i = -r; i <= r; i++)
                        v += kernel[i + r] * img.data[y * img.width + Math.Max(0, Math.Min(img.width - 1, x + i))];
                    rows.data[y * img.width + x] = v / sum;
                }
            for (int y = 0; y < img.height; y++)
                for (int x = 0; x < img.width; x++)
                {
                    float v = 0;
                    for (int i = -r; i <= r; i++)
                        v += kernel[i + r] * rows.data[Math.Max(0, Math.Min(img.height - 1, y + i)) * img.width + x];
                    result.data[y * img.width + x] = v / sum;
                }
            return result;
        }
    }
}
