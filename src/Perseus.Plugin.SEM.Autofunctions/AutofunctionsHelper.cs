namespace Rendario.Applications.Perseus.Plugin.SEM.Autofunctions
{
    /// <summary>
    /// Describes an autofunction the factory can create.
    /// </summary>
    public class AutofunctionInfo
    {
        public string ClassName { get; }

        public AutofunctionInfo(string className)
        {
            ClassName = className;
        }
    }

    /// <summary>
    /// The autofunctions of the plug-in; the library's functions go by the library's class names.
    /// </summary>
    public static class AutofunctionsHelper
    {
        public static readonly AutofunctionInfo positionAlignmentInfo = new AutofunctionInfo("PositionAlignment");
        public static readonly AutofunctionInfo contrastBrightnessInfo = new AutofunctionInfo("AutoContrastBrightness_VolumeScope");
        public static readonly AutofunctionInfo focusInfo = new AutofunctionInfo("AutoFocus_VolumeScope");
        public static readonly AutofunctionInfo focusMapsInfo = new AutofunctionInfo("AutoFocus_Maps");
        public static readonly AutofunctionInfo stigmatorInfo = new AutofunctionInfo("AutoStigmator_OngEtAl");
    }
}
