// Stands in for a Kafka broker, which can't be had here: librdkafka's own mock cluster does the
// broker's work. Prints the bootstrap address, then produces each line of standard input as one
// message to the topic named on the command line, and runs until stopped.
using Confluent.Kafka;

using var broker = new MockBroker();
Console.WriteLine(broker.BootstrapServers);
string? line;
while ((line = Console.ReadLine()) != null)
{
    broker.Produce(args[0], line);
}
Thread.Sleep(Timeout.Infinite);

/// <summary>
/// A one-broker mock cluster, made by a producer with the setting test.mock.num.brokers, that
/// lives as long as this object.
/// </summary>
public sealed class MockBroker : IDisposable
{
    private readonly IProducer<Null, string> _producer =
        new ProducerBuilder<Null, string>(new ProducerConfig(new Dictionary<string, string> { ["test.mock.num.brokers"] = "1" })).Build();

    public MockBroker()
    {
        using var admin = new DependentAdminClientBuilder(_producer.Handle).Build();
        var broker = admin.GetMetadata(TimeSpan.FromSeconds(10)).Brokers[0];
        BootstrapServers = $"{broker.Host}:{broker.Port}";
    }

    public string BootstrapServers { get; }

    public void Produce(string topic, string value, int partition = -1)
        => _producer.Produce(new TopicPartition(topic, partition), new Message<Null, string> { Value = value });

    public void Dispose()
    {
        _producer.Flush();
        _producer.Dispose();
    }
}
