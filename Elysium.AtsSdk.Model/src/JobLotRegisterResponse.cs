using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    /// <summary>
    /// ジョブロット登録レスポンス
    /// </summary>
    internal class JobLotRegisterResponse : ResponseBase
    {
        /// <summary>
        /// ジョブロット
        /// </summary>
        [JsonProperty("job_lot")]
        public JobLot JobLot { get; set; }
    }

}
