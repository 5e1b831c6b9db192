/*
 * Starts a three-node StandInCluster when constructed, and builds ClusterDaxClient instances whose
 * endpoint is one of that cluster's node ports, with credentials and region set. The shared Client
 * is created lazily on first use and disposed together with the cluster. Static helpers build
 * AttributeValue items and print them in a fixed order so tests can compare results as strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using DaxStandIn;

namespace Amazon.DAX.Tests
{
    /// <summary>
    /// A stand-in cluster of three nodes on ephemeral 127.0.0.1 ports, and clients built the way a
    /// caller builds them.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public StandIn()
        {
            Cluster = new StandInCluster(0, 3, null);
            Cluster.Start();
            // Lazy, so a test that only calls NewClient never opens the shared client.
            _client = new Lazy<ClusterDaxClient>(() => NewClient(0));
        }

        private readonly Lazy<ClusterDaxClient> _client;

        public StandInCluster Cluster { get; }

        public ClusterDaxClient Client => _client.Value;

        public ClusterDaxClient NewClient(int discoveryNode, IpDiscovery? ipDiscovery = null)
        {
            return new ClusterDaxClient(Config(discoveryNode, ipDiscovery));
        }

        public DaxClientConfig Config(int discoveryNode, IpDiscovery? ipDiscovery = null)
        {
            // discoveryNode indexes Cluster.Ports, and that node's port becomes the client's
            // endpoint.
            return new DaxClientConfig("dax://127.0.0.1:" + Cluster.Ports[discoveryNode], ipDiscovery)
            {
                AwsCredentials = new BasicAWSCredentials("test-key", "test-secret"),
                RegionEndpoint = RegionEndpoint.USWest2
            };
        }

        public void Dispose()
        {
            // Disposes the shared client only if it was created, so Dispose doesn't build one just
            // to tear it down.
            if (_client.IsValueCreated)
            {
                Client.Dispose();
            }
            Cluster.Dispose();
        }

        public static AttributeValue S(string value) => new AttributeValue { S = value };

        public static AttributeValue N(string value) => new AttributeValue { N = value };

        /// <summary>
        /// Builds an item from name and value pairs.
        /// </summary>
        public static Dictionary<string, AttributeValue> Item(params object[] pairs)
        {
            var item = new Dictionary<string, AttributeValue>();
            // Arguments alternate name then value. An odd count indexes past the end, and a
            // repeated name keeps its last value.
            for (var i = 0; i < pairs.Length; i += 2)
            {
                item[(string)pairs[i]] = (AttributeValue)pairs[i + 1];
            }
            return item;
        }

        public static string Show(Dictionary<string, AttributeValue> item)
        {
            // Keys are sorted ordinally so that equal items always print the same text; a null
            // item prints as "null".
            return item == null ? "null" : string.Join(",", item.OrderBy(e => e.Key, StringComparer.Ordinal).Select(e => e.Key + "=" + Show(e.Value)));
        }

        private static string Show(AttributeValue value)
        {
            if (value.M != null) return "{" + Show(value.M) + "}";
            if (value.L != null) return "[" + string.Join(",", value.L.Select(Show)) + "]";
            // String sets are sorted as well, while lists keep their order.
            if (value.SS != null) return "<" + string.Join(",", value.SS.OrderBy(s => s, StringComparer.Ordinal)) + ">";
            // Falls through S, N and BOOL in that order, and prints NULL when all three are unset.
            return value.S ?? value.N ?? (value.BOOL?.ToString() ?? "NULL");
        }
    }
}
