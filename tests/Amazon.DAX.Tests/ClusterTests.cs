/*
 * Runs ClusterDaxClient against a StandIn cluster that each test creates in its own using block,
 * so no nodes or items are shared between tests. One test stops node 0 after a write and expects
 * reads and later writes to keep working, both with the route manager on and with it off. One
 * checks that disposing the client brings the cluster's open connection count back to 0. One
 * checks that a discovery address family that does not match the cluster is refused while IPV4 is
 * accepted.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Amazon.DAX.Internal;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Xunit;
using static Amazon.DAX.Tests.StandIn;

namespace Amazon.DAX.Tests
{
    /// <summary>
    /// Discovery, failover and closing, each on a stand-in cluster of its own.
    /// </summary>
    public class ClusterTests
    {
        /// <summary>
        /// Put and Get build the same Artist and SongTitle pair on Music, so Get(title) finds what
        /// Put(title) wrote.
        /// </summary>
        private static PutItemRequest Put(string title) => new PutItemRequest { TableName = "Music", Item = Item("Artist", S("Failover"), "SongTitle", S(title)) };

        private static GetItemRequest Get(string title) => new GetItemRequest { TableName = "Music", Key = Item("Artist", S("Failover"), "SongTitle", S(title)) };

        /// <summary>
        /// Runs twice, with RouteManagerEnabled false and then true, so failover is checked both
        /// with and without the route manager.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ReadsAndWritesGoOnThroughTheOtherNodesWhenTheLeaderStops(bool routeManagerEnabled)
        {
            using (var standIn = new StandIn())
            {
                var config = standIn.Config(2);
                config.RouteManagerEnabled = routeManagerEnabled;
                using (var client = new ClusterDaxClient(config))
                {
                    // Written before the stop, so the reads that follow have an item to find.
                    client.PutItem(Put("Before"));

                    standIn.Cluster.StopNode(0);

                    // Ten reads in a row after StopNode(0); each must return the item, so none of
                    // them may depend on the stopped node.
                    for (var i = 0; i < 10; i++)
                    {
                        Assert.NotNull(client.GetItem(Get("Before")).Item);
                    }
                    // A write cut off on the stopped leader may have been applied, so it is reported
                    // rather than retried; the writes after it go to the new leader.
                    var cutOff = Record.Exception(() => client.PutItem(Put("Cut off")));
                    // Success and AmazonDynamoDBException are both accepted; any other exception
                    // fails the test, with its text as the message.
                    Assert.True(cutOff == null || cutOff is AmazonDynamoDBException, cutOff?.ToString());
                    // The async forms are checked after the failover, on an item written after the
                    // cut-off put.
                    await client.PutItemAsync(Put("After"));
                    Assert.NotNull((await client.GetItemAsync(Get("After"))).Item);
                }
            }
        }

        [Fact]
        public void DisposeClosesTheConnectionsOfTheCluster()
        {
            using (var standIn = new StandIn())
            {
                // The nodes other than the one written to are connected in the background.
                void WaitFor(Func<bool> done)
                {
                    // Polls every 50 ms for at most five seconds and returns either way; the
                    // Assert after each call is what fails the test if the condition never holds.
                    var watch = Stopwatch.StartNew();
                    while (!done() && watch.Elapsed < TimeSpan.FromSeconds(5))
                    {
                        Thread.Sleep(50);
                    }
                }

                var client = standIn.NewClient(1);
                client.PutItem(Put("Open"));
                // At least one open connection per port is expected once the background
                // connections are made.
                WaitFor(() => standIn.Cluster.OpenConnections >= standIn.Cluster.Ports.Length);
                Assert.True(standIn.Cluster.OpenConnections >= standIn.Cluster.Ports.Length);

                // Disposed by hand rather than by using, so the connection count can still be read
                // afterwards.
                client.Dispose();

                WaitFor(() => standIn.Cluster.OpenConnections == 0);
                Assert.Equal(0, standIn.Cluster.OpenConnections);

                // Closed first, as the client closes it, then disposed.
                var config = standIn.Config(1);
                // Built directly from Source, DaxConnector and RouterFactory, with Start and Close
                // called through ICluster; the test only needs none of the three calls to throw.
                var cluster = new Cluster(config, new Source(config.ClusterDiscoveryEndpoints, new DnsService()),
                    new DaxConnector(new TcpClientTubeFactory(config.HealthCheckTimeout), int.MaxValue), new RouterFactory());
                ((ICluster)cluster).Start();
                ((ICluster)cluster).Close();
                cluster.Dispose();
            }
        }

        [Fact]
        public void DiscoveryOnlyKeepsNodesOfTheConfiguredAddressFamily()
        {
            using (var standIn = new StandIn())
            {
                // IPV6 is expected to be refused while the client is being built, with an
                // ArgumentException whose message says the setting does not match.
                var error = Assert.Throws<ArgumentException>(() => standIn.NewClient(0, IpDiscovery.IPV6));
                Assert.Contains("IpDiscovery does not match", error.Message);

                using (var client = standIn.NewClient(0, IpDiscovery.IPV4))
                {
                    client.PutItem(Put("IPv4"));
                }
            }
        }
    }
}
