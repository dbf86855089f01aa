/*
 * Registers the Kafka task under the name "Kafka" and the command "kafka", pointing it at
 * PluginTaskStrategy.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Models;
using Agent.Plugins.Kafka.Extensions;

namespace Agent.Plugins.Kafka
{
    public class PluginTaskBootstrap : IPluginTaskBootstrap
    {
        private const string Name = "Kafka";
        private const string Command = "kafka";

        public PluginTask PluginTask { get => new(Name, Command, typeof(PluginTaskStrategy)); }

        #pragma warning disable CA1822
        public void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration)
        {
            // Registered as transient, so each resolution builds a new strategy with its own error
            // bag.
            services.AddTransient<PluginTaskStrategy>();
        }
    }
}
