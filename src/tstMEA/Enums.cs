/*
 * Declares beam modes, beam types, filter types and scan modes as plain enums; only BeamType gives
 * explicit values, from Electron as 1 to Unknown as 6, so a zero BeamType matches no member.
 */
namespace tstMEA
{
    public enum BeamMode
    {
        Cathode,
        Analytical,
        FibImmersion,
        FieldFree,
        Immersion,
        Intermediate,
        FishEye,
        Standard,
        OptiPlan,
        OptiTilt,
        Expert,
        General,
        VolumeScope,
        IMLStandard,
        BSEFiltering,
        xGeneral,
        xProbing
    }
    public enum BeamType
    {
        Electron = 1,
        Ion = 2,
        Photon = 3,
        Infrared = 4,
        Optical = 5,
        Unknown = 6
    }
    public enum FilterType
    {
        FilterTypeNone,
        FilterTypeAverage,
        FilterTypeIntegrate,
        FilterTypeUndefined
    }
    public enum ScanMode
    {
        FullFrame,
        ReducedArea,
        Line,
        Spot,
        External,
        CrossOver,
        RealTimeMonitor
    }
}
