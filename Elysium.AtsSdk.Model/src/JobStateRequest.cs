/*
 * Body for the job_state poll, naming one job alongside the token from RequestBase.
 */
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    internal class JobStateRequest : RequestBase
    {
        [JsonProperty("job_id")]
        public int JobId { get; set; }
    }
}
