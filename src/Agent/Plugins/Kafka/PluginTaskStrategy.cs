/*
 * Pulls messages from Kafka topics into a data buffer. Run reads the task variables into Config
 * and Security, validates them, and opens one buffer input that wraps each record in JSON along
 * with the task's labels. It then loops until cancelled: it probes the brokers with an admin
 * client, retrying with a growing delay, and on success consumes messages, writing each value to
 * the buffer and storing its offset by hand. The consumer's error callback fills a shared bag,
 * which the consume loop checks after an empty poll to decide whether to fall back to
 * reconnecting.
 */
using Agent.Plugins.Kafka.Configuration;
using Agent.Plugins.Kafka.Extensions;
using Agent.Plugins.Kafka.Models;
using Confluent.Kafka;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Exceptions;
using Monq.Plugins.Abstractions.Extensions;
using Monq.Plugins.Abstractions.Models;
using Monq.Plugins.Abstractions.Services;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Config = Agent.Plugins.Kafka.Models.Config;

namespace Agent.Plugins.Kafka
{
    public class PluginTaskStrategy : IPluginTaskCallbackStrategy
    {
        private readonly DataBuffer _dataBuffer;
        private readonly ILogger<PluginTaskStrategy> _logger;

        private const string MessageFormatRaw = "raw";
        private const string PropertyMessageRaw = "messageRaw";
        private const string PropertyMessage = "message";

        /// <summary>
        /// "raw" is accepted from configuration but handed to the buffer as the None format, which
        /// Parse wraps as text under "messageRaw".
        /// </summary>
        private static readonly string[] _supportedFormats = [MessageFormatRaw, Constants.BufferSettings.Formats.Json];
        /// <summary>
        /// Filled by OnConsumerErrorHandler while Consume runs and cleared at the top of each poll,
        /// so it holds only errors from the latest poll.
        /// </summary>
        private readonly ConcurrentBag<(ErrorCode Code, string Reason)> _errors = [];

        public PluginTaskStrategy(IProxyServiceProvider proxyServiceProvider)
        {
            _dataBuffer = proxyServiceProvider.GetRequiredService<DataBuffer>();
            _logger = proxyServiceProvider.GetRequiredService<ILogger<PluginTaskStrategy>>();
        }

        #pragma warning disable CS1998
        public async Task Run(
            IDictionary<string, object> variables,
            IEnumerable<string> securedVariables,
            Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback,
            CancellationToken cancellationToken)
        {
            var config = variables.ToConfig<Config>();
            // Security is read as its own object from the same variables and replaces whatever the
            // Config read put there.
            config.Security = variables.ToConfig<Security>();

            // This runs before validation, so with no GroupId and an empty AgentName the task
            // fails as an empty GroupId.
            config.GroupId ??= config.AgentName;

            ValidateAndThrow(config);

            // Config keeps "raw"; only the buffer settings and Parse see None.
            var format = config.Format == MessageFormatRaw ? Constants.BufferSettings.Formats.None : config.Format;
            var bufferInputSettings = GetBufferInputSettings(config, format, callback);

            // One buffer input serves every reconnect cycle and is disposed when Run returns.
            using var bufferInput = _dataBuffer.InitInput(bufferInputSettings);

            var kafkaConfig = GetKafkaConfig(config);
            // The dump leaves out entries with empty values and keys ending in "password" or
            // "secret" in any letter case.
            if (config.DebugLibrdkafkaParameters)
            {
                _logger.LogDebug("Librdkafka config:\n{Config}",
                    string.Join(Environment.NewLine, kafkaConfig.Where(kvp => !string.IsNullOrEmpty(kvp.Value) && !kvp.Key.ToLower().EndsWith("password") && !kvp.Key.ToLower().EndsWith("secret")).Select(kvp => $"[{kvp.Key}] = {kvp.Value}")));
            }

            var retry = 0;
            var retryWaitingTime = config.BrokersConnectionRetriesInterval;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (retry > 0)
                    {
                        // Cancellation during this wait throws, is caught below as a connection
                        // failure, and the loop condition then ends Run.
                        await Task.Delay(TimeSpan.FromSeconds(retryWaitingTime), cancellationToken);
                        _logger.LogInformation("Connection retry #{Attempt}...", retry);
                        retryWaitingTime *= Constants.ConnectionRetryMultiplier;
                    }

                    using var adminClient =
                        new AdminClientBuilder(kafkaConfig)
                            .SetLogHandler((_, _) => {/** verbose*/})
                            .Build();

                    // The metadata fetch serves only as a reachability probe; a timeout or broker
                    // error throws into the catch and counts as one retry.
                    adminClient.GetMetadata(TimeSpan.FromSeconds(config.BrokersConnectionTimeout));

                    retry = 0;
                    retryWaitingTime = config.BrokersConnectionRetriesInterval;

                    _logger.LogInformation("Successfully connected.");
                }
                catch (Exception e)
                {
                    _logger.LogError("Connection failure: {Message}", e.Message);
                    retry++;
                    continue;
                }

