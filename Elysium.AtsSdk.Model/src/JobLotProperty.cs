/*
 * Key/value pair sent as one entry of the optional job_lot_properties list when a job lot is
 * registered.
 */
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    public class JobLotProperty
    {
        /// <summary>
        /// ジョブロットプロパティのキー名
        /// </summary>
        [JsonProperty("key_name")]
        public string KeyName { get; set; }

        /// <summary>
        /// ジョブロットプロパティの値
        /// </summary>
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
