namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// Progress of one component (writer, DEK or reader service) of a translation, in percent
    /// (0 to 100). NgxConnector.NotifyProgress sends it to the job scheduler as progress.json;
    /// ProgressInfoList holds one per component.
    /// </summary>
    public class ProgressInfo
    {
        public string ServiceId { get; set; }
        public int Progress { get; set; }
    }
}
