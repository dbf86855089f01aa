// Stands in for the agent's plug-in SDK (Monq.Plugins.Abstractions), which can't be had here.
// Written from what the Kafka plug-in calls: only those members, doing their work for real.
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions.Models;

namespace Monq.Plugins.Abstractions
{
    /// <summary>
    /// Loaded by the agent: names the task and registers its services.
    /// </summary>
    public interface IPluginTaskBootstrap
    {
        PluginTask PluginTask { get; }

        void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration);
    }

    /// <summary>
    /// A task that runs with the task's variables until cancelled.
    /// </summary>
    public interface IPluginTaskCallbackStrategy
    {
        Task Run(
            IDictionary<string, object> variables,
            IEnumerable<string> securedVariables,
            Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback,
            CancellationToken cancellationToken);
    }

    /// <summary>
    /// The agent's services as handed to a plug-in.
    /// </summary>
    public interface IProxyServiceProvider : IServiceProvider
    {
    }
}

namespace Monq.Plugins.Abstractions.Models
{
    /// <summary>
    /// A task: its name, the command that starts it and the strategy type resolved for it.
    /// </summary>
    public record PluginTask(string Name, string Command, Type Type);

    /// <summary>
    /// Where and how a buffer input hands its records on.
    /// </summary>
    public class BufferInputSettings(string name, string streamKey, string bufferType, string format)
    {
        public string Name { get; } = name;
        public string BufferType { get; } = bufferType;
        public string Format { get; } = format;
        public string StreamKey { get; set; } = streamKey;
        public byte[] Separator { get; set; } = [];
        public int ChunkSize { get; set; }
        public Func<byte[], Task<byte[]>>? HandleRecord { get; set; }
    }
}

namespace Monq.Plugins.Abstractions.Services
{
    /// <summary>
    /// The agent's data buffer. Here each record is handed on as one line of the given writer,
    /// where the agent would send it to the stream named by the settings' StreamKey.
    /// </summary>
    public class DataBuffer(TextWriter output)
    {
        public BufferInput InitInput(BufferInputSettings settings) => new(settings, output);
    }

    /// <summary>
    /// Passes each record written through the settings' HandleRecord before handing it on.
    /// </summary>
    public sealed class BufferInput(BufferInputSettings settings, TextWriter output) : IDisposable
    {
        public async Task Write(byte[] data, CancellationToken cancellationToken)
        {
            var record = settings.HandleRecord is null ? data : await settings.HandleRecord(data);
            output.WriteLine(Encoding.UTF8.GetString(record));
            output.Flush();
        }

        public void Dispose() => output.Flush();
    }
}

namespace Monq.Plugins.Abstractions.Exceptions
{
    /// <summary>
    /// Thrown when a task's settings are missing or wrong.
    /// </summary>
    public class PluginNotConfiguredException(string message) : Exception(message);
}

namespace Monq.Plugins.Abstractions.Extensions
{
    public static class VariablesExtensions
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Binds the task's variables to a settings class by its JSON names and converters.
        /// </summary>
        public static T ToConfig<T>(this IDictionary<string, object> variables)
            => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(variables, Options), Options)!;
    }
}
