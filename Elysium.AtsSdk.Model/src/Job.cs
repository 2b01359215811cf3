using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    /// <summary>
    /// ジョブモデル
    /// </summary>
    public class Job
    {
        /// <summary>
        /// ジョブID
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// ジョブ固有エイリアス
        /// </summary>
        [JsonProperty("unique_alias")]
        public string UniqueAlias { get; set; }
    }
}
