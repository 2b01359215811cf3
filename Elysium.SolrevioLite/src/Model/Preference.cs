/*
 * Holds one application's preferences and derives paths, CAD settings and runtime components from
 * them. Load is the usual entry point: it deserializes the product configuration and builds an
 * instance through the public constructor. It then adds one CadConfigurationList per CAD whose
 * adapter component is installed, and one per optimizer service that has UI settings. Finally
 * Initialize overlays the stored PreferenceData and registry flags. Save turns the same state back
 * into a PreferenceData, a registry flag and the common environment batch file.
 * CreateSolrevioComponent and CreateSolrevioComponentList turn the CAD lists into components
 * carrying install directory, version and elybatch settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using log4net;
using log4net.Core;
using Microsoft.Win32;

using Solrevio.Model.SolrevioConfigSetting;
using Solrevio.Model;
using Elysium.ApplicationBase.Model;
using Elysium.ApplicationIntegrator;
using Elysium.SolrevioLite.Model.DataStore;
using Elysium.SolrevioLite.Model.Vps;
using InstallerHelper;
using Elysium.SolrevioLite.Properties;

namespace Elysium.SolrevioLite.Model
{
    public class Preference
    {
        /// <summary>
        /// Fallbacks Load uses when neither its arguments nor the product configuration supply an
        /// application name or version.
        /// </summary>
        private static readonly string AppNameDefault = AdtInstallation.ApplicationDefault;
        private static readonly string VersionDefault = AdtInstallation.VersionDefault;
        /// <summary>
        /// Registry value names. LogLevel is read once by the constructor; UseSolrevioFeature and
        /// Language are read and rewritten under the Flags subkey by Save and Initialize.
        /// </summary>
        private const string KeyLogLevel = "LogLevel";
        private const string KeyUseSolrevioFeature = "UseSolrevioFeature";
        private const string KeyUseImportFeature = "UseImportFeature";
        private const string KeyLanguage = "Language";
        private const string RegistrySubKeyFlags = "Flags";
        private const string RegistryPrefixKeyNgxInstallations = "NgxInstallations";

        /// <summary>
        /// Created in the constructor from the company and ProductName, so it depends on
        /// _adtInstallation having been resolved first; every registry read and write goes through
        /// it.
        /// </summary>
        private readonly RegistryHandler _registryHandler;
        /// <summary>
        /// Looked up once in the constructor and may be null; ProductName, ProductMode, Location
        /// and several other properties fall back to fixed defaults in that case.
        /// </summary>
        private readonly AdtInstallation _adtInstallation;
        private readonly ILog _logger;
        /// <summary>
        /// Backing value only; the public EnableDfx and EnableOpenInEditor getters also require the
        /// matching feature to be enabled in ApplicationConfiguration.
        /// </summary>
        private bool _enableDfx;
        private bool _enableOpenInEditor;
        private string _logDirectory;
        /// <summary>
        /// Static caches shared by every instance, filled lazily by Language and
        /// DefinitionDirectory and never cleared here.
        /// </summary>
        private static string _language;
        private static string _definitionDirectory;
        /// <summary>
        /// Set only in the constructor's registry branch, when the stored name matches a log4net
        /// level; otherwise it stays null and LogLevel reports Level.All.
        /// </summary>
        private readonly Level _logLevel;
        private readonly string _preferenceJsonPath;
        private string _cadPluginRootDir;
        private readonly static string _settingUtilFileName = "SettingUtil.exe";
        /// <summary>
        /// Makes InitializeAdtInstallation run its body at most once per process; it is set before
        /// the work, so a failing deserialization is not retried.
        /// </summary>
        private static bool _isInitializeAdtInstallationCalled = false;
        /// <summary>
        /// Filled from the product configuration in the constructor, or lazily by
        /// SettingUtilExePath, which then caches its resolved choice here.
        /// </summary>
        private string settingUtilDir;
        private string _scenarioEditorPath;

        /// <summary>
        /// Groups every configured version of one CAD id, or a single entry for an optimizer
        /// service, together with the chosen primary version and the adapter mode flags. The
        /// support flags are fixed at construction, while the mode flags are plain setters that
        /// Initialize and InitializeCadConfigurationListList clamp against them.
        /// </summary>
        public class CadConfigurationList
        {
            private readonly bool _isOnMemoryModeSupported;
            private readonly bool _isWriterOnMemoryModeSupported;
            private readonly bool _isCadConfig;

            /// <summary>
            /// Load passes isCadConfig as false only for optimizer entries built from services,
            /// which also get both support flags false.
            /// </summary>
            public CadConfigurationList(string cadId, string label, bool isOnMemoryModeSupported, bool isWriterOnMemoryModeSupported, bool isCadConfig = true)
            {
                CadId = cadId;
                Label = label;
                _isOnMemoryModeSupported = isOnMemoryModeSupported;
                _isWriterOnMemoryModeSupported = isWriterOnMemoryModeSupported;
                _isCadConfig = isCadConfig;
            }

            public string CadId { get; private set; }
            public string Label { get; private set; }
            /// <summary>
            /// The preferred version; CreateSolrevioComponent honours it only when a version with
            /// an equal CadVersion is available, and Save stores it per CadId.
            /// </summary>
            public string PrimaryCadVersion { get; set; }
            public Collection<ConfigurationCad> ConfigurationList { get; set; }

            /// <summary>
            /// Not checked against the support flags on assignment; the clamping happens in
            /// InitializeCadConfigurationListList.
            /// </summary>
            public bool IsOnMemoryMode { get; set; }
            public bool IsWriterOnMemoryMode { get; set; }
            public bool UseStandaloneAdapter { get; set; }

            public bool IsOnMemoryModeSupported { get { return _isOnMemoryModeSupported; } }
            public bool IsWriterOnMemoryModeSupported { get { return _isWriterOnMemoryModeSupported; } }
            public bool IsCadConfigurationList { get { return _isCadConfig; } }
        }

        /// <summary>
        /// Pairs a service id with its role string, writer, reader or optimizer, which
        /// GetElybatchConfig uses to pick the parameter prefix.
        /// </summary>
        private class Service
        {
            public Service(string id, string type)
            {
                Id = id;
                Type = type;
            }

            public string Id { get; set; }
            public string Type { get; set; }
        }

        /// <summary>
        /// One version of a CAD or one optimizer entry: install directory, adapter types, enabled
        /// and configured state, and a parameter dictionary persisted by Save and restored by
        /// InitializeCadConfigurationListList.
        /// </summary>
        public class ConfigurationCad
        {
            /// <summary>
            /// Parameter keys that begin with this prefix, then the role and an underscore, are the
            /// ones GetElybatchConfig passes on.
            /// </summary>
            public static string ElybatchConfigPrefix = "ElybatchConfig_";
            private readonly string _cadVersion;
            private readonly string _cadVersionDisplayName;
            private readonly string _cadWithVersionDisplayName;

            /// <summary>
            /// The optional configurationCad contributes only its CadInstallDir; adapter types
            /// start at 0, so GetElybatchConfig adds no Legacy_Mode until a caller sets 1 or 2.
            /// </summary>
            public ConfigurationCad(string cadId, string cadVersion, string cadVersionDisplayName, Collection<Config> configDefinitionList, ConfigurationCad configurationCad = null)
            {
                CadId = cadId;
                _cadVersion = cadVersion;
                _cadVersionDisplayName = cadVersionDisplayName;
                ConfigDefinitionList = configDefinitionList;

                WriterAdapterType = 0;  // AdapterType.Undefined
                ReaderAdapterType = 0;  // AdapterType.Undefined

                if (configurationCad != null)
                {
                    // Initialize from the specified configurationCad
                    CadInstallDir = configurationCad.CadInstallDir;
                }
                // Starts false; Load and InitializeCadConfigurationListList set it once an install
                // directory is known or the CAD id is forced.
                IsConfigured = false;

                // Seeding every key InstallerHelper lists for this CAD id with null means Save
                // writes each known key, as null when unset.
                ConfigurationParameterDictionary = new Dictionary<string, string>();
                var keys = InstallerHelper.Common.GetCadConfigurationKeyList(cadId);
                foreach (var key in keys)
                {
                    ConfigurationParameterDictionary[key] = null;
                }
                _cadWithVersionDisplayName = InstallerHelper.Common.CreateCadWithVersionDisplayName(cadId, cadVersionDisplayName);
            }

            public string CadId { get; private set; }
            public string CadInstallDir { get; set; }

            public string CadVersion { get { return _cadVersion; } }
            public string CadVersionDisplayName { get { return _cadVersionDisplayName; } }
            public string CadWithVersionDisplayName { get { return _cadWithVersionDisplayName; } }

            public bool IsSingleDummyCadVersion
            {
                get
                {
                    // A fixed set of CAD ids that Load and InitializeCadConfigurationListList
                    // treat as always configured and enabled, regardless of a detected install
                    // path or a stored IsEnabled.
                    switch (CadId)
                    {
                        // CAD_ID_MESH_MODEL (used for from UGNX133Combi.aoi/NXCombiAutoW133.aoi)
                        case "141":
                        // CAD_ID_HEAL_MODEL (used for from UGNX133Combi.aoi/NXCombiAutoW133.aoi)
                        case "184":
                        // CAD_ID_POINT_CLOUD_DATA (used for from UGNX133Combi.aoi/NXCombiAutoW133.aoi)
                        case "102":
                        // Elysium CDWriter for Siemens NX(UGNX133.aoi)
                        case "121":
                        // Elysium CDReader for Siemens NX(UGNX133.aoi)
                        case "106":
                        // CAD_ID_DIFFERENCE_ANALYSIS (used for from UGNX133Combi.aoi/NXCombiAutoW133.aoi)
                        case "199":
                        // CAD_ID_STEP for STEP(UGNX133.aoi) / UGNX133Combi.aoi / NXCombiAutoW133.aoi
                        case "105":
                        // CADdoctor for STEP ZC(UGT4L112.aoi)
                        case "176":
                        // Preference 15 for Point Cloud Data
                        case "194":
                        // CADdoctor for STEP ZH(STEP.aoi)
                        case "198":
                        // Part Exchange for STEP ZH(STEP.aoi)
                        case "175":
                        // ElysiumLite Mesh Model(UGNX133Combi.aoi/NXCombiAutoW133.aoi)
                        case "181":
                        // VARION
                        case "169":
                        // 3D-Data Importer
                        case "130":
                        // ExPREP for PTC Creo View ZW(E3dsCreoView.aoi)
                        case "163":
                        // E3dsCreoView.aoi
                        case "149":
                        // Part Exchange for ProEV5 ZW
                        case "180":
                        // Surface Undulation Quantifier
                        case "154":
                        // Wall Thickness Quantifier
                        case "182":
                        // CADdoctor for IGES/VDA(IGES.aoi)
                        case "151":
                        // CADdoctor for Consistency (Precision Improved)
                        case "170":
                        // Kernel Translator for Consistency (Precision Improved)
                        case "171":
                        // ElysiumLite Restore
                        case "172":
                        // 3D-Data Comparator(390, 391, 203, DxOnPoc170, 2XDive900)
                        case "167":
                        // 3D-Data Comparator for QIF
                        case "161":
                        // Elysium QIF Mesh Export
                        case "189":
                        // 3DViewStudio Part Exchange
                        case "177":
                        // Property Import for Point Cloud Data
                        case "132":
                        // ElysiumLite 3DViewStudio PointCloudData
                        case "164":
                            return true;
                    }
                    // Any other id, including null, gives false.
                    return false;
                }
            }

            public bool IsConfigured { get; set; }
            public bool IsEnabled { get; set; }
            /// <summary>
            /// CreateSolrevioComponent and CreateSolrevioComponentList skip versions for which this
            /// is false unless ignoreAvailability is set.
            /// </summary>
            public bool IsAvailable { get { return IsEnabled && IsConfigured; } }
            public Dictionary<string, string> ConfigurationParameterDictionary { get; set; }

            public int WriterAdapterType { get; set; }
            public int ReaderAdapterType { get; set; }

            /// <summary>
            /// Example: type "writer" gives prefix "ElybatchConfig_writer_"; a parameter
            /// "ElybatchConfig_writer_stp_append" with value "1" becomes "stp_append"="1".
            /// Parameters with a null or empty value are dropped.
            /// </summary>
            public Dictionary<string, string> GetElybatchConfig(string type)
            {
                string prefix = string.Format("{0}{1}_", ElybatchConfigPrefix, type);

                var elybatchConfig = new Dictionary<string, string>();
                foreach (var kv in ConfigurationParameterDictionary)
                {
                    // ex. ElybatchConfig_optimizer_all, ElybatchConfig_writer_stp_append
                    if (kv.Key.StartsWith(prefix))
                    {
                        // remove prefix
                        string key = kv.Key.Substring(prefix.Length);
                        if (!string.IsNullOrEmpty(kv.Value))
                        {
                            elybatchConfig[key] = kv.Value;
                        }
                    }
                }

                // Apply adapter type to optimizer configuration
                if (type == "writer")
                {
                    // Applied after the prefixed parameters, so adapter type 1 or 2 overrides any
                    // Legacy_Mode taken from them; type 0 or any other value leaves the
                    // parameter-supplied entry, if any, in place. A role other than writer or
                    // reader, such as optimizer, gets only the prefixed parameters.
                    switch (WriterAdapterType)
                    {
                        case 1:  // Legacy
                            elybatchConfig["Legacy_Mode"] = "1";
                            break;
                        case 2:  // On-Memory
                            elybatchConfig["Legacy_Mode"] = "0";
                            break;
                    }
                }
                else if (type == "reader")
                {
                    switch (ReaderAdapterType)
                    {
                        case 1:  // Legacy
                            elybatchConfig["Legacy_Mode"] = "1";
                            break;
                        case 2:  // On-Memory
                            elybatchConfig["Legacy_Mode"] = "0";
                            break;
                    }
                }
                return elybatchConfig;
            }

            public Collection<Config> ConfigDefinitionList { get; set; }
        }

        /// <summary>
        /// Set by the constructor from the product configuration, then overwritten by Load and by
        /// the copy path; both name the stored preference set and appear in SettingUtil arguments.
        /// </summary>
        public string AppName { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// The base directories used by GetPathInProductApplicationDataImpl, which creates them on
        /// first use; Load and Initialize set them from AppName and Version.
        /// </summary>
        private string AppDataDirectory { get; set; }
        private string PublicDocumentDirectory { get; set; }

        /// <summary>
        /// These members, and the others named in _memberNamesToCopy, are moved between Preference
        /// and PreferenceData by reflection rather than assigned directly.
        /// </summary>
        public string LicenseServer { get; set; }
        public string LicensePort { get; set; }
        public int ComponentTimeout { get; set; }
        public string EnvironmentVariables { get; set; }

        public string GemfilePath { get; set; }
        /// <summary>
        /// ここにコンポーネントが格納されているディレクトリへのフルパスを指定する。
        /// デバッグ実行などで空文字列が設定された場合は、コンポーネントディレクトリへのアクセスは行わない。
        /// </summary>
        public string SolrevioModuleDirectory { get; set; }
        public string CustomComponentDirectory { get; set; }

        public List<PreferenceData.ScenarioInfo> ScenarioDirectoryList { get; set; }

        public string ScenarioDirectory
        {
            get
            {
                // A null list makes the comparison false, so both a null and an empty list return
                // null.
                if (ScenarioDirectoryList?.Count > 0)
                {
                    return ScenarioDirectoryList.First().Path;
                }
                return null;
            }
        }

        public string ThirdPartyNoticesPath { get; set; }

        public bool UseSolrevioFeature { get; set; }
        public bool UseImportFeature { get; set; }
        public bool SavePreviousTranslationOption { get; set; }

        /// <summary>
        /// The getter ANDs the feature switch with the stored choice, so the copy constructor and
        /// Save see the effective value: a stored true with the feature disabled copies and saves
        /// as false.
        /// </summary>
        public bool EnableDfx
        {
            get { return (ApplicationConfiguration?.EnableDfxFeature ?? false) && (_enableDfx); }
            set { _enableDfx = value; }
        }

        public bool EnableOpenInEditor
        {
            get { return (ApplicationConfiguration?.EnableOpenInEditorFeature ?? false) && (_enableOpenInEditor); }
            set { _enableOpenInEditor = value; }
        }

        /// <summary>
        /// The suppression methods below dereference this list without a null check, so it must be
        /// set, normally by CopyFromPreferenceData, before they are called.
        /// </summary>
        public List<int> SuppressedMessageId { get; set; }

        public bool ContainsSuppressedMessageId(MessageIdForSuppress messageId)
        {
            return SuppressedMessageId.Contains((int)messageId);
        }

        /// <summary>
        /// Keeps at most one entry per id and persists only when the list actually changed.
        /// </summary>
        public void AddSuppressedMessageId(MessageIdForSuppress messageId)
        {
            if (!ContainsSuppressedMessageId(messageId))
            {
                SuppressedMessageId.Add((int)messageId);
                SaveSuppressedMessageId();
            }
        }

        /// <summary>
        /// Removes every occurrence of the id and persists only when at least one was removed.
        /// </summary>
        public void RemoveSuppressedMessageId(MessageIdForSuppress messageId)
        {
            if (SuppressedMessageId.RemoveAll(id => id == (int)messageId) > 0)
            {
                SaveSuppressedMessageId();
            }
        }

        /// <summary>
        /// Persists only when there was something to clear.
        /// </summary>
        public void ClearSuppressedMessageId()
        {
            if (AreThereSuppressedMessage())
            {
                SuppressedMessageId.Clear();
                SaveSuppressedMessageId();
            }
        }

        public bool AreThereSuppressedMessage()
        {
            return SuppressedMessageId.Any();
        }

        /// <summary>
        /// Writes a PreferenceData from CreatePreferenceDataWithNull with only SuppressedMessageId
        /// assigned, always to the LocalAppData scope whatever scope Save uses; the callers above
        /// ignore the result.
        /// </summary>
        private bool SaveSuppressedMessageId()
        {
            var data = PreferenceSUDataManager.CreatePreferenceDataWithNull();
            data.SuppressedMessageId = SuppressedMessageId;

            return PreferenceSUDataManager.WriteSettings(PreferenceSUDataManager.UserType.LocalAppData, AppName, Version, data);
        }

        public bool DisplayTranslationListOnStart { get; set; }

        public string WorkingDirectory { get; set; }
        public string LogDirectory
        {
            // An empty value resolves to "logs" under AppDataDirectory, and reading it creates
            // AppDataDirectory if it does not yet exist.
            get { return (string.IsNullOrEmpty(_logDirectory)) ? GetPathInProductApplicationData("logs") : _logDirectory; }
            set { _logDirectory = value; }
        }
        public int LengthUnit { get; set; }
        public ApplicationConfiguration ApplicationConfiguration { get; set; }
        /// <summary>
        /// Deserializes the product configuration with neither a Solrevio configuration nor a path
        /// and initializes AdtInstallation from it only when it has a product section.
        /// </summary>
        private static void InitializeAdtInstallation()
        {
            if (!_isInitializeAdtInstallationCalled)
            {
                _isInitializeAdtInstallationCalled = true;
                var product = ApplicationConfiguration.Deserialize(null, null)?.ProductModeConfiguration;
                if (product != null)
                {
                    AdtInstallation.Initialize(product.Company, product.Series, product.Application, product.Version);
                }
            }
        }

        public static string Language
        {
            get
            {
                // A null lookup result leaves the cache empty, so the lookup repeats on the next
                // access.
                if (_language == null)
                {
                    InitializeAdtInstallation();
                    _language = PreferenceSUDataManager.GetLanguage(PreferenceSUDataManager.UserType.Unspecified, AdtInstallation.Application, AdtInstallation.Version);
                }

                return _language;
            }
        }

        public static string DefinitionDirectory
        {
            get
            {
                // Same lazy pattern as Language: the first access initializes AdtInstallation,
                // then caches the directory for the application and version it reports.
                if (_definitionDirectory == null)
                {
                    InitializeAdtInstallation();
                    _definitionDirectory = PreferenceSUDataManager.GetDefinitionDirectory(PreferenceSUDataManager.UserType.Unspecified, AdtInstallation.Application, AdtInstallation.Version);
                }
                return _definitionDirectory;
            }
        }

        internal Level LogLevel { get { return _logLevel ?? Level.All; } }
        public List<CadConfigurationList> CadConfigurationListList { get; set; }

        /// <summary>
        /// Returns the first list with that id, or null; it needs CadConfigurationListList to be
        /// non-null, which every constructor path ensures.
        /// </summary>
        public CadConfigurationList FindCadConfigurationListByCadId(string cadId)
        {
            return CadConfigurationListList.FirstOrDefault((list) => list.CadId == cadId);
        }

        public SolrevioConfiguration SolrevioConfiguration { get; set; }

        /// <summary>
        /// Taken from AdcHelper on a fresh construction and copied otherwise; its ScenarioDirectory
        /// is the default scenario path when no list was loaded.
        /// </summary>
        internal AdcHelper.AdcInstallation AdcInstallation { get; set; }

        // メッセージの表示や会社情報などに利用
        public string ProductName
        {
            // Falls back to a fixed default name when no installation was found; this value also
            // keys the registry handler.
            get { return _adtInstallation == null ? "Elysium" : _adtInstallation.ProductName; }
        }

        public string DialogTitle
        {
            get
            {
                // Uses the configured title when non-empty, otherwise ProductName, so a missing
                // ApplicationConfiguration also gives ProductName.
                return string.IsNullOrEmpty(ApplicationConfiguration?.DialogTitle) ? ProductName : ApplicationConfiguration.DialogTitle;
            }
        }

        public string ProductMode
        {
            get { return _adtInstallation == null ? "" : _adtInstallation.ProductMode; }
        }

        public string ProductVersion
        {
            get { return _adtInstallation == null ? "" : _adtInstallation.ProductVersion.ProductVersionString; }
        }

        public string Location
        {
            get { return _adtInstallation == null ? "" : _adtInstallation.Location; }
        }

        public string RootMenuName
        {
            get { return _adtInstallation == null ? "" : _adtInstallation.RootMenuName; }
        }

        public string ProgramMenuDirectoryName
        {
            get { return _adtInstallation == null ? "Elysium" : _adtInstallation.ProgramMenuDirectoryName; }
        }

        /// <summary>
        /// True only when an installation was found and its ApplicationUsers value is exactly
        /// "OnlyCurrentUser".
        /// </summary>
        public bool IsApplicationUsersOnlyCurrentUser()
        {
            return _adtInstallation != null && _adtInstallation.ApplicationUsers == "OnlyCurrentUser";
        }

        public string GetConfigDirectory()
        {
            // Resolves relative to the executing assembly's directory: for an assembly in X\bin
            // this gives X\bin\config.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config"));
        }

        public string GetDefaultScenarioDirectory()
        {
            // For an assembly in X\bin this gives X\scenario, a sibling of the assembly directory.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "..", "scenario"));
        }

        /// <summary>
        /// Called after every step that sets ScenarioDirectoryList, so a configured
        /// FixedScenarioDirectory always wins. It replaces the list with one entry resolved against
        /// the parent of the assembly directory; Path.Combine returns the configured value
        /// unchanged when it is rooted.
        /// </summary>
        private void OverrideByFixedScenarioDirectory()
        {
            if (ApplicationConfiguration == null)
            {
                return;
            }

            var startupProjectDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ".."));
            if (!string.IsNullOrEmpty(ApplicationConfiguration.FixedScenarioDirectory))
            {
                ScenarioDirectoryList = new List<PreferenceData.ScenarioInfo>() { new PreferenceData.ScenarioInfo(null, Path.Combine(startupProjectDir, ApplicationConfiguration.FixedScenarioDirectory)) };
            }
        }

        /// <summary>
        /// Chains to the public constructor with no source preference, so it reads the registry and
        /// environment like a fresh instance.
        /// </summary>
        private Preference() : this(null, null, (int)PreferenceSUDataManager.UserType.Unspecified, null)
        {
            _logger = LogManager.GetLogger(typeof(Preference));
        }

        /// <summary>
        /// Copy constructor and default initialiser in one. When preference is given, its values
        /// replace those from the configuration lookup above; otherwise the registry, the
        /// environment and solrevioModuleDirectory are read.
        /// </summary>
        public Preference(Preference preference, string solrevioModuleDirectory = null, int user = (int)PreferenceSUDataManager.UserType.Unspecified, ApplicationConfiguration applicationConfiguration = null)
        {
            // Order matters here: AdtInstallation must be initialized from the product
            // configuration before FindAdtInstallation, and the registry handler needs
            // ProductName, which depends on the found installation.
            _logger = LogManager.GetLogger(typeof(Preference));
            // Product Configuration
            if (applicationConfiguration != null)
            {
                ApplicationConfiguration = applicationConfiguration;
            }
            else if (preference != null)
            {
                // When copying without an explicit configuration, the source's configuration is
                // reused, or one is deserialized from its Solrevio configuration or from the
                // connector.
                ApplicationConfiguration = preference.ApplicationConfiguration ?? ApplicationConfiguration.Deserialize(preference.SolrevioConfiguration ?? NgxConnector.SolrevioConfiguration, null);
            }
            else
            {
                ApplicationConfiguration = ApplicationConfiguration.Deserialize(NgxConnector.SolrevioConfiguration, null);
            }
            // AppName and Version are only overwritten when the product configuration supplies
            // non-empty values; otherwise they keep their defaults until Load or the copy path
            // sets them.
            var productModeConfiguration = ApplicationConfiguration?.ProductModeConfiguration;
            if (productModeConfiguration != null)
            {
                AdtInstallation.Initialize(productModeConfiguration.Company, productModeConfiguration.Series, productModeConfiguration.Application, productModeConfiguration.Version);
                var application = productModeConfiguration.Application;
                if (!string.IsNullOrEmpty(application))
                {
                    AppName = application;
                }
                var version = productModeConfiguration.Version;
                if (!string.IsNullOrEmpty(version))
                {
                    Version = version;
                }
                settingUtilDir = productModeConfiguration.SettingUtilityDirectory;
            }

            _adtInstallation = AdtInstallation.FindAdtInstallation();
            _registryHandler = new RegistryHandler(AdtInstallation.Company, ProductName);
            // Created empty before either branch, so the copy path and Load can both append to it.
            CadConfigurationListList = new List<CadConfigurationList>();

            // Copy path: the reflected member copy runs first, then the explicitly copied members,
            // so an explicit assignment below wins over a reflected value of the same name.
            if (preference != null)
            {
                // 設定データからオブジェクトを初期化するときはSolrevioModuleDirectory初期化処理を飛ばす
                CopyFromPreference(preference);
                SolrevioConfiguration = preference.SolrevioConfiguration;
                // A non-null source configuration replaces even an applicationConfiguration passed
                // to this constructor.
                ApplicationConfiguration = preference.ApplicationConfiguration ?? ApplicationConfiguration;
                AdcInstallation = preference.AdcInstallation;

                GemfilePath = preference.GemfilePath;
                SolrevioModuleDirectory = preference.SolrevioModuleDirectory;
                CadPluginRootDir = preference.CadPluginRootDir;

                UseSolrevioFeature = preference.UseSolrevioFeature;
                UseImportFeature = preference.UseImportFeature;
                AppName = preference.AppName;
                Version = preference.Version;
                AppDataDirectory = preference.AppDataDirectory;
                PublicDocumentDirectory = preference.PublicDocumentDirectory;

                // Every CadConfigurationList and ConfigurationCad is rebuilt, so changes on the
                // copy do not touch the source's objects. ConfigDefinitionList is still the same
                // collection instance. The new parameter dictionary starts with the keys
                // InstallerHelper lists and then takes every source entry, so keys from either
                // side end up present.
                preference.CadConfigurationListList.ForEach(cadConfigurationList => CadConfigurationListList.Add(
                    new CadConfigurationList(
                           cadConfigurationList.CadId,
                           cadConfigurationList.Label,
                           cadConfigurationList.IsOnMemoryModeSupported,
                           cadConfigurationList.IsWriterOnMemoryModeSupported,
                           cadConfigurationList.IsCadConfigurationList)
                    {
                        ConfigurationList = new Collection<ConfigurationCad>(cadConfigurationList.ConfigurationList.Select(existingConfigurationCad =>
                        {
                            var configurationCad = new ConfigurationCad(
                               cadConfigurationList.CadId,
                               existingConfigurationCad.CadVersion,
                               existingConfigurationCad.CadVersionDisplayName,
                               existingConfigurationCad.ConfigDefinitionList
                            )
                            {
                                CadInstallDir = existingConfigurationCad.CadInstallDir,
                                IsConfigured = existingConfigurationCad.IsConfigured,
                                ConfigDefinitionList = existingConfigurationCad.ConfigDefinitionList,
                                WriterAdapterType = existingConfigurationCad.WriterAdapterType,
                                ReaderAdapterType = existingConfigurationCad.ReaderAdapterType,
                                IsEnabled = existingConfigurationCad.IsEnabled
                            };

                            foreach (var kv in existingConfigurationCad.ConfigurationParameterDictionary)
                            {
                                configurationCad.ConfigurationParameterDictionary[kv.Key] = kv.Value;
                            }
                            return configurationCad;
                        }).ToList()),
                        PrimaryCadVersion = cadConfigurationList.PrimaryCadVersion,
                        IsOnMemoryMode = cadConfigurationList.IsOnMemoryMode,
                        IsWriterOnMemoryMode = cadConfigurationList.IsWriterOnMemoryMode,
                        UseStandaloneAdapter = cadConfigurationList.UseStandaloneAdapter
                    }));
                // Reapplied because CopyFromPreference has just copied the source's
                // ScenarioDirectoryList.
                OverrideByFixedScenarioDirectory();
                SavePreviousTranslationOption = preference.SavePreviousTranslationOption;
                _preferenceJsonPath = preference._preferenceJsonPath;
                // _logLevel is set only in the other branch, so a copied instance reports
                // Level.All.
                EnableDfx = preference.EnableDfx;
            }
            else
            {
                AdcInstallation = AdcHelper.GetInstallation();

                // The registry name is compared exactly against the names in the log4net
                // repository's level map; no match leaves _logLevel null.
                var logLevelName = _registryHandler.GetValueString(KeyLogLevel);
                if (!string.IsNullOrEmpty(logLevelName))
                {
                    foreach (var level in LogManager.GetRepository().LevelMap.AllLevels)
                    {
                        if (level.Name == logLevelName)
                        {
                            _logLevel = level;
                            break;
                        }
                    }
                }

                var useSolrevioFeature = _registryHandler.GetValueString(KeyUseSolrevioFeature, RegistrySubKeyFlags);
                // A missing registry value counts as enabled; otherwise only "1" enables, so "0"
                // or any other text disables.
                UseSolrevioFeature = useSolrevioFeature == null || useSolrevioFeature == "1";

                // ScenarioDirectoryList has not been set yet in this branch, so it takes the ADC
                // scenario directory whenever an ADC installation was found.
                if ((ScenarioDirectoryList == null) && (AdcInstallation != null))
                {
                    ScenarioDirectoryList = new List<PreferenceData.ScenarioInfo>() { new PreferenceData.ScenarioInfo(null, AdcInstallation.ScenarioDirectory) };
                }
                OverrideByFixedScenarioDirectory();

                // Enabled unless the configuration explicitly disables import; a missing
                // configuration leaves it enabled.
                UseImportFeature = ApplicationConfiguration?.DisableImportFeature != true;

                // NOTE: ここのパスの取り方はリリース時からデバックでエラーが発生するようになる。
                string mainProjectDir = Path.GetFullPath(Path.Combine(Assembly.GetExecutingAssembly().Location, @"..\.."));
                // Combining the assembly file path with "..\.." and normalizing drops the file
                // name and one directory: for A\B\x.dll this gives A\Gemfile.
                GemfilePath = Path.Combine(mainProjectDir, "Gemfile");

                // 中で正規化する場合があるので、元のパスを使用すること
                SolrevioModuleDirectory = solrevioModuleDirectory ?? "";

                // 初期化
                CadPluginRootDir = SolrevioModuleDirectory;
            }
        }

        /// <summary>
        /// Builds a PreferenceData from the reflected members and the per-CAD state, keeps the
        /// registry flag in step, rewrites the common environment batch file, and writes the data
        /// to the all-user scope or to LocalAppData.
        /// </summary>
        public bool Save(bool saveAllUser = false)
        {
            var data = new PreferenceData()
            {
                EnableScenarioExecute = UseSolrevioFeature,
                EnableDfx = EnableDfx
            };
            CopyToPreferenceData(data);

            // Keeps the registry flag in line with UseSolrevioFeature, writing only when the stored
            // value differs from the new one.
            var currentUseSolrevioFeature = _registryHandler.GetValueString(KeyUseSolrevioFeature, RegistrySubKeyFlags);
            if (UseSolrevioFeature)
            {
                if (currentUseSolrevioFeature == null || currentUseSolrevioFeature != "1")
                {
                    _registryHandler.SetValue(KeyUseSolrevioFeature, "1",
                                             true, RegistrySubKeyFlags);
                }
            }
            else if (currentUseSolrevioFeature == null || currentUseSolrevioFeature == "1")
            {
                _registryHandler.SetValue(KeyUseSolrevioFeature, "0",
                                         true, RegistrySubKeyFlags);
            }

            // The returned path is discarded; the calls only make sure the target base directory
            // exists before writing.
            if (!saveAllUser)
            {
                GetPathInProductApplicationData("");
            }
            else
            {
                GetPathInProductPublicDocument("");
            }

            // Runs on every save, whichever scope is chosen, and always writes into the public
            // documents directory.
            WriteCommonEnvironment();

            foreach (var cadConfigurationList in CadConfigurationListList)
            {
                // The maps are keyed by CadId, so a later list with the same id overwrites an
                // earlier one.
                data.CadIdToDefaultCadVersion[cadConfigurationList.CadId] = cadConfigurationList.PrimaryCadVersion;
                data.CadIdToIsOnMemoryMode[cadConfigurationList.CadId] = cadConfigurationList.IsOnMemoryMode;
                data.CadIdToIsWriterOnMemoryMode[cadConfigurationList.CadId] = cadConfigurationList.IsWriterOnMemoryMode;
                data.CadIdToUseStandaloneAdapter[cadConfigurationList.CadId] = cadConfigurationList.UseStandaloneAdapter;
            }
            data.SavePreviousTranslationOption = SavePreviousTranslationOption;

            data.ComponentModuleDirectory = SolrevioModuleDirectory;

            CadConfigurationListList.ForEach(cadConfigurationList =>
            {
                foreach (var configurationCad in cadConfigurationList.ConfigurationList)
                {
                    if (configurationCad.IsConfigured)
                    {
                        // configにデータがあってConfigurationCad.IsConfiguredがtrueになっていない場合は、configの内容を保存しないように
                        // FYI: ConfigurationCad.IsConfiguredはconfigにデータを持っているモジュールフォルダの存在が確認できたらtrueになる
                        var config = new PreferenceData.CadConfiguration()
                        {
                            CadId = cadConfigurationList.CadId,
                            ElVersion = configurationCad.CadVersion,
                            WriterAdapterType = configurationCad.WriterAdapterType,
                            ReaderAdapterType = configurationCad.ReaderAdapterType,
                            IsEnabled = configurationCad.IsEnabled,
                        };
                        // Stored as an ordinary parameter; InitializeCadConfigurationListList
                        // reads this key back and marks the version configured when it is
                        // non-empty.
                        config.ParameterDictionary["CadInstallDir"] = configurationCad.CadInstallDir;

                        foreach (var kv in configurationCad.ConfigurationParameterDictionary)
                        {
                            // Whitespace-only values are normalized to null, so they are saved the
                            // same way as never-set keys.
                            if (!string.IsNullOrWhiteSpace(kv.Value))
                            {
                                config.ParameterDictionary[kv.Key] = kv.Value;
                            }
                            else
                            {
                                config.ParameterDictionary[kv.Key] = null;
                            }
                        }
                        data.CadConfigurationList.Add(config);
                    }

                }
            });


            // Unlike SaveSuppressedMessageId, which always writes LocalAppData, the scope here
            // follows saveAllUser.
            return PreferenceSUDataManager.WriteSettings(
                saveAllUser ? PreferenceSUDataManager.UserType.AllUser : PreferenceSUDataManager.UserType.LocalAppData,
                AppName,
                Version,
                data);
        }

        internal void WriteCommonEnvironment()
        {
            string oemLicensePath;
            // Requires ApplicationConfiguration to be set; the OEM license DLL path is taken
            // relative to SolrevioModuleDirectory, and an empty setting passes null.
            if (string.IsNullOrEmpty(ApplicationConfiguration.OemLicenseDllPath))
            {
                oemLicensePath = null;
            }
            else
            {
                oemLicensePath = Path.Combine(SolrevioModuleDirectory, ApplicationConfiguration.OemLicenseDllPath);
            }
            InstallerHelper.Common.WriteCommonEnvironment(GetPathInProductPublicDocument(""), oemLicensePath, CreateContentForCommonEnvironmentBat());
        }

        private string CreateContentForCommonEnvironmentBat()
        {
            // The batch content starts by setting the product mode, then calls four user batch
            // files in order. The two directories without an application name come before the two
            // with AppName, so a later file can override variables an earlier one set.
            var initialContents = string.Format("set ELY_NGX_PRODUCT_MODE={0}\n", ProductMode);

            // append bat to call user environment bat
            initialContents += CreateStringForCallingUserEnvironmentBat(new string[]{
            PreferenceSUDataManager.GetPublicDocumentDirectory(null, Version, false),
            PreferenceSUDataManager.GetAppDataDirectory(null, Version, false),
            PreferenceSUDataManager.GetPublicDocumentDirectory(AppName, Version, true),
            PreferenceSUDataManager.GetAppDataDirectory(AppName, Version, true)
        });
            return initialContents;
        }

        /// <summary>
        /// Example: for a directory under the roaming application data folder, it emits an "if
        /// exist" block that calls "%APPDATA%\...\" plus the user batch file name, so a missing
        /// file is skipped at run time.
        /// </summary>
        private string CreateStringForCallingUserEnvironmentBat(string[] batchDirs)
        {
            var contents = "";
            // To call user-defined bats from CommonEnvironment.bat
            foreach (var dir in batchDirs)
            {
                contents += string.Format("if exist \"{0}\" (\n call \"{0}\"\n)\n",
                                          Path.Combine(ConvertSpecialDirectoryToEnvironmentString(dir), InstallerHelper.Common.UserEnvironmentBatFileName));
            }
            return contents;
        }

        /// <summary>
        /// Replaces a leading known-folder path with an environment variable, so the batch file
        /// resolves it for whichever user runs it. The folders are tried in order and the first
        /// match wins. Example: with the common documents folder at P, "P\App\1.0" becomes
        /// "%PUBLIC%\Documents\App\1.0"; a path under none of the three folders is returned
        /// unchanged.
        /// </summary>
        private string ConvertSpecialDirectoryToEnvironmentString(string orgDir)
        {
            string dir = orgDir;

            var publicDocPath = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments)).TrimEnd('\\');
            var appDataPath = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).TrimEnd('\\');
            var localAppDataPath = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).TrimEnd('\\');
            if (orgDir.StartsWith(publicDocPath, StringComparison.OrdinalIgnoreCase))
            {
                dir = Regex.Replace(orgDir, publicDocPath.Replace(@"\", @"\\"), @"%PUBLIC%\Documents", RegexOptions.IgnoreCase);
            }
            else if (orgDir.StartsWith(appDataPath, StringComparison.OrdinalIgnoreCase))
            {
                dir = Regex.Replace(orgDir, appDataPath.Replace(@"\", @"\\"), @"%APPDATA%", RegexOptions.IgnoreCase);
            }
            else if (orgDir.StartsWith(localAppDataPath, StringComparison.OrdinalIgnoreCase))
            {
                dir = Regex.Replace(orgDir, localAppDataPath.Replace(@"\", @"\\"), @"%LOCALAPPDATA%", RegexOptions.IgnoreCase);
            }

            return dir;
        }

        public string GetEnvironmentVariable()
        {
            // Concatenates three stored scopes in order: all-user and local app data for the
            // version without an application name, then the application-specific one, so later
            // lines can override earlier ones when run as a script.
            string globalData = PreferenceSUDataManager.GetEnvironmentVariable(PreferenceSUDataManager.UserType.AllUser, null, Version);
            string localAppData = PreferenceSUDataManager.GetEnvironmentVariable(PreferenceSUDataManager.UserType.LocalAppData, null, Version);
            string individualData = PreferenceSUDataManager.GetEnvironmentVariable(PreferenceSUDataManager.UserType.Unspecified, AppName, Version);

            var sbld = new StringBuilder(globalData + "\n" + localAppData + "\n" + individualData);

            // Requires ApplicationConfiguration and its CommonEnvironmentVariable collection to be
            // non-null; each pair becomes a "set key=value" line after a REM marker.
            if (ApplicationConfiguration.CommonEnvironmentVariable.Any())
            {
                sbld.AppendLine();
                sbld.AppendLine("REM CommonEnvironmentVariable");
                foreach (var value in ApplicationConfiguration.CommonEnvironmentVariable)
                {
                    sbld.AppendLine(string.Format("set {0}={1}", value.Key, value.Value));
                }
            }

            if (!string.IsNullOrEmpty(ApplicationConfiguration.OemLicenseDllPath))
            {
                var oemLicensePath = Path.Combine(SolrevioModuleDirectory, ApplicationConfiguration.OemLicenseDllPath);
                sbld.AppendLine();
                sbld.Append(InstallerHelper.Common.CreateOemLicenseEnvironmentVariable(oemLicensePath));
            }

            return sbld.ToString();
        }




        /// <summary>
        ///  指定CADがサポート対象であるかどうかを判定する
        /// </summary>
        /// <param name="cadId">CADのID</param>
        /// <param name="cadVersion">CAD(EL用)のバージョン</param>
        /// <returns>指定CADがサポート対象であればtrue、そうでなければfalse</returns>
        public bool IsCadPluginSupported(string cadId, string cadVersion)
        {
            // A null CAD id gives false; otherwise the version's component directory must exist
            // under CadPluginDir, at cad_plugin\cadId\directory name derived from the version.
            if ((cadId != null) && (CadPluginDir != null))
            {
                var componentDirName = InstallerHelper.Common.ConvertElVersionToFwDirectoryName(cadId, cadVersion);
                return Directory.Exists(Path.Combine(CadPluginDir, cadId, componentDirName));
            }
            return false;
        }

        /// <summary>
        /// The reader settings of a CAD are offered when the product configuration lists no reader
        /// CAD or lists this one.
        /// </summary>
        public bool IsReaderConfigurationEnabled(string cadId)
        {
            // An empty configured list means every CAD's reader settings are offered.
            return !ApplicationConfiguration.ReaderEnabledCadIdList.Any() || ApplicationConfiguration.ReaderEnabledCadIdList.Contains(cadId);
        }

        /// <summary>
        /// The CAD start shortcut of the version on the desktop, as SettingUtil.exe's Shortcut command makes it.
        /// </summary>
        public void PrepareCadShortcutInDesktop(ConfigurationCad configurationCad)
        {
            // Uses the static SolrevioProcExePath next to the executing assembly, not the
            // installation-aware GetSolrevioProcExePath.
            Elysium.SettingUtility.CadShortcut.Create(Elysium.SettingUtility.CadShortcut.DesktopDirectory, SolrevioProcExePath, configurationCad.CadId, configurationCad.CadVersion);
        }

        public void PrepareCadShortcutInProgramMenu(string programMenuDirectoryName, ConfigurationCad configurationCad)
        {
            Elysium.SettingUtility.CadShortcut.Create(Elysium.SettingUtility.CadShortcut.GetProgramMenuDirectory(programMenuDirectoryName), SolrevioProcExePath, configurationCad.CadId, configurationCad.CadVersion);
        }

        /// <summary>
        /// 指定サービスから、SolrevioComponentを生成する
        /// </summary>
        /// <param name="serviceId">サービスID</param>
        /// <returns>
        /// 指定サービスを含んだ、SolrevioComponent
        /// </returns>
        public SolrevioComponent CreateSolrevioComponent(string serviceId, bool ignoreAvailability = false)
        {
            // Lists are searched in order. For each one, the writer, reader and optimizer services
            // for its CadId are looked up and entries without an id are dropped. The first list
            // that has a chosen version and a service matching serviceId produces the component,
            // with the elybatch settings for that service's role.
            foreach (var configurationList in CadConfigurationListList)
            {
                var serviceList = new List<Service>() {
                    new Service(SolrevioConfiguration.FindWriterServiceByCadId(configurationList.CadId), "writer"),
                    new Service(SolrevioConfiguration.FindReaderServiceByCadId(configurationList.CadId), "reader"),
                    new Service(SolrevioConfiguration.ConfigSetting.ServiceList.Items.FirstOrDefault(item => item.Id == configurationList.CadId)?.Id, "optimizer"),
                }.FindAll(service => !string.IsNullOrEmpty(service.Id));
                // Deferred filter over the versions; versions with IsAvailable false stay out
                // unless ignoreAvailability is set.
                var cadConfigList = configurationList.ConfigurationList.Where(c => c.IsAvailable || ignoreAvailability);
                // PrimaryCadVersion を最優先にする
                if (!string.IsNullOrEmpty(configurationList.PrimaryCadVersion))
                {
                    // Example: versions 12 and 13 available with primary 13 picks 13 and
                    // IsDefaultCadVersion is true; if 13 is not available it falls back to 12 and
                    // the flag is false.
                    var filteredCadConfigList = cadConfigList.Where(c => c.CadVersion == configurationList.PrimaryCadVersion).ToList();
                    if (filteredCadConfigList.Any())
                    {
                        cadConfigList = filteredCadConfigList;
                    }
                }
                // A list with no usable version is skipped even if it has the requested service,
                // and the search moves on to the next list.
                var configurationCad = cadConfigList.FirstOrDefault();
                if (configurationCad != null)
                {
                    var service = serviceList.Where(s => s.Id == serviceId).FirstOrDefault();
                    if (service != null)
                    {
                        return new SolrevioComponent(serviceId, SolrevioConfiguration)
                        {
                            CadConfiguration = new CadConfiguration()
                            {
                                CadInstallationDirectory = configurationCad.CadInstallDir,
                                CadVersion = configurationCad.CadVersion,
                                ElybatchConfig = configurationCad.GetElybatchConfig(service.Type),
                            },
                            IsDefaultCadVersion = (configurationList.PrimaryCadVersion == configurationCad.CadVersion),
                        };
                    }
                }
            }
            // No matching list gives a component without a CadConfiguration.
            return new SolrevioComponent(serviceId, SolrevioConfiguration);
        }


        /// <summary>
        /// Unlike CreateSolrevioComponent, this builds one component per available version and per
        /// service, so a CAD with two versions and a writer and reader gives four components.
        /// </summary>
        public List<SolrevioComponent> CreateSolrevioComponentList(bool ignoreAvailability = false)
        {
            var list = new List<SolrevioComponent>();
            foreach (var configurationList in CadConfigurationListList)
            {
                foreach (var configurationCad in configurationList.ConfigurationList)
                {
                    // Each available version is handled independently, so every version gets its
                    // own components rather than only the primary one.
                    if (configurationCad.IsAvailable || ignoreAvailability)
                    {
                        var serviceList = new List<Service>() {
                            new Service(SolrevioConfiguration.FindWriterServiceByCadId(configurationList.CadId), "writer"),
                            new Service(SolrevioConfiguration.FindReaderServiceByCadId(configurationList.CadId), "reader"),
                            new Service(SolrevioConfiguration.ConfigSetting.ServiceList.Items.FirstOrDefault(item => item.Id == configurationList.CadId)?.Id, "optimizer"),
                        };
                        // Service ids that are null or empty are dropped, so a CAD with only a
                        // writer service yields one component per version.
                        var definedServices = serviceList.FindAll(service => !string.IsNullOrEmpty(service.Id));
                        foreach (var service in definedServices)
                        {
                            list.Add(new SolrevioComponent(service.Id, SolrevioConfiguration)
                            {
                                CadConfiguration = new CadConfiguration()
                                {
                                    CadInstallationDirectory = configurationCad.CadInstallDir,
                                    CadVersion = configurationCad.CadVersion,
                                    ElybatchConfig = configurationCad.GetElybatchConfig(service.Type),
                                },
                                IsDefaultCadVersion = (configurationList.PrimaryCadVersion == configurationCad.CadVersion),
                            });
                        }
                    }
                }
            }
            return list;
        }

        public bool IsDevMenuEnabled { get { return IsDevMenuEnabledStatic; } }
        /// <summary>
        /// Enabled only when the variable's value is exactly "1".
        /// </summary>
        public static bool IsDevMenuEnabledStatic { get { return Environment.GetEnvironmentVariable("ELY_ADT_ENABLE_DEV_MENU") == "1"; } }

        /// <summary>
        /// The Conditional attribute removes calls to this method from builds compiled without
        /// DEBUG; the Impl method itself stays callable.
        /// </summary>
        [Conditional("DEBUG")]
        private void InitializeValueInDevelopmentEnvironment()
        {
            InitializeValueInDevelopmentEnvironmentImpl();
        }

        private void InitializeValueInDevelopmentEnvironmentImpl()
        {
            //ライセンス
            EnvironmentVariables = "set SPLM_LICENSE_SERVER=28000@192.168.144.53\r\nset UGS_LICENSE_SERVER=28000@192.168.144.53\r\nset UGS_LICENSE_BUNDLE=";

            // License server and port are filled only when empty, while the module directory and
            // Gemfile path are overwritten unconditionally with development locations.
            if (string.IsNullOrEmpty(LicenseServer))
            {
                LicenseServer = "license";
            }
            if (string.IsNullOrEmpty(LicensePort))
            {
                LicensePort = "5093";
            }

            SolrevioModuleDirectory = @"C:\Program Files\Elysium\3DxSUITE\EX9.0\Components";
            GemfilePath = Path.GetFullPath(Path.Combine(Assembly.GetExecutingAssembly().Location, @"..\..\..\..\canvas_gem\Gemfile"));
        }

        /// <summary>
        /// CAD設定、ファイル設定、サービス設定、接続設定の初期化処理。
        /// </summary>
        public static Preference Load(ConfigSetting configSetting = null
            , string solrevioModuleDirectory = null
            , string preferenceJsonPath = null
            , string applicationConfigurationJsonPath = null
            , string appName = null
            , string version = null
            , bool forceReload = false
            , int user = (int)PreferenceSUDataManager.UserType.Unspecified)
        {
            // solrevioConfiguration_jsonの設定を取得する
            var solrevioConfiguration = configSetting != null ? new SolrevioConfiguration(configSetting) : NgxConnector.SolrevioConfiguration;
            // Reassigned from the chosen Solrevio configuration, so the CAD and service loops
            // below read the same settings that configuration holds.
            configSetting = solrevioConfiguration.ConfigSetting;

            // applicationConfiguration_jsonの設定を取得する
            var applicationConfiguration = ApplicationConfiguration.Deserialize(solrevioConfiguration, applicationConfigurationJsonPath);
            // The constructor runs its fresh branch here, reading the registry and leaving
            // SolrevioModuleDirectory empty; SolrevioConfiguration is assigned only afterwards.
            var preference = new Preference(null, null, user, applicationConfiguration)
            {
                ApplicationConfiguration = applicationConfiguration,
                SolrevioConfiguration = solrevioConfiguration
            };

            if (solrevioModuleDirectory != null)
            {
                // CadPluginRootDir was already set to empty by the constructor and is not updated
                // here, so it still resolves through the installation location.
                preference.SolrevioModuleDirectory = solrevioModuleDirectory;
            }

            // Precedence is the argument, then the product configuration's Application, then
            // AppNameDefault when that is empty.
            if (appName == null)
            {
                appName = applicationConfiguration.ProductModeConfiguration?.Application;
                if (string.IsNullOrEmpty(appName))
                {
                    appName = AppNameDefault;
                }
            }

            if (version == null)
            {
                version = applicationConfiguration.ProductModeConfiguration?.Version;
                // The default version is used only when the product info is unmodified; a modified
                // product with no configured version keeps a null or empty version.
                if (string.IsNullOrEmpty(version) && !AdtInstallation.IsModifiedProductInfo)
                {
                    version = VersionDefault;
                }
            }

            if (forceReload)
            {
                // Cleared before LoadSettings so the stored settings are read again rather than
                // served from the cache.
                PreferenceSUDataManager.ClearPreferenceCache();
            }

            // optionsConfigurationの設定を取得する
            PreferenceSUDataManager.LoadSettings(
                user == (int)PreferenceSUDataManager.UserType.AllUser ?
                    PreferenceSUDataManager.UserType.AllUser : PreferenceSUDataManager.UserType.Unspecified,
                appName, version, true, out PreferenceData preferenceV1
            );

            // コンポーネントのディレクトリをPreferenceDataで上書き
            if (string.IsNullOrEmpty(preference.SolrevioModuleDirectory))
            {
                if (!string.IsNullOrEmpty(preferenceV1.ComponentModuleDirectory))
                {
                    preference.SolrevioModuleDirectory = preferenceV1.ComponentModuleDirectory;
                }
                else
                {
                    preference.SolrevioModuleDirectory = "";
                }
            }

            // preferenceV1で、起動引数以外の設定を初期化する
            preference.AppName = appName;
            preference.Version = version;
            preference.AppDataDirectory = PreferenceSUDataManager.GetAppDataDirectory(appName, version, false);
            preference.PublicDocumentDirectory = PreferenceSUDataManager.GetPublicDocumentDirectory(appName, version, false);
            preference.CustomComponentDirectory = preferenceV1.CustomComponentDirectory;

            // The UI culture's two-letter code selects the labels for CADs and optimizer services.
            string iSOLanguage = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;

            // configSetting.xmlの各CadInfoからpreference.CadConfigurationListListを作る
            foreach (var cadInfo in configSetting.CadInfoList.Items)
            {
                var configurationList = new Collection<ConfigurationCad>();
                var cadId = configSetting.FindCadIdByCadInfoId(cadInfo.Id);
                if (cadId != null)
                {
                    if (cadInfo.CadVersionList != null)
                    {
                        foreach (var cadVersion in cadInfo.CadVersionList.Items)
                        {
                            if (preference.SolrevioConfiguration.IsAdapterComponentInstalled(
                                preference.SolrevioModuleDirectory,
                                cadId,
                                cadVersion.Id))
                            {
                                string installationKey = cadVersion.InstallationKey;
                                if (string.IsNullOrEmpty(installationKey))
                                {
                                    // The installation key defaults to the version id and is used
                                    // only to find the CAD's installed path.
                                    installationKey = cadVersion.Id;
                                }
                                // All versions of one CadInfo share the same ConfigList collection
                                // as their definition list.
                                var configurationCad = new ConfigurationCad(cadId, cadVersion.Id, cadVersion.Label, cadInfo.ConfigList.Items);
                                var cadInstalledPath = InstallerHelper.Common.GetCadInstalledPath(cadId, installationKey);
                                // A found install path marks the version configured; if it is not
                                // found, the version still appears in the list but is unavailable
                                // unless it is forced below.
                                if (!string.IsNullOrEmpty(cadInstalledPath))
                                {
                                    configurationCad.CadInstallDir = cadInstalledPath;
                                    configurationCad.IsConfigured = true;
                                }

                                if (configurationCad.IsSingleDummyCadVersion)
                                {
                                    configurationCad.IsConfigured = true;
                                    configurationCad.IsEnabled = true;
                                }
                                else if (cadId == "161" || cadId == "142" || cadId == "342")
                                {
                                    configurationCad.IsConfigured = true;
                                    configurationCad.IsEnabled = true;
                                }
                                configurationList.Add(configurationCad);
                            }
                        }
                    }
                    if (configurationList.Any())
                    {
                        preference.CadConfigurationListList.Add(new CadConfigurationList(
                            cadId,
                            cadInfo.GetLabel(iSOLanguage),
                            cadInfo.IsOnMemoryModeSupported == "1",
                            cadInfo.IsWriterOnMemoryModeSupported == "1")
                        {
                            ConfigurationList = configurationList
                        });
                    }
                }
            }

            // Optimizerの設定
            foreach (var service in configSetting.ServiceList.Items)
            {
                // Only services without a CadId whose optimizer component is installed and which
                // define at least one Config get an entry. That entry is a single ConfigurationCad
                // with a null version, already configured and enabled.
                if (string.IsNullOrEmpty(service.CadId))
                {
                    if (preference.SolrevioConfiguration.IsOptimizerComponentInstalled(
                        preference.SolrevioModuleDirectory, service.Id))
                    {
                        // In configSetting.xmlではConfigが定義された<Service>であれば、UIの設定が入っている
                        if (service.ConfigList.Items.Any())
                        {
                            var label = service.GetLabel(iSOLanguage);
                            var optimizerConfigurationCad = new ConfigurationCad(service.Id, null, label, service.ConfigList.Items);

                            optimizerConfigurationCad.IsConfigured = true;
                            optimizerConfigurationCad.IsEnabled = true;

                            // An ObservableCollection derives from Collection, so it can serve as
                            // ConfigurationList.
                            ObservableCollection<ConfigurationCad> configurationList = new ObservableCollection<ConfigurationCad>() { optimizerConfigurationCad };
                            preference.CadConfigurationListList.Add(new CadConfigurationList(service.Id, label, false, false, false)
                            {
                                ConfigurationList = configurationList
                            });
                        }
                    }
                }
            }

            // Initialize overlays the stored data only after every list exists, so stored values
            // can be matched by CadId and version.
            preference.Initialize(preferenceV1);
            return preference;
        }

        /// <summary>
        /// Copies only the top-level files of sourceDirectory into the AppData directory, keeping
        /// any file about to be overwritten as a .bak beside it and replacing an older .bak. A
        /// missing or empty source does nothing; any exception is logged and swallowed, which can
        /// leave a partial copy.
        /// </summary>
        public void InitializePreferenceData(string sourceDirectory)
        {
            try
            {
                if (string.IsNullOrEmpty(sourceDirectory) || !Directory.Exists(sourceDirectory))
                {
                    return;
                }

                var destDirectory = GetPathInProductApplicationData("");
                foreach (var filePath in Directory.GetFiles(sourceDirectory))
                {
                    var filename = Path.GetFileName(filePath);
                    if (filename != null)
                    {
                        var destFile = Path.Combine(destDirectory, filename);
                        if (File.Exists(destFile))
                        {
                            File.Copy(destFile, destFile + ".bak", true);
                        }
                        File.Copy(filePath, destFile, true);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        private void Initialize(PreferenceData preferenceV1)
        {
            // 全部の CADについての初期値を設定する(初回起動の場合はconfigSettingの初期値に合わせたいから本メソッド先頭部分で初期化が必要)
            CadConfigurationListList.ForEach((list) =>
            {
                if (list.ConfigurationList.Any())
                {
                    // The primary version starts as the last version in the list and is then
                    // replaced by each configured version in turn, so the last configured one
                    // wins. Example: 10 unconfigured, 11 configured, 12 unconfigured gives 11.
                    list.PrimaryCadVersion = list.ConfigurationList.Last().CadVersion;
                    foreach (var configurationCad in list.ConfigurationList)
                    {
                        if (configurationCad.IsConfigured)
                        {
                            list.PrimaryCadVersion = configurationCad.CadVersion;
                        }

                        // Product configuration adapter defaults are applied before the stored
                        // data, so stored adapter types read later take precedence at this point.
                        ApplyApplicationConfiguration(configurationCad.CadId, configurationCad);
                    }
                }

                // These CAD ids start in on-memory mode and all others do not, while writer
                // on-memory mode starts off everywhere; this holds even when there is no stored
                // data.
                if (((list.CadId) == "104") || ((list.CadId) == "109") || ((list.CadId) == "179") || ((list.CadId) == "195") || ((list.CadId) == "114") || ((list.CadId) == "117"))
                {
                    list.IsOnMemoryMode = true;
                }
                else
                {
                    list.IsOnMemoryMode = false;
                }

                list.IsWriterOnMemoryMode = false;
            });

            SavePreviousTranslationOption = true;

            if (preferenceV1 != null)
            {
                // The reflected members come first, so the explicit assignments below are not
                // overwritten by them.
                CopyFromPreferenceData(preferenceV1);
                // A missing stored flag enables the Solrevio feature, while a missing DFX flag
                // disables DFX.
                UseSolrevioFeature = preferenceV1.EnableScenarioExecute ?? true;
                EnableDfx = preferenceV1.EnableDfx ?? false;

                // The UseSolrevioFeature registry flag is rewritten only when it differs from the
                // value being set. A missing value is treated as different in both directions, so
                // it always gets written once.
                var current = _registryHandler.GetValueString(KeyUseSolrevioFeature, RegistrySubKeyFlags);
                if (UseSolrevioFeature)
                {
                    if (current == null || current != "1")
                    {
                        _registryHandler.SetValue(KeyUseSolrevioFeature, "1",
                                                 true, RegistrySubKeyFlags);
                    }
                }
                else
                {
                    if (current == null || current == "1")
                    {
                        _registryHandler.SetValue(KeyUseSolrevioFeature, "0",
                                                 true, RegistrySubKeyFlags);
                    }
                }

                var currentLanguage = _registryHandler.GetValueString(KeyLanguage, RegistrySubKeyFlags);
                // Nothing is written when both the registry value and Language are empty;
                // otherwise the registry is updated whenever the two differ, e.g. "ja" stored and
                // "en" current writes "en".
                if (!string.IsNullOrEmpty(currentLanguage) || !string.IsNullOrEmpty(Language))
                {
                    if (Language != currentLanguage)
                    {
                        _registryHandler.SetValue(KeyLanguage, Language,
                                                 true, RegistrySubKeyFlags);
                    }
                }

                InitializeCadConfigurationListList(preferenceV1);
                SavePreviousTranslationOption = preferenceV1.SavePreviousTranslationOption ?? true;

                AppDataDirectory = PreferenceSUDataManager.GetAppDataDirectory(AppName, Version, false);
                PublicDocumentDirectory = PreferenceSUDataManager.GetPublicDocumentDirectory(AppName, Version, false);

                // The ADC scenario directory is used only if the stored data did not provide a
                // scenario list.
                if ((ScenarioDirectoryList == null) && (AdcInstallation != null))
                {
                    ScenarioDirectoryList = new List<PreferenceData.ScenarioInfo>() { new PreferenceData.ScenarioInfo(null, AdcInstallation.ScenarioDirectory) };
                }
                OverrideByFixedScenarioDirectory();
            }

            // Runs even when no stored data was loaded.
            InitializeForDrarezaVps();
        }

        private void InitializeCadConfigurationListList(PreferenceData preferenceV1)
        {
            CadConfigurationListList.ForEach((list) =>
            {
                foreach (var defaultElVersionItem in preferenceV1.CadIdToDefaultCadVersion)
                {
                    if (list.CadId == defaultElVersionItem.Key)
                    {
                        var defaultCadVersion = defaultElVersionItem.Value;
                        // A stored default version is honoured only when that version is still in
                        // the list; otherwise the default computed in Initialize stays.
                        if (list.ConfigurationList.Any((v) => v.CadVersion == defaultCadVersion))
                        {
                            list.PrimaryCadVersion = defaultCadVersion;
                        }
                    }
                }

                foreach (var isOnMemoryAdapterItem in preferenceV1.CadIdToIsOnMemoryMode)
                {
                    if (list.CadId == isOnMemoryAdapterItem.Key)
                    {
                        list.IsOnMemoryMode = isOnMemoryAdapterItem.Value;
                    }
                }

                // A stored on-memory choice is turned off for a CAD that does not support it.
                if ((list.IsOnMemoryModeSupported == false) && (list.IsOnMemoryMode == true))
                {
                    list.IsOnMemoryMode = false;
                }

                //For AcisSAT
                if (((list.CadId == "109") || (list.CadId == "179")) || ((list.CadId == "195")))
                {
                    list.IsOnMemoryMode = true;
                }

                foreach (var isWriterOnMemoryAdapterItem in preferenceV1.CadIdToIsWriterOnMemoryMode)
                {
                    if (list.CadId == isWriterOnMemoryAdapterItem.Key)
                    {
                        list.IsWriterOnMemoryMode = isWriterOnMemoryAdapterItem.Value;
                    }
                }

                if (list.IsWriterOnMemoryModeSupported == false)
                {
                    list.IsWriterOnMemoryMode = false;
                }

                foreach (var useStandaloneAdapterItem in preferenceV1.CadIdToUseStandaloneAdapter)
                {
                    if (list.CadId == useStandaloneAdapterItem.Key)
                    {
                        list.UseStandaloneAdapter = useStandaloneAdapterItem.Value;
                    }
                }
            });

            // Unless the stored configurations contain an entry for CAD id 161, every version of
            // that CAD is enabled below; with a stored entry, the stored IsEnabled values are
            // kept.
            var bInitializeQifEnabledFlag = true;

            if (preferenceV1.CadConfigurationList != null)
            {
                preferenceV1.CadConfigurationList.ForEach((config) =>
                {
                    if (config.CadId == "161")
                    {
                        bInitializeQifEnabledFlag = false;
                    }
                    CadConfigurationListList.ForEach((cadConfigurationList) =>
                    {
                        if (config.CadId == cadConfigurationList.CadId)
                        {
                            foreach (var configurationCad in cadConfigurationList.ConfigurationList)
                            {
                                // Stored entries are matched by CadId and version; entries for
                                // versions no longer in the list are ignored.
                                if (config.ElVersion == configurationCad.CadVersion)
                                {
                                    configurationCad.WriterAdapterType = config.WriterAdapterType;
                                    configurationCad.ReaderAdapterType = config.ReaderAdapterType;
                                    configurationCad.IsEnabled = config.IsEnabled;

                                    // Runs after the stored adapter types are assigned, so a
                                    // positive default from the product configuration replaces the
                                    // stored value.
                                    ApplyApplicationConfiguration(config.CadId, configurationCad);

                                    if (configurationCad.IsSingleDummyCadVersion)
                                    {
                                        configurationCad.IsEnabled = true;  //強制上書き
                                    }

                                    foreach (var kv in config.ParameterDictionary)
                                    {
                                        // A stored empty CadInstallDir still replaces the detected
                                        // directory but leaves IsConfigured as it was.
                                        if (kv.Key == "CadInstallDir")
                                        {
                                            configurationCad.CadInstallDir = kv.Value;
                                            if (!string.IsNullOrEmpty(configurationCad.CadInstallDir))
                                            {
                                                configurationCad.IsConfigured = true;
                                            }
                                        }
                                        else
                                        {
                                            // Other stored parameters overwrite or add keys,
                                            // including keys InstallerHelper did not seed.
                                            configurationCad.ConfigurationParameterDictionary[kv.Key] = kv.Value;
                                        }
                                    }
                                }
                            }
                        }
                    });
                });
            }

            if (bInitializeQifEnabledFlag)
            {
                var targetList = CadConfigurationListList.Find((list) => list.CadId == "161");
                if (targetList != null)
                {
                    foreach (var configurationCad in targetList.ConfigurationList)
                    {
                        configurationCad.IsEnabled = true;
                    }
                }
            }
        }

        private void InitializeForDrarezaVps()
        {
            // Does nothing outside the DRAREZA_VPS product mode.
            if (ProductMode != "DRAREZA_VPS") { return; }

            try
            {
                var vpsUtil = new DrarezaVpsUtil(this);
                foreach (var cadId in new string[] { "104", "112" })
                {
                    // Checked without a version; for each of the two CAD ids with an installed
                    // adapter, the default ini file is copied over the target, as the true
                    // argument requests. Any failure is logged and the remaining ids are skipped.
                    if (SolrevioConfiguration.IsAdapterComponentInstalled(SolrevioModuleDirectory, cadId, null))
                    {
                        vpsUtil.CopyCreo2VpsFile(vpsUtil.Creo2VpsDefaultIniPath(cadId), vpsUtil.Creo2VpsIniPath(cadId), true);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("InitializeForDrarezaVps Failed");
                _logger.Error(ex.Message);
            }
        }

        /// <summary>
        ///   ConfigurationCad オブジェクトに ApplicationConfiguration の情報を適用する
        /// </summary>
        private void ApplyApplicationConfiguration(string cadId, ConfigurationCad configurationCad)
        {
            // Only a positive default replaces the current adapter type; null, zero or negative
            // values leave it unchanged, unlike InitializeOnInstallation, which applies any
            // non-null value.
            var writerServiceId = SolrevioConfiguration.FindWriterServiceByCadId(cadId);
            if (writerServiceId != null)
            {
                var adapterType = ApplicationConfiguration.GetDefaultAdapterTypeForServiceId(writerServiceId);
                if (adapterType != null && 0 < adapterType.Value)
                {
                    configurationCad.WriterAdapterType = adapterType.Value;
                }
            }
            var readerServiceId = SolrevioConfiguration.FindReaderServiceByCadId(cadId);
            if (readerServiceId != null)
            {

                var adapterType = ApplicationConfiguration.GetDefaultAdapterTypeForServiceId(readerServiceId);
                if (adapterType != null && 0 < adapterType.Value)
                {
                    configurationCad.ReaderAdapterType = adapterType.Value;
                }
            }
        }

        /// <summary>
        /// true selects AppDataDirectory and false selects PublicDocumentDirectory; the base
        /// directory is created when missing, and an empty relative part returns the base itself.
        /// The base must already be set, as Load and the copy constructor arrange.
        /// </summary>
        internal string GetPathInProductApplicationDataImpl(bool user, params string[] relativePaths)
        {
            var userDirectory = user ? AppDataDirectory : PublicDocumentDirectory;
            if (!Directory.Exists(userDirectory))
            {
                Directory.CreateDirectory(userDirectory);
            }

            var list = new List<string>() { userDirectory };
            list.AddRange(relativePaths);
            return Path.Combine(list.ToArray());
        }

        internal string GetPathInProductApplicationData(params string[] relativePaths)
        {
            return GetPathInProductApplicationDataImpl(true, relativePaths);
        }

        internal string GetPathInProductPublicDocument(params string[] relativePaths)
        {
            return GetPathInProductApplicationDataImpl(false, relativePaths);
        }

        public string CadPluginRootDir
        {
            get
            {
                // An empty value resolves to the installation location and is cached; with no
                // installation it stays empty.
                if (string.IsNullOrEmpty(_cadPluginRootDir) && _adtInstallation != null)
                {
                    _cadPluginRootDir = _adtInstallation.Location;
                }
                return _cadPluginRootDir;
            }
            set { _cadPluginRootDir = value; }
        }

        internal string CadPluginDir
        {
            get { return Path.Combine(CadPluginRootDir, "cad_plugin"); }
        }

        /// <summary>
        /// Runs in two stages: first it enables and re-types the CAD versions and saves, then it
        /// sets the Solrevio feature flag and saves again. With save true and the variable not set,
        /// Save therefore runs twice.
        /// </summary>
        public void InitializeOnInstallation(bool save = true)
        {
            if (CadConfigurationListList != null)
            {
                foreach (var cadConfigurationListItem in CadConfigurationListList)
                {
                    // Only when every version is disabled are the configured ones enabled.
                    // Example: v1 configured and v2 unconfigured, both disabled, enables v1; if v2
                    // were already enabled nothing changes. An empty list passes the test but
                    // enables nothing.
                    if (cadConfigurationListItem.ConfigurationList.All(cadConfiguration => !cadConfiguration.IsEnabled))
                    {
                        //全部falseの場合はインストールされているCADのバージョンに対してはtrueにするようにする。Newバージョンだけがtrueになるので。
                        foreach (var cadVersionItem in cadConfigurationListItem.ConfigurationList)
                        {
                            if (cadVersionItem.IsConfigured)
                            {
                                _logger.InfoFormat("Enable {0}/{1}", cadConfigurationListItem.Label, cadVersionItem.CadVersion);
                                cadVersionItem.IsEnabled = true;
                            }
                        }
                    }

                    foreach (var cadVersionItem in cadConfigurationListItem.ConfigurationList)
                    {
                        //product.jsonで定義されているAdapterTypeがあれば、それをセットしなおす。
                        var writerServiceId = SolrevioConfiguration.FindWriterServiceByCadId(cadConfigurationListItem.CadId);
                        if (writerServiceId != null)
                        {
                            var adapterType = ApplicationConfiguration.GetDefaultAdapterTypeForServiceId(writerServiceId);
                            // Any non-null default is applied here, including 0, which differs
                            // from ApplyApplicationConfiguration.
                            if (adapterType != null)
                            {
                                _logger.InfoFormat("Changing adapter type of {0}/{1} to {2}", writerServiceId, cadVersionItem.CadVersion, adapterType.Value);
                                cadVersionItem.WriterAdapterType = adapterType.Value;
                            }
                        }
                        var readerServiceId = SolrevioConfiguration.FindReaderServiceByCadId(cadConfigurationListItem.CadId);
                        if (readerServiceId != null)
                        {
                            var adapterType = ApplicationConfiguration.GetDefaultAdapterTypeForServiceId(readerServiceId);
                            if (adapterType != null)
                            {
                                _logger.InfoFormat("Changing adapter type of {0}/{1} to {2}", readerServiceId, cadVersionItem.CadVersion, adapterType.Value);
                                cadVersionItem.ReaderAdapterType = adapterType.Value;
                            }
                        }
                    }
                }

                if (save) { Save(); }
            }

            // When this variable is "1", only the CAD part runs; the Solrevio feature flag and the
            // second save are skipped.
            if (Environment.GetEnvironmentVariable("DT_NOT_BASE_INSTALL") == "1")
            {
                return;
            }

            //product.jsonで定義されているSolrevioの使用可否をセットしなおす。
            if (ApplicationConfiguration.DisableSolrevioFeature)
            {
                _logger.Info("Disabling SOLREVIO feature");
                UseSolrevioFeature = false;
            }
            else
            {
                UseSolrevioFeature = ApplicationConfiguration.UseSolrevioFeature;
            }

            if (save) { Save(); }
        }

        public string GetSolrevioProcExePath()
        {
            var module = Assembly.GetEntryAssembly();
            // Prefers bin under the installation location; otherwise it uses the directory of the
            // entry assembly, or of the executing assembly when there is no entry assembly.
            var path = (_adtInstallation != null) ?
                        Path.Combine(_adtInstallation.Location, @"bin", @"SolrevioProc.exe")
                        : Path.Combine(Path.GetDirectoryName((module ?? Assembly.GetExecutingAssembly()).Location), @"SolrevioProc.exe");
            //テストのため
            var isTest = false;
            // CadMockApplication.exe から起動された場合
            if ((module != null) && (Path.GetFileName(module.Location) == "CadMockApplication.exe")
                || isTest)
            {
                path = Path.GetFullPath(Path.Combine(Assembly.GetExecutingAssembly().Location, "..", "..", "..", "..", "SolrevioProc", "bin", "Debug", "SolrevioProc.exe"));
            }
            return path;
        }

        public string GenerateNewWorkingDirectoryPath(string sessionUuid = null)
        {
            if (sessionUuid == null)
            {
                // The directory path is only composed, not created.
                sessionUuid = Job.GenerateSessionId();
            }
            return Path.Combine(GetTemporaryDirectory(), sessionUuid);
        }

        public string GetTemporaryDirectory()
        {
            // Without a WorkingDirectory it uses the system temp folder plus ProductMode, or plus
            // Company and then Series or AppName. Example: empty ProductMode, company C, empty
            // Series and AppName App give Temp\C\App.
            if (string.IsNullOrEmpty(WorkingDirectory))
            {
                var sub = ProductMode;
                if (string.IsNullOrEmpty(sub))
                {
                    sub = Path.Combine(AdtInstallation.Company, (!string.IsNullOrEmpty(AdtInstallation.Series)) ? AdtInstallation.Series : AppName);
                }
                return Path.Combine(Path.GetTempPath(), sub);
            }
            return WorkingDirectory;
        }

        public static string JobSchedulerExePath
        {
            get
            {
                string executingPath = Assembly.GetExecutingAssembly().Location;

                // Combining the assembly file path with ".." gives its directory; the development
                // Debug output is tried next, and null is returned when neither file exists.
                string jobSchedulerPath = Path.GetFullPath(Path.Combine(executingPath, "..", "JobScheduler.exe"));
                if (File.Exists(jobSchedulerPath))
                {
                    return jobSchedulerPath;
                }

                jobSchedulerPath = Path.GetFullPath(Path.Combine(executingPath, @"..\..\..\..\JobScheduler\bin\Debug", "JobScheduler.exe"));
                if (File.Exists(jobSchedulerPath))
                {
                    return jobSchedulerPath;
                }

                return null;
            }
        }

        public static string SolrevioProcExePath
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SolrevioProc.exe");
            }
        }

        public string AtsUrl
        {
            get
            {
                // ELY_E3DS_ATS_URL points runs at another server, e.g. one on this machine.
                return Environment.GetEnvironmentVariable("ELY_E3DS_ATS_URL") ?? "http://ats-server.example:3000";
            }
        }

        /// <summary>
        /// Example: job 42 gives AtsUrl followed by "/jobs/42".
        /// </summary>
        public string CreateAtsJobUrl(int jobId)
        {
            return string.Format("{0}/jobs/{1}", AtsUrl, jobId);
        }

        public string SettingUtilExePath
        {
            get
            {
                // Resolution order: the value set from the product configuration in the
                // constructor, the current product configuration, the environment variable, then a
                // folder under CommonProgramW6432. The result is cached in settingUtilDir.
                if (string.IsNullOrEmpty(settingUtilDir))
                {

                    if (!string.IsNullOrEmpty(ApplicationConfiguration?.ProductModeConfiguration?.SettingUtilityDirectory))
                    {
                        this.settingUtilDir = ApplicationConfiguration.ProductModeConfiguration.SettingUtilityDirectory;
                    }
                    else
                    {
                        var envSU = Environment.GetEnvironmentVariable("ELY_E3DS_SETTING_UTILITY_DIR");
                        if (!string.IsNullOrEmpty(envSU))
                        {
                            this.settingUtilDir = envSU;
                        }
                        else
                        {
                            this.settingUtilDir = Path.Combine(Environment.GetEnvironmentVariable("CommonProgramW6432"), @"Elysium\3DxSUITE\Setting Utility");
                        }
                    }
                }
                return Path.Combine(this.settingUtilDir, _settingUtilFileName);
            }
        }

        public string ScenarioEditorPath
        {
            get
            {
                // A null lookup result is not cached, so the lookup repeats on the next access.
                if (_scenarioEditorPath == null)
                {
                    _scenarioEditorPath = PreferenceSUDataManager.GetScenarioEditorPath(Version);
                }
                return _scenarioEditorPath;
            }
        }

        public bool IsScenarioEditorExecutable()
        {
            return File.Exists(ScenarioEditorPath);
        }

        /// <summary>
        /// The tabs of the preference window in their order: License, Advanced Feature, then the CAD tab.
        /// </summary>
        public enum TabIndex
        {
            /// <summary>
            /// The CAD tab is the third tab, index 2 when counting from zero.
            /// </summary>
            Cad = 2
        }

        /// <summary>
        /// Returns false without starting anything when the executable is missing; otherwise it
        /// blocks until the dialog process exits and returns true whatever its exit code.
        /// </summary>
        public bool ShowDialog(string selectedCadId, int user = (int)PreferenceSUDataManager.UserType.LocalAppData)
        {
            if (!File.Exists(SettingUtilExePath))
            {
                return false;
            }

            using (Process process = new Process())
            {
                process.StartInfo.FileName = SettingUtilExePath;
                process.StartInfo.Arguments = "/Command:ShowDialog";
                // Example: version 9.0, application App, unmodified product info, LocalAppData and
                // CAD 104 give /Command:ShowDialog /AppVersion:"9.0" /AppName:"App" /Individual
                // /CadId:104.
                process.StartInfo.Arguments += GetSUArgumentsForProduct(user);
                if (!string.IsNullOrEmpty(selectedCadId))
                {
                    process.StartInfo.Arguments += " /CadId:" + selectedCadId;
                }

                process.Start();
                process.WaitForExit();
            }
            return true;
        }

        public string GetSUArgumentsForProduct(int user = (int)PreferenceSUDataManager.UserType.LocalAppData)
        {
            var arg = "";
            if (!string.IsNullOrEmpty(Version))
            {
                arg += " /AppVersion:\"" + Version + "\"";
            }
            if (!string.IsNullOrEmpty(AppName))
            {
                arg += " /AppName:\"" + AppName + "\"";
            }
            if (AdtInstallation.IsModifiedProductInfo)
            {
                arg += " /Company:\"" + AdtInstallation.Company + "\"";
                if (!string.IsNullOrEmpty(AdtInstallation.Series))
                {
                    arg += " /Series:\"" + AdtInstallation.Series + "\"";
                }
            }
            // Any value other than AllUser, including Unspecified, selects the individual scope.
            if (user == (int)PreferenceSUDataManager.UserType.AllUser)
            {
                arg += " /AllUser";
            }
            else
            {
                // 未指定はローカルユーザー
                arg += " /Individual";
            }
            return arg;
        }

        public string GetSUArgumentsForShortcut()
        {
            var arg = "";
            if (!string.IsNullOrEmpty(Version))
            {
                arg += " /AppVersion:\"" + Version + "\"";
            }
            // Unlike the product arguments, AppName is passed only when the product info is
            // modified, and no user scope switch is added.
            if (AdtInstallation.IsModifiedProductInfo)
            {
                if (!string.IsNullOrEmpty(AppName))
                {
                    arg += " /AppName:\"" + AppName + "\"";
                }
                arg += " /Company:\"" + AdtInstallation.Company + "\"";
                if (!string.IsNullOrEmpty(AdtInstallation.Series))
                {
                    arg += " /Series:\"" + AdtInstallation.Series + "\"";
                }
            }
            return arg;
        }

        public Icon GetIcon()
        {
            // Checked in order: unmodified company and series give the standard icon, a known
            // series gives its icon, and an XVL application gives its icon. An unknown series or
            // application falls through to the logo icon.
            if (!AdtInstallation.IsModifiedCompanyAndSeries)
            {
                return FileResource.E3dsIconSL;
            }
            else if (!string.IsNullOrEmpty(AdtInstallation.Series))
            {
                switch (AdtInstallation.Series)
                {
                    case "CADdoctor SX": return FileResource.idr_CADdoctorSX;
                    case "CADdoctor APA": return FileResource.idr_AltairCADdoctor;
                    case "CADdoctor for Autodesk Moldflow": return FileResource.idr_MoldflowDoctor;
                    case "Moldex3D CADdoctor": return FileResource.idr_MoldexCADdoctor;
                }
            }
            else if (AdtInstallation.Application.StartsWith("XVL"))
            {
                return FileResource.XVL;
            }
            return FileResource.ElysiumLogoIcon;
        }

        public bool IsModifiedCompanyAndSeries()
        {
            return AdtInstallation.IsModifiedCompanyAndSeries;
        }

        public bool IsModifiedProductInfo()
        {
            return AdtInstallation.IsModifiedProductInfo;
        }

        public string Company
        {
            get { return AdtInstallation.Company; }
        }

        public void GetEnvironmentVariablesFromKeys(string[] keys, out Dictionary<string, string> keyValues)
        {
            // Resolves the keys by running the combined environment script from
            // GetEnvironmentVariable, so script-defined values are seen as the batch file sets
            // them.
            GetEnvironmentVariablesFromString(GetEnvironmentVariable(), keys, out keyValues);
        }

        /// <summary>
        /// Writes the script plus one echo line per key into a unique temp folder, runs it with the
        /// shell, waits, and parses KEY=VALUE lines into a case-insensitive dictionary. Any failure
        /// is swallowed and returns whatever was parsed so far, possibly nothing, and the temp
        /// folder is deleted afterwards.
        /// </summary>
        private static void GetEnvironmentVariablesFromString(string envValueString, string[] keys, out Dictionary<string, string> keyValues)
        {
            keyValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var tempDirectory = string.Empty;
            try
            {
                tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(tempDirectory);
                var scriptBat = Path.Combine(tempDirectory, "env.bat");
                var resultFile = Path.Combine(tempDirectory, "result.txt");
                var contents = envValueString + "\n";

                foreach (var key in keys)
                {
                    // In a batch file an undefined variable expands to nothing, so its line ends
                    // at "=" and the check below skips it, leaving the key absent.
                    contents += "(echo " + key + "=%" + key + "%)>>\"" + resultFile + "\"\n";
                }

                File.WriteAllText(scriptBat, contents);

                using (var process = Process.Start(scriptBat))
                {
                    process.WaitForExit();
                }
                var lines = File.ReadAllLines(resultFile);
                foreach (var line in lines)
                {
                    var index = line.IndexOf("=");
                    // Splits at the first "=", so "PATH=a=b" gives key PATH and value "a=b"; lines
                    // with no value are skipped.
                    if (index >= 0 && index < (line.Length - 1))
                    {
                        var key = line.Substring(0, index);
                        var value = line.Substring(index + 1);
                        keyValues[key] = value;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (Directory.Exists(tempDirectory))
                {
                    try
                    {
                        Directory.Delete(tempDirectory, true);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <param name="outputFilePath">Output file path to be preprocessed</param>
        /// <param name="postProcessCommand">Set ON success</param>
        /// <param name="postProcessArgs">Set ON success</param>
        /// <returns>If the command info is obtained, return True</returns>
        public bool GetPostProcessCommandInfo(string outputFilePath, out string postProcessCommand, out string postProcessArgs)
        {
            // Returns false when no environment key is configured or when the command resolves
            // empty; on success the arguments are the output file path in double quotes.
            postProcessCommand = null;
            postProcessArgs = null;

            if (string.IsNullOrEmpty(ApplicationConfiguration.PostProcessCommandEnvKey))
            {
                return false;
            }

            var readKeys = new string[] { ApplicationConfiguration.PostProcessCommandEnvKey };
            Dictionary<string, string> keyValueDict;
            GetEnvironmentVariablesFromKeys(readKeys, out keyValueDict);
            string tmpKeyValue;
            if (keyValueDict.TryGetValue(ApplicationConfiguration.PostProcessCommandEnvKey, out tmpKeyValue))
            {
                postProcessCommand = tmpKeyValue;
            }
            else
            {
                // When the script result lacks the key, the current process environment is used
                // instead.
                postProcessCommand = Environment.GetEnvironmentVariable(ApplicationConfiguration.PostProcessCommandEnvKey);
            }

            if (string.IsNullOrEmpty(postProcessCommand))
            {
                return false;
            }

            postProcessArgs = "\"" + outputFilePath + "\"";

            return true;
        }

        private void CopyFromPreferenceData(PreferenceData data)
        {
            CopyClassMember<PreferenceData, Preference>(data, this);
        }

        private void CopyToPreferenceData(PreferenceData data)
        {
            CopyClassMember<Preference, PreferenceData>(this, data);
        }

        private void CopyFromPreference(Preference preference)
        {
            CopyClassMember<Preference, Preference>(preference, this);
        }

        /// <summary>
        /// Each name must match a public property on both types; names missing on either side are
        /// skipped. Because the getters run, LogDirectory and EnableOpenInEditor are copied as
        /// their resolved values rather than their backing fields.
        /// </summary>
        private static string[] _memberNamesToCopy = new string[]{
            "LicenseServer",
            "LicensePort",
            "ComponentTimeout",
            "EnvironmentVariables",
            "ScenarioDirectoryList",
            "CustomComponentDirectory",
            "ThirdPartyNoticesPath",
            "WorkingDirectory",
            "LogDirectory",
            "LengthUnit",
            "SuppressedMessageId",
            "EnableOpenInEditor",
            "DisplayTranslationListOnStart"
        };

        /// <summary>
        /// Values are assigned as read, so members of reference type, such as the scenario and
        /// suppressed message lists, end up shared between the two objects.
        /// </summary>
        private static void CopyClassMember<From, To>(From from, To to)
        {
            foreach (var memberName in _memberNamesToCopy)
            {
                var fromProperty = from.GetType().GetProperty(memberName);
                if (fromProperty == null)
                {
                    continue;
                }

                var readable = fromProperty.CanRead;
                if (!readable)
                {
                    continue;
                }

                var toProperty = to.GetType().GetProperty(memberName);
                if (toProperty == null)
                {
                    continue;
                }

                var writable = toProperty.CanWrite;
                if (!writable)
                {
                    continue;
                }

                var fromType = fromProperty.GetType();
                var toType = toProperty.GetType();
                if (fromType != toType)
                {
                    continue;
                }

                var value = fromProperty.GetValue(from);
                toProperty.SetValue(to, value);
            }
        }

        public double CalcLengthUnitCoefficient(string quantity, bool isNegative)
        {
            // Always reads the Unspecified scope for this application and version.
            return PreferenceSUDataManager.CalcLengthUnitCoefficient(PreferenceSUDataManager.UserType.Unspecified, AppName, Version, quantity, isNegative);
        }

        public string GetUnitString(string quantity)
        {
            string result = "";
            switch (quantity)
            {
                // Area and Volume set a power suffix and then jump to the Length case. Example:
                // Area with LengthUnit 1 gives "inch^2"; an unknown unit or quantity gives an
                // empty string.
                case "Area":
                    result = "^2";
                    goto case "Length";
                case "Volume":
                    result = "^3";
                    goto case "Length";
                case "Length":
                case "Length (No quantity if value is negative)":
                    switch (LengthUnit)
                    {
                        case 0: return "mm" + result;
                        case 1: return "inch" + result;
                    }
                    break;
            }
            return "";
        }
    }
}
