/*
 * Holds the settings for one Kafka task, filled from the task's variables, with the defaults below
 * applying to any variable not given.
 */
using Agent.Plugins.Kafka.Configuration;

namespace Agent.Plugins.Kafka.Models
{
    public class Config
    {
        /// <summary>
        /// When this is null, the buffer input is named "kafka.{TaskId}", for example "kafka.42".
        /// </summary>
        public string BufferInputName { get; set; }
        public long TaskId { get; set; }

        public string StreamKey { get; set; } = string.Empty;
        public string BufferType { get; set; } = Constants.BufferSettings.Types.Filesystem;
        public string Format { get; set; } = Constants.BufferSettings.Formats.Json;
        public int ChunkSize { get; set; } = 32768;

        /// <summary>
        /// When this is null, it is taken from AgentName before validation, which then rejects an
        /// empty result.
        /// </summary>
        public string GroupId { get; set; }
        public Dictionary<string, string> Labels { get; set; } = [];
        public PullModes PullMode { get; set; }
        public MessageIsolationLevel IsolationLevel { get; set; }

        public bool DebugLibrdkafkaParameters { get; set; }

        public IEnumerable<string> Brokers { get; set; } = [];
        public IEnumerable<string> Topics { get; set; } = [];
        public Security Security { get; set; } = new ();
        public string ClientId { get; set; } = string.Empty;
        public int PollIntervalMs { get; set; } = 500;
        /// <summary>
        /// This value and the next three are in seconds. Heartbeat, connection timeout and session
        /// timeout are multiplied by 1000 for the client, giving defaults of 3000, 5000 and 45000
        /// ms. The retry interval goes to TimeSpan.FromSeconds.
        /// </summary>
        public int HeartbeatsInterval { get; set; } = 3;
        public int BrokersConnectionTimeout { get; set; } = 5;
        public int BrokersConnectionRetriesInterval { get; set; } = 10;
        public int SessionTimeout { get; set; } = 45;
        public string AgentName { get; set; } = string.Empty;

        /// <summary>
        /// Applied to the client before the fixed settings, so any key those settings also set is
        /// overwritten.
        /// </summary>
        public Dictionary<string, string> ExtraConfig { get; set; } = [];
    }
}
