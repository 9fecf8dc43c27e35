/*
 * Wraps one image data source, chosen by beam type and quad index, behind the IImgSource interface
 * and translates between ScanSet and the platform's ScanSettings in both directions.
 * TryCreateImgSource looks the source up once and stores it in src, and every other method
 * forwards to that stored source. Read methods convert the device's settings into a ScanSet, and
 * apply methods convert a ScanSet into ScanSettings first. Image calls turn the returned frame
 * into an Img through ImgAdornedTypeConvertor.
 */
using Common.SimpleImageProcessing;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.ImageParameters;
using Rendario.Applications.SAL.Imaging;
using Rendario.Common.Quantities;
using System;
using System.Drawing;
using tstMEA;

namespace SDBTool
{
    internal class ImgSource : IImgSource
    {
        internal tstMEA.BeamType beamType;
        internal int quadIndex;
        IImageDataSource src;

        /// <summary>
        /// Always builds an ImgSource, even if the manager returns no source; src then stays null,
        /// and RestartScan, StartAcquiring and StopAcquiring return without effect in that case.
        /// </summary>
        internal static ImgSource TryCreateImgSource(tstMEA.BeamType beamType, int quadIndex)
        {
            var ret = new ImgSource()
            {
                quadIndex = quadIndex,
                beamType = beamType,
                src = SDB.Microscope.Imaging.ImageDataSourceManager.GetImageDataSource(SDBTool.Convert.ToSal(beamType), quadIndex)
            };
            return ret;
        }

        public  void RestartScan()
        {
            if (src == null)
                return;
            src.RestartScan();
        }
        public  void StartAcquiring()
        {
            if (src == null)
                return;
            src.StartAcquiring();
        }
        public  void StopAcquiring()
        {
            if (src == null)
                return;
            src.StopAcquiring();
        }
        /// <summary>
        /// Restarts the scan before asking for frameCount frames with AfterAcquisitionAmount
        /// validation; the source takes the timeout before the bit depth, the reverse of this
        /// method's parameter order.
        /// </summary>
        public  Img GetImage(int frameCount, int bits, double timeout_s)
        {
            this.RestartScan();
            var img = ImgAdornedTypeConvertor.CreateFrom(
                src.GetImage(
                    GetImageValidation.AfterAcquisitionAmount,
                    frameCount,
                    timeout_s, bits));
            return img;
        }
        /// <summary>
        /// Acquires the full frame like GetImage but without restarting the scan, then crops it
        /// with SubImage, so rect is taken in the full image's pixel coordinates.
        /// </summary>
        public  Img GetSEMImagePart(ImageArea rect, int frameCount, double timeOut, int bits)
        {
            var img = ImgAdornedTypeConvertor.CreateFrom(
                src.GetImage(
                    GetImageValidation.AfterAcquisitionAmount,
                    frameCount,
                    timeOut, bits));
            return img.SubImage(rect);
        }


        /// <summary>
        /// Always writes two settings objects in a row: first the device's current reduced-area
        /// settings with one field taken from S, then S itself; which field is copied depends on
        /// whether S asks for more pixels than the device now holds.
        /// </summary>
        public void ApplyReducedAreaScanSettingsHACKProblemWithPlatformAndSAL(ScanSet S)
        {
            var settingsObjToApply = Convert(S); //This is the one we want applied.
            var settingsObjInDeviceBeforechange = src.ReadReducedAreaScanSettings();//This is what is currently configured.

            // The branch compares areas, not sides: a current 512x442 holds 226,304 pixels and a
            // wanted 1024x884 holds 905,216, so criticalIssue is true; a wanted 1024x200 (204,800)
            // takes the other branch even though it is wider.
            var pixelsInCurrentScanSettingsDevice = settingsObjInDeviceBeforechange.ScanResolution.Width * settingsObjInDeviceBeforechange.ScanResolution.Height;
            var pixelsInScanSettingsWeWantInTheDevice = settingsObjToApply.ScanResolution.Width * settingsObjToApply.ScanResolution.Height;

            var criticalIssue = pixelsInScanSettingsWeWantInTheDevice > pixelsInCurrentScanSettingsDevice;

            //If we are dealing with the situation where the object we want to apply is larger, then we will need to specify the resolution for the one that is currently configured, before we apply the actual object we want.
            if (criticalIssue)
            {
                settingsObjInDeviceBeforechange.ScanResolution = settingsObjToApply.ScanResolution;

                src.ApplyReducedAreaScanSettings(settingsObjInDeviceBeforechange);

                src.ApplyReducedAreaScanSettings(settingsObjToApply);
            }
            //Otherwise, we can just apply the reduced area like normal
            else
            {
                // Here the intermediate write keeps the device's resolution and only moves the
                // reduced area.
                settingsObjInDeviceBeforechange.ReducedArea = settingsObjToApply.ReducedArea;
                src.ApplyReducedAreaScanSettings(settingsObjInDeviceBeforechange);
                src.ApplyReducedAreaScanSettings(settingsObjToApply);
            }
        }
        /// <summary>
        /// Copies field by field; ScanInterlacing and ReducedAreaInPixels are not set and keep
        /// their defaults. Filter and ScanMode are cast by numeric value, so the paired enum types
        /// must keep matching values.
        /// </summary>
        static ScanSet Convert(ScanSettings s1)
        {
            var ret = new ScanSet
            {
                BitDepth = s1.ColorDepth,
                DwellTime = s1.DwellTime.Value,
                Filter = (tstMEA.FilterType)s1.Filter,
                LineIntegration = s1.LineIntegration,
                NumberOfFrames = s1.NumberOfFrames
            };
            ret.ReducedArea = new tstMEA.Rect()
            {
                X1 = s1.ReducedArea.Left,
                Y1 = s1.ReducedArea.Top,
                X2 = s1.ReducedArea.Right,
                Y2 = s1.ReducedArea.Bottom
            };
            ret.ScanResolution = new tstMEA.Resolution(s1.ScanResolution.Width, s1.ScanResolution.Height);
            ret.ScanMode = (tstMEA.ScanMode)s1.ScanMode;
            return ret;
        }
        static ScanSettings Convert(ScanSet s1)
        {
            var ret = new ScanSettings
            {
                ColorDepth = s1.BitDepth,
                DwellTime = new Time(s1.DwellTime),
                Filter = (Rendario.Applications.SAL.Imaging.FilterType)s1.Filter,
                LineIntegration = s1.LineIntegration,
                NumberOfFrames = s1.NumberOfFrames
            };
            var ra = s1.ReducedArea;
            // A Rect built from two corner points spans both, so the area comes out the same
            // whichever corner is stored as X1, Y1.
            ret.ReducedArea = new System.Windows.Rect(new System.Windows.Point(ra.X1, ra.Y1), new System.Windows.Point(ra.X2, ra.Y2));
            ret.ScanResolution = new ScanResolution(s1.ScanResolution.Width, s1.ScanResolution.Height);
            ret.ScanMode = (Rendario.Applications.SAL.ScanMode)s1.ScanMode;
            return ret;
        }

        public ScanSet ReadFullFrameScanSettings()
        {
            return Convert(src.ReadFullFrameScanSettings());
        }

        public ScanSet ReadCurrentScanSettings()
        {
            return Convert(src.ReadCurrentScanSettings());
        }

        public ScanSet ReadReducedAreaScanSettings()
        {
            return Convert(src.ReadReducedAreaScanSettings());
        }
        public void ApplyCurrentScanSettings(ScanSet S)
        {
            var s = Convert(S);
            src.ApplyCurrentScanSettings(s);
        }
    }
}