                // Returns on cancellation or after a poll that saw errors; the loop then probes
                // again without waiting, because retry is 0.
                await RunConsumeMessages(config, kafkaConfig, bufferInput, cancellationToken);
            }
        }

        /// <summary>
        /// Builds a consumer, subscribes it, and polls until cancelled or until an empty poll has
        /// recorded client errors, disposing the consumer in every case. Offsets are stored
        /// explicitly after each handled result because GetKafkaConfig turns off automatic offset
        /// storing.
        /// </summary>
        private async Task RunConsumeMessages(Config config, ConsumerConfig kafkaConfig, BufferInput bufferInput, CancellationToken cancellationToken)
        {
            var consumer = new ConsumerBuilder<Ignore, string>(kafkaConfig)
                .SetLogHandler(OnConsumerLogHandler)
                .SetErrorHandler(OnConsumerErrorHandler)
                .SetPartitionsAssignedHandler(OnConsumerPartitionsAssignedHandler)
                .SetPartitionsLostHandler(OnConsumerPartitionsLostHandler)
                .Build();
            try
            {
                consumer.Subscribe(config.Topics);

                _logger.LogInformation("Starting kafka listening: mode={Mode}; groupId='{Group}'; clientId='{Client}';",
                    config.PullMode, kafkaConfig.GroupId, kafkaConfig.ClientId);

                var count = 0L;

                while (!cancellationToken.IsCancellationRequested)
                {
                    _errors.Clear();

                    // Returns null when nothing arrives within the timeout; the error callback
                    // fires during this call.
                    var result = consumer.Consume(Constants.ConsumeTimeoutMilliseconds);

                    if (result == null)
                    {
                        // Waits PollIntervalMs before going on. An empty poll with no recorded
                        // errors just polls again; otherwise the loop breaks so Run re-probes the
                        // brokers.
                        await Task.Delay(config.PollIntervalMs, cancellationToken);

                        if (_errors.IsEmpty)
                        {
                            continue;
                        }

                        break;
                    }

                    // count covers every non-null result, EOF events included. In ForceAll mode
                    // the first result only triggers a rewind of all assigned partitions to their
                    // beginning; that result is neither written nor stored, and it is read again
                    // after the seek.
                    if (++count == 1 && config.PullMode == PullModes.ForceAll)
                    {
                        foreach (var topicPartition in consumer.Assignment)
                        {
                            SeekToOffset(consumer, topicPartition, Offset.Beginning);
                        }

                        continue;
                    }

                    // EOF events arrive because GetKafkaConfig sets EnablePartitionEof. The
                    // reported offset is the partition end and is stored as is.
                    if (result.IsPartitionEOF)
                    {
                        _logger.LogInformation("Reached end of topic {Topic}, partition {Partition}, offset {Offset}.",
                            result.Topic,
                            result.Partition,
                            result.Offset);

                        consumer.StoreOffset(new TopicPartitionOffset(result.TopicPartition, result.Offset));

                        continue;
                    }

                    // In MonqAgentContinue mode, a message at offset 0 makes the consumer jump to
                    // the partition's end without writing or storing it, so a partition read from
                    // its very start skips its backlog.
                    if (config.PullMode is PullModes.MonqAgentContinue && result.Offset == 0)
                    {
                        SeekToOffset(consumer, result.TopicPartition, Offset.End);
                        continue;
                    }

                    _logger.LogDebug("message='{Message}', key='{Key}', topic='{Topic}', partition={Part}, offset={Offset}, timestamp={Timestamp};",
                        result.Message.Value,
                        result.Message.Key,
                        result.Topic,
                        result.Partition,
                        result.Offset,
                        result.Message.Timestamp.UnixTimestampMs);

                    // A message with no value, such as a deletion marker, has nothing to write;
                    // only its offset is stored.
                    if (result.Message.Value != null)
                    {
                        await bufferInput.Write(Encoding.UTF8.GetBytes(result.Message.Value), cancellationToken);
                    }

                    // The offset is stored only after the buffer write completes. Storing a
                    // ConsumeResult records the offset that follows the message.
                    consumer.StoreOffset(result);
                }
            }
            finally
            {
                consumer.Dispose();
            }
        }

        /// <summary>
        /// Seek failures are logged and swallowed, so a failed seek leaves the partition at its
        /// current position.
        /// </summary>
        private void SeekToOffset(IConsumer<Ignore, string> consumer, TopicPartition topicPartition, Offset offset)
        {
            try
            {
                consumer.Seek(new TopicPartitionOffset(topicPartition, offset));

                _logger.LogInformation("Seeking partition {Partition} of topic '{Topic}' to {Offset} done.",
                    topicPartition.Partition,
                    topicPartition.Topic,
                    offset);
            }
            catch (KafkaException e)
            {
                _logger.LogError("Error during seeking partition {Partition} of topic '{Topic}' to {Offset}; code={Code}; reason={Reason}.",
                    topicPartition.Partition,
                    topicPartition.Topic,
                    offset,
                    e.Error.Code,
                    e.Error.Reason);
            }
        }

        /// <summary>
        /// ExtraConfig goes in first, so every setting below wins over an extra key of the same
        /// name. Durations in Config are seconds and become milliseconds here; for example,
        /// BrokersConnectionTimeout 5 gives 5000 ms for both socket setup and socket timeout.
        /// </summary>
        private static ConsumerConfig GetKafkaConfig(Config config)
        {
            var kafkaConfig = new ConsumerConfig();

            foreach (var pair in config.ExtraConfig ?? [])
            {
                kafkaConfig.Set(pair.Key, pair.Value);
            }

            kafkaConfig.BootstrapServers = config.Brokers.ConvertToBrokerListString();
            kafkaConfig.GroupId = config.GroupId;
            kafkaConfig.ClientId = config.ClientId;

            // Earliest applies only when the group has no committed offset for a partition.
            kafkaConfig.AutoOffsetReset = AutoOffsetReset.Earliest;
            kafkaConfig.EnablePartitionEof = true;
            // Offsets are instead stored in RunConsumeMessages, and only for handled results.
            kafkaConfig.EnableAutoOffsetStore = false;

            kafkaConfig.HeartbeatIntervalMs = 1_000 * config.HeartbeatsInterval;
            kafkaConfig.SocketConnectionSetupTimeoutMs = 1_000 * config.BrokersConnectionTimeout;
            kafkaConfig.SocketTimeoutMs = 1_000 * config.BrokersConnectionTimeout;
            kafkaConfig.SessionTimeoutMs = 1_000 * config.SessionTimeout;

            // These debug contexts produce the client log lines that OnConsumerLogHandler filters.
            kafkaConfig.Debug = "consumer,cgrp,protocol";

            // Any other isolation value leaves the property null, so the client's own default
            // applies.
            kafkaConfig.IsolationLevel = config.IsolationLevel switch
            {
                MessageIsolationLevel.ReadAll => Confluent.Kafka.IsolationLevel.ReadUncommitted,
                MessageIsolationLevel.ReadCommitted => Confluent.Kafka.IsolationLevel.ReadCommitted,
                _ => null
            };

            kafkaConfig.SecurityProtocol = config.Security.Protocol switch
            {
                SecurityProtocols.Plaintext => Confluent.Kafka.SecurityProtocol.Plaintext,
                SecurityProtocols.SaslPlaintext => Confluent.Kafka.SecurityProtocol.SaslPlaintext,
                SecurityProtocols.Ssl => Confluent.Kafka.SecurityProtocol.Ssl,
                SecurityProtocols.SaslSsl => Confluent.Kafka.SecurityProtocol.SaslSsl,
                _ => throw new NotSupportedException(config.Security.Protocol.ToString())
            };

            // The mechanism and credentials are set only for the two SASL protocols; for Plaintext
            // and Ssl they are not passed on.
            if (config.Security.Protocol is SecurityProtocols.SaslPlaintext or SecurityProtocols.SaslSsl)
            {
                kafkaConfig.SaslMechanism = config.Security.SaslMechanism switch
                {
                    SaslSecurityMechanisms.Plain => Confluent.Kafka.SaslMechanism.Plain,
                    SaslSecurityMechanisms.ScramSha256 => Confluent.Kafka.SaslMechanism.ScramSha256,
                    SaslSecurityMechanisms.ScramSha512 => Confluent.Kafka.SaslMechanism.ScramSha512,
                    SaslSecurityMechanisms.OAuthBearer => Confluent.Kafka.SaslMechanism.OAuthBearer,
                    _ => throw new NotSupportedException(config.Security.SaslMechanism.ToString())
                };

                kafkaConfig.SaslUsername = config.Security.SaslUsername;
                kafkaConfig.SaslPassword = config.Security.SaslPassword;
            }

            return kafkaConfig;
        }

        private void OnConsumerPartitionsAssignedHandler(IConsumer<Ignore, string> consumer, List<TopicPartition> assignments)
        {
            foreach (var topicPartition in assignments)
            {
                _logger.LogDebug("Assigned topic={Topic} partition={Partition}.", topicPartition.Topic, topicPartition.Partition);
            }
        }

        private void OnConsumerPartitionsLostHandler(IConsumer<Ignore, string> consumer, List<TopicPartitionOffset> offsets)
        {
            foreach (var offset in offsets)
            {
                _logger.LogDebug("Lost topic={Topic} partition={Partition}.", offset.Topic, offset.Partition);
            }
        }

        /// <summary>
        /// Passes on only heartbeat and session-timeout facilities, at debug level, and drops every
        /// other client log line.
        /// </summary>
        private void OnConsumerLogHandler(IConsumer<Ignore, string> consumer, LogMessage logMessage)
        {
            if (logMessage.Facility == Constants.ConfluentKafka.Logging.Heartbeat)
            {
                _logger.LogDebug("{HeartbeatMessage}", logMessage.Message);
            }

            if (logMessage.Facility == Constants.ConfluentKafka.Logging.SessionTimeout)
            {
                _logger.LogDebug("{SessionTimeout}", logMessage.Message);
            }
        }

        /// <summary>
        /// Runs inside Consume; the entry added here is what makes the poll loop break after an
        /// empty poll.
        /// </summary>
        private void OnConsumerErrorHandler(IConsumer<Ignore, string> consumer, Error error)
        {
            _errors.Add(new (error.Code, error.Reason));

            _logger.LogError("Consumer error occurred: code={Code}; reason={Reason}.",
                error.Code, error.Reason);
        }

        /// <summary>
        /// Names the input from BufferInputName, or "kafka.{TaskId}" such as "kafka.42".
        /// HandleRecord runs Parse on each record with the chosen format and the task's labels.
        /// </summary>
        private static BufferInputSettings GetBufferInputSettings(Config config, string format,
            Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback)
        {
            return new BufferInputSettings(
                config.BufferInputName ?? $"kafka.{config.TaskId}",
                config.StreamKey,
                config.BufferType,
                format)
            {
                Separator = [],
                StreamKey = config.StreamKey,
                ChunkSize = config.ChunkSize,
                HandleRecord = record => Task.FromResult(Parse(record, format, config.Labels))
            };
        }

        /// <summary>
        /// Json format: the bytes must parse to a JSON object, giving {"message":{...}}. An array
        /// or scalar makes AsObject throw, invalid JSON makes JsonNode.Parse throw, and a literal
        /// null gives "message": null. None format: the bytes are decoded as UTF-8 under
        /// "messageRaw". Any other format returns the bytes unchanged and without labels. Example:
        /// {"a":1} with label env=prod becomes {"message":{"a":1},"labels":{"env":"prod"}}.
        /// </summary>
        private static byte[] Parse(byte[] data, string format, Dictionary<string, string> labels)
        {
            var record = format switch
            {
                Constants.BufferSettings.Formats.Json =>
                    new JsonObject
                    {
                        [PropertyMessage] = JsonNode.Parse(data)?.AsObject()
                    },
                Constants.BufferSettings.Formats.None => new JsonObject
                {
                    [PropertyMessageRaw] = Encoding.UTF8.GetString(data)
                },
                _ => null,
            };

            if (record == null)
            {
                return data;
            }

            SetLabels(record, labels);

            return JsonSerializer.SerializeToUtf8Bytes(record);
        }

        /// <summary>
        /// With no labels the record gets no "labels" key at all; otherwise each pair becomes a
        /// string property of one "labels" object.
        /// </summary>
        private static void SetLabels(JsonObject record, Dictionary<string, string> labels)
        {
            if (labels.Count == 0)
            {
                return;
            }

            var labelNode = new JsonObject();

            foreach (var item in labels)
            {
                labelNode.TryAdd(item.Key, item.Value);
            }

            record["labels"] = labelNode;
        }

        /// <summary>
        /// Checks run in this order and the first failure throws, so a task missing both StreamKey
        /// and Brokers reports only the stream key.
        /// </summary>
        private static void ValidateAndThrow(Config config)
        {
            if (string.IsNullOrWhiteSpace(config.StreamKey))
            {
                throw new PluginNotConfiguredException("Stream key is not defined.");
            }

            if (!config.Brokers.Any())
            {
                throw new PluginNotConfiguredException("Parameter 'Brokers' cannot be empty.");
            }

            if (!config.Topics.Any())
            {
                throw new PluginNotConfiguredException("Parameter 'Topics' cannot be empty.");
            }

            if (config.PollIntervalMs <= 0)
            {
                throw new PluginNotConfiguredException(
                    "Parameter 'PollIntervalMs' cannot be less than or equal zero.");
            }

            if (string.IsNullOrEmpty(config.GroupId))
            {
                throw new PluginNotConfiguredException("Parameter 'GroupId' cannot be empty.");
            }

            // This is checked only after emptiness, against Constants.TopicMaxCount.
            if (config.Topics.Count() > Constants.TopicMaxCount)
            {
                throw new PluginNotConfiguredException($"Parameter '{nameof(Config.Topics)}' cannot contain more than {Constants.TopicMaxCount} items.");
            }

            // Needs an exact, case-sensitive match against "raw" or the JSON format constant.
            if (!_supportedFormats.Contains(config.Format))
            {
                throw new PluginNotConfiguredException($"Parameter '{nameof(Config.Format)}' value '{config.Format}' not supported.");
            }

            // Credentials are required here only for SaslPlaintext; other protocols skip this
            // check.
            if (config.Security.Protocol is SecurityProtocols.SaslPlaintext)
            {
                if (string.IsNullOrEmpty(config.Security.SaslUsername))
                {
                    throw new PluginNotConfiguredException("Parameter 'SaslUsername' cannot be empty.");
                }

                if (string.IsNullOrEmpty(config.Security.SaslPassword))
                {
                    throw new PluginNotConfiguredException("Parameter 'SaslPassword' cannot be empty.");
                }
            }
        }
    }
}
