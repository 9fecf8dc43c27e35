namespace Plugin.SEM.Interfaces.Enums
{
    /// <summary>
    /// Result of an autofunction run. The first three values line up with the autofunction library's
    /// AutoFunctionResult (OK, FAILED, ABORTED), which is cast onto this type by value.
    /// </summary>
    public enum AutofunctionResult
    {
        Ok = 0,
        Failed = 1,
        UserCanceled = 2,
        Success,
        PartialSuccess,
        Failure,
        FailedWithCriticalError,
        Disabled,
        Exception,
        Abort,

        OK = Ok,
        FAILED = Failed,
        ABORTED = UserCanceled,
    }

    /// <summary>
    /// Type of an autofunction; the names are kept in step with the library's AutoFunctionType.
    /// </summary>
    public enum AutofunctionType
    {
        AutoContrastBrightness,
        AutoFocus,
        EBEAM_STIGMATIZING,
        PositionAlignment,
    }
}

namespace Plugin.SEM.Plugins
{
    /// <summary>
    /// Strategy used by the stigmator autofunction.
    /// </summary>
    public enum StigmatorType
    {
        LIBRARY,
        CUSTOM,
        CUSTOM_ROBUST,
        SAMPLING,
    }
}

namespace Plugin.SEM.Interfaces.Autofunctions.ACB
{
    public enum AutoContrastBrightnessType
    {
        UseBlackLevelACB,
        UseServerACB,
    }
}

namespace Plugin.SEM.Interfaces.Autofunctions.Focus
{
    public enum AutoFunctionsFocusOption
    {
        Off,
        FocusCalibrationOff,
    }
}
