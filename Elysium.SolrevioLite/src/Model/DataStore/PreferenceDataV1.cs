/*
 * Holds user preferences that Newtonsoft.Json fills from a JSON string, with per-CAD settings in
 * dictionaries keyed by a CAD id string and a list of per-CAD configurations. The constructor
 * creates every collection empty, so a record built directly, or read from JSON that lacks those
 * keys, has empty collections rather than null ones.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elysium.SolrevioLite.Model.DataStore
{
    public class PreferenceDataV1
    {
        public const string KeyCadInstallDir = "CadInstallDir";

        public Dictionary<string, string> CadIdToDefaultCadVersion { get; set; }
        public Dictionary<string, bool> CadIdToIsOnMemoryMode { get; set; }
        public Dictionary<string, bool> CadIdToIsWriterOnMemoryMode { get; set; }
        public Dictionary<string, bool> CadIdToUseStandaloneAdapter { get; set; }
        public string WorkingDirectory { get; set; }
        public string ScenarioDirectory { get; set; }
        /// <summary>
        /// Nullable, so null means the value was absent from the JSON or never set, distinct from
        /// false.
        /// </summary>
        public bool? SavePreviousTranslationOption { get; set; }
        public int? ComponentTimeout { get; set; }

        public List<CadConfiguration> CadConfigurationList { get; set; }

        public PreferenceDataV1()
        {
            CadIdToDefaultCadVersion = new Dictionary<string, string>();
            CadIdToIsOnMemoryMode = new Dictionary<string, bool>();
            CadIdToIsWriterOnMemoryMode = new Dictionary<string, bool>();
            CadIdToUseStandaloneAdapter = new Dictionary<string, bool>();
            CadConfigurationList = new List<CadConfiguration>();
        }

        public static PreferenceDataV1 Deserialize(string content)
        {

            // Malformed JSON makes the library throw rather than return a default record.
            return (PreferenceDataV1)JsonConvert.DeserializeObject(content, typeof(PreferenceDataV1));
        }

        public class CadConfiguration
        {
            public string CadId { set; get; }
            public string ElVersion { set; get; }
            public int WriterAdapterType { set; get; }
            public int ReaderAdapterType { set; get; }
            public Dictionary<string, string> ParameterDictionary { set; get; }
            public bool IsEnabled { set; get; }

            public CadConfiguration()
            {
                // Created here for the same reason as the outer constructor's collections.
                ParameterDictionary = new Dictionary<string, string>();
            }
        }
    }
}
