using System.Collections.Generic;
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    /// <summary>
    /// ユーザー定義パラメータセット
    /// </summary>
    public class JobParameterSet
    {
        /// <summary>
        /// シナリオの##部品定義で、シナリオ定義時に決めた部品名
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// ユーザー定義パラメータ
        /// </summary>
        [JsonProperty("parameters")]
        public List<JobParameter> JobParameters { get; set; }
    }
}
