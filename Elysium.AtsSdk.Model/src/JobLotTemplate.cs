using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    /// <summary>
    /// ジョブロットテンプレートモデル
    /// </summary>
    internal class JobLotTemplate
    {
        /// <summary>
        /// ジョブロットテンプレートID
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }
    }
}
