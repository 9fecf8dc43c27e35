/*
 * Holds the options and per-run state of the position alignment autofunction. Browsable properties
 * appear under their display names in a property grid, while Browsable(false) ones hold internal
 * tuning values. IgnoreDataMember properties hold runtime state that data-contract serialization
 * skips: energy indices, tileset data, image load and save delegates, the start position and the
 * initial correction. The caller sets these for each run. The constructor fills in defaults, and
 * CopyFrom transfers values from another IPositionAlignmentSettings.
 */
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using System;
using System.ComponentModel;
using System.Xml.Linq;
using Rendario.Imaging;
using Rendario.Applications.SAL;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using System.Runtime.Serialization;
using Common.SimpleImageProcessing;
using tstMEA;

namespace Plugin.SEM.Autofunctions
{
    public class PositionAlignmentSettings : IPositionAlignmentSettings, IAutofunctionSettings, ISettings
    {
        [DisplayName("Type of autofunction")]
        [Description("Type of autofunction.")]
        public AutofunctionType Type { get; private set; }

        /// <summary>
        /// Exposes Type through ISettings as its AutoFunctionType counterpart, using the As
        /// conversion.
        /// </summary>
        AutoFunctionType ISettings.Type => Type.As<AutoFunctionType>();

        /// <summary>
        /// Only the width is used by PositionAlignment; the aligning image height comes from the
        /// TilesetResolution aspect ratio.
        /// </summary>
        public ScanResolution Resolution { get; set; }
        [DisplayName("Dwell Time")]
        [Description("Dwell Time to be used during auto contrast and brightness. Used only when possible.")]
        public double DwellTime { get; set; }
        /// <summary>
        /// Values are in metres and are logged and saved in micrometres. Zero is replaced by the
        /// HFW that is active when the run starts.
        /// </summary>
        [DisplayName("HFWs to use")]
        [Description("Comma separated list of HFWs where the position alignment will be performed. Zero means the current level.")]
        public double[] HFWsToUse { get; set; }

        [DisplayName("Don't use lower HFWs")]
        [Description("HFW levels which are lower than the current HFW will be skipped.")]
        public bool DoNotUseLowerHFWs { get; set; }


        /// <summary>
        /// Per-axis factors multiplied into a successful registration shift; (1, 1) leaves the
        /// shift unchanged.
        /// </summary>
        [DisplayName("Compensation ratio")]
        [Description("Compensation ratio for correction of the microscope missalignment (e.g. beam shift).")]
        public DoublePair PixelToLengthCompensationRatio { get; set; }

        [DisplayName("Number of Frames")]
        public int NumberOfFrames { get; set; }

        /// <summary>
        /// Switches the registration threshold from RegistrationMethodDifferenceThreshold to
        /// ElasticTransformationMaxThreshold.
        /// </summary>
        [DisplayName("Accept elastic deformation")]
        [Description("Job will not be stopped if the image shift is evaluated as an elastic deformation of sample.")]
        public bool ElasticTransformationIsEnabled { get; set; }

        [DisplayName("Stabilize only cuts")]
        [Description("Drift correction will be performed only between physical cuts, not the optical ones.")]
        public bool UseOnlyReferenceEnergyForStabilization { get; set; }

        /// <summary>
        /// Selects RegistrationX.RegisterRobust, the only path that uses MinConfidenceThreshold.
        /// </summary>
        [DisplayName("Use robust stabilization")]
        [Description("Favors robustness over speed. Good for challenging samples. Jobs may take longer time to complete.")]
        public bool PreferRegistrationRobustnessOverSpeed { get; set; }

        /// <summary>
        /// Defined for a 768-pixel-wide image; GaussBlurRadius rescales it to the actual width.
        /// </summary>
        [DisplayName("Gauss blur")]
        [Description("Before image registration, gaussian blur is performed to improve the registration performance.")]
        public double GaussBlur { get; set; }

