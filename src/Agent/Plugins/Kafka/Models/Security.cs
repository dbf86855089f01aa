/*
 * Holds the security settings read from task variables under dotted keys such as "sasl.mechanism".
 * Protocol and mechanism text pass through the case-insensitive converters, so an unknown name
 * fails the read.
 */
using Agent.Plugins.Kafka.Configuration.Json;
using System.Text.Json.Serialization;

namespace Agent.Plugins.Kafka.Models
{
    public class Security
    {
        [JsonPropertyName("protocol")]
        [JsonConverter(typeof(SecurityProtocolsEnumConverter))]
        public SecurityProtocols Protocol { get; set; }

        [JsonPropertyName("sasl.mechanism")]
        [JsonConverter(typeof(SaslSecurityMechanismsConverter))]
        public SaslSecurityMechanisms SaslMechanism { get; set; }

        [JsonPropertyName("sasl.username")]
        public string SaslUsername { get; set; } = string.Empty;

        [JsonPropertyName("sasl.password")]
        public string SaslPassword { get; set; } = string.Empty;
    }
}
