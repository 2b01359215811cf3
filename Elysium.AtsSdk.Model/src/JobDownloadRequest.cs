/*
 * Request for a job's results, used by both the path-listing download and the direct byte
 * download, each of which sets different flags.
 */
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    internal class JobDownloadRequest : RequestBase
    {
        /// <summary>
        /// All four flags are non-nullable bools, so each is serialized even when left false;
        /// DownloadDirectory alone drops out of the JSON when null.
        /// </summary>
        [JsonProperty("job_id")]
        public int JobId { get; set; }

        /// <summary>
        /// 結果出力先download_getのdownload_dirに指定する親ディレクトリ相対パス
        /// </summary>
        [JsonProperty("download_dir")]
        public string DownloadDirectory { get; set; }

        /// <summary>
        /// 単ファイルジョブの結果出力先
        /// </summary>
        [JsonProperty("job_output_flg")]
        public bool DownloadJobOutput { get; set; }

        /// <summary>
        /// アセンブリ・パックの各部品結果出力先
        /// </summary>
        [JsonProperty("component_output_flg")]
        public bool DownloadComponentOutput { get; set; }

        /// <summary>
        /// バッチジョブの子ジョブ結果出力先
        /// </summary>
        [JsonProperty("child_job_output_flg")]
        public bool DownloadChildJobOutput { get; set; }

        /// <summary>
        /// バッチジョブの子ジョブログ出力先
        /// </summary>
        [JsonProperty("child_job_log_flg")]
        public bool DownloadChildJobLog { get; set; }
    }
}
