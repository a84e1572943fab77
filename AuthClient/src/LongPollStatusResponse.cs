/*
 * Maps the status endpoint's snake_case JSON; expires_in defaults to 0 when absent, while
 * server_time and expires_at stay null so their absence can be detected.
 */
using Newtonsoft.Json;

namespace AuthClient
{
    internal sealed class LongPollStatusResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("server_time")]
        public long? ServerTime { get; set; }

        [JsonProperty("expires_at")]
        public long? ExpiresAt { get; set; }
    }
}
