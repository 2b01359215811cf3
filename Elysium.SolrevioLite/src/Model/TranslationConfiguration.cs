using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Elysium.SolrevioLite.Model.DataStore;
using Newtonsoft.Json;

namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// What the translation dialogs remember between runs (last folders, CAD ids, versions,
    /// options, the paths of a UI-less run), stored as TranslationConfigurationDataV1 JSON in
    /// %LOCALAPPDATA%\Elysium\SolrevioLite\translation_configuration_v1.json.
    /// Beside it a temporary copy (translation_configuration_v1.temp.json) holds what is kept only
    /// for the current dialog session, when the options are not to be remembered
    /// (Save(true)): Load(true) reads it first, Load(false) reads only the stored file, and
    /// RemoveTempFile drops it.
    /// </summary>
    public class TranslationConfiguration
    {
        private const string FileName = "translation_configuration_v1.json";
        private const string TempFileName = "translation_configuration_v1.temp.json";

        private readonly TranslationConfigurationDataV1 _data;

        private TranslationConfiguration(TranslationConfigurationDataV1 data)
        {
            // A file that names a collection as null still gives usable collections.
            data.ExportDirectoryHistory = data.ExportDirectoryHistory ?? new List<string>();
            data.ImportDirectoryHistory = data.ImportDirectoryHistory ?? new List<string>();
            data.ImportDestinationDirectoryHistory = data.ImportDestinationDirectoryHistory ?? new List<string>();
            data.PreviousExportCadIdToElVersion = data.PreviousExportCadIdToElVersion ?? new Dictionary<string, string>();
            data.PreviousImportCadIdToElVersion = data.PreviousImportCadIdToElVersion ?? new Dictionary<string, string>();
            data.PreviousSolrevioParameters = data.PreviousSolrevioParameters ?? new List<SolrevioParameterData>();
            _data = data;
            ExportDirectoryHistory = new DirectoryHistory(data.ExportDirectoryHistory);
            ImportDirectoryHistory = new DirectoryHistory(data.ImportDirectoryHistory);
            ImportDestinationDirectoryHistory = new DirectoryHistory(data.ImportDestinationDirectoryHistory);
        }

        private static string DirectoryPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elysium", "SolrevioLite"); }
        }

        public DirectoryHistory ExportDirectoryHistory { get; }
        public DirectoryHistory ImportDirectoryHistory { get; }
        public DirectoryHistory ImportDestinationDirectoryHistory { get; }

        public string PreviousExportCadId { get => _data.PreviousExportCadId; set => _data.PreviousExportCadId = value; }
        public string PreviousImportCadId { get => _data.PreviousImportCadId; set => _data.PreviousImportCadId = value; }
        public string PreviousExportExtension { get => _data.PreviousExportExtension; set => _data.PreviousExportExtension = value; }
        public Dictionary<string, string> PreviousExportCadIdToElVersion { get => _data.PreviousExportCadIdToElVersion; }
        public Dictionary<string, string> PreviousImportCadIdToElVersion { get => _data.PreviousImportCadIdToElVersion; }
        public List<SolrevioParameterData> PreviousSolrevioParameters { get => _data.PreviousSolrevioParameters; }
        public string InputFilePathForUILessMode { get => _data.InputFilePathForUILessMode; set => _data.InputFilePathForUILessMode = value; }
        public string InputFileCadIdForUILessMode { get => _data.InputFileCadIdForUILessMode; set => _data.InputFileCadIdForUILessMode = value; }
        public string OutputFilePathForUILessMode { get => _data.OutputFilePathForUILessMode; set => _data.OutputFilePathForUILessMode = value; }
        public string OutputFileCadIdForUILessMode { get => _data.OutputFileCadIdForUILessMode; set => _data.OutputFileCadIdForUILessMode = value; }

        /// <summary>
        /// Reads the temporary copy when includingTemporary and it exists, else the stored file.
        /// A missing or unreadable file gives an empty configuration.
        /// </summary>
        public static TranslationConfiguration Load(bool includingTemporary)
        {
            var tempPath = Path.Combine(DirectoryPath, TempFileName);
            var path = includingTemporary && File.Exists(tempPath) ? tempPath : Path.Combine(DirectoryPath, FileName);
            TranslationConfigurationDataV1 data = null;
            try
            {
                if (File.Exists(path))
                    data = TranslationConfigurationDataV1.Deserialize(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
            }
            return new TranslationConfiguration(data ?? new TranslationConfigurationDataV1());
        }

        /// <summary>
        /// Writes the stored file, or only the temporary copy when temporary.
        /// </summary>
        public void Save(bool temporary = false)
        {
            Directory.CreateDirectory(DirectoryPath);
            var path = Path.Combine(DirectoryPath, temporary ? TempFileName : FileName);
            File.WriteAllText(path, JsonConvert.SerializeObject(_data, Formatting.Indented), new UTF8Encoding(false));
        }

        public static void RemoveTempFile()
        {
            var tempPath = Path.Combine(DirectoryPath, TempFileName);
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }
}