        /// <summary>
        /// A fraction of the larger image side, scaled by RegistrationReferencePixelSize divided by
        /// the pixel size before use.
        /// </summary>
        [Browsable(false)]
        public double RegistrationMethodDifferenceThreshold { get; set; }
        /// <summary>
        /// Pixel size in metres at which the difference thresholds are defined.
        /// </summary>
        [Browsable(false)]
        public double RegistrationReferencePixelSize { get; set; }
        /// <summary>
        /// A fraction of the larger image side, scaled by image size only.
        /// </summary>
        [Browsable(false)]
        public double MaxInterRegistrationDifference { get; set; }
        [Browsable(false)]
        public double MinConfidenceThreshold { get; set; }
        /// <summary>
        /// In metres; SetHorizontalFieldWidth ignores HFW requests below this value.
        /// </summary>
        [Browsable(false)]
        public double MinHfv { get; set; }
        /// <summary>
        /// Must be a Strategy member name, because it is parsed with Enum.Parse.
        /// </summary>
        [Browsable(false)]
        public string OverviewRegistrationAlgoritm { get; set; }
        [Browsable(false)]
        public string Prefix { get; set; }
        [Browsable(false)]
        public double ElasticTransformationMaxThreshold { get; set; }
        [Browsable(false)]
        public int ImagesToTryRegisterBackwards { get; set; }
        /// <summary>
        /// The energy index being acquired now. Registration runs only when it differs from
        /// ReferenceEnergyIndex.
        /// </summary>
        [Browsable(false)]
        [IgnoreDataMember]
        public int CurrentEnergyIndex { get; set; }
        /// <summary>
        /// The energy index whose saved aligning images serve as references for the other indices.
        /// </summary>
        [Browsable(false)]
        [IgnoreDataMember]
        public int ReferenceEnergyIndex { get; set; }
        [Browsable(false)]
        [IgnoreDataMember]
        public string TilesetName { get; set; }
        [Browsable(false)]
        [IgnoreDataMember]
        public Guid TilesetGuid { get; set; }
        /// <summary>
        /// Its aspect ratio sets the height of the aligning image.
        /// </summary>
        [Browsable(false)]
        [IgnoreDataMember]
        public ScanResolution TilesetResolution { get; set; }
        /// <summary>
        /// delegate that will be used to load the stabilized image from the disk
        /// </summary>
        [Browsable(false)]
        [IgnoreDataMember]
        public Func<string, string, int, double, AdornedImage> LoadAligningImage { get; set; }
        /// <summary>
        /// delegate that will be used to save aligning image in order to stabilize other energy indices later in the process
        /// </summary>
        [Browsable(false)]
        [IgnoreDataMember]
        public Func<AdornedImage, string, string, int, double, string> SaveAligningImage { get; set; }
        /// <summary>
        /// position where the auto stabilize job starts - needed as this is continously used
        /// to approach that stabilized position via correction shifts
        /// </summary>
        [Browsable(false)]
        [IgnoreDataMember]
        public AcquisitionPosition StartPosition { get; set; }
        /// <summary>
        /// initial static correction that needs to be applied while each new position will be aquired - this is becasue
        /// of field distortions while the multiple principal are combined in one image and there is a static offset
        /// between the principal points
        /// </summary>
        [Browsable(false)]
        [IgnoreDataMember]
        public BeamShiftXYCorrection InitialCorrection { get; set; }

        /// <summary>
        /// Blur radius in pixels for the actual width. The default 768 px with GaussBlur 3 gives 3,
        /// and 1536 px gives 6.
        /// </summary>
        [Browsable(false)]
        public double GaussBlurRadius => Resolution.Width / 768.0 * GaussBlur;

