/*
 * JSON reply of the email existence check; a non-blank Error, whether sent by the server or set
 * locally for an unhandled failure code, ends polling.
 */
using Newtonsoft.Json;

namespace AuthClient
{
    public sealed class EmailValidationStatus
    {
        [JsonProperty("exists")]
        public bool Exists { get; set; }

        [JsonProperty("poll_id")]
        public string PollId { get; set; }

        [JsonProperty("organization")]
        public string Organization { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
