using Newtonsoft.Json;

namespace NordaDex.SimHubPlugin.Models
{
    /// <summary>Result of POST /simhub/ping.</summary>
    public class PingResult
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        /// <summary>
        /// Filled only on a successful ping; null on every failure path.
        /// </summary>
        [JsonProperty("api_key_owner")]
        public string ApiKeyOwner { get; set; }

        /// <summary>Not part of the API response; set by the client when the request fails.</summary>
        [JsonIgnore]
        public string ErrorMessage { get; set; }
    }
}