        public PositionAlignmentSettings()
        {
            Type = AutofunctionType.PositionAlignment;
            Resolution = new ScanResolution(768, 512);
            DwellTime = 800E-9;
            HFWsToUse = new double[1]; // zero - use the current level
            DoNotUseLowerHFWs = true;
            GaussBlur = 3;
            RegistrationMethodDifferenceThreshold = 0.02d;
            RegistrationReferencePixelSize = 53 * 1E-9;
            ElasticTransformationMaxThreshold = 0.04d;
            MaxInterRegistrationDifference = 0.003d;
            PixelToLengthCompensationRatio = new DoublePair(1, 1);
            MinHfv = 10E-9;
            OverviewRegistrationAlgoritm = Strategy.Hybrid.ToString();
            Prefix = string.Empty;
            ElasticTransformationIsEnabled = false;
            UseOnlyReferenceEnergyForStabilization = false;
            PreferRegistrationRobustnessOverSpeed = false;
            MinConfidenceThreshold = .8;
            NumberOfFrames = 1;

        }

        /// <summary>
        /// Copies fields from any IPositionAlignmentSettings and returns true; for other types it
        /// changes nothing and returns false. Resolution, HFWsToUse and the compensation ratio are
        /// rebuilt as new objects. Everything else, including the delegates, StartPosition and
        /// InitialCorrection, is assigned as is. Type, TilesetGuid and ImagesToTryRegisterBackwards
        /// keep their current values.
        /// </summary>
        public bool CopyFrom(ISettings source)
        {
            if (source is IPositionAlignmentSettings typedSource)
            {
                Resolution = new ScanResolution(typedSource.Resolution.Width, typedSource.Resolution.Height);
                DwellTime = typedSource.DwellTime;
                HFWsToUse = new double[typedSource.HFWsToUse.Length];
                Array.Copy(typedSource.HFWsToUse, HFWsToUse, HFWsToUse.Length);
                DoNotUseLowerHFWs = typedSource.DoNotUseLowerHFWs;
                GaussBlur = typedSource.GaussBlur;
                PixelToLengthCompensationRatio = new DoublePair(typedSource.PixelToLengthCompensationRatio);
                CurrentEnergyIndex = typedSource.CurrentEnergyIndex;
                ReferenceEnergyIndex = typedSource.ReferenceEnergyIndex;
                TilesetName = typedSource.TilesetName;
                TilesetResolution = typedSource.TilesetResolution;
                LoadAligningImage = typedSource.LoadAligningImage;
                SaveAligningImage = typedSource.SaveAligningImage;
                OverviewRegistrationAlgoritm = typedSource.OverviewRegistrationAlgoritm;
                MinHfv = typedSource.MinHfv;
                MaxInterRegistrationDifference = typedSource.MaxInterRegistrationDifference;
                RegistrationMethodDifferenceThreshold = typedSource.RegistrationMethodDifferenceThreshold;
                RegistrationReferencePixelSize = typedSource.RegistrationReferencePixelSize;
                Prefix = typedSource.Prefix;
                StartPosition = typedSource.StartPosition;
                InitialCorrection = typedSource.InitialCorrection;
                ElasticTransformationIsEnabled = typedSource.ElasticTransformationIsEnabled;
                ElasticTransformationMaxThreshold = typedSource.ElasticTransformationMaxThreshold;
                UseOnlyReferenceEnergyForStabilization = typedSource.UseOnlyReferenceEnergyForStabilization;
                PreferRegistrationRobustnessOverSpeed = typedSource.PreferRegistrationRobustnessOverSpeed;
                MinConfidenceThreshold = typedSource.MinConfidenceThreshold;
                NumberOfFrames = typedSource.NumberOfFrames;
                return true;
            }

            return false;
        }

        /// <summary>
        /// XML persistence is not supported: both XML methods throw NotSupportedException.
        /// </summary>
        public XElement WriteToXML(string elementName)
        {
            throw new NotSupportedException();
        }

        public void ReadFromXML(XElement xElement)
        {
            throw new NotSupportedException();
        }

    }
}
