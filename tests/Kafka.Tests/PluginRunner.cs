/*
 * Hosts the plug-in's strategy in-process through AgentHost and stands in for both of its outputs.
 * As the TextWriter given to DataBuffer, it queues each record line for Records. As logger
 * provider and logger, it timestamps every log entry, at any level, for Logged. The strategy runs
 * on the thread pool until Dispose cancels it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Agent.Plugins.Kafka;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions.Services;

namespace Kafka.Tests;

/// <summary>
/// Runs the plug-in's strategy as the agent joins it (through the host example's AgentHost) with
/// the given task variables, collecting the records handed on by the data buffer and the log.
/// </summary>
public sealed class PluginRunner : TextWriter, ILoggerProvider, ILogger
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly BlockingCollection<string> _records = [];
    private readonly ConcurrentQueue<(TimeSpan At, string Text)> _log = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public PluginRunner(object variables)
    {
        var strategy = AgentHost.CreateStrategy(new PluginTaskBootstrap(), new DataBuffer(this),
            logging => logging.AddProvider(this));
        // The round trip through JSON turns an anonymous object or dictionary into JsonElement
        // values. This is the form the host example gets when it reads its JSON file.
        var values = JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(variables))!;
        Task = Task.Run(() => strategy.Run(values, [], Task.FromResult, _cancellation.Token));
    }

    public Task Task { get; }

    public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

    public override void WriteLine(string? value) => _records.Add(value!);

    public string[] Records(int count, int seconds = 20)
    {
        var records = new List<string>();
        // The timeout applies to each record in turn, so a slow stream can take up to count ×
        // seconds. On a timeout, fewer records are returned rather than an error.
        while (records.Count < count && _records.TryTake(out var record, TimeSpan.FromSeconds(seconds)))
        {
            records.Add(record);
        }
        return [.. records];
    }

    /// <summary>
    /// Waits for a log entry, logged after the given time, that contains the text.
    /// </summary>
    public (TimeSpan At, string Text) Logged(string text, TimeSpan after = default, int seconds = 20)
    {
        var deadline = _clock.Elapsed + TimeSpan.FromSeconds(seconds);
        while (_clock.Elapsed < deadline)
        {
            // Entries at or before after are skipped, so a caller can wait for a repeat of text
            // that was already logged.
            foreach (var entry in _log.Where(entry => entry.At > after && entry.Text.Contains(text)))
            {
                return entry;
            }
            Thread.Sleep(50);
        }
        throw new Xunit.Sdk.XunitException($"Not logged: {text}\n{string.Join("\n", _log.Select(entry => entry.Text))}");
    }

    protected override void Dispose(bool disposing)
    {
        _cancellation.Cancel();
        try
        {
            // Failures of the task, such as a refused setting, are swallowed here. Tests that
            // expect them read Task themselves.
            Task.Wait(TimeSpan.FromSeconds(30));
        }
        catch (AggregateException)
        {
        }
    }

    ILogger ILoggerProvider.CreateLogger(string categoryName) => this;

    IDisposable? ILogger.BeginScope<TState>(TState state) => null;

    bool ILogger.IsEnabled(LogLevel logLevel) => true;

    void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter) => _log.Enqueue((_clock.Elapsed, formatter(state, exception)));
}
