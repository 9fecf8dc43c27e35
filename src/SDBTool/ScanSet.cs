/*
 * Holds one set of scan parameters in the tstMEA types; ImgSource converts it to and from the
 * platform's ScanSettings, and Clone yields a new instance whose fields can be changed without
 * touching the source object's fields.
 */
using Common.SimpleImageProcessing;

namespace SDBTool
{
    /// <summary>
    /// This is sort of an equivalent to SAL ScanSettings.
    /// </summary>
    internal class ScanSet
    {
        internal int BitDepth;
        internal double DwellTime;
        internal tstMEA.FilterType Filter;
        internal int LineIntegration;
        internal int NumberOfFrames;
        internal tstMEA.Rect ReducedArea;
        internal ImageArea ReducedAreaInPixels;
        internal int ScanInterlacing;
        internal tstMEA.ScanMode ScanMode;
        internal tstMEA.Resolution ScanResolution;
        /// <summary>
        /// Copies every field, calling Clone on ReducedArea and ScanResolution; a null
        /// ReducedAreaInPixels stays null in the copy.
        /// </summary>
        internal ScanSet Clone()
        {
            return new ScanSet
            {
                BitDepth = BitDepth,
                DwellTime = DwellTime,
                Filter = Filter,
                LineIntegration = LineIntegration,
                NumberOfFrames = NumberOfFrames,
                ReducedArea = ReducedArea.Clone(),
                ScanInterlacing = ScanInterlacing,
                ScanMode = ScanMode,
                ScanResolution = ScanResolution.Clone(),
                ReducedAreaInPixels = ReducedAreaInPixels?.Clone()
            };
        }
    }
}
