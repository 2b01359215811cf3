/*
 * Remembers what was chosen in earlier translation runs: directory histories, the last CAD ids,
 * extensions and versions, the last scenario, earlier parameter sets, and the input and output
 * files for the mode that runs without a user interface. It is read back from JSON with Json.NET.
 */
using System.Collections.Generic;

namespace Elysium.SolrevioLite.Model.DataStore
{
    public class TranslationConfigurationDataV1
    {
        public TranslationConfigurationDataV1()
        {
            this.ExportDirectoryHistory = new List<string>();
            this.ImportDirectoryHistory = new List<string>();
            this.ImportDestinationDirectoryHistory = new List<string>();
            this.PreviousExportCadIdToElVersion = new Dictionary<string, string>();
            this.PreviousImportCadIdToElVersion = new Dictionary<string, string>();
            this.PreviousSolrevioParameters = new List<SolrevioParameterData>();
        }

        /// <summary>
        /// Keys missing from the JSON keep the values set in the constructor, so the history lists
        /// and version maps stay non-empty objects rather than null unless the JSON sets them to
        /// null.
        /// </summary>
        public static TranslationConfigurationDataV1 Deserialize(string content)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<TranslationConfigurationDataV1>(content);
        }
        public List<string> ExportDirectoryHistory { get; set; }
        public List<string> ImportDirectoryHistory { get; set; }
        public List<string> ImportDestinationDirectoryHistory { get; set; }
        /// <summary>
        /// Defaults to true when the saved data has no value for this key.
        /// </summary>
        public bool CreateExportSubDirectory { get; set; } = true;
        public string PreviousExportCadId { get; set; }
        public string PreviousImportCadId { get; set; }
        public string PreviousExportExtension { get; set; }
        public Dictionary<string, string> PreviousExportCadIdToElVersion { get; set; }
        public Dictionary<string, string> PreviousImportCadIdToElVersion { get; set; }
        public string PreviousExecutedScenarioName { get; set; }
        /// <summary>
        /// Holds full SolrevioParameterData objects, so the JSON must carry their source and target
        /// ids and their parameter sets.
        /// </summary>
        public List<SolrevioParameterData> PreviousSolrevioParameters { get; set; }
        public string InputFilePathForUILessMode { get; set; }
        public string InputFileCadIdForUILessMode { get; set; }
        public string OutputFilePathForUILessMode { get; set; }
        public string OutputFileCadIdForUILessMode { get; set; }
    }
}
