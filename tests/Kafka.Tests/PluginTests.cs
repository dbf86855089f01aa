using Confluent.Kafka;
using Monq.Plugins.Abstractions.Exceptions;

namespace Kafka.Tests;

public class PluginTests
{
    private static object Task(MockBroker broker, string topic, object? extra = null)
    {
        var variables = new Dictionary<string, object>
        {
            ["StreamKey"] = "stream",
            ["Brokers"] = new[] { broker.BootstrapServers },
            ["Topics"] = new[] { topic },
            ["GroupId"] = Guid.NewGuid().ToString(),
        };
        foreach (var property in extra?.GetType().GetProperties() ?? [])
        {
            variables[property.Name] = property.GetValue(extra)!;
        }
        return variables;
    }

    [Fact]
    public void P1_MessagesComeOutOfTheBufferWrappedAsJson()
    {
        using var broker = new MockBroker();
        broker.Produce("p1", """{"id":1}""", 0);
        broker.Produce("p1", """{"id":2}""", 0);

        using (var plugin = new PluginRunner(Task(broker, "p1", new { Labels = new { env = "test" } })))
        {
            Assert.Equal(
                ["""{"message":{"id":1},"labels":{"env":"test"}}""", """{"message":{"id":2},"labels":{"env":"test"}}"""],
                plugin.Records(2));
        }
    }
}
