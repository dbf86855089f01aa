// Does the agent's part for the Kafka plug-in, and no more: loads PluginTaskBootstrap, resolves
// its strategy and runs it with the task variables read from the JSON file named on the command
// line, until Ctrl+C. Records go to standard output, the log to standard error.
using System.Text.Json;
using Agent.Plugins.Kafka;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Exceptions;
using Monq.Plugins.Abstractions.Services;

var variables = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]))!;
using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    cancellation.Cancel();
};

var strategy = AgentHost.CreateStrategy(new PluginTaskBootstrap(), new DataBuffer(Console.Out),
    logging => logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
try
{
    await strategy.Run(variables, [], Task.FromResult, cancellation.Token);
}
catch (OperationCanceledException)
{
}
catch (PluginNotConfiguredException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
return 0;

/// <summary>
/// Joins a plug-in as the agent does: its services beside the agent's data buffer and logger,
/// handed to it through an IProxyServiceProvider.
/// </summary>
public static class AgentHost
{
    public static IPluginTaskCallbackStrategy CreateStrategy(IPluginTaskBootstrap bootstrap, DataBuffer dataBuffer,
        Action<ILoggingBuilder> logging)
    {
        var services = new ServiceCollection()
            .AddLogging(builder => logging(builder.SetMinimumLevel(LogLevel.Debug)))
            .AddSingleton(dataBuffer)
            .AddSingleton<IProxyServiceProvider>(provider => new ProxyServiceProvider(provider));
        bootstrap.RegisterServiceProvider(services, new ConfigurationBuilder().Build());

        var provider = services.BuildServiceProvider();
        return (IPluginTaskCallbackStrategy)provider.GetRequiredService(bootstrap.PluginTask.Type);
    }

    private sealed class ProxyServiceProvider(IServiceProvider services) : IProxyServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetService(serviceType);
    }
}
