/*
 * Request body for file set registration: a MIME type plus a list of file sets, each pointing at a
 * directory on a file server and the input files it holds.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    /// <summary>
    /// The token comes from RequestBase, so AtsWebClient sends this through its token-filling path.
    /// </summary>
    internal class FileSetRegisterRequest : RequestBase
    {
        /// <summary>
        /// Separate from the public FileSet model: it says where the files live rather than
        /// carrying a server-assigned id, and it reuses JobEntryRequest.InputFile for each file.
        /// </summary>
        internal class FileSet
        {
            /// <summary>
            /// 仮採番ファイルセットID
            /// </summary>
            [JsonProperty("temporary_file_set_id")]
            public int TemporaryFileSetId { get; set; }

            /// <summary>
            /// ファイルサーバID
            /// </summary>
            [JsonProperty("file_server_id")]
            public int FileServerId { get; set; }

            /// <summary>
            /// ファイルサーバ上の相対パス
            /// </summary>
            [JsonProperty("file_server_dir")]
            public string FileServerDir { get; set; }

            /// <summary>
            /// 入力ファイル
            /// </summary>
            [JsonProperty("input_files")]
            public List<JobEntryRequest.InputFile> InputFiles { get; set; }
        }

        /// <summary>
        /// 文書の種類を示すMIMEタイプ
        /// </summary>
        [JsonProperty("mime_type")]
        public string MimeType { get; set; }

        /// <summary>
        /// ファイルセット
        /// </summary>
        [JsonProperty("input_file_sets")]
        public List<FileSet> InputFileSets { get; set; }
    }
}
