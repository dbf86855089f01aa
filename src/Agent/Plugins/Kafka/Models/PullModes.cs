namespace Agent.Plugins.Kafka.Models;

/// <summary>
/// Messages pull modes
/// </summary>
public enum PullModes
{
    /// <summary>
    /// Current offset from committed
    /// </summary>
    Current,

    /// <summary>
    /// All existing in Kafka topic messages
    /// </summary>
    All,

    /// <summary>
    /// Set all existing in Kafka topic messages, ignoring checkpoints and cache
    /// </summary>
    ForceAll,

    /// <summary>
    /// Current offset from committed; a partition read from offset 0 is moved to its end, so it
    /// is not replayed from the start
    /// </summary>
    MonqAgentContinue
};
