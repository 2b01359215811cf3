namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// The neutral file an on-memory writer produced, as NgxConnector.EnfToCad sends it with the
    /// "CadToCadResume" command: restart_cad_to_cad_input.json in the session working directory,
    /// from which the rest of the translation resumes.
    /// </summary>
    public class OnMemoryWriterResult
    {
        public string OutputEnfPath { get; set; }
    }
}
