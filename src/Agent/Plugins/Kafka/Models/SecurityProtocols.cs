namespace Agent.Plugins.Kafka.Models;

/// <summary>
/// Security protocols
/// </summary>
public enum SecurityProtocols
{
    /// <summary>
    /// Plaintext
    /// </summary>
    Plaintext,

    /// <summary>
    /// Sasl/Plaintext
    /// </summary>
    SaslPlaintext,

    /// <summary>
    /// SSL
    /// </summary>
    Ssl,

    /// <summary>
    /// Sasl/SSL
    /// </summary>
    SaslSsl
}
