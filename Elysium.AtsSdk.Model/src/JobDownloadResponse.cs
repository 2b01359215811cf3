/*
 * Reply to a result download, listing a path and a top file name for each output.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    internal class JobDownloadResponse : ResponseBase
    {
        public class FileInfo
        {
            /// <summary>
            /// AtsWebClient splits this on '/' and compares its second segment with the caller's
            /// directory key.
            /// </summary>
            [JsonProperty("path")]
            public string Path { get; set; }

            [JsonProperty("top_file")]
            public string TopFile { get; set; }
        }

        [JsonProperty("top_file_info_list")]
        public List<FileInfo> TopFileInfoList { get; set; }
    }
}
