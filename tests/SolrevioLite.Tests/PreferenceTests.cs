/*
 * Tests Preference.Load against the shipped definition pack plus two added optimizer services,
 * each test in a world of its own. That world is a settings store under _root, a product.json
 * naming a random company, a module folder holding an empty elybatch.exe, and an installation key
 * in the current user's registry. The constructor points the store variable at _root and writes
 * the registry. Dispose deletes the keys, resets AdtInstallation's process-wide identity and
 * clears the variable. Tests write settings through _store at scope levels 0 and 2, then reload.
 * The "ProductIdentity" collection keeps these tests from running alongside
 * ProductInstallationTests, which also changes that identity. FileTypeTests derives the dialog
 * file types from the same pack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Elysium.ApplicationIntegrator;
using Elysium.SettingUtility;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.Model.DataStore;
using Microsoft.Win32;
using SettingUtilImpl;
using Solrevio.Model;
using Solrevio.Model.SolrevioConfigSetting;
using Xunit;

namespace SolrevioLite.Tests
{
    /// <summary>
    /// Preference.Load on the shipped definition pack, as NgxConnector.GetPreference calls it, with the settings
    /// store (ELY_E3DS_SETTING_UTILITY_DATA_DIR), the product configuration, the module folder and the registry
    /// of each test in folders and keys of its own. Under Mono the public documents folder is empty, so Save,
    /// InitializeOnInstallation(true) and LaunchCad's CommonEnvironment.bat do not run here.
    /// </summary>
    [Collection("ProductIdentity")]
    public class PreferenceTests : IDisposable
    {
        /// <summary>
        /// These must match the application and version written into product.json below and used in
        /// the registry and store paths.
        /// </summary>
        private const string App = "App", Version = "1.0";
        /// <summary>
        /// A random company per instance keeps registry keys from colliding between tests, and lets
        /// Dispose delete one whole tree.
        /// </summary>
        private readonly string _company = "TestCompany" + Guid.NewGuid().ToString("N");
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string _installedCad, _location, _productJson, _modules;
        /// <summary>
        /// _store writes settings the way Preference.Load reads them back. WriteAllSettings takes a
        /// scope level plus an app name and version, and a null app name writes settings shared
        /// across apps.
        /// </summary>
        private readonly V2.ISettingUtility _store = V2.Load("", new V2.ProductInfo());

        public PreferenceTests()
        {
            // This is set first so that every later store read and write, including Load, uses the
            // folder under _root.
            Environment.SetEnvironmentVariable(SUSettingsManager.DataDirectoryVariable, Path.Combine(_root, "store"));
            _installedCad = Directory.CreateDirectory(Path.Combine(_root, "NX")).FullName;
            _location = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
            // The constructor creates modules\Adapter\Batch and walks two Parents back up. The
            // services' relative module path "Adapter\Batch\elybatch.exe" then resolves against
            // _modules.
            _modules = Directory.CreateDirectory(Path.Combine(_root, "modules", "Adapter", "Batch")).Parent.Parent.FullName;
            File.WriteAllText(Path.Combine(_modules, "Adapter", "Batch", "elybatch.exe"), "");
            _productJson = Path.Combine(_root, "product.json");
            // Each field is checked below. Default adapter "fwb" gives WriterAdapterType 2. Only
            // cad "117" has the reader enabled. disable_solrevio_feature makes UseSolrevioFeature
            // false. ELY_X appears as "set ELY_X=1". The OEM license path resolves against
            // _modules.
            File.WriteAllText(_productJson, "{ \"product_mode\": { \"company\": \"" + _company + "\", \"application\": \"App\", \"version\": \"1.0\" },"
                + " \"component_configuration_list\": [ { \"name\": \"nx_writer\", \"default_adapter_type\": \"fwb\" } ],"
                + " \"reader_enabled_cad_id_list\": [ \"117\" ], \"disable_solrevio_feature\": true,"
                + " \"common_environment_variable\": { \"ELY_X\": \"1\" }, \"oem_license_dll_path\": \"oem/license.dll\" }");
            // Location becomes the base of CadPluginRootDir. ProductName and ProductVersion come
            // back through Preference's product properties.
            using (var key = Registry.CurrentUser.CreateSubKey(string.Format(@"SOFTWARE\{0}\App\Installations\1.0", _company)))
            {
                key.SetValue("Location", _location);
                key.SetValue("ProductName", "App Suite");
                key.SetValue("ProductVersion", "1.0.3");
            }
        }

        public void Dispose()
        {
            // Passing false means no exception is thrown if a test never created the tree. The
            // null Initialize call drops the company that Load took from product.json.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\" + _company, false);
            AdtInstallation.Initialize(null, null, null, null);
            Environment.SetEnvironmentVariable(SUSettingsManager.DataDirectoryVariable, null);
        }

        private string StoreDirectory(string scope, string appName = App)
        {
            // Builds the store path in order: scope, the fixed vendor and suite folders, app name,
            // "Versions", then version. For example, "LocalAppData" gives
            // _root\store\LocalAppData\…\App\Versions\1.0. A null app name is dropped by the Where
            // filter.
            return Path.Combine(new[] { _root, "store", scope, "Elysium", "3DxSUITE", appName, "Versions", Version }.Where(p => p != null).ToArray());
        }

        private void RecordInstalledNx()
        {
            // This records version ug120 of cad 114 as installed at _installedCad. Until it is
            // called, 114 lists ug120 with no install directory.
            using (var key = Registry.CurrentUser.CreateSubKey(string.Format(@"SOFTWARE\{0}\NgxInstallations\114", _company)))
            {
                key.SetValue("ug120", _installedCad);
            }
        }

        /// <summary>The shipped pack, with two optimizer services: one with settings pages, one without.</summary>
        private static ConfigSetting ShippedPack()
        {
            // The definition folder ships next to the assembly that defines ConfigSetting.
            var configSetting = ConfigSetting.Deserialize(Path.Combine(Path.GetDirectoryName(typeof(ConfigSetting).Assembly.Location), "definition"));
            // "healing" has a config key and so gets settings pages. "check" has none, which keeps
            // it out of the optimizer list and the component list.
            var healing = new Service { Id = "healing", Module = @"Adapter\Batch\elybatch.exe" };
            healing.Labels.Add(new LocalizedText { Lang = "en", Text = "Healing" });
            healing.ConfigList.Items.Add(new Config { Key = "ElybatchConfig_optimizer_all" });
            configSetting.ServiceList.Items.Add(healing);
            configSetting.ServiceList.Items.Add(new Service { Id = "check", Module = @"Adapter\Batch\elybatch.exe" });
            return configSetting;
        }

        private Preference Load()
        {
            return Preference.Load(ShippedPack(), _modules, null, _productJson, forceReload: true);
        }

        [Fact]
        public void LoadListsTheInstalledCadsTheOptimizerPagesAndTheProduct()
        {
            var preference = Load();
            // This first load runs before any installation is recorded. Cad 114 still lists ug120
            // from the pack, not configured and without an install directory, and ug120 is already
            // its primary version.
            var nx = preference.FindCadConfigurationListByCadId("114");
            Assert.False(nx.ConfigurationList.Single().IsConfigured);
            Assert.Null(nx.ConfigurationList.Single().CadInstallDir);
            Assert.Equal("ug120", nx.PrimaryCadVersion);
            // ENF has no versions; CATIA V5 has no installation recorded.
            Assert.Null(preference.FindCadConfigurationListByCadId("100"));
            Assert.False(preference.FindCadConfigurationListByCadId("117").ConfigurationList.Single().IsConfigured);
            // Single passes only because "check", having no config pages, is not listed as an
            // optimizer.
            var optimizer = preference.CadConfigurationListList.Single(list => !list.IsCadConfigurationList);
            Assert.Equal(new[] { "healing", "Healing" }, new[] { optimizer.CadId, optimizer.Label });

            RecordInstalledNx();
            // Level 2 settings for App. The stored default version "ug999" is not installed and
            // must be ignored.
            _store.WriteAllSettings(new Dictionary<string, string>
            {
                { "Cad/114/ug120/IsEnabled", "true" },
                { "Cad/114/ug120/OriginalCustomDatPath", "/nx/custom_dirs.dat" },
                { "Translation/114/DefaultCadVersion", "ug999" },
                { "Translation/114/IsOnMemoryMode", "true" },
                { "LogDirectory", Path.Combine(_root, "logs") },
            }, 2, App, Version);
            // LogDirectory is also written at level 0; the assertion on LogDirectory below shows
            // the level 2 value wins.
            _store.WriteAllSettings(new Dictionary<string, string> { { "LogDirectory", Path.Combine(_root, "all-users-logs") } }, 0, App, Version);
            preference = Load();
            nx = preference.FindCadConfigurationListByCadId("114");
            var ug120 = nx.ConfigurationList.Single();
            Assert.Equal(_installedCad, ug120.CadInstallDir);
            Assert.True(ug120.IsAvailable);
            // Nothing stored sets the adapter; 2 comes from product.json's "fwb" default for
            // nx_writer.
            Assert.Equal(2, ug120.WriterAdapterType);
            Assert.Equal("/nx/custom_dirs.dat", ug120.ConfigurationParameterDictionary["OriginalCustomDatPath"]);
            // A stored version that is not installed and an unsupported on-memory mode are not taken.
            Assert.Equal("ug120", nx.PrimaryCadVersion);
            Assert.False(nx.IsOnMemoryMode);
            // Only ids in reader_enabled_cad_id_list ("117") get reader configuration.
            Assert.False(preference.IsReaderConfigurationEnabled("114"));
            Assert.True(preference.IsReaderConfigurationEnabled("117"));

            Assert.Equal(new[] { App, Version, _company, "App Suite", "1.0.3" },
                new[] { preference.AppName, preference.Version, preference.Company, preference.ProductName, preference.ProductVersion });
            // The temporary directory is the system temp folder, then the company, then the app
            // name.
            Assert.Equal(Path.Combine(Path.GetTempPath(), _company, App), preference.GetTemporaryDirectory());
            Assert.Equal(Path.Combine(_root, "logs"), preference.LogDirectory);
            // Appending the same segment to both sides makes the comparison ignore a trailing
            // separator on CadPluginRootDir; its base is the registry Location.
            Assert.Equal(Path.Combine(_location, "cad_plugin"), Path.Combine(preference.CadPluginRootDir, "cad_plugin"));
        }

        [Fact]
        public void ComponentsCarryTheAvailableVersionAndItsSettings()
        {
            RecordInstalledNx();
            _store.WriteAllSettings(new Dictionary<string, string>
            {
                { "Cad/114/ug120/IsEnabled", "true" },
                { "Cad/114/ug120/ElybatchConfig_writer_stp_append", "1" },
            }, 2, App, Version);
            var preference = Load();

            var writer = preference.CreateSolrevioComponent("nx_writer");
            Assert.Equal(_installedCad, writer.CadConfiguration.CadInstallationDirectory);
            Assert.Equal("ug120", writer.CadConfiguration.CadVersion);
            Assert.True(writer.IsDefaultCadVersion);
            // The stored key "ElybatchConfig_writer_stp_append" reaches the writer as
            // "stp_append", with its prefix removed. Legacy_Mode "0" is present although nothing
            // stored it.
            Assert.Equal(new Dictionary<string, string> { { "stp_append", "1" }, { "Legacy_Mode", "0" } }, writer.CadConfiguration.ElybatchConfig);
            // The reader gets nothing from a writer-prefixed key.
            Assert.Empty(preference.CreateSolrevioComponent("nx_reader").CadConfiguration.ElybatchConfig);

            var components = preference.CreateSolrevioComponentList();
            // Components come in order writer, reader, then the optimizer; "check" is absent.
            Assert.Equal(new[] { "nx_writer", "nx_reader", "healing" }, components.Select(c => c.ServiceId));

            // A version switched off gives a component without a CAD, unless availability is ignored.
            preference.FindCadConfigurationListByCadId("114").ConfigurationList.Single().IsEnabled = false;
            Assert.Null(preference.CreateSolrevioComponent("nx_writer").CadConfiguration);
            Assert.NotNull(preference.CreateSolrevioComponent("nx_writer", true).CadConfiguration);
            // With ug120 disabled, only the healing component remains.
            Assert.Single(preference.CreateSolrevioComponentList());
        }

        [Fact]
        public void SuppressedMessageIsSavedToTheOverrideFileAndLoadedBack()
        {
            var preference = Load();
            Assert.False(preference.ContainsSuppressedMessageId(MessageIdForSuppress.ConfirmExportingToNotEmptyDirectory));

            // The user's settings folder of a product in use (Save creates it; this write does not).
            Directory.CreateDirectory(StoreDirectory("LocalAppData"));
            preference.AddSuppressedMessageId(MessageIdForSuppress.ConfirmExportingToNotEmptyDirectory);
            // Adding an id writes sl_preference_v1.json into the user's LocalAppData scope folder
            // right away.
            Assert.True(File.Exists(Path.Combine(StoreDirectory("LocalAppData"), "sl_preference_v1.json")));
            preference = Preference.Load(ShippedPack(), _modules, null, _productJson);
            Assert.True(preference.ContainsSuppressedMessageId(MessageIdForSuppress.ConfirmExportingToNotEmptyDirectory));

            preference.RemoveSuppressedMessageId(MessageIdForSuppress.ConfirmExportingToNotEmptyDirectory);
            // Removing the id also rewrites the file, so a fresh load finds no suppressed message
            // at all.
            Assert.False(Load().AreThereSuppressedMessage());
        }

        [Fact]
        public void OverrideFileKeepsTheStoredOnMemoryFlagsItShares()
        {
            var pack = ShippedPack();
            // Cad 114 has to support on-memory mode here, or it would stay off regardless (as the
            // first test shows), and the file's value would prove nothing.
            pack.CadInfoList.Items.Single(cadInfo => cadInfo.Id == "114").IsOnMemoryModeSupported = "1";
            _store.WriteAllSettings(new Dictionary<string, string>
            {
                { "Translation/114/IsOnMemoryMode", "false" },
                { "Translation/117/IsOnMemoryMode", "false" },
            }, 2, App, Version);
            // The user's file keeps NX off memory (its default is on) and turns CATIA V5 on.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(StoreDirectory("LocalAppData")).FullName, "sl_preference_v1.json"),
                "{ \"CadIdToIsOnMemoryMode\": { \"114\": false, \"117\": true } }");
            var preference = Preference.Load(pack, _modules, null, _productJson, forceReload: true);
            Assert.False(preference.FindCadConfigurationListByCadId("114").IsOnMemoryMode);
        }

        [Fact]
        public void StoredCoefficientIsReadWithADecimalPointUnderAnyCulture()
        {
            // The key's parts match CalcLengthUnitCoefficient("length", false); the stored text
            // uses a decimal point.
            _store.WriteAllSettings(new Dictionary<string, string> { { "Coefficient,length,False", "25.4" } }, 2, App, Version);
            var preference = Load();
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as decimal separator and a dot for grouping. A culture-sensitive
            // parse would read "25.4" as 254.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(25.4, preference.CalcLengthUnitCoefficient("length", false));
            }
            finally
            {
                // The thread's culture is restored even on failure so that later tests on the same
                // thread are unaffected.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void InstallationEnablesTheInstalledVersionsAndInitialDataKeepsBackups()
        {
            RecordInstalledNx();
            var preference = Load();
            var ug120 = preference.FindCadConfigurationListByCadId("114").ConfigurationList.Single();
            Assert.False(ug120.IsEnabled);
            // Setting 1 shows that InitializeOnInstallation resets the adapter to the product
            // default, 2.
            ug120.WriterAdapterType = 1;
            preference.InitializeOnInstallation(false);
            Assert.True(ug120.IsEnabled);
            Assert.Equal(2, ug120.WriterAdapterType);
            Assert.False(preference.UseSolrevioFeature);

            var source = Directory.CreateDirectory(Path.Combine(_root, "initial")).FullName;
            File.WriteAllText(Path.Combine(source, "sl_preference_v1.json"), "new");
            var destination = Directory.CreateDirectory(StoreDirectory("LocalAppData")).FullName;
            File.WriteAllText(Path.Combine(destination, "sl_preference_v1.json"), "old");
            // The source's sl_preference_v1.json replaces the user's copy, and the old content is
            // kept as sl_preference_v1.json.bak.
            preference.InitializePreferenceData(source);
            Assert.Equal("new", File.ReadAllText(Path.Combine(destination, "sl_preference_v1.json")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(destination, "sl_preference_v1.json.bak")));
            // A source folder that does not exist must not throw; the test fails if it does.
            preference.InitializePreferenceData(Path.Combine(_root, "missing"));
        }

        [Fact]
        public void JobEnvironmentAndCadStartBatchComeFromTheSettings()
        {
            RecordInstalledNx();
            // Environment settings at three places: level 0 for all apps, level 2 for all apps,
            // and level 2 for App. The result lists them in that order, A, B, C, joined with
            // newlines.
            _store.WriteAllSettings(new Dictionary<string, string> { { "EnvironmentVariables", "set A=1" } }, 0, null, Version);
            _store.WriteAllSettings(new Dictionary<string, string> { { "EnvironmentVariables", "set B=2" } }, 2, null, Version);
            _store.WriteAllSettings(new Dictionary<string, string>
            {
                { "EnvironmentVariables", "set C=3" },
                { "Cad/114/ug120/OriginalCustomDatPath", "/nx/custom_dirs.dat" },
            }, 2, App, Version);
            var preference = Load();

            var environment = preference.GetEnvironmentVariable();
            Assert.StartsWith("set A=1\nset B=2\nset C=3", environment);
            Assert.Contains("set ELY_X=1", environment);
            // The OEM license line comes last. Its path is product.json's relative path resolved
            // against _modules.
            Assert.EndsWith(InstallerHelper.Common.CreateOemLicenseEnvironmentVariable(Path.Combine(_modules, "oem/license.dll")), environment);

            // LaunchCad's start batch, in the public documents folder of the product, for the configured version.
            var publicDocument = StoreDirectory("AllUser");
            var ug120 = preference.FindCadConfigurationListByCadId("114").ConfigurationList.Single();
            // The batch is written for cad 114 and version ug120. The install directory, plugin
            // directory and each configuration parameter each become a quoted set line.
            InstallerHelper.Common.CreateStartCadBatch("114", ug120.CadInstallDir, ug120.CadVersion, publicDocument,
                Path.Combine(preference.CadPluginRootDir, "cad_plugin"), ug120.ConfigurationParameterDictionary);
            var lines = File.ReadAllLines(InstallerHelper.Common.GetStartCadBatchPath("114", publicDocument, "ug120"));
            Assert.Contains(string.Format("set \"ELY_CAD_INSTALL_DIR={0}\"", _installedCad), lines);
            // The plugin directory is the registry Location, then cad_plugin, then the cad id and
            // the version.
            Assert.Contains(string.Format("set \"ELY_CAD_PLUGIN_DIR={0}\"", Path.Combine(_location, "cad_plugin", "114", "ug120")), lines);
            Assert.Contains("set \"OriginalCustomDatPath=/nx/custom_dirs.dat\"", lines);
        }

        [Fact]
        public void CadShortcutsGoToTheDesktopAndTheProgramMenu()
        {
            var shortcuts = Path.Combine(_root, "shortcuts");
            // The variable sends shortcuts to a folder under _root. It is cleared in finally
            // because it is process-wide.
            Environment.SetEnvironmentVariable(CadShortcut.ShortcutDirectoryVariable, shortcuts);
            try
            {
                var preference = Load();
                var ug120 = preference.FindCadConfigurationListByCadId("114").ConfigurationList.Single();
                preference.PrepareCadShortcutInDesktop(ug120);
                preference.PrepareCadShortcutInProgramMenu("App Menu", ug120);
                // A shortcut is named "Start CAD <cad id> <version>.lnk" and goes under Desktop,
                // or under Programs and the given menu name.
                Assert.True(File.Exists(Path.Combine(shortcuts, "Desktop", "Start CAD 114 ug120.lnk")));
                Assert.True(File.Exists(Path.Combine(shortcuts, "Programs", "App Menu", "Start CAD 114 ug120.lnk")));
            }
            finally
            {
                Environment.SetEnvironmentVariable(CadShortcut.ShortcutDirectoryVariable, null);
            }
        }
    }

    /// <summary>The file types of the open and save dialogs, built from the shipped definition pack.</summary>
    public class FileTypeTests
    {
        /// <summary>
        /// The pack is read once for the class; both tests only read from it.
        /// </summary>
        private static readonly SolrevioConfiguration Pack = new SolrevioConfiguration(
            ConfigSetting.Deserialize(Path.Combine(Path.GetDirectoryName(typeof(ConfigSetting).Assembly.Location), "definition")));

        [Fact]
        public void OutputTypesTakeTheReadersExtensionsAndDefaults()
        {
            var types = FileType.CreateOutputFileTypeList(Pack);
            // Output types follow the order 117, 100, 114, and the index lookups below rely on it.
            Assert.Equal(new[] { "117", "100", "114" }, types.Select(t => t.CadId));
            var catia = types[0];
            Assert.Equal(new[] { "CATPart", "CATProduct" }, catia.ExtensionList);
            // For 117 the default extension equals the part extension.
            Assert.Equal(new[] { "CATPart", "CATProduct", "CATPart" }, new[] { catia.ExtensionForPart, catia.ExtensionForAssembly, catia.DefaultExtension });
            Assert.Equal(new[] { "enf" }, types[1].ExtensionList);
            Assert.True(types[1].HasOutputDefault);
            // Cad 114 uses "prt" for both parts and assemblies.
            Assert.Equal(new[] { "prt", "prt" }, new[] { types[2].ExtensionForPart, types[2].ExtensionForAssembly });
        }

        [Fact]
        public void InputTypesTakeTheCadExtensions()
        {
            var types = FileType.CreateInputFileTypeList(Pack);
            Assert.Equal(new[] { "CATIA V5", "ENF", "NX" }, types.Select(t => t.DisplayName));
            // Input types put a leading dot on the part and assembly extensions, while
            // ExtensionList keeps them bare.
            Assert.Equal(new[] { ".CATPart", ".CATProduct" }, new[] { types[0].ExtensionForPart, types[0].ExtensionForAssembly });
            Assert.Equal(new[] { "CATPart", "CATProduct" }, types[0].ExtensionList);
            Assert.Equal(new[] { ".prt", ".prt" }, new[] { types[2].ExtensionForPart, types[2].ExtensionForAssembly });
        }
    }
}
