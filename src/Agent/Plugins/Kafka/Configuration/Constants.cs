using System.Diagnostics.CodeAnalysis;

namespace Agent.Plugins.Kafka.Configuration;

/// <summary>
/// Plugin constants
/// </summary>
[ExcludeFromCodeCoverage]
public static class Constants
{
    /// <summary>
    /// Maximum number of destinations.
    /// </summary>
    public const int TopicMaxCount = 16;

    /// <summary>
    /// Operation timeout in millisecond.
    /// </summary>
    public const int ConsumeTimeoutMilliseconds = 500;

    /// <summary>
    /// Retry multiplier. Because this is a const, assemblies that reference it copy the value 2
    /// into their own code when they are built, so changing it has no effect on them until they are
    /// rebuilt. The other constants in this class behave the same way. Reordering members of the
    /// enums in this library also changes their underlying numbers, and any stored or compared
    /// numeric values would no longer match.
    /// </summary>
    public const int ConnectionRetryMultiplier = 2;

    /// <summary>
    /// Buffer settings constants
    /// </summary>
    public static class BufferSettings
    {
        /// <summary>
        /// Message formats
        /// </summary>
        public static class Formats
        {
            /// <summary>
            /// JSON
            /// </summary>
            public const string Json = "json";

            /// <summary>
            /// Native
            /// </summary>
            public const string None = "none";
        }

        /// <summary>
        /// Buffer types
        /// </summary>
        public static class Types
        {
            /// <summary>
            /// Processed messages will be placed in RAM
            /// </summary>
            public const string Memory = "memory";

            /// <summary>
            /// Processed messages will be placed in file system
            /// </summary>
            public const string Filesystem = "filesystem";
        }
    }

    /// <summary>
    /// Confluent Kafka constants
    /// </summary>
    public static class ConfluentKafka
    {
        /// <summary>
        /// Logging constants
        /// </summary>
        public static class Logging
        {
            /// <summary>
            /// HEARTBEAT tag name in Confluent Kafka Client query string
            /// </summary>
            public const string Heartbeat = "HEARTBEAT";

            /// <summary>
            /// SESSTMOUT tag name in Confluent Kafka Client query string
            /// </summary>
            public const string SessionTimeout = "SESSTMOUT";
        }
    }
}
