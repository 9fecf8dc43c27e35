/*
 * Builds plugin autofunction objects from a class name. The static constructor resolves the folder
 * the library reads its local settings from, once per process. It reads this from an
 * AutoFunctions.config next to the executing assembly, or falls back to a folder under common
 * application data. Each factory instance creates one library bound to the microscope's SAL
 * objects and that folder. CreateAutofunction picks an implementation, writes run-specific values
 * into the definition's settings, and then copies those settings into the new object.
 */
using AutoFunctionLibrarySem;
using AutoFunctionLibrarySem.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.Autofunctions;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Plugin.SEM.Autofunctions.ACB;
using Plugin.SEM.Autofunctions.Focus;
using Plugin.SEM.Autofunctions.Stigmator;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Excos;
using Maps.Plugins.Interfaces.Services;
using tstMEA;

namespace Plugin.SEM.Autofunctions
{
    public class AutofunctionsFactory
    {
        private readonly AutoFunctionLibrary afLibrary;
        private readonly ISemMicroscopeManager microscope;
        private readonly IAcquisitionManager acquisitionManager;
        private readonly DataStorage dataStorage;
        private readonly IFocalReferencePlaneService focalReferencePlaneService;
        private readonly ISemSettingsService semSettingsService;

        /// <summary>
        /// Assigned by the static constructor, which runs before any instance is created, so the
        /// constructor below always sees a value.
        /// </summary>
        public static string LocalSettingsPath { get; private set; }

        static AutofunctionsFactory()
        {
            // Get local settings path from application configuration file
            System.Configuration.Configuration appConfig
                = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "AutoFunctions.config") }, ConfigurationUserLevel.None);

            // The null-conditional yields null when the key is absent, and that case, like an
            // empty value, takes the fallback path.
            string localSettingsPathConfigValue = appConfig.AppSettings.Settings["LocalSettingsPath"]?.Value;
            if (localSettingsPathConfigValue != null && !String.IsNullOrEmpty(localSettingsPathConfigValue))
            {
                LocalSettingsPath = localSettingsPathConfigValue;
            }
            else
            {
                // Use ProgramData/Brimerel Scientific/AutoFunctionLibrarySem/Local Settings when no local settings path specified in the configuration file
                // In this case autofunction settings are shared with an instance of AF-Lib standalone application - they just read the same settings files
                LocalSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brimerel Scientific", "AutoFunctionLibrarySem", "Local Settings");
            }
        }

        public AutofunctionsFactory(
            ISemMicroscopeManager microscope, 
            IAcquisitionManager acquisitionManager, 
            DataStorage dataStorage,
            IFocalReferencePlaneService focalReferencePlaneService,
            ISemSettingsService semSettingsService)
        {
            this.microscope = microscope;
            this.acquisitionManager = acquisitionManager;
            this.dataStorage = dataStorage;
            this.focalReferencePlaneService = focalReferencePlaneService;
            this.semSettingsService = semSettingsService;
            // The library is created per factory and uses microscope.SalMicroscope and
            // SalConnection, so microscope must not be null.
            afLibrary = new AutoFunctionLibrary(microscope.SalMicroscope, microscope.SalConnection, LocalSettingsPath);
        }

        public IAutofunction CreateAutofunction(
            string className, 
            IAutofunctionDefinition afDefinition, 
            int currentEnergyIndex, 
            int referenceEnergyIndex, 
            string tilesetName, 
            Guid tilesetGuid, 
            Pair<int> tilesetResolution, 
            AcquisitionPosition startPosition,
            BeamShiftXYCorrection initialCorrection,
            string diagnosticDir)
        {
            IAutofunction autofunction = null;

            // Position alignment is the only kind not obtained from the library. It is built on
            // the microscope manager and the acquisition manager instead.
            if (className == AutofunctionsHelper.positionAlignmentInfo.ClassName)
            {
                autofunction = new PositionAlignment(microscope, acquisitionManager);
                // Run-specific values are written into the caller's definition settings object.
                // The CopyFrom at the end then carries them into the new autofunction. If the
                // settings are not IPositionAlignmentSettings, these values are not set.
                var s = afDefinition.Settings as IPositionAlignmentSettings;
                if (s != null)
                {
                    s.CurrentEnergyIndex = currentEnergyIndex;
                    s.ReferenceEnergyIndex = referenceEnergyIndex;
                    s.TilesetName = tilesetName;
                    s.TilesetGuid = tilesetGuid;
                    s.TilesetResolution = new ScanResolution(tilesetResolution.X, tilesetResolution.Y);
                    // Method groups become delegates, so the alignment loads and stores its
                    // aligning image through this factory's DataStorage.
                    s.LoadAligningImage = dataStorage.LoadAligningImage;
                    s.SaveAligningImage = dataStorage.StoreAligningImage;
                    s.StartPosition = startPosition;
                    s.InitialCorrection = initialCorrection;
                }
            }
            else
            {
                // Every other class name is resolved by the library, which may return null. The
                // contrast/brightness, focus and stigmator wrappers below are built with whatever
                // it returned.
                var autofunctionLib = afLibrary.CreateAutoFunction(className);
                if (className == AutofunctionsHelper.contrastBrightnessInfo.ClassName)
                {
                    autofunction = new AutoContrastBrightness(microscope.SalMicroscope, autofunctionLib);
                }
                else if (className == AutofunctionsHelper.focusInfo.ClassName || className == AutofunctionsHelper.focusMapsInfo.ClassName)
                {
                    autofunction = new AutoFocus(microscope.SalMicroscope, autofunctionLib);
                }
                else if (className == AutofunctionsHelper.stigmatorInfo.ClassName)
                {
                    autofunction = new Stigmator.Stigmator(microscope.SalMicroscope, autofunctionLib);
                    var s = afDefinition.Settings as IStigmatorSettings;
                    if (s != null)
                    {
                        s.DiagnosticDir = diagnosticDir;
                        // The stigmator sampling options come from the global SEM settings
                        // service, not from the definition.
                        s.DoSpiralSampling = semSettingsService.Settings.AligningSettings.Stigmator_DoSampling; 
                        s.SamplingResolution = semSettingsService.Settings.AligningSettings.Stigmator_SamplingResolution;
                        s.PercentualToleranceToAvoidOutZooming = semSettingsService.Settings.AligningSettings.Stigmator_PercentualToleranceToAvoidOutZooming;
                    }
                }
                else if (autofunctionLib != null)
                {
                    autofunction = new AutofunctionAdapter(autofunctionLib);
                }
            }

            // This runs after the type-specific values were placed in afDefinition.Settings, so
            // they reach the new object. When no autofunction was created, the copy is skipped.
            if (autofunction != null)
                autofunction.Settings.CopyFrom(afDefinition.Settings);

            return autofunction;
        }
    }
}
