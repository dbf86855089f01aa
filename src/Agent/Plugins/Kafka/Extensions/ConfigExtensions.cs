/*
 * Builds the comma-separated broker string that the Kafka client takes as its bootstrap servers.
 */
using System.Diagnostics.CodeAnalysis;

namespace Agent.Plugins.Kafka.Extensions
{
    [ExcludeFromCodeCoverage]
    public static class ConfigExtensions
    {
        private const string KafkaBrokerHostSeparator = ",";

        /// <summary>
        /// Drops null and empty entries and removes exact duplicates while keeping first-seen
        /// order, so ["a:9092", "", "a:9092", "b:9092"] becomes "a:9092,b:9092".
        /// </summary>
        public static string ConvertToBrokerListString(this IEnumerable<string> brokerHostList)
            => string.Join(KafkaBrokerHostSeparator,
                brokerHostList
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Distinct()
                    .ToList());
    }
}
