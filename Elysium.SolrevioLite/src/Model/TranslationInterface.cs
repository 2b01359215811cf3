namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// The job file of a translation started from a CAD plug-in: NgxConnector.ImportDialog and
    /// ExportDialog write it (indented JSON), ConvertFromJson runs it and Cancel finds the session
    /// working directory through ProgressFilePath. Empty values stay null; FileTypeIndex is the
    /// index in the unfiltered file type list.
    /// </summary>
    public class TranslationInterface
    {
        public string InputFilePath { get; set; }
        public string OutputFilePath { get; set; }
        public string SolrevioParameterFile { get; set; }
        public string ComponentModule { get; set; }
        public string WriterCadId { get; set; }
        public string WriterCadVersion { get; set; }
        public string ReaderCadId { get; set; }
        public string ReaderCadVersion { get; set; }
        public string EnvironmentVariables { get; set; }
        public int FileTypeIndex { get; set; }
        public string OutputResultPath { get; set; }
        public string ProgressFilePath { get; set; }
    }
}
