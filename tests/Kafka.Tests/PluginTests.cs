/*
 * Tests the Kafka plug-in against librdkafka's mock cluster. Each test starts a MockBroker,
 * produces messages, and runs the strategy through PluginRunner with task variables. It then
 * checks the records handed on, the offsets committed, the log, or the exception the task ends
 * with. The settings tests name an address that nothing serves, since they check only validation
 * or the logged config. One test calls the private Parse by reflection to check record wrapping on
 * its own.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Agent.Plugins.Kafka;
using Confluent.Kafka;
using Monq.Plugins.Abstractions.Exceptions;

namespace Kafka.Tests;

public class PluginTests
{
    /// <summary>
    /// A fresh GUID group per call means the group starts with no committed offsets. Each public
    /// property of extra is added, or overrides a default, under its own name.
    /// </summary>
    private static Dictionary<string, object> Variables(string brokers, string topic, object? extra = null)
    {
        var variables = new Dictionary<string, object>
        {
            ["StreamKey"] = "stream",
            ["Brokers"] = new[] { brokers },
            ["Topics"] = new[] { topic },
            ["GroupId"] = Guid.NewGuid().ToString(),
        };
        foreach (var property in extra?.GetType().GetProperties() ?? [])
        {
            variables[property.Name] = property.GetValue(extra)!;
        }
        return variables;
    }

    /// <summary>
    /// A consumer in the given group, used to commit or read offsets on that group's behalf.
    /// </summary>
    private static IConsumer<Ignore, string> Group(MockBroker broker, string group)
        => new ConsumerBuilder<Ignore, string>(
            new ConsumerConfig { BootstrapServers = broker.BootstrapServers, GroupId = group }).Build();

    private static long Committed(MockBroker broker, string group, string topic)
    {
        using var consumer = Group(broker, group);
        // Only partition 0 is read, because the tests produce all their messages there.
        return consumer.Committed([new TopicPartition(topic, 0)], TimeSpan.FromSeconds(10))[0].Offset.Value;
    }

    [Fact]
    public void P1_MessagesComeOutOfTheBufferWrappedAsJsonAndTheirOffsetsAreStored()
    {
        using var broker = new MockBroker();
        // The three messages go to offsets 0, 1 and 2 of partition 0.
        broker.Produce("p1", """{"id":1}""", 0);
        // A message with no value, such as a deletion marker on a compacted topic.
        broker.Produce("p1", null!, 0);
        broker.Produce("p1", """{"id":2}""", 0);
        var variables = Variables(broker.BootstrapServers, "p1", new { Labels = new { env = "test" } });
        // With GroupId removed, the offsets are looked up under AgentName, so the test expects the
        // agent name to serve as the group.
        variables.Remove("GroupId");
        variables["AgentName"] = "agent-" + Guid.NewGuid();

        using var plugin = new PluginRunner(variables);

        // Only the two messages with a value come out, each under message with the task's labels.
        Assert.Equal(
            ["""{"message":{"id":1},"labels":{"env":"test"}}""", """{"message":{"id":2},"labels":{"env":"test"}}"""],
            plugin.Records(2));
        // Stored offsets are committed by the client's automatic commit, every 5 s.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // 3 is the offset after the last message, the null one included, so that message is
        // expected to be stored as read even though it gave no record.
        while (Committed(broker, (string)variables["AgentName"], "p1") != 3 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(500);
        }
        Assert.Equal(3, Committed(broker, (string)variables["AgentName"], "p1"));
    }

    [Fact]
    public void P2_RawFormatWrapsTheText()
    {
        using var broker = new MockBroker();
        broker.Produce("p2", "plain text", 0);

        using var plugin = new PluginRunner(Variables(broker.BootstrapServers, "p2", new { Format = "raw" }));

        // Raw format keeps the text as a JSON string under messageRaw.
        Assert.Equal(["""{"messageRaw":"plain text"}"""], plugin.Records(1));
    }

    [Theory]
    [InlineData("Current", true, new[] { "m2" })]
    [InlineData("ForceAll", true, new[] { "m0", "m1", "m2" })]
    [InlineData("MonqAgentContinue", true, new[] { "m2" })]
    [InlineData("MonqAgentContinue", false, new[] { "m3" })]
    public void P3_PullModesChooseWhereReadingStarts(string mode, bool committed, string[] expected)
    {
        using var broker = new MockBroker();
        foreach (var value in new[] { "m0", "m1", "m2" })
        {
            // m0, m1 and m2 land at offsets 0, 1 and 2, so a committed offset of 2 points at m2.
            broker.Produce("p3", $$"""{"v":"{{value}}"}""", 0);
        }
        var variables = Variables(broker.BootstrapServers, "p3", new { PullMode = mode });
        // When committed is true, the group holds offset 2 before the task starts. Current and
        // MonqAgentContinue resume there, and ForceAll reads from 0 regardless.
        if (committed)
        {
            using var consumer = Group(broker, (string)variables["GroupId"]);
            consumer.Commit([new TopicPartitionOffset("p3", 0, 2)]);
        }

        using var plugin = new PluginRunner(variables);
        if (!committed)
        {
            // With no committed offset, MonqAgentContinue is expected to seek to the end. m3 is
            // produced only after that log line, so it is the only record.
            plugin.Logged("Seeking partition [0] of topic 'p3' to End");
            broker.Produce("p3", """{"v":"m3"}""", 0);
        }

        Assert.Equal(expected.Select(value => "{\"message\":{\"v\":\"" + value + "\"}}"), plugin.Records(expected.Length));
        // Nothing more may arrive within 2 s, so the mode did not also read earlier messages.
        Assert.Empty(plugin.Records(1, 2));
    }

    [Theory]
    [InlineData("""{"StreamKey":" "}""", "Stream key is not defined.")]
    [InlineData("""{"Brokers":[]}""", "Parameter 'Brokers' cannot be empty.")]
    [InlineData("""{"Topics":[]}""", "Parameter 'Topics' cannot be empty.")]
    [InlineData("""{"PollIntervalMs":0}""", "Parameter 'PollIntervalMs' cannot be less than or equal zero.")]
    [InlineData("""{"GroupId":null,"AgentName":""}""", "Parameter 'GroupId' cannot be empty.")]
    [InlineData("""{"Topics":["1","2","3","4","5","6","7","8","9","10","11","12","13","14","15","16","17"]}""", "Parameter 'Topics' cannot contain more than 16 items.")]
    [InlineData("""{"Format":"xml"}""", "Parameter 'Format' value 'xml' not supported.")]
    [InlineData("""{"protocol":"SASL_PLAINTEXT","sasl.password":"p"}""", "Parameter 'SaslUsername' cannot be empty.")]
    [InlineData("""{"protocol":"SASL_PLAINTEXT","sasl.username":"u"}""", "Parameter 'SaslPassword' cannot be empty.")]
    public void P4_BadSettingsAreRefusedWithTheirMessage(string settings, string message)
    {
        var variables = Variables("127.0.0.1:9", "p4");
        // Each case overrides one or two defaults. Values come in as JsonElement, and a JSON null
        // stays a null entry. A blank StreamKey counts as undefined, and 17 topics is one more
        // than the limit.
        foreach (var pair in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(settings)!)
        {
            variables[pair.Key] = pair.Value!;
        }

        using var plugin = new PluginRunner(variables);

        // Task.Wait wraps the task's exception in an AggregateException. If the task has not
        // failed within 10 s, Wait returns false and Assert.Throws fails.
        var error = Assert.Throws<AggregateException>(() => plugin.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(message, Assert.IsType<PluginNotConfiguredException>(error.InnerException).Message);
    }

    [Theory]
    [InlineData("protocol", "SASL")]
    [InlineData("sasl.mechanism", "GSSAPI")]
    public void P4_UnknownSecurityNamesAreRefusedByTheirConverter(string name, string value)
    {
        var variables = Variables("127.0.0.1:9", "p4");
        variables[name] = value;

        using var plugin = new PluginRunner(variables);

        var error = Assert.Throws<AggregateException>(() => plugin.Task.Wait(TimeSpan.FromSeconds(10)));
        // These names are expected to be refused by their converter with a NotSupportedException,
        // not turned into PluginNotConfiguredException.
        Assert.Contains("Unknown value: " + value, Assert.IsType<NotSupportedException>(error.InnerException).Message);
    }

    [Fact]
    public void P5_UnreachableBrokersAreRetriedWithADoublingWaitUntilTheyAnswer()
    {
        // Binding to port 0 and stopping at once yields a loopback port that nothing listens on
        // yet.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The broker is not under using because the test disposes it midway to cut it off.
        var broker = new MockBroker();
        broker.Produce("p5", """{"id":5}""", 0);
        using var plugin = new PluginRunner(Variables($"127.0.0.1:{port}", "p5",
            new { BrokersConnectionTimeout = 1, BrokersConnectionRetriesInterval = 1, SessionTimeout = 6 }));

        // With a 1 s connection timeout and a 1 s retry interval, the test expects retry #2 to
        // follow retry #1 by 2–5 s. That is the doubled wait, with room for the attempt itself.
        plugin.Logged("Connection failure");
        var first = plugin.Logged("Connection retry #1").At;
        var second = plugin.Logged("Connection retry #2").At;
        Assert.InRange(second - first, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5));

        // From now on the brokers answer at the address that the task names.
        listener = new TcpListener(IPAddress.Loopback, port);
        // The listener forwards each accepted connection both ways to the mock broker, so the
        // task's address starts to answer.
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                var target = new TcpClient();
                await target.ConnectAsync(IPEndPoint.Parse(broker.BootstrapServers));
                _ = client.GetStream().CopyToAsync(target.GetStream());
                _ = target.GetStream().CopyToAsync(client.GetStream());
            }
        });
        // The retries should then reach the broker and deliver the message.
        Assert.Equal(["{\"message\":{\"id\":5}}"], plugin.Records(1));

        // A consumer error on an empty poll ends consuming (the consumer is let go within the
        // session timeout), and the connection is made anew.
        broker.Dispose();
        // The second Connection failure is looked for only after the consumer error's time, so the
        // first failure cannot match.
        var error = plugin.Logged("Consumer error occurred").At;
        plugin.Logged("Connection failure", error, 30);
        listener.Stop();
    }

    [Fact]
    public void P6_SecurityAndExtraSettingsMapToTheClientAndAreLoggedWithoutSecrets()
    {
        // No connection is needed, since only the config logged because of
        // DebugLibrdkafkaParameters is checked.
        var variables = Variables("127.0.0.1:9", "p6", new
        {
            DebugLibrdkafkaParameters = true,
            ClientId = "explicit",
            ExtraConfig = new Dictionary<string, string>
            {
                ["client.id"] = "from-extra",
                ["fetch.min.bytes"] = "10",
                ["ssl.key.password"] = "key-password",
            },
        });
        // The security settings go in under their client names, in lower case.
        variables["protocol"] = "sasl_ssl";
        variables["sasl.mechanism"] = "scram-sha-256";
        variables["sasl.username"] = "user";
        variables["sasl.password"] = "secret-password";

        using var plugin = new PluginRunner(variables);

        var config = plugin.Logged("Librdkafka config").Text;
        Assert.Contains("[security.protocol] = sasl_ssl", config);
        // The mechanism given in lower case is expected to be logged in upper case.
        Assert.Contains("[sasl.mechanism] = SCRAM-SHA-256", config);
        Assert.Contains("[sasl.username] = user", config);
        // ClientId is expected to win over client.id from ExtraConfig, while other extra keys such
        // as fetch.min.bytes pass through.
        Assert.Contains("[client.id] = explicit", config);
        Assert.Contains("[fetch.min.bytes] = 10", config);
        // Neither the SASL password nor ssl.key.password from ExtraConfig may appear in the logged
        // config.
        Assert.DoesNotContain("password", config);
    }

    [Theory]
    [InlineData("json", false, """{"message":{"a":1}}""")]
    [InlineData("none", true, """{"messageRaw":"{\u0022a\u0022:1}","labels":{"env":"test"}}""")]
    [InlineData("other", true, """{"a":1}""")]
    public void P1_RecordsAreWrappedByFormatWithLabelsWhenSet(string format, bool labelled, string expected)
    {
        // Parse is private and static, and it takes the record bytes, the format name and the
        // labels.
        var parse = typeof(PluginTaskStrategy).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static)!;
        var labels = labelled ? new Dictionary<string, string> { ["env"] = "test" } : [];

        var record = (byte[])parse.Invoke(null, [Encoding.UTF8.GetBytes("""{"a":1}"""), format, labels])!;

        Assert.Equal(expected, Encoding.UTF8.GetString(record));
    }
}
