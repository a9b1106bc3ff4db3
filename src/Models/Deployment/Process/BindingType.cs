using System.Text.Json.Serialization;

namespace lorneZa.Models.Deployment.Process
{
    /// <summary>
    /// JSON names are camelCase through the attributes. Any field missing from the JSON stays null
    /// or false.
    /// </summary>
    public class BindingType
    {
        [JsonPropertyName("protocol")]
        public string Protocol { get; set; } = null!;

        [JsonPropertyName("ipAddress")]
        public string IpAddress { get; set; } = null!;

        /// <summary>
        /// Port is text: "8080" deserializes, but a bare JSON number fails with System.Text.Json
        /// defaults.
        /// </summary>
        [JsonPropertyName("port")]
        public string Port { get; set; } = null!;

        [JsonPropertyName("host")]
        public string Host { get; set; } = null!;

        [JsonPropertyName("certificateThumbprint")]
        public string? CertificateThumbprint { get; set; }

        [JsonPropertyName("requireSNI")]
        public bool RequireSNI { get; set; }
    }
}
