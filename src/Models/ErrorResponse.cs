/*
 * Error body mapped by Newtonsoft.Json to statusCode, errorCode and traceId; the two strings
 * default to empty, so they are non-null when those fields are absent.
 */
using Newtonsoft.Json;

namespace Assets.Scripts.Models
{
    [System.Serializable]
    public class ErrorResponse
    {
        [JsonProperty("statusCode")]
        public int StatusCode { get; set; }

        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; } = string.Empty;

        [JsonProperty("traceId")]
        public string TraceId { get; set; } = string.Empty;
    }
}
