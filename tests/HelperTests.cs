using Common.SimpleImageProcessing;
using Plugin.SEM.Autofunctions.Focus;
using Plugin.SEM.Interfaces;
using System;
using System.Linq;
using tstMEA;
using XTCopied;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Perseus.Plugin.SEM.Autofunctions.Tests
{
    public class PlaneTests
    {
        [Fact]
        public void GivesZOnThePlaneWithAndWithoutRotation()
        {
            // z = 1 + x + 2y
            var plane = new Plane(new Pair<double>(0, 0), 1, new Pair<double>(1, 0), 2, new Pair<double>(0, 1), 3, 0);

            Assert.Equal(9, plane.GetZ(new Pair<double>(2, 3)), 9);
            // turned by 90 degrees, the point (1, 0) lies where (0, 1) lay
            Assert.Equal(3, plane.GetZ(new Pair<double>(1, 0), 90), 9);
            Assert.Equal(2, plane.GetZ(new Pair<double>(1, 0), 0), 9);
        }

        [Fact]
        public void RejectsPointsInLineAndAVerticalPlane()
        {
            var inLine = Assert.Throws<ArgumentException>(() => new Plane(new Pair<double>(0, 0), 0, new Pair<double>(1, 1), 1, new Pair<double>(2, 2), 2, 0));
            var vertical = Assert.Throws<ArgumentException>(() => new Plane(new Pair<double>(0, 0), 0, new Pair<double>(1, 0), 1, new Pair<double>(2, 0), 5, 0));

            Assert.Contains("in line", inLine.Message);
            Assert.Contains("too small", vertical.Message);
        }
    }

    public class TstMeaHelperTests
    {
        [Fact]
        public void OpticalSettingsCsvRecordMatchesItsHeaderAndInfoShowsValues()
        {
            var full = new FullOpticalSettings { WD = 4e-3, Stigmator = new DoubleXY(0.001, -0.002), BeamMode = BeamMode.VolumeScope, DetType = "T1" };
            var optical = new OpticalSettings { WD = 4e-3, ImageShift = new DoubleXY(1e-6, 0) };

            Assert.Equal(full.MakeCSVHeader().Count(c => c == ','), full.MakeCSVRecord().Count(c => c == ','));
            Assert.Equal(optical.MakeCSVHeader().Count(c => c == ','), optical.MakeCSVRecord().Count(c => c == ','));
            Assert.Contains("4.000000", full.MakeCSVRecord());
            Assert.Contains("VolumeScope", full.MakeInfo());
            Assert.Contains("0.001, -0.002", full.MakeInfo());
            Assert.Contains("1.0000, 0.0000", optical.MakeInfo());
        }

        [Fact]
        public void FillMissingParametersCompletesWhatIsGiven()
        {
            var nothing = new AQSetting(0, 0, 0, 0);
            nothing.FillMissingParametersSmartly();
            Assert.Equal((1000, 1000, 1e-6, 1e-6), (nothing.Resolution.X, nothing.Resolution.Y, nothing.HFV, nothing.VFV));

            var resolutionOnly = new AQSetting(0, 0, 1024, 512);
            resolutionOnly.FillMissingParametersSmartly();
            Assert.Equal((1e-6, 0.5e-6), (resolutionOnly.HFV, resolutionOnly.VFV));

            var hfvOnly = new AQSetting(2e-5, 0, 0, 0);
            hfvOnly.FillMissingParametersSmartly();
            Assert.Equal((1000, 1000, 2e-5), (hfvOnly.Resolution.X, hfvOnly.Resolution.Y, hfvOnly.VFV));

            var widthAndFields = new AQSetting(2e-5, 1e-5, 800, 0);
            widthAndFields.FillMissingParametersSmartly();
            Assert.Equal(400, widthAndFields.Resolution.Y);
        }

        [Fact]
        public void EnergyLevelsGoDownFromTheReferenceThenUp()
        {
            var levels = new EnergyLevels { ReferenceIndex = 2 };
            for (int i = 0; i < 5; i++)
                levels.Levels.Add(new EnergyLevel { Index = i });

            Assert.Equal(new[] { 2, 1, 0, 3, 4 }, Enumerable.Range(0, 5).Select(levels.GetEnergyIndexFromOrder));
            Assert.Equal(-1, levels.GetEnergyIndexFromOrder(5));
        }

        [Fact]
        public void MaterialDepthAndEnergyAreInverse()
        {
            var material = Materials.GetDefault();
            double depth = material.GetDepthFromEnergy(1500);

            Assert.True(depth > 0);
            Assert.Equal(1500, material.GetEnergyFromDepth(depth), 6);
            Assert.True(material.GetDepthFromEnergy(3000) > depth);
        }

        [Fact]
        public void SpiralWindsOutwardsFromTheCentre()
        {
            var points = new Spiral().Generate(0, 9).Select(p => (p.X, p.Y));

            Assert.Equal(new (double, double)[] { (0, 0), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1) }, points);
        }

        [Fact]
        public void ReducedAreaInPixelsAndItsSizeCheck()
        {
            ImageArea area = tstMEA.TypeConvertor.GetReducedAreaLocationInPixels(new Rect(0.25, 0.5, 0.75, 1), new Resolution(101, 51));
            Assert.Equal((25, 25, 51, 26), (area.X1, area.Y1, area.Width, area.Height));

            var resolution = new Resolution(1001, 1001);
            var smallNotSquare = new Rect(0, 0, 0.05, 0.1);
            var smallSquare = new Rect(0, 0, 0.05, 0.05);
            Assert.Throws<ArgumentException>(() => ReducedAreaLimitter.CheckAndFixSquareReducedAreaAndMinimalSize(resolution, ref smallNotSquare, "test"));
            Assert.Throws<ArgumentException>(() => ReducedAreaLimitter.CheckAndFixSquareReducedAreaAndMinimalSize(resolution, ref smallSquare, "test"));

            // a large area that is not square is made square in the caller's own rectangle
            var notSquare = new Rect(0, 0, 0.2, 0.3);
            ReducedAreaLimitter.CheckAndFixSquareReducedAreaAndMinimalSize(resolution, ref notSquare, "test");
            ImageArea fixedArea = tstMEA.TypeConvertor.GetReducedAreaLocationInPixels(notSquare, resolution);
            Assert.Equal((201, 201), (fixedArea.Width, fixedArea.Height));
        }
    }

    public class FourierRuleTests
    {
        // an FFT image with a bright bar through the centre, horizontal or vertical
        private static Img Bar(bool horizontal)
        {
            var img = new Img(64, 64);
            for (int i = 0; i < 64; i++)
                for (int t = 31; t <= 33; t++)
                    img.data[horizontal ? t * 64 + i : i * 64 + t] = 200;
            return img;
        }

        [Fact]
        public void OctantsGiveTheSignOfAxAndAy()
        {
            var plain = FourierThresholdHelper.GetFourierThreshold(90, 255, false, false, false, Bar(true), Bar(false)).Value;
            var swapped = FourierThresholdHelper.GetFourierThreshold(90, 255, true, false, false, Bar(true), Bar(false)).Value;
            var reversed = FourierThresholdHelper.GetFourierThreshold(90, 255, false, false, false, Bar(false), Bar(true)).Value;
            var polarity = FourierThresholdHelper.GetFourierThreshold(90, 255, false, true, false, Bar(true), Bar(false)).Value;

            Assert.True(plain.Ax < 0);
            Assert.Equal(0, plain.Ay);
            Assert.Equal(0, swapped.Ax);
            Assert.True(swapped.Ay > 0);
            Assert.True(reversed.Ax > 0);
            Assert.True(polarity.Ax > 0);
            Assert.Null(FourierThresholdHelper.GetFourierThreshold(90, 255, false, false, false, new Img(64, 64), new Img(64, 64)));
        }

        [Fact]
        public void IterationResultsAreAlignedOnlyWhenTheAveragedResultsAre()
        {
            var settings = new StigmatorOngEtAlSettings();
            var aligned = FourierThresholdHelper.GetFourierThreshold(90, 255, false, false, false, Bar(true), Bar(true)).Value;
            var astigmatic = FourierThresholdHelper.GetFourierThreshold(90, 255, false, false, false, Bar(true), Bar(false)).Value;
            var results = new IterationResults(settings);

            results.AddResult(astigmatic);
            Assert.False(results.WeAreAligned());
            results.ShouldChangeStigmation(out bool x, out bool y);
            Assert.True(x);
            Assert.False(y);
            Assert.False(results.ShouldCorrectWD());

            for (int i = 0; i < settings.AlignedNumOfAveragedResults; i++)
                results.AddResult(aligned);
            Assert.True(results.WeAreAligned());

            results.AddResult(astigmatic);
            Assert.False(results.WeAreAligned());
        }
    }
}
