using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using PeterO.Cbor;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Tube pool for one node. Idle tubes are reused newest first; a new tube is connected when
    /// none is idle. Before a tube is handed out, the Auth request is written on it if it has not
    /// been yet or was invalidated. Resetting a tube of the current session starts a new session,
    /// which closes the idle tubes and, when recycled, the tubes still in use.
    /// </summary>
    internal class SocketTubePool : ITubePool
    {
        /// <summary>
        /// A tube idle for longer than this is closed by DisposeIdleTubesAsync.
        /// </summary>
        internal static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

        private const int AuthMethodId = 0;
        private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(3);
        private const int DefaultMaxPendingConnections = 10;

        private readonly HostPort _hostPort;
        private readonly RegionEndpoint _region;
        private readonly AWSCredentials _credentials;
        private readonly StreamProvider _streamProvider;
        private readonly IDaxConnector _connector;
        private readonly TimeSpan _connectTimeout;
        private readonly IdleTubeQueue _idleTubes;
        private readonly IDateTimeSource _dateTimeSource;
        private volatile bool _disposed;

        /// <summary>
        /// Standalone pool with the default timeouts and pending-connection limit.
        /// </summary>
        public SocketTubePool(HostPort hostPort, RegionEndpoint region, AWSCredentials credentials, StreamProvider streamProvider)
            : this(hostPort, region, credentials, streamProvider,
                new DaxConnector(new TcpClientTubeFactory(DefaultRequestTimeout, DefaultConnectTimeout), DefaultMaxPendingConnections),
                DefaultConnectTimeout, new IdleTubeQueue(Guid.NewGuid(), null), new DateTimeSource())
        {
        }

        public SocketTubePool(HostPort hostPort, RegionEndpoint region, AWSCredentials credentials, StreamProvider streamProvider,
            IDaxConnector connector, TimeSpan connectTimeout, IdleTubeQueue idleTubes, IDateTimeSource dateTimeSource)
        {
            _hostPort = ArgumentValidator.ValidateNotNull(hostPort, nameof(hostPort));
            _region = ArgumentValidator.ValidateNotNull(region, nameof(region));
            _credentials = ArgumentValidator.ValidateNotNull(credentials, nameof(credentials));
            _streamProvider = streamProvider;
            _connector = ArgumentValidator.ValidateNotNull(connector, nameof(connector));
            _connectTimeout = connectTimeout;
            _idleTubes = ArgumentValidator.ValidateNotNull(idleTubes, nameof(idleTubes));
            _dateTimeSource = ArgumentValidator.ValidateNotNull(dateTimeSource, nameof(dateTimeSource));
        }

        public IClientTube Allocate()
        {
            // Task.Run keeps the connect, whose TLS step may capture a synchronization context,
            // off the calling thread so waiting on it cannot deadlock.
            var tube = TakeIdleTube() ?? Task.Run(() => ConnectAsync(CancellationToken.None)).GetAwaiter().GetResult();
            try
            {
                if (!tube.IsAuthenticated)
                {
                    var frame = EncodeAuth(_credentials.GetCredentials().AccessKey);
                    tube.Stream.Write(frame, 0, frame.Length);
                    tube.Stream.Flush();
                    tube.IsAuthenticated = true;
                }

                return tube;
            }
            catch
            {
                tube.Dispose();
                throw;
            }
        }

        public async Task<IClientTube> AllocateAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var tube = TakeIdleTube() ?? await ConnectAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!tube.IsAuthenticated)
                {
                    var credentials = await _credentials.GetCredentialsAsync().ConfigureAwait(false);
                    var frame = EncodeAuth(credentials.AccessKey);
                    await tube.Stream.WriteAsync(frame, 0, frame.Length, cancellationToken).ConfigureAwait(false);
                    await tube.Stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                    tube.IsAuthenticated = true;
                }

                return tube;
            }
            catch
            {
                tube.Dispose();
                throw;
            }
        }

        public void Recycle(IClientTube tube)
        {
            if (tube != null && !_idleTubes.TryPut(tube, _dateTimeSource.GetDateTimeUtcNow()))
            {
                tube.Dispose();
            }
        }

        public Task RecycleAsync(IClientTube tube, CancellationToken cancellationToken = default(CancellationToken))
        {
            Recycle(tube);
            return Task.CompletedTask;
        }

        public void Reset(IClientTube tube)
        {
            if (tube == null)
            {
                return;
            }

            tube.Dispose();
            DisposeAll(_idleTubes.RenewSession(tube.Session));
        }

        public Task ResetAsync(IClientTube tube, CancellationToken cancellationToken = default(CancellationToken))
        {
            Reset(tube);
            return Task.CompletedTask;
        }

        public Task DisposeIdleTubesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var now = _dateTimeSource.GetDateTimeUtcNow();
            DisposeAll(_idleTubes.TakeIdleSince(now - IdleTimeout, now));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Closes the idle tubes; tubes still in use are closed when they come back.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            DisposeAll(_idleTubes.Close());
        }

        private IClientTube TakeIdleTube()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(SocketTubePool));
            }

            return _idleTubes.TryTake();
        }

        /// <summary>
        /// Connects a tube for the current session within the connect timeout, which also covers
        /// waiting for a free pending-connection slot.
        /// </summary>
        private async Task<IClientTube> ConnectAsync(CancellationToken cancellationToken)
        {
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutSource.CancelAfter(_connectTimeout);
                try
                {
                    return await _connector.ConnectAsync(_hostPort, _idleTubes.Session, _streamProvider, timeoutSource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new ConnectException($"Connecting to {_hostPort} timed out after {(int)_connectTimeout.TotalMilliseconds} ms", e);
                }
            }
        }

        /// <summary>
        /// The Auth request: one CBOR array [0, accessKeyId, region, userAgent]; it gets no reply.
        /// </summary>
        private byte[] EncodeAuth(string accessKeyId)
        {
            return CBORObject.NewArray()
                .Add(AuthMethodId)
                .Add(accessKeyId)
                .Add(_region.SystemName)
                .Add(DaxClient.AgentName)
                .EncodeToBytes();
        }

        private static void DisposeAll(List<IClientTube> tubes)
        {
            foreach (var tube in tubes)
            {
                tube.Dispose();
            }
        }
    }
}
