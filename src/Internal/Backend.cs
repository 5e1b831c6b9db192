using System;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// One cluster node as the cluster tracks it: its endpoint, its current client and its health.
    /// Starting and stopping tell the cluster to add or remove the node from the routes; once
    /// MaxConsecutiveErrorCountPerHost I/O errors pile up, the node is marked unhealthy and stopped
    /// until a health check brings it back.
    /// </summary>
    internal class Backend : IExceptionListener
    {
        private readonly IBackendUpdateNotifier _notifier;
        private readonly int _maxErrors;
        private readonly CancellationTokenSource _connectTimer = new CancellationTokenSource();
        private readonly object _lock = new object();
        private ServiceEndpoint _endpoint;
        private int _errorCount;

        public Backend(IBackendUpdateNotifier notifier, ServiceEndpoint endpoint, int maxErrors)
        {
            _notifier = notifier;
            _endpoint = endpoint;
            _maxErrors = maxErrors;
            HostPort = endpoint.IpAddress != null ? new HostPort(endpoint.IpAddress, endpoint.Port) : new HostPort(endpoint.HostName, endpoint.Port);
        }

        public HostPort HostPort { get; }

        public Guid Session { get; set; }

        public bool Healthy { get; set; }

        public bool Active { get; private set; }

        public bool Closed { get; private set; }

        public IDaxClient Client { get; private set; }

        public CancellationToken ConnectTimerToken => _connectTimer.Token;

        public bool IsLeader()
        {
            return _endpoint.HostRole == ServiceEndpoint.Role.Leader;
        }

        public Task<bool> IsLeaderAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(IsLeader());
        }

        /// <summary>
        /// Takes the endpoint of a freshly pulled backend for the same host; true when it differs,
        /// for example after a role change, so the cluster rebuilds its routes.
        /// </summary>
        public bool Update(Backend updated)
        {
            lock (_lock)
            {
                if (_endpoint.Equals(updated._endpoint))
                {
                    return false;
                }
                _endpoint = updated._endpoint;
                return true;
            }
        }

        public Task<bool> UpdateAsync(Backend updated, CancellationToken cancellationToken)
        {
            return Task.FromResult(Update(updated));
        }

        public void ResetErrorCount()
        {
            Interlocked.Exchange(ref _errorCount, 0);
        }

        /// <summary>
        /// Replaces the current client with the new one, disposing the old one, and adds the
        /// backend to the routes.
        /// </summary>
        public async Task StartAsync(IDaxClient client, CancellationToken cancellationToken = default(CancellationToken))
        {
            IDaxClient old;
            lock (_lock)
            {
                old = Client;
                Client = client;
                Active = true;
            }
            old?.Dispose();
            await _notifier.AddBackendAsync(this, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes the backend from the routes, then disposes its client.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            await _notifier.RemoveBackendAsync(this, cancellationToken).ConfigureAwait(false);
            DisposeClient();
        }

        private void Stop()
        {
            _notifier.RemoveBackend(this);
            DisposeClient();
        }

        /// <summary>
        /// Swaps in the replacement only while current is still the backend's client; the old
        /// client is disposed.
        /// </summary>
        public Task<bool> ReplaceClientAsync(IDaxClient current, IDaxClient replacement, CancellationToken cancellationToken)
        {
            lock (_lock)
            {
                if (Closed || !ReferenceEquals(Client, current))
                {
                    return Task.FromResult(false);
                }
                Client = replacement;
            }
            current?.Dispose();
            return Task.FromResult(true);
        }

        public void Close()
        {
            if (MarkClosed())
            {
                Stop();
            }
        }

        public async Task CloseAsync(CancellationToken cancellationToken)
        {
            if (MarkClosed())
            {
                await StopAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public void OnIOException()
        {
            if (CountError())
            {
                Stop();
            }
        }

        public async Task OnIOExceptionAsync()
        {
            if (CountError())
            {
                await StopAsync().ConfigureAwait(false);
            }
        }

        public void OnSuccess()
        {
            ResetErrorCount();
        }

        /// <summary>
        /// True once the error count reaches the limit on a healthy backend, which is then marked
        /// unhealthy.
        /// </summary>
        private bool CountError()
        {
            if (Interlocked.Increment(ref _errorCount) < _maxErrors)
            {
                return false;
            }
            lock (_lock)
            {
                if (!Healthy)
                {
                    return false;
                }
                Healthy = false;
                return true;
            }
        }

        private bool MarkClosed()
        {
            lock (_lock)
            {
                if (Closed)
                {
                    return false;
                }
                Closed = true;
            }
            _connectTimer.Cancel();
            return true;
        }

        private void DisposeClient()
        {
            IDaxClient client;
            lock (_lock)
            {
                client = Client;
                Client = null;
                Active = false;
            }
            client?.Dispose();
        }
    }
}
