/*
 * Turns a JSON string into a SaslSecurityMechanisms value and only supports reading. Matching
 * ignores case, so "SCRAM-SHA-256" maps to ScramSha256; any other text, or a JSON null, throws
 * NotSupportedException.
 */
using Agent.Plugins.Kafka.Models;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Plugins.Kafka.Configuration.Json;

[ExcludeFromCodeCoverage]
public class SaslSecurityMechanismsConverter : JsonConverter<SaslSecurityMechanisms>
{
    public override SaslSecurityMechanisms Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.GetString()?.ToLower() switch
        {
            "plain" => SaslSecurityMechanisms.Plain,
            "scram-sha-256" => SaslSecurityMechanisms.ScramSha256,
            "scram-sha-512" => SaslSecurityMechanisms.ScramSha512,
            "oauthbearer" => SaslSecurityMechanisms.OAuthBearer,
            _ => throw new NotSupportedException("Unknown value: " + reader.GetString())
        };
    }

    public override void Write(Utf8JsonWriter writer, SaslSecurityMechanisms value, JsonSerializerOptions options)
    {
        // Writing is unsupported, so serializing this enum through this converter always throws.
        throw new NotSupportedException();
    }
}
