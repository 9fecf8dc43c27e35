/*
 * Registers a test image against a reference image and returns the shift in metres. The
 * AdornedImage overload converts both images, derives the pixel size from the test image metadata,
 * and calls the Img overload. That overload scales the difference thresholds to pixel size and
 * image size and picks the robust or the standard RegistrationX call. On success it multiplies the
 * shift by the per-axis compensation ratio.
 */
using System;
using Maps.LoggingService;
using Common.SimpleImageProcessing;
using Plugin.SEM.Interfaces;
using Rendario.Imaging;
using System.Collections.Generic;

namespace Plugin.SEM.Autofunctions
{
    public static class PositionAlignmentHelper
    {
        public static RegistrationInfo RegisterImages(AdornedImage refImage, AdornedImage testImage, IPositionAlignmentSettings stabilizationSettings)
        {
            Img ref_ = ImgAdornedTypeConvertor.CreateFrom(refImage);
            Img test_ = ImgAdornedTypeConvertor.CreateFrom(testImage);
            // Pixel size in metres per pixel is the horizontal scan field of view of the test
            // image divided by its width in pixels. For example, 100e-6 m over 768 px is about 130
            // nm.
            double pixelSize = testImage.Metadata.Optics.ScanFieldOfView.Value.X.Value / testImage.Image.Size.Width;
            return RegisterImages(ref_, test_, pixelSize, stabilizationSettings);

        }
        public static RegistrationInfo RegisterImages(Img refImage, Img testImage, double pixelSize, IPositionAlignmentSettings stabilizationSettings)
        {
            // The elastic threshold replaces the standard one when elastic deformation is
            // accepted; the defaults are 0.04 and 0.02.
            double internalMaxDifference = stabilizationSettings.ElasticTransformationIsEnabled ? stabilizationSettings.ElasticTransformationMaxThreshold : stabilizationSettings.RegistrationMethodDifferenceThreshold;

            int imageSize = Math.Max(refImage.width, refImage.height);
            // Thresholds are defined relative to RegistrationReferencePixelSize and to the larger
            // image side. With 0.02, a 53 nm reference, 106 nm pixels and a 768x512 image, the
            // result is 0.02 * 0.5 * 768 = 7.68.
            double baseDiffRatio = stabilizationSettings.RegistrationReferencePixelSize / pixelSize;
            internalMaxDifference *= baseDiffRatio;
            // multiply with a number at the end - so if we are treating the image as 1024x768 - the output will be the same
            internalMaxDifference *= imageSize;

            // This limit is scaled by image size only, not by pixel size: the default gives 0.003
            // * 768 = 2.304.
            double maxDifference = stabilizationSettings.MaxInterRegistrationDifference * imageSize;
            // Enum.Parse throws ArgumentException when the configured name is not a Strategy
            // member.
            Strategy registrationStrategy = (Strategy)Enum.Parse(typeof(Strategy), stabilizationSettings.OverviewRegistrationAlgoritm);
            // Additional strategies handed to RegistrationX together with the configured one.
            List<Strategy> otherStrategies = new List<Strategy> { Strategy.Hybrid, Strategy.ForwardFourierMellin, Strategy.Default };
            double minConfidence = stabilizationSettings.MinConfidenceThreshold;
            Log.Info(typeof(PositionAlignmentHelper), $"pixelSize: {pixelSize}, internalMaxDifference: {internalMaxDifference}, " +
                $"gaussBlurRadius: {stabilizationSettings.GaussBlurRadius}, maxDifference: {maxDifference}, " +
                $"minConfidence: {minConfidence}");

            RegistrationInfo registrationInfo;
            // Only the robust call receives MinConfidenceThreshold.
            if (stabilizationSettings.PreferRegistrationRobustnessOverSpeed)
            {
                Log.Info(typeof(PositionAlignmentHelper), "Starting robust registration.");
                registrationInfo =
                    RegistrationX.RegisterRobust(refImage, testImage, pixelSize,
                        internalMaxDifference, stabilizationSettings.GaussBlurRadius, registrationStrategy,
                        otherStrategies, maxDifference, (float)minConfidence);
            }
            else
            {
                Log.Info(typeof(PositionAlignmentHelper), "Starting standard registration.");

                registrationInfo =
                    RegistrationX.Register(refImage, testImage, pixelSize,
                        internalMaxDifference, stabilizationSettings.GaussBlurRadius, registrationStrategy,
                        otherStrategies, maxDifference);
            }

            if (registrationInfo.Successfull)
            {
                // The shift is read, scaled per axis and assigned back. For example, a ratio of
                // (1, 0.9) turns a Y shift of 1e-7 m into 9e-8 m. A failed result is returned
                // unscaled.
                var shiftInMeters = registrationInfo.ShiftInMeters;
                shiftInMeters.X *= (float)stabilizationSettings.PixelToLengthCompensationRatio.X;
                shiftInMeters.Y *= (float)stabilizationSettings.PixelToLengthCompensationRatio.Y;
                registrationInfo.ShiftInMeters = shiftInMeters;
                Log.Info(typeof(PositionAlignmentHelper), $"ImageShift: [{registrationInfo.ShiftInMeters.X * 1E6}, {registrationInfo.ShiftInMeters.Y * 1E6}] [um]");
            }
            else
                Log.Error(typeof(PositionAlignmentHelper), $"Image registration failed");
            return registrationInfo;
        }
    }
}
