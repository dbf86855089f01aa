namespace Agent.Plugins.Kafka.Models;

/// <summary>
/// Kafka Transactional message levels
/// </summary>
public enum MessageIsolationLevel
{
    /// <summary>
    /// Listed first, so it is this enum's default (zero) value.
    /// </summary>
    ReadAll,

    ReadCommitted
};
