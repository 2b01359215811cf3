/*
 * Holds the application's settings read from a snake_case JSON file and turns its component list
 * into lookup tables. Deserialize reads the file, found next to the executing assembly by default,
 * then walks each component. The one named "dek" supplies DekParameterList; others are resolved
 * through the Solrevio configuration into the writer or reader CAD-id tables, and any declared
 * default adapter type is stored by component name. It then initializes the installation from the
 * product mode and makes a relative setting utility directory absolute.
 * GetDefaultAdapterTypeForServiceId later reads the adapter-type table that Deserialize fills.
 */
using Solrevio.Model;
using Elysium.SolrevioLite.Model.Vps;
using Elysium.ApplicationIntegrator;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Elysium.SolrevioLite.Model.DataStore
{
    /// <summary>
    /// Settings whose keys are absent from the JSON keep the defaults from the constructor and
    /// property initializers, because Json.NET constructs the object before it fills in the keys it
    /// finds.
    /// </summary>
    public class ApplicationConfiguration
    {
        /// <summary>
        /// The backing field keeps the true default when use_solrevio_feature is absent from the
        /// file.
        /// </summary>
        private bool _useSolrevioFeature = true;

        [JsonProperty("reader_enabled_cad_id_list")]
        public List<string> ReaderEnabledCadIdList { get; set; }
        /// <summary>
        /// The initializer makes a missing key mean enabled.
        /// </summary>
        [JsonProperty("enable_local_user_setting")]
        public bool EnableLocalUserSetting { get; set; } = true;
        [JsonProperty("common_environment_variable")]
        public Dictionary<string, string> CommonEnvironmentVariable { get; set; }
        /// <summary>
        /// Never read from or written to JSON; only Deserialize fills it, from writer-side
        /// components, keyed by the CAD id the Solrevio configuration returns.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, List<Parameter>> WriterCadIdToParameterList { get; set; }
        /// <summary>
        /// Reader-side counterpart of WriterCadIdToParameterList, filled the same way.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, List<Parameter>> ReaderCadIdToParameterList { get; set; }
        /// <summary>
        /// serviceId to default adapter type map.
        /// value can be "default", "legacy", or "fwb"
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> ServiceIdToDefaultAdapterType { get; set; }
        /// <summary>
        /// Taken from the component named "dek"; stays empty when the file has no such component.
        /// </summary>
        [JsonIgnore]
        public List<Parameter> DekParameterList { get; set; }
        [JsonProperty("component_configuration_list")]
        public List<Component> ComponentConfigurationList { get; set; }
        [JsonProperty("hide_advanced_option")]
        public bool HideAdvancedOption { get; set; }
        [JsonProperty("hide_solrevio_option")]
        public bool HideSolrevioOption { get; set; }
        [JsonProperty("show_parameter_help")]
        public bool ShowParameterHelp { get; set; }
        [JsonProperty("text_log")]
        public TextLog TextLogConfiguration { get; set; }
        [JsonProperty("disable_solrevio_feature")]
        public bool DisableSolrevioFeature { get; set; }
        [JsonProperty("use_solrevio_feature")]
        public bool UseSolrevioFeature
        {
            get => _useSolrevioFeature;
            set => _useSolrevioFeature = value;
        }
        [JsonProperty("additional_healing_list")]
        public List<AdditionalHealing> AdditionalHealingList { get; set; }
        [JsonProperty("is_elysium_license_configuration_disabled")]
        public bool IsElysiumLicenseConfigurationDisabled { get; set; }
        [JsonProperty("oem_license_dll_path")]
        public string OemLicenseDllPath { get; set; }
        [JsonProperty("fixed_scenario_directory")]
        public string FixedScenarioDirectory { get; set; }
        [JsonProperty("drareza_vps_option")]
        public DrarezaVpsOption DrarezaVpsOption { get; set; }
        [JsonProperty("disable_more_options_cad")]
        public bool DisableMoreOptionsCad { get; set; }
        [JsonProperty("save_previous_scenario")]
        public bool SavePreviousScenario { get; set; }
        /// <summary>
        /// Stays null unless the file has product_mode, and Deserialize skips both installation
        /// setup and directory resolution while it is null.
        /// </summary>
        [JsonProperty("product_mode")]
        public ProductMode ProductModeConfiguration { get; set; }
        [JsonProperty("enable_dfx_feature")]
        public bool EnableDfxFeature { get; set; }
        [JsonProperty("enable_user_common_setting")]
        public bool EnableUserCommonSetting { get; set; }
        [JsonProperty("disable_application_setting")]
        public bool DisableApplicationSetting { get; set; }
        [JsonProperty("disable_launch_scenario_editor")]
        public bool DisableLaunchScenarioEditor { get; set; }
        [JsonProperty("disable_import_feature")]
        public bool DisableImportFeature { get; set; }
        [JsonProperty("skip_install_check_cad_id_list")]
        public List<string> SkipInstallCheckCadIdList { get; set; }
        [JsonProperty("disable_translation_option_cad_id_list")]
        public List<string> DisableTranslationOptionCadIdList { get; set; }
        [JsonProperty("default_import_cad_id")]
        public string DefaultImportCadId { get; set; }
        [JsonProperty("default_export_cad_id")]
        public string DefaultExportCadId { get; set; }
        [JsonProperty("post_process_command_env_key")]
        public string PostProcessCommandEnvKey { get; set; }
        [JsonProperty("cad_plugin_id_env_key")]
        public string CadPluginIdEnvKey { get; set; }
        [JsonProperty("disable_dek_option")]
        public bool DisableDekOption { get; set; }
        [JsonProperty("open_result_with_default")]
        public bool OpenResultWithDefault { get; set; }
        [JsonProperty("display_reader_cad_on_left")]
        public bool DisplayReaderCadOnLeft { get; set; }
        [JsonProperty("disable_display_all_options")]
        public bool DisableDisplayAllOptions { get; set; }
        [JsonProperty("dialog_title")]
        public string DialogTitle { get; set; }
        [JsonProperty("enable_open_in_editor")]
        public bool EnableOpenInEditorFeature { get; set; }

        /// <summary>
        /// Supplies empty collections so Deserialize can index into them without null checks, along
        /// with the true defaults for ShowParameterHelp and SavePreviousScenario;
        /// ComponentConfigurationList, TextLogConfiguration and ProductModeConfiguration stay null.
        /// </summary>
        public ApplicationConfiguration()
        {
            ReaderEnabledCadIdList = new List<string>();
            CommonEnvironmentVariable = new Dictionary<string, string>();
            WriterCadIdToParameterList = new Dictionary<string, List<Parameter>>();
            ReaderCadIdToParameterList = new Dictionary<string, List<Parameter>>();
            ServiceIdToDefaultAdapterType = new Dictionary<string, string>();
            DekParameterList = new List<Parameter>();
            HideAdvancedOption = false;
            HideSolrevioOption = false;
            AdditionalHealingList = new List<AdditionalHealing>();
            ShowParameterHelp = true;
            DrarezaVpsOption = new DrarezaVpsOption();
            DisableMoreOptionsCad = false;
            SavePreviousScenario = true;
            SkipInstallCheckCadIdList = new List<string>();
            DisableTranslationOptionCadIdList = new List<string>();
        }

        /// <summary>
        /// Never returns null: a missing file or any exception yields either what was built so far
        /// or a default instance. A null solrevioConfiguration skips the reader/writer mapping. A
        /// null filePath means the assembly path with its extension changed, e.g. C:\App\Tool.dll
        /// becomes C:\App\Tool.json.
        /// </summary>
        public static ApplicationConfiguration Deserialize(SolrevioConfiguration solrevioConfiguration, string filePath = null)
        {
            if (filePath == null)
            {
                filePath = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".json");
            }
            ApplicationConfiguration deserializedObject = null;
            if (File.Exists(filePath))
            {
                // The empty catch swallows every error, so a malformed file or a throwing lookup
                // leaves the result partly filled or null, and null is replaced by defaults below.
                try
                {
                    // A file holding the JSON literal null deserializes to null; the next line
                    // then throws into the catch, and defaults are used.
                    deserializedObject = JsonConvert.DeserializeObject<ApplicationConfiguration>(File.ReadAllText(filePath));
                    if ((deserializedObject.ComponentConfigurationList != null) && deserializedObject.ComponentConfigurationList.Any())
                    {
                        foreach (Component c in deserializedObject.ComponentConfigurationList)
                        {
                            // Exact, case-sensitive match; a "dek" component never goes through
                            // the adapter lookup.
                            if (c.Name == "dek")
                            {
                                deserializedObject.DekParameterList = c.Parameters;
                            }
                            else if (solrevioConfiguration != null)
                            {
                                // Returns the CAD id of the adapter serving this service id and,
                                // through isWriter, which side it is on; if either comes back
                                // null, the component's parameters are dropped.
                                string peerCadId = solrevioConfiguration.FindAdapterCadIdByServiceId(c.Name, out bool? isWriter);
                                if ((peerCadId != null) && (isWriter != null))
                                {
                                    // Indexer assignment means a later component resolving to the
                                    // same CAD id replaces the earlier list rather than merging
                                    // with it.
                                    if ((bool)isWriter)
                                    {
                                        deserializedObject.WriterCadIdToParameterList[peerCadId] = c.Parameters;
                                    }
                                    else
                                    {
                                        deserializedObject.ReaderCadIdToParameterList[peerCadId] = c.Parameters;
                                    }
                                }
                            }
                            // This runs for "dek" too, and even when no solrevioConfiguration was
                            // given. Default adapter types are therefore recorded for every
                            // component by name.
                            if (c.DefaultAdapterType != null)
                            {
                                // Stored verbatim, so values other than default, legacy or fwb are
                                // kept here but read back as null by
                                // GetDefaultAdapterTypeForServiceId.
                                deserializedObject.ServiceIdToDefaultAdapterType[c.Name] = c.DefaultAdapterType;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            ProductMode productMode;
            // Null here means the file was absent or reading failed before assignment.
            if (deserializedObject == null)
            {
                deserializedObject = new ApplicationConfiguration();
            }
            productMode = deserializedObject.ProductModeConfiguration;
            if (productMode != null)
            {
                // Called on every Deserialize that finds product_mode, so loading again calls
                // Initialize again with the new values.
                AdtInstallation.Initialize(productMode.Company, productMode.Series, productMode.Application, productMode.Version);
            }
            if ((deserializedObject.ProductModeConfiguration?.SettingUtilityDirectory != null) && !Path.IsPathRooted(deserializedObject.ProductModeConfiguration.SettingUtilityDirectory))
            {
                deserializedObject.ProductModeConfiguration.SettingUtilityDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), deserializedObject.ProductModeConfiguration.SettingUtilityDirectory);
            }
            return deserializedObject;
        }

        /// <summary>
        /// Maps the stored string to 0 for default, 1 for legacy and 2 for fwb. Matching is
        /// case-sensitive, so "Legacy", an unknown value or an unknown service id returns null, and
        /// a null serviceId makes ContainsKey throw.
        /// </summary>
        public int? GetDefaultAdapterTypeForServiceId(string serviceId)
        {
            if (ServiceIdToDefaultAdapterType.ContainsKey(serviceId))
            {
                switch (ServiceIdToDefaultAdapterType[serviceId])
                {
                    case "default":
                        return 0;

                    case "legacy":
                        return 1;

                    case "fwb":
                        return 2;
                }
            }
            return null;
        }

        /// <summary>
        /// Pairs one reader CAD id with a list of writer CAD ids.
        /// </summary>
        public class AdditionalHealing
        {
            [JsonProperty("reader_cad_id")]
            public string ReaderCadId { get; set; }

            [JsonProperty("writer_cad_id_list")]
            public List<string> WriterCadIdList { get; set; }
        }

        /// <summary>
        /// Name and Parameters have no JsonProperty, so Json.NET matches keys such as "name" and
        /// "parameters" by case-insensitive property name.
        /// </summary>
        public class Component
        {
            public string Name { get; set; }

            [JsonProperty("default_adapter_type")]
            public string DefaultAdapterType { get; set; }

            public List<Parameter> Parameters { get; set; }
        }

        /// <summary>
        /// One key/value entry with editability and visibility flags and optional source and target
        /// CAD ids.
        /// </summary>
        public class Parameter
        {
            [JsonProperty("key_name")]
            public string KeyName { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }

            [JsonProperty("is_editable")]
            public bool IsEditable { get; set; }

            [JsonProperty("is_visible")]
            public bool IsVisible { get; set; }

            [JsonProperty("source_cad_id")]
            public string SourceCadId { get; set; }

            [JsonProperty("target_cad_id")]
            public string TargetCadId { get; set; }
        }

        public class TextLog
        {
            [JsonProperty("copy_to_output_directory")]
            public bool CopyToOutputDirectory { get; set; }
            [JsonProperty("extension")]
            public string Extension { get; set; }
        }

        [JsonObject("ProductMode")]
        public class ProductMode
        {
            [JsonProperty("company")]
            public string Company { get; set; }

            [JsonProperty("series")]
            public string Series { get; set; }

            [JsonProperty("application")]
            public string Application { get; set; }

            [JsonProperty("version")]
            public string Version { get; set; }

            [JsonProperty("setting_utility_directory")]
            public string SettingUtilityDirectory { get; set; }
        }
    }
}
