/*
 * Credentials body for login; it does not derive from RequestBase, so it carries no token field.
 */
using Newtonsoft.Json;

namespace Elysium.AtsSdk.Model
{
    internal class LoginRequest
    {
        [JsonProperty("login_name")]
        public string LoginName { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
