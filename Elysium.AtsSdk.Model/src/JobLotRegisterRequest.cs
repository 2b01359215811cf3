using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    /// <summary>
    /// ジョブロット登録リクエスト
    /// </summary>
    internal class JobLotRegisterRequest : RequestBase
    {
        /// <summary>
        /// ジョブロットテンプレートモデル
        /// </summary>
        [JsonProperty("job_lot_template")]
        public JobLotTemplate JobLotTemplate { get; set; }

        /// <summary>
        /// ジョブロットモデル
        /// </summary>
        [JsonProperty("job_lot")]
        public JobLot JobLot { get; set; }

        /// <summary>
        /// ジョブロットプロパティ(任意)
        /// </summary>
        [JsonProperty("job_lot_properties")]
        public List<JobLotProperty> JobLotProperties { get; set; }
    }
}
