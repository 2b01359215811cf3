namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// End of an on-memory reader or writer run, as NgxConnector.NotifyTermination sends it to the
    /// job scheduler: on_memory_reader_termination.json or on_memory_writer_termination.json in
    /// the session working directory (both files have this shape). ServiceId names the folder
    /// "3_&lt;ServiceId&gt;_on_memory" (reader) or "0_&lt;ServiceId&gt;_on_memory" (writer)
    /// that holds the run's elybatch_log.xml and elybatch.log.
    /// </summary>
    public class OnMemoryReaderResult
    {
        public bool IsSucceeded { get; set; }
        public string Message { get; set; }
        public string ServiceId { get; set; }
    }
}
