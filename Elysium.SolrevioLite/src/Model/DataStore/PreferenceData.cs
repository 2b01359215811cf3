/*
 * Plain settings classes that hold user preferences, with Json.NET used to read them back.
 * PreferenceDataBaseV1 holds the first-generation fields and is the only type here with a
 * Deserialize method. PreferenceData derives from it and adds per-CAD maps, directories, scenario
 * folders and CAD adapter configurations. Constructors and property initializers set the values
 * that stand when a key is missing from the JSON being read.
 */
using System.Collections.Generic;
using System.IO;

namespace Elysium.SolrevioLite.Model.DataStore
{
    public class PreferenceDataBaseV1
    {
        /// <summary>
        /// Only the memory-mode map is created here; the other collections and nullable flags get
        /// their values from the property initializers below.
        /// </summary>
        public PreferenceDataBaseV1()
        {
            this.CadIdToIsOnMemoryMode = new Dictionary<string, bool>();
        }

        /// <summary>
        /// Json.NET builds the object through the parameterless constructor, so keys absent from
        /// the content keep the constructor and initializer values. A key given as JSON null sets a
        /// nullable flag to null instead of its default.
        /// </summary>
        public static PreferenceDataBaseV1 Deserialize(string content)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<PreferenceDataBaseV1>(content);
        }

        public Dictionary<string, bool> CadIdToIsOnMemoryMode { get; set; }
        /// <summary>
        /// The flags are nullable, so null can be told apart from an explicit true or false. Each
        /// starts as a concrete value when the key is absent.
        /// </summary>
        public bool? EnableScenarioExecute { get; set; } = true;
        public bool? EnableDfx { get; set; } = false;
        public bool? EnableOpenInEditor { get; set; } = true;
        public string LicenseServer { get; set; }
        public string LicensePort { get; set; }
        public int? LicenseType { get; set; }
        public List<int> SuppressedMessageId { get; set; } = new List<int>();
        public bool? DisplayTranslationListOnStart { get; set; } = true;
    }

    public class PreferenceData : PreferenceDataBaseV1
    {
        public class ScenarioInfo
        {
            public string Label;
            public string Path;
            public ScenarioInfo(string label = null, string path = null)
            {
                this.Label = label;
                // Trailing separators of both kinds are trimmed, so a path ending in one or more
                // separators compares equal to the same path without them; a drive root such as
                // C:\ becomes C:. A null path stays null.
                this.Path = path?.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            }
        }

        public class CadConfiguration
        {
            public CadConfiguration()
            {
                // The parameter map is created at construction so it is never null on a new
                // instance; the other properties start at their type defaults.
                this.ParameterDictionary = new Dictionary<string, string>();
            }

            public string CadId { get; set; }
            public string ElVersion { get; set; }
            public int WriterAdapterType { get; set; }
            public int ReaderAdapterType { get; set; }
            public Dictionary<string, string> ParameterDictionary { get; set; }
            public bool IsEnabled { get; set; }
        }

        public const string KeyCadInstallDir = "CadInstallDir";

        public PreferenceData()
        {
            // The three maps and the configuration list are created here, but
            // ScenarioDirectoryList is not, so it is null until it is assigned or deserialized.
            this.CadIdToDefaultCadVersion = new Dictionary<string, string>();
            this.CadIdToIsWriterOnMemoryMode = new Dictionary<string, bool>();
            this.CadIdToUseStandaloneAdapter = new Dictionary<string, bool>();
            this.CadConfigurationList = new List<CadConfiguration>();
        }

        public Dictionary<string, string> CadIdToDefaultCadVersion { get; set; }
        public Dictionary<string, bool> CadIdToIsWriterOnMemoryMode { get; set; }
        public Dictionary<string, bool> CadIdToUseStandaloneAdapter { get; set; }
        public string WorkingDirectory { get; set; }
        public string DefinitionDirectory { get; set; }
        public string LogDirectory { get; set; }
        public int LengthUnit { get; set; }
        public string Language { get; set; }
        public List<ScenarioInfo> ScenarioDirectoryList { get; set; }
        /// <summary>
        /// A null value is possible here, and DrarezaVpsUtil branches directly on this setting.
        /// </summary>
        public bool? SavePreviousTranslationOption { get; set; }
        public int? ComponentTimeout { get; set; }
        public List<CadConfiguration> CadConfigurationList { get; set; }
        public string EnvironmentVariables { get; set; }
        public string ComponentModuleDirectory { get; set; }
        public string CustomComponentDirectory { get; set; }
        public string ThirdPartyNoticesPath { get; set; }
    }
}
