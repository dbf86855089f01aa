/*
 * Reads a security protocol name from JSON into SecurityProtocols, ignoring case, so "SASL_SSL"
 * and "sasl_ssl" both give SaslSsl. Names use underscores. Any other string, or a JSON null,
 * throws NotSupportedException with the read value in its message.
 */
using Agent.Plugins.Kafka.Models;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Plugins.Kafka.Configuration.Json
{
    [ExcludeFromCodeCoverage]
    public class SecurityProtocolsEnumConverter : JsonConverter<SecurityProtocols>
    {
        public override SecurityProtocols Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var value = reader.GetString();

            return value?.ToLower() switch
            {
                "plaintext" => SecurityProtocols.Plaintext,
                "sasl_plaintext" => SecurityProtocols.SaslPlaintext,
                "ssl" => SecurityProtocols.Ssl,
                "sasl_ssl" => SecurityProtocols.SaslSsl,
                _ => throw new NotSupportedException("Unknown value: " + value)
            };
        }

        public override void Write(Utf8JsonWriter writer, SecurityProtocols value, JsonSerializerOptions options)
        {
            // Only reading is supported, so serializing always throws.
            throw new NotSupportedException();
        }
    }
}
