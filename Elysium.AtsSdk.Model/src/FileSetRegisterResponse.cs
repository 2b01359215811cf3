/*
 * Reply to file set registration; on a success code AtsWebClient returns only the first entry of
 * FileSets.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    internal class FileSetRegisterResponse : ResponseBase
    {
        /// <summary>
        /// ファイルセット
        /// </summary>
        [JsonProperty("file_sets")]
        public List<FileSet> FileSets { get; set; }
    }
}
