using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// progress_info_list.json in the session working directory: one ProgressInfo per component
    /// of the job, in the order they run, and the one running now. The job scheduler averages
    /// List into the job's progress and shows CurrentProgressInfo.
    /// <code>
    /// { "List": [ { "ServiceId": "w1", "Progress": 100 }, { "ServiceId": "r1", "Progress": 40 } ],
    ///   "CurrentProgressInfo": { "ServiceId": "r1", "Progress": 40 } }
    /// </code>
    /// </summary>
    public class ProgressInfoList
    {
        public const string FileName = "progress_info_list.json";

        public List<ProgressInfo> List { get; set; } = new List<ProgressInfo>();
        public ProgressInfo CurrentProgressInfo { get; set; }

        /// <summary>
        /// Sets the progress of the component with this service id, adding it at the end when it is
        /// not listed yet, and makes it the current one.
        /// </summary>
        public void Update(string serviceId, int progress)
        {
            var progressInfo = List.FirstOrDefault(info => info.ServiceId == serviceId);
            if (progressInfo == null)
            {
                progressInfo = new ProgressInfo { ServiceId = serviceId };
                List.Add(progressInfo);
            }
            progressInfo.Progress = progress;
            CurrentProgressInfo = progressInfo;
        }

        /// <summary>
        /// Writes progress_info_list.json into the working directory and returns its path. The
        /// scheduler may be reading the file at the same time, so it is shared for reading and
        /// writing.
        /// </summary>
        public string Save(string workingDirectory)
        {
            var path = Path.Combine(workingDirectory, FileName);
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            return path;
        }
    }
}
