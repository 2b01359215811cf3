using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    /// <summary>
    /// ジョブ登録レスポンス
    /// </summary>
    internal class JobEntryResponse : ResponseBase
    {
        /// <summary>
        /// ジョブ（バッチ登録時は複数）
        /// </summary>
        [JsonProperty("jobs")]
        public List<Job> Jobs { get; set; }
    }
}
