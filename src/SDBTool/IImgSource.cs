/*
 * Declares an image source that restarts the scan, starts and stops acquisition, returns a whole
 * or partial image for a frame count, bit depth and timeout, and reads or applies scan settings.
 */
using Common.SimpleImageProcessing;

namespace SDBTool
{
    internal interface IImgSource
    {
        void RestartScan();
        void StartAcquiring();
        void StopAcquiring();
        Img GetImage(int framecount, int bits, double timeout_s);
        Img GetSEMImagePart(ImageArea rect, int frameCount, double timeOut, int bits);
        ScanSet ReadFullFrameScanSettings();
        ScanSet ReadCurrentScanSettings();
        ScanSet ReadReducedAreaScanSettings();
        void ApplyCurrentScanSettings(ScanSet S);
        void ApplyReducedAreaScanSettingsHACKProblemWithPlatformAndSAL(ScanSet S);
    }
}
