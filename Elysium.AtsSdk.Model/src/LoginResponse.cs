/*
 * Login reply whose token AtsWebClient stores after a successful result code.
 */
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    internal class LoginResponse : ResponseBase
    {
        [JsonProperty("authenticity_token")]
        public string AuthenticityToken { get; set; }
    }
}
