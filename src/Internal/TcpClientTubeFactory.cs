using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Opens TCP connections (wrapped by the stream provider, e.g. in TLS) and returns them as
    /// tubes whose read timeout is the configured request timeout.
    /// </summary>
    internal class TcpClientTubeFactory
    {
        private readonly TimeSpan _readTimeout;
        private readonly TimeSpan _connectTimeout;

        /// <summary>
        /// One timeout for both connecting and reading, as used for health checks.
        /// </summary>
        public TcpClientTubeFactory(TimeSpan timeout) : this(timeout, timeout)
        {
        }

        public TcpClientTubeFactory(TimeSpan readTimeout, TimeSpan connectTimeout)
        {
            _readTimeout = readTimeout;
            _connectTimeout = connectTimeout;
        }

        /// <summary>
        /// Connects and sets up the stream within the connect timeout. A failure or timeout
        /// throws ConnectException; cancellation by the caller's token throws
        /// OperationCanceledException.
        /// </summary>
        public async Task<IClientTube> CreateAsync(HostPort hostPort, Guid session, StreamProvider streamProvider, CancellationToken cancellationToken)
        {
            var client = new TcpClient { NoDelay = true };
            Stream stream = null;
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutSource.CancelAfter(_connectTimeout);
                try
                {
                    // Closing the socket is the only way to abort a pending connect or TLS handshake.
                    using (timeoutSource.Token.Register(() => client.Close()))
                    {
                        if (hostPort.IpAddress != null)
                        {
                            await client.ConnectAsync(hostPort.IpAddress, hostPort.Port).ConfigureAwait(false);
                        }
                        else
                        {
                            await client.ConnectAsync(hostPort.HostName, hostPort.Port).ConfigureAwait(false);
                        }

                        var inner = client.GetStream();
                        stream = streamProvider == null
                            ? inner
                            : await streamProvider.createStreamAsync(inner).ConfigureAwait(false);
                    }

                    timeoutSource.Token.ThrowIfCancellationRequested();
                    return new ClientTube(client, stream, session) { ReadTimeout = (int)_readTimeout.TotalMilliseconds };
                }
                catch (Exception e)
                {
                    stream?.Dispose();
                    client.Close();
                    cancellationToken.ThrowIfCancellationRequested();
                    if (timeoutSource.IsCancellationRequested)
                    {
                        throw new ConnectException($"Connecting to {hostPort} timed out after {(int)_connectTimeout.TotalMilliseconds} ms", e);
                    }

                    throw new ConnectException($"Could not connect to {hostPort}: {e.Message}", e);
                }
            }
        }
    }
}
