using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    /// <summary>
    /// ジョブ登録リクエスト
    /// </summary>
    public class JobEntryRequest : RequestBase
    {
        /// <summary>
        /// ファイルサーバID
        /// </summary>
        [JsonProperty("file_server_id")]
        public int? FileServerId { get; set; }

        /// <summary>
        /// ファイルサーバ上の相対パス
        /// </summary>
        [JsonProperty("file_server_dir")]
        public string FileServerDir { get; set; }

        /// <summary>
        /// ジョブロットID
        /// </summary>
        [JsonProperty("job_lot_id")]
        public int JobLotId { get; set; }

        /// <summary>
        /// シナリオID
        /// </summary>
        [JsonProperty("scenario_id")]
        public int? ScenarioId { get; set; }

        /// <summary>
        /// 相対実行を定義： 複製元ジョブID
        /// </summary>
        [JsonProperty("src_job_id")]
        public int? SrcJobId { get; set; }

        /// <summary>
        /// 入力ファイル
        /// </summary>
        [JsonProperty("input_files")]
        public List<InputFile> InputFiles { get; set; }

        /// <summary>
        /// ファイルセット
        /// </summary>
        [JsonProperty("input_file_sets_list")]
        public List<List<FileSet>> InputFileSetsList { get; set; }

        /// <summary>
        /// 任意パラメータ
        /// </summary>
        [JsonProperty("components")]
        public List<JobParameterSet> Components { get; set; }

        /// <summary>
        /// 入力ファイル
        /// </summary>
        public class InputFile
        {
            /// <summary>
            /// 入力ファイル名(先頭のみ親アセンブリ)
            /// </summary>
            [JsonProperty("input_file_path")]
            public string InputFilePath { get; set; }

            /// <summary>
            /// 親アセンブリ
            /// </summary>
            [JsonProperty("top_assy")]
            public bool IsTopAssy { get; set; }
        }

        /// <summary>
        /// A file set already registered, referenced by id or embedded code and bound to a scenario
        /// component input.
        /// </summary>
        public class FileSet
        {
            /// <summary>
            /// ファイルセットID
            /// </summary>
            [JsonProperty("file_set_id")]
            public int FileSetId { get; set; }

            /// <summary>
            /// ファイルセット埋め込みコード
            /// </summary>
            [JsonProperty("embedded_code")]
            public string EmbeddedCode { get; set; }

            /// <summary>
            /// シナリオ部品名
            /// </summary>
            [JsonProperty("component_instance_name")]
            public string ComponentInstanceName { get; set; }

            /// <summary>
            ///キー名
            /// </summary>
            [JsonProperty("input_key")]
            public string InputKey { get; set; }
        }
    }
}
