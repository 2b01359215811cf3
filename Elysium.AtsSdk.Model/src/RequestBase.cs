/*
 * Base for token-bearing requests; AtsWebClient fills AuthenticityToken from its login token
 * whenever it is empty.
 */
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{

    /// <summary>
    /// リクエスト基底モデル
    /// </summary>
    public class RequestBase
    {
        [JsonProperty("authenticity_token")]
        public string AuthenticityToken { get; set; }
    }
}
