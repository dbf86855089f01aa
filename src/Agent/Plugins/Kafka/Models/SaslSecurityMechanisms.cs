namespace Agent.Plugins.Kafka.Models;

/// <summary>
/// SASL security protocols
/// </summary>
public enum SaslSecurityMechanisms
{
    /// <summary>
    /// PLAIN
    /// </summary>
    Plain,

    /// <summary>
    /// SCRAM-SHA-256
    /// </summary>
    ScramSha256,

    /// <summary>
    /// SCRAM-SHA-512
    /// </summary>
    ScramSha512,

    /// <summary>
    /// OAUTHBEARER
    /// </summary>
    OAuthBearer
}
