/*
 * Drives each piece of the client's internals directly and in-process: order-preserving decimal
 * encoding, endpoint parsing, backoff, caching, health tracking, routing, the leader-change gate,
 * expression encoding and the retry rules. Only the encryption test opens a loopback socket. The
 * nested probe classes open the protected retry checks of the read and write handlers. FailingPool
 * and OneNodeCluster let the retry counts be read from allocation attempts without any server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Amazon.DAX.Internal;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using PeterO.Cbor;
using Xunit;

namespace Amazon.DAX.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Encodes a decimal string through LexDecimal into a fresh buffer. With ascending false it
        /// asks for the order-reversing form, so the order test expects every byte comparison to
        /// flip.
        /// </summary>
        private static byte[] Lex(string number, bool ascending = true)
        {
            var stream = new MemoryStream();
            LexDecimal.EncodeStringNumber(number, stream, ascending);
            return stream.ToArray();
        }

        /// <summary>
        /// Unsigned lexicographic comparison: the first differing byte decides, with bytes compared
        /// as 0..255. When one array is a prefix of the other, the shorter sorts first, e.g. {1,2}
        /// &lt; {1,2,0}.
        /// </summary>
        private static int CompareBytes(byte[] a, byte[] b)
        {
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            }
            return a.Length.CompareTo(b.Length);
        }

        [Fact]
        public void LexDecimalKeepsNumericOrderAndRoundTrips()
        {
            // The numbers are listed in ascending numeric order across negatives, zero, fractions
            // and an exponent form, so each neighbouring pair checks that byte order matches
            // numeric order. The pair 12 and 120 checks that a shared digit prefix still sorts by
            // magnitude.
            var numbers = new[] { "-1000.5", "-3", "-0.25", "0", "0.001", "7", "12", "120", "1e20" };
            var encoded = numbers.Select(n => Lex(n)).ToList();
            for (int i = 1; i < encoded.Count; i++)
            {
                Assert.True(CompareBytes(encoded[i - 1], encoded[i]) < 0, numbers[i - 1] + " < " + numbers[i]);
                // With ascending false, every neighbouring pair must compare the other way round.
                Assert.True(CompareBytes(Lex(numbers[i - 1], false), Lex(numbers[i], false)) > 0);
            }
            // Compared as decimals rather than as strings, so the test accepts any spelling of the
            // same value.
            Assert.Equal(decimal.Parse("-1000.5"), decimal.Parse(LexDecimal.DecodeToString(encoded[0])));
            // encoded[7] is the encoding of "120".
            Assert.Equal(120m, decimal.Parse(LexDecimal.DecodeToString(encoded[7])));
        }

        [Fact]
        public void HostPortParsesSchemesAndDefaultPorts()
        {
            var plain = HostPort.parseHostPort("127.0.0.1:8222");
            // A bare host:port gets the dax scheme.
            Assert.Equal(("dax", "127.0.0.1", 8222), (plain.Scheme, plain.HostName, plain.Port));
            // daxs without a port defaults to 9111.
            Assert.Equal(9111, HostPort.parseHostPort("daxs://cluster.example").Port);
            // Any other scheme, and a name with neither scheme nor port, is rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => HostPort.parseHostPort("http://host:80"));
            Assert.Throws<ArgumentException>(() => HostPort.parseHostPort("hostonly"));
        }

        [Fact]
        public void EqualJitterBackoffStaysWithinItsBounds()
        {
            // Repeated because the delay is random, and every draw must land inside the bounds.
            for (int i = 0; i < 50; i++)
            {
                int delay = DaxRetryUtils.GetEqualJitterBackoffDelay(2);
                // For attempt 2 the delay must lie in 140..280 ms, where the lower end is half the
                // upper. At attempt 40 the bounds are 10000..20000, which shows the growth has
                // reached a ceiling.
                Assert.InRange(delay, 140, 280);
                Assert.InRange(DaxRetryUtils.GetEqualJitterBackoffDelay(40), 10000, 20000);
            }
        }

        [Fact]
        public void CacheLoadsOnceUntilItsTimeToLiveOrItsEntryLimit()
        {
            var loads = new List<string>();
            // The loader records every key it is asked to load. The cache holds at most 2 entries
            // and keeps each for 200 ms.
            var cache = new SimpleCache<string, string>(key => { loads.Add(key); return key.ToUpper(); }, null, 2, TimeSpan.FromMilliseconds(200));

            Assert.Equal("A", cache.Get("a"));
            // The second read of "a" is served from the cache, so loads gets no new entry.
            Assert.Equal("A", cache.Get("a"));
            cache.Get("b");
            // Loading "c" as a third key goes over the limit of 2, and the next read of "a" loads
            // again, so the test expects "a" to have been dropped.
            cache.Get("c");
            cache.Get("a");
            // Sleeping past the 200 ms time to live makes the last read of "a" reload.
            Thread.Sleep(300);
            cache.Get("a");

            // Five loads in all: a, b, c, then a after the entry limit, then a after expiry.
            Assert.Equal(new[] { "a", "b", "c", "a", "a" }, loads);
        }

        [Fact]
        public async Task HealthHandlersRunOnceAtTheThresholdAndOnRecovery()
        {
            // Threshold of 3 consecutive read failures.
            var health = new HealthStatus(3);
            var failures = 0;
            var recoveries = 0;

            health.OnReadFailure(() => failures++);
            health.OnReadFailure(() => failures++);
            // A success clears the failure streak, so the two failures before it don't count
            // toward the threshold.
            health.OnReadSuccess();
            health.OnReadFailure(() => failures++);
            health.OnReadFailure(() => failures++);
            Assert.Equal(0, failures);
            // This is the third consecutive failure, which runs the handler once; the fourth
            // failure must not run it again.
            health.OnReadFailure(() => failures++);
            health.OnReadFailure(() => failures++);
            Assert.Equal(1, failures);

            // Only the first health-check success after the threshold runs the recovery handler;
            // the second finds nothing to recover.
            await health.OnHealthCheckSuccessAsync(() => { recoveries++; return Task.CompletedTask; });
            await health.OnHealthCheckSuccessAsync(() => { recoveries++; return Task.CompletedTask; });
            Assert.Equal(1, recoveries);
        }

        [Fact]
        public void RandomRouterAvoidsThePreviousValueAndWritesOnlyToLeaders()
        {
            var values = new[] { "leader", "replica1", "replica2" };
            var router = new RandomRouter<string>(values, 1);

            for (var i = 0; i < 100; i++)
            {
                // The previous value cycles through all three values, including "leader" itself.
                var previous = values[i % 3];
                // Next never returns the value passed as previous.
                Assert.NotEqual(previous, router.Next(previous));
                // NextLeader returns "leader" even when "leader" was the previous value.
                Assert.Equal("leader", router.NextLeader(previous));
            }
            // With a single value, NextLeader returns it even though it equals previous.
            Assert.Equal("only", new RandomRouter<string>(new[] { "only" }, 0).NextLeader("only"));
        }

        [Fact]
        public void HealthGateStartsOneRefreshPerThresholdAndWaitsAtMostItsWindow()
        {
            var gate = new ClusterHealthGate(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(1));
            // Records session 5 as the current leader.
            gate.SetNewLeader(5);
            var refreshes = 0;

            // Waiting on session 5 runs the refresh, which installs session 7, so the wait ends
            // and LeaderSessionId becomes 7.
            gate.WaitForNewLeader(() => { refreshes++; gate.SetNewLeader(7); }, 5);
            Assert.Equal(7, gate.LeaderSessionId);

            var watch = Stopwatch.StartNew();
            // A second wait soon after must not start another refresh, because refreshes stays 1.
            // With no new leader, it returns after about the 1 s window, hence 900..5000 ms.
            gate.WaitForNewLeader(() => refreshes++, 7);
            Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);
            Assert.Equal(1, refreshes);
        }

        [Fact]
        public async Task HealthGateWaitsNoLongerThanItsWindowAndEndsBothWaitsOnARepeatedLeader()
        {
            var gate = new ClusterHealthGate(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(1));
            gate.SetNewLeader(5);
            var watch = Stopwatch.StartNew();
            // Setting session 0 at 700 ms does not end the wait early. The test expects the wait
            // to run out the 1 s window, taking at most 1400 ms.
            gate.WaitForNewLeader(() => { Thread.Sleep(700); gate.SetNewLeader(0); }, 5);
            Assert.InRange(watch.ElapsedMilliseconds, 900, 1400);

            gate = new ClusterHealthGate(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(3));
            gate.SetNewLeader(5);
            watch.Restart();
            // With a 3 s window, a refresh that reports the same session 5 again still ends the
            // async wait, well before the window runs out.
            await gate.WaitForNewLeaderAsync(async () => { await Task.Delay(100); gate.SetNewLeader(5); }, 5, CancellationToken.None);
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2500);
        }

        [Fact]
        public void ConditionsBindNotThenAndThenOrAndRejectTrailingText()
        {
            // :v binds to the number 1, which shows up as ["value",1] in the encoded tree.
            var values = new Dictionary<string, AttributeValue> { [":v"] = new AttributeValue { N = "1" } };

            // Checks precedence: NOT binds tightest, then AND, then OR. The expression therefore
            // parses as ((NOT a = :v) AND b.c[2] < :v) OR size(d) > :v.
            var node = ExpressionEncoder.Encode(ExpressionType.Condition, "NOT a = :v AND b.c[2] < :v OR size(d) > :v", null, values);

            // Spaces are stripped so that only the tree's shape and values are compared. A path
            // lists its parts in order, and the list index 2 is kept as its own element after "c".
            Assert.Equal("[\"or\",[\"and\",[\"not\",[\"=\",[\"path\",\"a\"],[\"value\",1]]],[\"<\",[\"path\",\"b\",\"c\",3324(2)],[\"value\",1]]],[\">\",[\"size\",[\"path\",\"d\"]],[\"value\",1]]]",
                node.ToString().Replace(" ", ""));
            // A complete condition followed by a leftover token is rejected, and the message names
            // that token.
            var error = Assert.Throws<ArgumentException>(() => ExpressionEncoder.Encode(ExpressionType.Condition, "a = :v b", null, values));
            Assert.Contains("token: \"b\"", error.Message);
            // Projections reject trailing text as well.
            Assert.Throws<ArgumentException>(() => ExpressionEncoder.Encode(ExpressionType.Projection, "a, b @", null, null));
        }

        [Fact]
        public void ReadsAreTriedReadRetryCountPlusOneTimesAndWritesWriteRetryCountPlusOne()
        {
            var pool = new FailingPool();
            // Read retries are 2 and write retries 0, so a read makes 3 attempts and a write makes
            // 1.
            var cluster = new OneNodeCluster(new DaxClient(pool, null, 1, false), readRetries: 2, writeRetries: 0);
            using (var client = new ClusterDaxClient(cluster))
            {
                var read = Assert.Throws<AmazonDynamoDBException>(() => client.GetItem(new GetItemRequest { TableName = "t", Key = new Dictionary<string, AttributeValue>() }));
                // Once every attempt has failed, the client reports the cluster endpoint as
                // unreachable.
                Assert.StartsWith("Unable to call cluster endpoint", read.Message);
                Assert.Equal(3, pool.Allocations);

                Assert.Throws<AmazonDynamoDBException>(() => client.PutItem(new PutItemRequest { TableName = "t", Item = new Dictionary<string, AttributeValue>() }));
                // Allocations goes from 3 to 4, so the write is tried once with no retry.
                Assert.Equal(4, pool.Allocations);
            }
        }

        [Fact]
        public void WritesWhoseOutcomeIsUnknownAreNotRetriedButReadsAre()
        {
            var read = new ReadProbe();
            var write = new WriteProbe();
            // A reply cut short on the socket: for a write, it is unknown whether the server
            // applied it.
            var cutOff = new MalformedResultException("Not enough data received on the socket.");
            var throttled = new DaxServiceException("slow down", null, ErrorCodes.ThrottlingException.ToString(), HttpStatusCode.BadRequest, new int[0], false, false);
            var invalid = new ClientValidationException("bad key");

            Assert.True(read.IsRetryable(cutOff));
            // Reads retry a cut-off reply, but writes do not, and a write reports it as failed
            // without negative acknowledgement.
            Assert.False(write.IsRetryable(cutOff));
            Assert.Equal("Write operation failed without negative acknowledgement", write.Translate(cutOff).Message);
            // A throttling error from the service is retryable even for writes.
            Assert.True(write.IsRetryable(throttled));
            // Client-side validation failures are not retried, and they come back as a service
            // exception with code ValidationException.
            Assert.False(read.IsRetryable(invalid));
            Assert.Equal("ValidationException", ((AmazonServiceException)read.Translate(invalid)).ErrorCode);
        }

        [Fact]
        public async Task EncryptedEndpointsHandshakeThroughTheStreamProvider()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The accept is started before connecting so that the connection has a peer.
            var accepted = listener.AcceptTcpClientAsync();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var factory = new TcpClientTubeFactory(TimeSpan.FromSeconds(5));
            // A daxs endpoint. Its StreamProvider is handed to the factory, so connecting includes
            // the encryption handshake.
            var config = new DaxClientConfig("daxs://127.0.0.1:" + port, true);

            var connecting = factory.CreateAsync(new HostPort(IPAddress.Loopback, port), Guid.NewGuid(), config.StreamProvider, CancellationToken.None);
            (await accepted).Close();

            // The failure surfaces as a ConnectException that wraps an AmazonClientException.
            var error = await Assert.ThrowsAsync<ConnectException>(() => connecting);
            Assert.IsAssignableFrom<AmazonClientException>(error.InnerException);
            listener.Stop();
        }

        /// <summary>
        /// Exposes the retry rules of the read handler.
        /// </summary>
        private class ReadProbe : RetryHandler
        {
            /// <summary>
            /// No next handler is given; the probe only calls the retry checks.
            /// </summary>
            public ReadProbe() : base(null)
            {
            }

            /// <summary>
            /// Makes the protected Retryable check callable from the tests.
            /// </summary>
            public bool IsRetryable(Exception ex) => Retryable(ex);

            public Exception Translate(Exception ex) => TranslateException(ex);
        }

        /// <summary>
        /// Exposes the retry rules of the write handler.
        /// </summary>
        private class WriteProbe : WriteOperationRetryHandler
        {
            public WriteProbe() : base(null)
            {
            }

            public bool IsRetryable(Exception ex) => Retryable(ex);

            public Exception Translate(Exception ex) => TranslateException(ex);
        }

        /// <summary>
        /// A pool whose node cannot be reached; it counts the attempts.
        /// </summary>
        private class FailingPool : ITubePool
        {
            /// <summary>
            /// Counts calls to Allocate, including those made through AllocateAsync.
            /// </summary>
            public int Allocations;

            public IClientTube Allocate()
            {
                Allocations++;
                // Every attempt fails as a refused connection, so each try costs exactly one
                // allocation.
                throw new IOException("connection refused");
            }

            /// <summary>
            /// Allocate runs before Task.FromResult, so the exception is thrown from the call
            /// itself rather than returned as a faulted task.
            /// </summary>
            public Task<IClientTube> AllocateAsync(CancellationToken cancellationToken = default(CancellationToken)) => Task.FromResult(Allocate());

            public void Recycle(IClientTube tube)
            {
            }

            public Task RecycleAsync(IClientTube tube, CancellationToken cancellationToken = default(CancellationToken)) => Task.CompletedTask;

            public void Reset(IClientTube tube)
            {
            }

            public Task ResetAsync(IClientTube tube, CancellationToken cancellationToken = default(CancellationToken)) => Task.CompletedTask;

            public Task DisposeIdleTubesAsync(CancellationToken cancellationToken = default(CancellationToken)) => Task.CompletedTask;

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// A cluster of one node that is both leader and replica.
        /// </summary>
        private class OneNodeCluster : ICluster
        {
            private readonly IDaxClient _client;

            public OneNodeCluster(IDaxClient client, int readRetries, int writeRetries)
            {
                _client = client;
                // The config carries only the retry counts, credentials and region.
                ClientConfig = new DaxClientConfig
                {
                    ReadRetryCount = readRetries,
                    WriteRetryCount = writeRetries,
                    AwsCredentials = new BasicAWSCredentials("test-key", "test-secret"),
                    RegionEndpoint = RegionEndpoint.USWest2
                };
            }

            public long LeaderSessionId => 1;

            public DaxClientConfig ClientConfig { get; }

            public IRouteManager RouteManager { get; } = new LegacyRouteManager(new RouterFactory());

            public void Start()
            {
            }

            public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public void Close()
            {
            }

            /// <summary>
            /// The same client answers every replica and leader request, so every retry reaches the
            /// failing pool.
            /// </summary>
            public IDaxClient GetNextReplica(IDaxClient client) => _client;

            public IDaxClient GetNextLeader(IDaxClient client) => _client;

            /// <summary>
            /// Returns at once, so any recovery wait between retries costs no time.
            /// </summary>
            public void WaitForRecovery(long leaderSessionId)
            {
            }

            public Task WaitForRecoveryAsync(long leaderSessionId, CancellationToken cancellationToken) => Task.CompletedTask;

            public int GetTotalBackendCount() => 1;
        }
    }
}
