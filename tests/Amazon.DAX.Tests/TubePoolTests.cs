/*
 * Tests the socket tube pool and its buffered stream against a real loopback listener. The
 * constructor starts a background loop that accepts every connection and queues its server-side
 * stream, and tests take those streams to see exactly what the client wrote. NewPool builds a pool
 * on that port whose idle-time checks read FakeClock, so reaping is tested by moving the clock
 * instead of waiting. Send writes a one-element CBOR array holding a method id, and IsClosed uses
 * such a write to tell whether a tube's connection is gone.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Amazon.DAX.Internal;
using Amazon.Runtime;
using PeterO.Cbor;
using Xunit;

namespace Amazon.DAX.Tests
{
    public class TubePoolTests : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly BlockingCollection<NetworkStream> _accepted = new BlockingCollection<NetworkStream>();
        private readonly FakeClock _clock = new FakeClock();

        public TubePoolTests()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    var stream = client.GetStream();
                    // A 5 s read timeout keeps a test from hanging when the client writes less
                    // than expected.
                    stream.ReadTimeout = 5000;
                    _accepted.Add(stream);
                }
            });
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private SocketTubePool NewPool()
        {
            // The pool connects to the listener's port and reads time from _clock, which the
            // reaping test advances by hand.
            var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            var timeout = TimeSpan.FromSeconds(5);
            return new SocketTubePool(new HostPort(IPAddress.Loopback, port), RegionEndpoint.USWest2,
                new BasicAWSCredentials("AKID", "secret"), null,
                new DaxConnector(new TcpClientTubeFactory(timeout, timeout), 10), timeout,
                new IdleTubeQueue(Guid.NewGuid(), null), _clock);
        }

        private NetworkStream NextServerStream()
        {
            // Waits up to 5 s for the accept loop to queue a connection.
            Assert.True(_accepted.TryTake(out var stream, 5000), "no connection accepted");
            return stream;
        }

        private static void Send(IClientTube tube, int methodId)
        {
            // A one-element CBOR array holding the method id, which the server side reads back to
            // check the order of messages.
            var bytes = CBORObject.NewArray().Add(methodId).EncodeToBytes();
            tube.Stream.Write(bytes, 0, bytes.Length);
            tube.Stream.Flush();
        }

        /// <summary>
        /// Detects a closed tube by trying to send. The exceptions caught cover a disposed stream,
        /// a broken socket and a tube whose Stream is null.
        /// </summary>
        private static bool IsClosed(IClientTube tube)
        {
            try
            {
                Send(tube, 1);
                return false;
            }
            catch (Exception e) when (e is ObjectDisposedException || e is System.IO.IOException || e is NullReferenceException)
            {
                return true;
            }
        }

        [Fact]
        public void RecycledTubeIsReusedAndResetClosesItAndTheIdleTubesOfItsSession()
        {
            using (var pool = NewPool())
            {
                var a = pool.Allocate();
                var b = pool.Allocate();
                Assert.NotSame(a, b);
                pool.Recycle(b);
                // The recycled b comes back from the next Allocate instead of a new connection.
                Assert.Same(b, pool.Allocate());
                pool.Recycle(b);

                // Resetting a closes it and, as the assertions below require, also closes the idle
                // b. Reset(null) must not throw.
                pool.Reset(a);
                pool.Reset(null);

                Assert.True(IsClosed(a));
                Assert.True(IsClosed(b));
                // After the reset, the pool opens a fresh connection.
                var c = pool.Allocate();
                Assert.NotSame(a, c);
                Assert.NotSame(b, c);
                Assert.False(IsClosed(c));
            }
        }

        [Fact]
        public void BufferStreamReadsOnlyTheReplyAfterItsRequestWasFlushed()
        {
            var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                var server = NextServerStream();
                using (var stream = new BufferStream(client.GetStream()))
                {
                    stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    stream.Flush();
                    // Flush pushes the request out, and the server must see all 3 bytes.
                    Assert.Equal(3, server.Read(new byte[3], 0, 3));
                    server.Write(new byte[] { 9, 8 }, 0, 2);
                    // The server closes after a 2-byte reply, so any further read hits end of
                    // stream.
                    server.Close();

                    stream.InitRead();
                    var reply = new byte[2];
                    Assert.Equal(2, stream.Read(reply, 0, 2));
                    Assert.Equal(new byte[] { 9, 8 }, reply);
                    // Reading past the end of the reply raises MalformedResultException instead of
                    // returning a short count.
                    Assert.Throws<MalformedResultException>(() => stream.Read(new byte[3], 0, 3));
                }
            }
        }

        [Fact]
        public async Task AuthIsWrittenBeforeTheFirstRequestAndAgainAfterInvalidateAuth()
        {
            using (var pool = NewPool())
            {
                var tube = await pool.AllocateAsync(CancellationToken.None);
                // The first request on a new tube makes the pool write an auth message ahead of
                // it.
                Send(tube, 1);
                var server = NextServerStream();
                var auth = CBORObject.Read(server);
                // The auth message holds method id 0, then the access key, the region's system
                // name and the agent name.
                Assert.Equal(0, auth[0].AsInt32());
                Assert.Equal("AKID", auth[1].AsString());
                Assert.Equal("us-west-2", auth[2].AsString());
                Assert.Equal(DaxClient.AgentName, auth[3].AsString());
                // Then comes the request itself.
                Assert.Equal(1, CBORObject.Read(server)[0].AsInt32());

                await pool.RecycleAsync(tube, CancellationToken.None);
                // A recycled tube stays authenticated, so request 2 goes out with no auth message
                // ahead of it.
                Assert.Same(tube, pool.Allocate());
                Send(tube, 2);
                Assert.Equal(2, CBORObject.Read(server)[0].AsInt32());

                // InvalidateAuth forces auth to be written again before the next request, even on
                // a reused tube.
                tube.InvalidateAuth();
                pool.Recycle(tube);
                Assert.Same(tube, await pool.AllocateAsync(CancellationToken.None));
                Send(tube, 3);
                Assert.Equal(0, CBORObject.Read(server)[0].AsInt32());
                Assert.Equal(3, CBORObject.Read(server)[0].AsInt32());
            }
        }

        [Fact]
        public async Task OnlyTubesIdleLongerThanTheIdleTimeoutAreReaped()
        {
            using (var pool = NewPool())
            {
                var old = pool.Allocate();
                var recent = pool.Allocate();
                pool.Recycle(old);
                // old went idle first, and recent goes idle one IdleTimeout later. The extra
                // second puts old past the timeout while recent has been idle only 1 s.
                _clock.Now += SocketTubePool.IdleTimeout;
                pool.Recycle(recent);
                _clock.Now += TimeSpan.FromSeconds(1);

                await pool.DisposeIdleTubesAsync(CancellationToken.None);

                // The reap closed old.
                Assert.True(IsClosed(old));
                // recent survived and is handed out again, and the next Allocate opens a new
                // connection instead of returning old.
                Assert.Same(recent, pool.Allocate());
                Assert.NotSame(old, pool.Allocate());
            }
        }

        private class FakeClock : IDateTimeSource
        {
            /// <summary>
            /// Fixed starting time; tests move it by adding to Now.
            /// </summary>
            public DateTime Now = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            public DateTime GetDateTimeUtcNow()
            {
                return Now;
            }
        }
    }
}
