using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    /// <summary>
    /// ジョブロットモデル
    /// </summary>
    public class JobLot
    {
        /// <summary>
        /// ジョブロットID
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// ジョブロット固有エイリアス
        /// </summary>
        [JsonProperty("unique_alias")]
        public string UniqueAlias { get; set; }

        /// <summary>
        /// ジョブロット名
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
