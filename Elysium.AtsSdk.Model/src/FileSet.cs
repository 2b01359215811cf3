using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    /// <summary>
    /// ファイルセットモデル
    /// </summary>
    public class FileSet
    {
        /// <summary>
        /// 仮採番ファイルセットID
        /// </summary>
        [JsonProperty("temporary_file_set_id")]
        public int TemporaryFileSetId { get; set; }

        /// <summary>
        /// ファイルセットID
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// ファイルセット埋め込みコード
        /// </summary>
        [JsonProperty("embedded_code")]
        public string EmbeddedCode { get; set; }
    }
}
