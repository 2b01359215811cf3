using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    /// <summary>
    /// ユーザー定義パラメータ
    /// </summary>
    public class JobParameter
    {
        /// <summary>
        /// ユーザー定義パラメータのキー名
        /// </summary>
        [JsonProperty("key_name")]
        public string KeyName { get; set; }

        /// <summary>
        /// ユーザー定義パラメータ値
        /// </summary>
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
