using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.Runtime.Credentials;
using Amazon.Runtime.Internal.Util;
using Amazon.DAX.Utils;
using System.Net;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Owns cluster membership: pulls endpoints from the source, health-checks each backend on its
    /// own loop, and publishes an immutable router that callers read without locking. The routes
    /// lock guards _closed and router rebuilds, while the refresh lock guards only the refresh
    /// throttle.
    /// </summary>
    internal sealed class Cluster : ICluster, ISourceCluster, IBackendUpdateNotifier, IDisposable
    {
        private static readonly Logger Logger = Logger.GetLogger(typeof(Cluster));
        /// <summary>
        /// Both the first run and the repeat period of the idle reaper use this delay.
        /// </summary>
        private readonly TimeSpan IdleConnectionReapDelay = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Volatile so request threads see each newly built router without taking the routes lock.
        /// Null means there are no routes, and GetRouter throws in that case.
        /// </summary>
        private volatile IRouter<IDaxClient> _router;
        private readonly ClusterHealthGate _clusterHealthGate;
        private readonly SemaphoreSlim _refreshSem = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _routeSem = new SemaphoreSlim(1, 1);
        private readonly AutoResetEvent _routesWaitEvent = new AutoResetEvent(false);
        // cancellation token to stop the refresh job or any other background jobs
        private readonly CancellationTokenSource _refreshTokenSource = new CancellationTokenSource();
        private readonly ISource _source;
        private readonly IRouterFactory _routerFactory;
        /// <summary>
        /// Used as a concurrent set of healthy backends. The value is always true and only key
        /// membership matters.
        /// </summary>
        private readonly ConcurrentDictionary<Backend, bool> _aliveBackends = new ConcurrentDictionary<Backend, bool>();
        /// <summary>
        /// Keyed by HostPort.ToString(), which must match the key that ToDictionary uses and the
        /// lookups in UpdateEndpointsAsync and OnHealthCheckAsync.
        /// </summary>
        private readonly ConcurrentDictionary<string, Backend> _backends = new ConcurrentDictionary<string, Backend>();
        /// <summary>
        /// Holds the pool behind each client the cluster creates so the reaper can reach it. An
        /// entry is removed when its backend drops out of the alive set.
        /// </summary>
        private readonly ConcurrentDictionary<IDaxClient, ITubePool> _tubePools = new ConcurrentDictionary<IDaxClient, ITubePool>();
        private ISet<ServiceEndpoint> _existingEndpoints;
        private bool _closed;
        private DateTime _lastUpdate;
        private Timer _reapTimer;
        private readonly DaxClientConfig _clientConfig;
        private readonly IDaxConnector _healthCheckConnector;

        DaxClientConfig ICluster.ClientConfig { get { return _clientConfig; } }

        // Represents leader session id of the cluster.
        // This is updated by PingEndpoints API and used for cluster health gating to ensure requests are only
        // made to the leader obtained from PingEndpoints API calls.
        long ICluster.LeaderSessionId => _clusterHealthGate.LeaderSessionId;

        public Cluster(DaxClientConfig clientConfig, ISource source, IDaxConnector daxConnector, IRouterFactory routerFactory)
        {
            // Fills missing credentials and region from the SDK defaults before anything copies
            // the config, so every pool created later sees them.
            clientConfig.AwsCredentials = clientConfig.AwsCredentials ?? DefaultAWSCredentialsIdentityResolver.GetCredentials(null);
            clientConfig.RegionEndpoint = clientConfig.RegionEndpoint ?? FallbackRegionFactory.GetRegionEndpoint();
            _clientConfig = clientConfig;
            _clusterHealthGate = new ClusterHealthGate(clientConfig.ClusterUpdateThresholdTime, clientConfig.MaxRetryDelayTime);
            _source = source;
            // The source gets a back-reference to this cluster before any refresh can call Pull on
            // it.
            _source.Cluster = this;
            _source.DaxClientConfig = clientConfig;
            _healthCheckConnector = daxConnector;

            // Initialize lastUpdate to be far back enough that the first refresh will succeed
            _lastUpdate = DateTime.UtcNow - (clientConfig.ClusterUpdateThresholdTime + TimeSpan.FromTicks(1));
            _routerFactory = routerFactory;
        }

        /// <summary>
        /// Takes the routes lock so Start cannot run alongside Close. The first refresh runs
        /// synchronously, and the background loop starts even if that refresh fails. Waiting for
        /// routes happens after the lock is released, because RebuildRoutes needs the same lock to
        /// publish a router.
        /// </summary>
        void ICluster.Start()
        {
            var expectedHealthyCount = 1; // At least 1 for Refresh.
            _routeSem.Wait();
            try
            {
                if (_closed)
                {
                    throw new AmazonClientException("Could not start a cluster that is already closed.");
                }

                // Reap idle connections
                _reapTimer = new Timer(async args =>
                {
                    await ReapIdleConnections().ConfigureAwait(false);
                },
                state: null,
                dueTime: IdleConnectionReapDelay,
                period: IdleConnectionReapDelay);

                // Refresh once before the scheduled cluster refresh job starts. Note that the Refresh will also call UpdateEndpoints.
                try
                {
                    // Not forced, so it is skipped if a refresh ran within
                    // ClusterUpdateThresholdTime.
                    Refresh(force: false);
                }
                catch (DaxServiceException e) when
                (e.CodeSequence != null 
                    && e.CodeSequence.Length >= 3 
                    && e.CodeSequence[1] == 23 
                    && e.CodeSequence[2] == 31)
                {
                    // DAX server is unable to authenticate the request due to security token timeouts.
                    // Let the thread continue without refreshing cluster, the background refresh thread will take care of client health.
                    Logger.InfoFormat("Authentication exception while starting the cluster: {0}", e);
                    // An authentication failure skips the blocking wait for routes, and Start
                    // returns without a usable router. Any other exception from Refresh still
                    // propagates, but only after the background job has been scheduled in the
                    // finally block.
                    expectedHealthyCount = 0;
                }
                finally
                {
                    // Runs on success and failure alike, so the cluster keeps trying to refresh
                    // even when the first pull threw.
                    RefreshJobAsync(_refreshTokenSource.Token);
                }
            }
            finally
            {
                _routeSem.Release();
            }

            if (expectedHealthyCount > 0)
            {
                // Wait for the routes to be built. Use the client config settings to calculate timeout.
                WaitForRoutes(expectedHealthyCount, 1);
                // Log for confirmation.
                Logger.InfoFormat("Connected to cluster endpoints: {0}", _aliveBackends);
            }
        }

        /// <summary>
        /// Fire-and-forget loop. The jittered interval is computed once, so this client keeps the
        /// same period for its lifetime. Cancellation makes Task.Delay throw, which ends the task
        /// and leaves the exception unobserved.
        /// </summary>
        private void RefreshJobAsync(CancellationToken cancellationToken)
        {
            var refreshInterval = JitterInterval(_clientConfig.ClusterUpdateInterval);

            Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Forced, so the threshold throttle never suppresses the scheduled
                        // refresh.
                        await RefreshAsync(force: true).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Caught exception during cluster refresh: {0}", e.Message);
                    }
                    await Task.Delay(refreshInterval, cancellationToken).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Idempotent because _closed is checked under the routes lock. Backends are closed outside
        /// the lock, since closing them may call back into this cluster.
        /// </summary>
        void ICluster.Close()
        {
            _routeSem.Wait();
            try
            {
                if (_closed)
                {
                    return;
                }
                _closed = true;
                // This throws NullReferenceException if Close runs without a prior Start, because
                // _reapTimer is only assigned in Start.
                _reapTimer.Dispose();
                _refreshTokenSource.Cancel();
                _refreshTokenSource.Dispose();
            }
            finally
            {
                _routeSem.Release();
            }

            foreach (var backend in _backends.Values)
            {
                backend.CloseAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            }

            _tubePools.Clear();
            _backends.Clear();
            _aliveBackends.Clear();
            _router = null;
        }

        IDaxClient ICluster.GetNextReplica(IDaxClient client)
        {
            var router = this.GetRouter();
            return router.Next(client);
        }

        IDaxClient ICluster.GetNextLeader(IDaxClient client)
        {
            var router = this.GetRouter();
            return router.NextLeader(client);
        }

        /// <summary>
        /// Blocks the caller for up to MaxRetryDelayTime while a forced refresh looks for a leader
        /// other than leaderSessionId.
        /// </summary>
        void ICluster.WaitForRecovery(long leaderSessionId)
        {
            _clusterHealthGate.WaitForNewLeader(
                async () => await RefreshAsync(true).ConfigureAwait(false),
                leaderSessionId);
        }

        void IBackendUpdateNotifier.AddBackend(Backend backend)
        {
            AddBackendCoreAsync(backend, sync: true).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        Task IBackendUpdateNotifier.AddBackendAsync(Backend backend)
        {
            return AddBackendCoreAsync(backend, sync: false);
        }

        /// <summary>
        /// AddOrUpdate returns the stored value, which is always true, so the routes are rebuilt on
        /// every call, including for a backend that was already alive.
        /// </summary>
        private async Task AddBackendCoreAsync(Backend backend, bool sync)
        {
            var added = _aliveBackends.AddOrUpdate(backend, true, (b, v) => true);
            if (added)
            {
                if (sync)
                {
                    RebuildRoutes();
                }
                else
                {
                    await RebuildRoutesAsync().ConfigureAwait(false);
                }
            }
        }

        void IBackendUpdateNotifier.RemoveBackend(Backend backend)
        {
            RemoveBackendCoreAsync(backend, sync: true).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        Task IBackendUpdateNotifier.RemoveBackendAsync(Backend backend)
        {
            return RemoveBackendCoreAsync(backend, sync: false);
        }

        private async Task RemoveBackendCoreAsync(Backend backend, bool sync)
        {
            bool found;
            // Routes are rebuilt only when the backend was actually in the alive set. Dropping its
            // pool stops the reaper from touching that pool.
            if (_aliveBackends.TryRemove(backend, out found))
            {
                if (backend.Client != null)
                {
                    ITubePool pool;
                    _tubePools.TryRemove(backend.Client, out pool);
                }
                if (sync)
                {
                    RebuildRoutes();
                }
                else
                {
                    await RebuildRoutesAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Reconciles _backends with the latest endpoint set: matching keys are updated, new ones
        /// get a fresh session and a health-check loop, and missing ones are removed and closed.
        /// Finally the leader session id is pushed to the health gate.
        /// </summary>
        private async Task UpdateEndpointsAsync(ISet<ServiceEndpoint> latestEndpoints)
        {
            // Check if there's any change in endpoints
            if (_existingEndpoints != null && _existingEndpoints.SetEquals(latestEndpoints))
            {
                // Early abort if there is no change.
                return;
            }
            _existingEndpoints = latestEndpoints;

            var backends = _backends;
            var changes = false;

            // Add new and update backends
            var newBackends = ToDictionary(latestEndpoints);
            foreach (var backendPair in newBackends)
            {
                Backend existingBackend;
                if (backends.TryGetValue(backendPair.Key, out existingBackend))
                {
                    var update = await existingBackend.UpdateAsync(backendPair.Value).ConfigureAwait(false);
                    changes |= update;
                }
                else
                {
                    // A new session is set before the backend is published. Health-check results
                    // are tagged with it, so results from an older session are ignored.
                    backendPair.Value.Session = Guid.NewGuid();
                    // If TryAdd loses a race to another adder, that instance never gets a
                    // health-check loop of its own.
                    if (backends.TryAdd(backendPair.Key, backendPair.Value))
                    {
                        Connect(backendPair.Value);
                    }
                }
            }

            // Rebuild routes if needed
            if (changes)
            {
                // Only updates to existing backends trigger a rebuild here. Newly added backends
                // join the routes later, when their first successful health check calls
                // AddBackend.
                await RebuildRoutesAsync().ConfigureAwait(false);
            }

            // Remove old backends
            var expiredBackends = backends.Where(backendPair => !(newBackends.ContainsKey(backendPair.Key))).Select(backendPair => backendPair.Value).ToList();
            foreach (var expiredBackend in expiredBackends)
            {
                Backend b;
                // The key must equal the one ToDictionary produced, which is HostPort.ToString().
                backends.TryRemove(expiredBackend.HostPort.ToString(), out b);
                await expiredBackend.CloseAsync().ConfigureAwait(false);
            }

            // Update leader session id for cluster health gating.
            foreach (var endpoint in latestEndpoints)
            {
                // Only the first leader found in the set is used. If the set has no leader, the
                // gate is left unchanged.
                if (endpoint.HostRole == ServiceEndpoint.Role.Leader)
                {
                    _clusterHealthGate.SetNewLeader(endpoint.LeaderSessionId);
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a standalone client for the source, for example to reach a seed host. Its pool is
        /// not stored in _tubePools, so the reaper never visits it.
        /// </summary>
        IDaxClient ISourceCluster.CreateClient(IPAddress ipAddress, int port)
        {
            var tubePool = CreateTubePool(new HostPort(ipAddress, port), Guid.NewGuid(), null);
            return new DaxClient(tubePool, null);
        }

        /// <summary>
        /// Spreads refresh times across clients. For example, a 60s interval gives a range of 15s,
        /// so the result falls within 45s to 75s; the upper bound is exclusive in Random.Next.
        /// </summary>
        private TimeSpan JitterInterval(TimeSpan clusterUpdateInterval)
        {
            var intervalTicks = clusterUpdateInterval.Ticks;
            // generate a random in [-interval / 4, interval / 4]
            var range = (int)(intervalTicks >> 2);
            var random = ThreadStaticRandom.GetInstance();
            var next = random.Next(-range, range);
            var totalInterval = intervalTicks + next;
            return TimeSpan.FromTicks(totalInterval);
        }

        private async Task ReapIdleConnections()
        {
            // The check on _closed is unlocked, so a reap may still overlap a Close.
            if (_closed || _tubePools.Count == 0)
            {
                return;
            }

            // We want to copy the values because the underlying collection may change
            var pools = new List<ITubePool>(_tubePools.Values);
            Exception exception = null;
            foreach (var p in pools)
            {
                try
                {
                    // Dispose idle tubes, skip if there are errors
                    await p.DisposeIdleTubesAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Keeps only the first error so that every pool still gets reaped. Rethrowing
                    // it inside the async timer callback surfaces as an unobserved task exception.
                    if (exception == null)
                    {
                        exception = e;
                    }
                }
            }

            if (exception != null)
            {
                throw exception;
            }
        }

        /// <summary>
        /// The event is auto-reset, so one Set wakes a single waiter. The loop re-reads _router
        /// each time, which makes a missed or spurious wake harmless.
        /// </summary>
        private void WaitForRoutes(int minHealthy, int minLeaders)
        {
            var startTime = DateTime.UtcNow;
            while (true)
            {
                var router = _router;
                if (router != null
                    && router.Count >= minHealthy
                    && router.LeadersCount >= minLeaders)
                {
                    // Router is usable.
                    return;
                }

                var timeout = GetTimeoutForRouter(startTime);
                if (timeout <= TimeSpan.Zero)
                {
                    // Routing not ready but we have run out of time.
                    throw new IOException("Not enough endpoints connected.");
                }

                _routesWaitEvent.WaitOne(timeout);
            }
        }

        private Task RefreshAsync(bool force)
        {
            return RefreshCoreAsync(force, sync: false);
        }

        private void Refresh(bool force)
        {
            RefreshCoreAsync(force, sync: true).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The refresh lock guards only the throttle check and the _lastUpdate stamp, not the pull
        /// itself, so two forced refreshes can pull and apply endpoints concurrently.
        /// </summary>
        private async Task RefreshCoreAsync(bool force, bool sync)
        {
            if (sync)
            {
                _refreshSem.Wait();
            }
            else
            {
                await _refreshSem.WaitAsync().ConfigureAwait(false);
            }

            ISource currentSource;
            try
            {
                var now = DateTime.UtcNow;
                currentSource = _source;
                if (_closed || (!force && (now - _lastUpdate < _clientConfig.ClusterUpdateThresholdTime)) || currentSource == null)
                {
                    return;
                }
                // Stamped before the pull, so a failed pull still suppresses non-forced refreshes
                // until the threshold has passed.
                _lastUpdate = now;
            }
            finally
            {
                _refreshSem.Release();
            }

            if (sync)
            {
                var latestEndpoints = currentSource.Pull().ConfigureAwait(false).GetAwaiter().GetResult();
                UpdateEndpointsAsync(new HashSet<ServiceEndpoint>(latestEndpoints)).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            else
            {
                var latestEndpoints = await currentSource.Pull().ConfigureAwait(false);
                await UpdateEndpointsAsync(new HashSet<ServiceEndpoint>(latestEndpoints)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// One loop per backend, stopped by the backend's ConnectTimerToken. An exception from
        /// OnHealthCheckAsync, such as the rethrown IOException, ends the loop silently.
        /// </summary>
        private void Connect(Backend backend)
        {
            Task.Run(async () =>
            {
                while (!backend.ConnectTimerToken.IsCancellationRequested)
                {
                    // The session is captured before connecting, so a result that comes back after
                    // the session changed is discarded in OnHealthCheckAsync.
                    var session = backend.Session;
                    try
                    {
                        var tube = await _healthCheckConnector.ConnectAsync(backend.HostPort, backend.Session, _clientConfig.StreamProvider).ConfigureAwait(false);
                        await OnHealthCheckAsync(backend, session, tube, null).ConfigureAwait(false);
                    } 
                    catch (Exception e)
                    {
                        await OnHealthCheckAsync(backend, session, null, e).ConfigureAwait(false);
                    }
                    await Task.Delay(_clientConfig.HealthCheckInterval, backend.ConnectTimerToken).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// State machine for health: a healthy backend that fails is stopped, and an unhealthy open
        /// backend that succeeds is started with this tube. Ownership of the tube passes to the new
        /// client only when StartAsync succeeds; in every other case the tube is disposed here.
        /// </summary>
        private async Task OnHealthCheckAsync(Backend backend, Guid session, IClientTube tube, Exception exception)
        {
            // Close the backend if the cluster is closed or the backend is no longer the current one.
            _backends.TryGetValue(backend.HostPort.ToString(), out var currentBackend);
            // A backend that was replaced under the same key, or that belongs to a closed cluster,
            // is closed rather than updated.
            if (_closed || backend != currentBackend)
            {
                // Close the connection to the backend.
                await backend.CloseAsync().ConfigureAwait(false);
                tube?.Dispose();
                return;
            }

            var disposeTube = true;
            try
            {
                if (session != backend.Session)
                {
                    return;
                }

                if (exception != null
                    && backend.Healthy)
                {
                    backend.Healthy = false;
                    await backend.StopAsync().ConfigureAwait(false);
                }
                else if (exception == null && !backend.Healthy && !backend.Closed)
                {
                    try
                    {
                        // Prepare the backend.
                        backend.ResetErrorCount();
                        // Healthy is set before StartAsync so that any callbacks made during start
                        // already see the backend as healthy.
                        backend.Healthy = true;
                        await backend.StartAsync(CreateClient(backend.HostPort, session, tube, backend)).ConfigureAwait(false);
                        disposeTube = false;
                    }
                    catch (IOException)
                    {
                        // Some exception in Start - set state up for Stop.
                        backend.Healthy = false;
                        await backend.StopAsync().ConfigureAwait(false);
                        throw;
                    }
                }
                else if (exception == null)
                {
                    backend.ResetErrorCount();
                }
            }
            finally
            {
                if (disposeTube)
                {
                    tube?.Dispose();
                }
            }
        }

        private IDaxClient CreateClient(HostPort hostPort, Guid session, IClientTube tube, IExceptionListener ioExceptionListener)
        {
            if (tube != null)
            {
                // The handshake tube becomes the first pooled tube, so it gets the request timeout
                // as its read timeout.
                tube.ReadTimeout = (int)_clientConfig.RequestTimeout.TotalMilliseconds;
            }
            var tubePool = CreateTubePool(hostPort, session, tube);
            IDaxClient client = new DaxClient(tubePool, ioExceptionListener);

            // Keep a reference to the tube pool
            _tubePools.AddOrUpdate(client, tubePool, (k, v) => tubePool);
            return client;
        }

        private ITubePool CreateTubePool(HostPort hostPort, Guid session, IClientTube tube)
        {
            return new SocketTubePool(hostPort,
                _clientConfig.RegionEndpoint,
                _clientConfig.AwsCredentials,
                _clientConfig.StreamProvider,
                new DaxConnector(new TcpClientTubeFactory(_clientConfig.RequestTimeout), _clientConfig.MaxPendingConnections),
                _clientConfig.ConnectTimeout,
                new IdleTubeQueue(session, tube),
                new DateTimeSource());
        }

        private IDictionary<string, Backend> ToDictionary(ISet<ServiceEndpoint> serviceEndpoints)
        {
            return serviceEndpoints.Select(serviceEndpoint => new Backend(this, serviceEndpoint, _clientConfig.MaxConsecutiveErrorCountPerHost)).ToDictionary(backend => backend.HostPort.ToString());
        }

        private void RebuildRoutes()
        {
            RebuildRoutesCoreAsync(sync: true).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        
        private Task RebuildRoutesAsync()
        {
            return RebuildRoutesCoreAsync(sync: false);
        }

        private async Task RebuildRoutesCoreAsync(bool sync)
        {
            if (sync)
            {
                _routeSem.Wait();
            }
            else
            {
                await _routeSem.WaitAsync().ConfigureAwait(false);
            }
            try
            {
                // Leaders are packed at the front and replicas at the back. For example, with
                // alive backends [R, L, R], clients becomes [L, R, R] with leaderIndex 1, which
                // lets the router treat the first leadersCount entries as leaders.
                var backends = new List<Backend>(_aliveBackends.Keys); // Takes a snapshot
                var size = backends.Count;
                if (size == 0)
                {
                    // The event is set even when the router is cleared, so waiters re-check and
                    // keep waiting until their timeout.
                    _router = null;
                    _routesWaitEvent.Set();
                    return;
                }

                var leaderIndex = 0;
                var clients = new IDaxClient[size];
                for (var i = 0; i < clients.Length; i++)
                {
                    var backend = backends[i];
                    bool isLeader;
                    if (sync)
                    {
                        isLeader = backend.IsLeader(); 
                    }
                    else
                    {
                        isLeader = await backend.IsLeaderAsync().ConfigureAwait(false);
                    }
                    if (isLeader)
                    {
                        clients[leaderIndex++] = backend.Client;
                    }
                    else
                    {
                        clients[--size] = backend.Client;
                    }
                }
                _router = _routerFactory.GetRouter(clients, leaderIndex);
                _routesWaitEvent.Set();
            }
            finally
            {
                _routeSem.Release();
            }
        }

        /// <summary>
        /// Reads the volatile field once so the null check and the return use the same router.
        /// </summary>
        private IRouter<IDaxClient> GetRouter()
        {
            var router = _router;
            if (router == null)
            {
                throw new IOException("No endpoints available!");
            }
            return router;
        }

        /// <summary>
        /// This does not close backends or the routes lock; Close does that work. Cancelling an
        /// already disposed source throws ObjectDisposedException, so calling Dispose after Close
        /// can fail.
        /// </summary>
        public void Dispose()
        {
            _reapTimer?.Dispose();
            _routesWaitEvent?.Dispose();
            _refreshSem.Dispose();
            _refreshTokenSource.Cancel();
            _refreshTokenSource.Dispose();
        }

        // Get timeout for waiting for routes. This function is only used when endpoints are not healthy and returns remaining 
        // time for waiting for healthy endpoints based on connect timeout and request timeout from client config.
        private TimeSpan GetTimeoutForRouter(DateTime startTime)
        {
            // The wait budget is the larger of the two timeouts. For example, with connect 1s and
            // request 5s, routes are awaited for up to 5s from the start.
            var configSetTimeout = _clientConfig.ConnectTimeout > _clientConfig.RequestTimeout
                ? _clientConfig.ConnectTimeout
                : _clientConfig.RequestTimeout;
            return configSetTimeout - (DateTime.UtcNow - startTime);
        }
    }
}
