using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Amazon.Runtime;
using Amazon.Runtime.Credentials;
using Amazon.Runtime.Internal.Util;
using Amazon.DAX.Utils;

namespace Amazon.DAX.Internal
{
    /**
	 * Cluster abstracts the backend set of nodes that are part of a DAX cluster. This class is thread-safe.
	 */
    internal sealed partial class Cluster : ICluster, ISourceCluster, IBackendUpdateNotifier, IDisposable
    {
        #region Constants and Fields

        /// <summary>
        /// The <see cref="Logger"/> for this class.
        /// </summary>
        private static readonly Logger Logger = Logger.GetLogger(typeof(Cluster));

        /// <summary>
        /// Holds the published routes; rebuilt from _aliveBackends whenever that set changes,
        /// cleared when it becomes empty, and disposed by Close.
        /// </summary>
        private readonly IRouteManager _routeManager;
        /// <summary>
        /// Holds the leader session id; SetLeaderFromEndpoints feeds it after each applied refresh,
        /// and WaitForRecovery hands it a forced-refresh action to run while waiting.
        /// </summary>
        private readonly ClusterHealthGate _clusterHealthGate;
        /// <summary>
        /// Supplies endpoint lists through Pull and PullAsync; the constructor wires it to this
        /// cluster and to the resolved config.
        /// </summary>
        private readonly ISource _source;
        private readonly DaxClientConfig ClientConfig;
        /// <summary>
        /// Used only for health-check connections: the legacy loop, the single fail-open attempt
        /// and replacement clients. Request traffic goes through per-client tube pools, each built
        /// with its own connector in CreateTubePool.
        /// </summary>
        private readonly IDaxConnector _healthCheckConnector;

        /// <summary>
        /// Pause between idle-connection reap passes in StartReapLoop.
        /// </summary>
        private readonly TimeSpan IdleConnectionReapDelay = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Covers only the throttle check and the _lastUpdate stamp in Refresh and RefreshAsync; it
        /// is released before the pull so a slow source never holds it.
        /// </summary>
        private readonly SemaphoreSlim _refreshSem = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Held by Start for the whole first refresh and by Close while it flips _closed, and taken
        /// by every route rebuild, so rebuilds triggered by backends coming up in the background
        /// wait until the first refresh finishes.
        /// </summary>
        private readonly SemaphoreSlim _routeSem = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Wakes synchronous WaitForRoutes callers when routes change; being auto-reset, each Set
        /// releases a single waiter, which then rechecks the routes itself.
        /// </summary>
        private readonly AutoResetEvent _routesWaitEvent = new AutoResetEvent(false);
        /// <summary>
        /// One-shot signal for async waiters: SignalRoutesChanged completes it on each route change
        /// and installs a fresh instance.
        /// </summary>
        private TaskCompletionSource<bool> _routesReadyTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Stops the periodic refresh job; cancelled by BeginClose and by Dispose.
        /// </summary>
        private readonly CancellationTokenSource _refreshTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Last endpoint set taken up for a diff; a pull that is set-equal to it skips the diff.
        /// Null until the first pull reaches TryPrepareEndpointUpdate.
        /// </summary>
        private ISet<ServiceEndpoint> _existingEndpoints = null;

        // aliveBackends contains the set of alive backends.
        private readonly ConcurrentDictionary<Backend, bool> _aliveBackends = new ConcurrentDictionary<Backend, bool>();
        // backends contains the total set of alive and dead backends.
        private readonly ConcurrentDictionary<String, Backend> _backends = new ConcurrentDictionary<String, Backend>();

        // Mapping from client to its pool (for dispose)
        private readonly ConcurrentDictionary<IDaxClient, ITubePool> _tubePools = new ConcurrentDictionary<IDaxClient, ITubePool>();

        /// <summary>
        /// These four maps share the HostPort.ToString() key and coordinate one fail-open probe
        /// loop per host: the running flag is the gate taken with TryAdd, the session map records
        /// which backend session the running loop serves, the cancellation map lets a newer session
        /// stop that loop, and the pending map holds the newest session to restart with when the
        /// loop exits.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _runningFailOpenHealthCheckLoops = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, Guid> _runningFailOpenHealthCheckSessions = new ConcurrentDictionary<string, Guid>();
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _failOpenHealthCheckLoopCancellationSources = new ConcurrentDictionary<string, CancellationTokenSource>();
        private readonly ConcurrentDictionary<string, Guid> _pendingFailOpenHealthCheckSessions = new ConcurrentDictionary<string, Guid>();

        /// <summary>
        /// Set once by BeginClose and checked by refreshes, reaps, connect attempts and probe loops
        /// so they stop touching state after close.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Time of the last refresh that passed the throttle, compared against
        /// ClusterUpdateThresholdTime to skip unforced refreshes.
        /// </summary>
        private DateTime _lastUpdate;
        /// <summary>
        /// The reap token source is created anew on each start; the two tasks are stored but not
        /// awaited anywhere in this class.
        /// </summary>
        private Task _reapTask;
        private CancellationTokenSource _reapTokenSource;
        private Task _refreshTask;

        #endregion

        #region Constructors

        /// <summary>
        /// Missing credentials and region are resolved from the SDK defaults and written back into
        /// the passed config object itself, so the source and every tube pool built later see the
        /// resolved values.
        /// </summary>
        public Cluster(DaxClientConfig clientConfig, ISource source, IDaxConnector daxConnector, IRouteManager routeManager)
        {
            clientConfig.AwsCredentials = clientConfig.AwsCredentials
                ?? DefaultAWSCredentialsIdentityResolver.GetCredentials();
            clientConfig.RegionEndpoint = clientConfig.RegionEndpoint
                ?? FallbackRegionFactory.GetRegionEndpoint();

            ClientConfig = clientConfig;
            _clusterHealthGate = new ClusterHealthGate(clientConfig.ClusterUpdateThresholdTime,
                                                       clientConfig.MaxRetryDelayTime);
            _source = source;
            _source.Cluster = this;
            _source.DaxClientConfig = clientConfig;
            _healthCheckConnector = daxConnector;
            // Backdates the last update by the threshold plus one tick so the first unforced
            // refresh is not throttled: with a 4 s threshold, now minus _lastUpdate is 4 s plus a
            // tick, which is not less than the threshold, so Refresh(false) proceeds.
            _lastUpdate = DateTime.UtcNow - (clientConfig.ClusterUpdateThresholdTime + TimeSpan.FromTicks(1));
            _routeManager = routeManager;
        }


        #endregion

        #region Methods

        /// <summary>
        /// The first refresh runs under _routeSem; the wait for routes happens after releasing it,
        /// because route rebuilds from backends coming up need that semaphore.
        /// </summary>
        void ICluster.Start()
        {
            _routeSem.Wait();
            // Stays 1 after a successful first refresh; 0 means StartCore tolerated the start
            // error, and then Start returns without waiting, leaving the refresh job to fill
            // routes later.
            int minRoutesFound = 1;
            try
            {
                minRoutesFound = StartCore(() => Refresh(false));
            }
            finally
            {
                _routeSem.Release();
            }

            if (minRoutesFound <= 0)
            {
                return;
            }

            // We should at least 1 endpoint for us to proceed, since we won't have any pool otherwise.
            WaitForRoutes(minHealthy: minRoutesFound, minLeaders: 1);

            Logger.InfoFormat("Connected to cluster endpoints: {0}", _aliveBackends);
        }
        /// <summary>
        /// Same flow as Start, with the refresh and the wait honouring the token; a cancelled wait
        /// throws OperationCanceledException after the reap and refresh loops have already been
        /// launched.
        /// </summary>
        async Task ICluster.StartAsync(CancellationToken cancellationToken)
        {
            await _routeSem.WaitAsync(cancellationToken).ConfigureAwait(false);
            int minRoutesFound;
            try
            {
                minRoutesFound = await StartCoreAsync(() => RefreshAsync(false, cancellationToken)).ConfigureAwait(false);
            }
            finally
            {
                _routeSem.Release();
            }

            if (minRoutesFound <= 0)
            {
                return;
            }

            await WaitForRoutesAsync(minHealthy: minRoutesFound,
                                     minLeaders: 1,
                                     cancellationToken: cancellationToken).ConfigureAwait(false);

            Logger.InfoFormat("Connected to cluster endpoints: {0}", _aliveBackends);
        }


        /// <summary>
        /// Flips _closed and cancels both loops under _routeSem so it cannot interleave with a
        /// route rebuild; a second Close sees _closed and returns. Backends are closed and the maps
        /// cleared after the semaphore is released.
        /// </summary>
        void ICluster.Close()
        {
            _routeSem.Wait();
            try
            {
                if (!BeginClose(disposeTokens: true))
                {
                    return;
                }
            }
            finally
            {
                _routeSem.Release();
            }

            // Closes every known backend, alive or dead, before FinalizeClose clears the maps and
            // disposes the route manager.
            foreach (var backend in _backends.Values)
            {
                backend.Close();
            }

            FinalizeClose();
        }

        /// <summary>
        /// Replica choice is made entirely by the route manager's GetReadClient; the passed client
        /// is handed through unchanged.
        /// </summary>
        IDaxClient ICluster.GetNextReplica(IDaxClient client)
        {
            return _routeManager.GetReadClient(client);
        }

        /// <summary>
        /// Leader choice is made entirely by the route manager's GetWriteClient.
        /// </summary>
        IDaxClient ICluster.GetNextLeader(IDaxClient client)
        {
            return _routeManager.GetWriteClient(client);
        }

        /// <summary>
        /// Passes the stale leader session and a forced-refresh action to the gate; within this
        /// class the gate learns of a leader only through SetLeaderFromEndpoints, which that
        /// refresh reaches when the endpoint set changed.
        /// </summary>
        void ICluster.WaitForRecovery(long leaderSessionId)
        {
            _clusterHealthGate.WaitForNewLeader(
                () => Refresh(true), leaderSessionId);
        }

        async Task ICluster.WaitForRecoveryAsync(long leaderSessionId, CancellationToken cancellationToken)
        {
            await _clusterHealthGate.WaitForNewLeaderAsync(
                () => RefreshAsync(true, cancellationToken), leaderSessionId, cancellationToken);
        }

        /// <summary>
        /// Marks the backend alive and rebuilds the routes from the whole alive set.
        /// </summary>
        void IBackendUpdateNotifier.AddBackend(Backend backend)
        {
            if (TryAddBackend(backend))
                RebuildRoutes();
        }

        async Task IBackendUpdateNotifier.AddBackendAsync(Backend backend, CancellationToken cancellationToken)
        {
            if (TryAddBackend(backend))
                await RebuildRoutesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// AddOrUpdate returns the stored value, which is true on both the add and the update path,
        /// so this returns true on every call and each AddBackend rebuilds routes, even for a
        /// backend already alive.
        /// </summary>
        private bool TryAddBackend(Backend backend)
        {
            return _aliveBackends.AddOrUpdate(backend, b => true, (b, v) => true);
        }

        long ICluster.LeaderSessionId => _clusterHealthGate.LeaderSessionId;

        DaxClientConfig ICluster.ClientConfig => ClientConfig;

        IRouteManager ICluster.RouteManager => _routeManager;

        /// <summary>
        /// A backend not in the alive set is ignored, so a repeated removal rebuilds nothing.
        /// </summary>
        void IBackendUpdateNotifier.RemoveBackend(Backend backend)
        {
            if (!TryRemoveBackend(backend))
                return;

            RebuildRoutes();
        }

        async Task IBackendUpdateNotifier.RemoveBackendAsync(Backend backend, CancellationToken cancellationToken)
        {
            if (!TryRemoveBackend(backend))
                return;

            await RebuildRoutesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared by Start: runs the first refresh and maps its outcome to a route count. The
        /// refresh job is started in the finally block, so it runs after a successful refresh,
        /// after a tolerated error and after one that is rethrown.
        /// </summary>
        private int StartCore(Action refreshAction)
        {
            EnsureStartPrerequisites();

            try
            {
                refreshAction();
                return 1;
            }
            catch (DaxServiceException ce)
            {
                // Only the error HandleStartException recognises is swallowed; any other
                // DaxServiceException, and every other exception type, reaches the caller.
                if (HandleStartException(ce))
                    return 0;

                throw;
            }
            finally
            {
                _refreshTask = RefreshJobAsync(_refreshTokenSource.Token);
            }
        }

        private async Task<int> StartCoreAsync(Func<Task> refreshAction)
        {
            EnsureStartPrerequisites();

            try
            {
                await refreshAction().ConfigureAwait(false);
                return 1;
            }
            catch (DaxServiceException ce)
            {
                if (HandleStartException(ce))
                    return 0;

                throw;
            }
            finally
            {
                _refreshTask = RefreshJobAsync(_refreshTokenSource.Token);
            }
        }

        /// <summary>
        /// Rejects a closed cluster, then starts a fresh reap loop with its own token before the
        /// first refresh, so the reap loop runs even if that refresh fails.
        /// </summary>
        private void EnsureStartPrerequisites()
        {
            if (_closed)
                throw new AmazonClientException("Could not start a cluster that is already closed.");

            _reapTokenSource = new CancellationTokenSource();
            _reapTask = StartReapLoop(_reapTokenSource.Token);
        }

        private bool HandleStartException(DaxServiceException e)
        {
            // Matches a code sequence of at least three entries with 23 in the second and 31 in
            // the third position; such an error is logged as an authentication failure and lets
            // start return without routes. A null or shorter sequence never matches.
            var codeSeq = e.CodeSequence;
            if (codeSeq != null && codeSeq.Length >= 3 &&
                codeSeq[1] == 23 &&
                codeSeq[2] == 31)
            {
                Logger.InfoFormat("Authentication exception while starting the cluster: {0}", e);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs on the thread pool until its token is cancelled: one reap pass, then a 30-second
        /// pause. A failing pass is logged and the loop continues; cancellation during the delay
        /// throws out of Task.Delay and ends the task.
        /// </summary>
        private Task StartReapLoop(CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await ReapIdleConnections(cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Caught exception during idle connection reap: {0}", e.Message);
                    }

                    await Task.Delay(IdleConnectionReapDelay, cancellationToken).ConfigureAwait(false);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// One jittered interval is picked when the job starts and reused for every cycle. Each
        /// cycle forces a refresh past the update threshold and logs failures instead of ending the
        /// loop.
        /// </summary>
        private Task RefreshJobAsync(CancellationToken cancellationToken)
        {
            var refreshInterval = JitterInterval(ClientConfig.ClusterUpdateInterval);

            return Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await RefreshAsync(true, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Caught exception during cluster refresh: {0}", e.Message);
                    }

                    await Task.Delay(refreshInterval, cancellationToken).ConfigureAwait(false);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Only the first caller flips _closed and cancels both loops; later calls return false.
        /// Close passes disposeTokens true so the token sources are disposed as well.
        /// </summary>
        private bool BeginClose(bool disposeTokens)
        {
            if (_closed)
                return false;

            _closed = true;

            _reapTokenSource?.Cancel();
            if (disposeTokens)
                _reapTokenSource?.Dispose();

            _refreshTokenSource.Cancel();
            if (disposeTokens)
                _refreshTokenSource.Dispose();

            return true;
        }

        /// <summary>
        /// With the pool map empty, a reap pass that still runs finds nothing to visit; the route
        /// manager is disposed last, after the backends were closed.
        /// </summary>
        private void FinalizeClose()
        {
            _tubePools.Clear();
            _backends.Clear();
            _aliveBackends.Clear();
            _routeManager.Dispose();
        }

        /// <summary>
        /// Returns false when the backend was not alive. Otherwise it also drops its client's pool
        /// from _tubePools so the reaper stops visiting it; the client itself is not disposed here.
        /// </summary>
        private bool TryRemoveBackend(Backend backend)
        {
            if (!_aliveBackends.TryRemove(backend, out _))
            {
                return false;
            }

            if (backend.Client != null)
            {
                _tubePools.TryRemove(backend.Client, out _);
            }

            return true;
        }

        #endregion

        #region Private Methods

        /**
         * Updates the endpoints that this cluster is composed of.
         */
        private void UpdateEndpoints(ISet<ServiceEndpoint> latestEndpoints)
        {
            // Applies a pulled set in a fixed order: diff, add or update backends, rebuild routes
            // only if some Update reported a change, close removed backends, then report the
            // leader. A set equal to the previous one returns early.
            ConcurrentDictionary<string, Backend> backends;
            IDictionary<string, Backend> newBackends;
            List<Backend> toRemove;
            if (!TryPrepareEndpointUpdate(latestEndpoints, out backends, out newBackends, out toRemove))
            {
                return;
            }

            var update = UpdateBackends(
                newBackends,
                backends,
                (backend, updatedBackend) => backend.Update(updatedBackend));

            if (update)
                RebuildRoutes();

            // We should not close existing clients before we update our routes because it will cause PICs.
            RemoveBackends(
                backends,
                toRemove,
                (backend) => backend.Close());

            // Runs even when no backend changed, so the gate learns the leader session of the
            // latest applied set.
            SetLeaderFromEndpoints(latestEndpoints);
        }

        /// <summary>
        /// Same sequence as UpdateEndpoints, awaiting each backend update and each close one at a
        /// time.
        /// </summary>
        private async Task UpdateEndpointsAsync(ISet<ServiceEndpoint> latestEndpoints, CancellationToken cancellationToken)
        {
            ConcurrentDictionary<string, Backend> backends;
            IDictionary<string, Backend> newBackends;
            List<Backend> toRemove;
            if (!TryPrepareEndpointUpdate(latestEndpoints, out backends, out newBackends, out toRemove))
            {
                return;
            }

            var update = await UpdateBackendsAsync(
                newBackends,
                backends,
                (backend, updatedBackend) => backend.UpdateAsync(updatedBackend, cancellationToken)).ConfigureAwait(false);

            if (update)
                await RebuildRoutesAsync(cancellationToken).ConfigureAwait(false);

            // We should not close existing clients before we update our routes because it will cause PICs.
            await RemoveBackendsAsync(
                backends,
                toRemove,
                (backend) => backend.CloseAsync(cancellationToken)).ConfigureAwait(false);

            SetLeaderFromEndpoints(latestEndpoints);
        }

        /// <summary>
        /// When the pulled set equals the last one, no diff is built; instead inactive or unhealthy
        /// fail-open backends get another connection attempt. Otherwise the new set is recorded,
        /// fresh Backend objects are built and keyed by host and port, and current backends whose
        /// key is absent are listed for removal. Example: current {A, B}, pulled {B, C} gives
        /// newBackends {B, C} and toRemove [A].
        /// </summary>
        private bool TryPrepareEndpointUpdate(
            ISet<ServiceEndpoint> latestEndpoints,
            out ConcurrentDictionary<string, Backend> backends,
            out IDictionary<string, Backend> newBackends,
            out List<Backend> toRemove)
        {
            // If the endpoints haven't changed, no need to do anything.
            if (_existingEndpoints != null && _existingEndpoints.SetEquals(latestEndpoints))
            {
                ReconnectInactiveOrUnhealthyFailOpenBackends(_backends.Values);
                backends = null;
                newBackends = null;
                toRemove = null;
                return false;
            }
            _existingEndpoints = latestEndpoints;

            backends = _backends;
            newBackends = ToDictionary(latestEndpoints);
            // Local copy, because out parameters cannot be captured by the lambda below.
            var latestEndpointMap = newBackends;

            toRemove = backends.Where(backendPair => !latestEndpointMap.ContainsKey(backendPair.Key))
                               .Select(backendPair => backendPair.Value)
                               .ToList();

            return true;
        }

        /// <summary>
        /// For a key already present, the freshly built backend only feeds Update and is otherwise
        /// dropped; the existing backend is also retried if it is a fail-open backend that is down.
        /// The result is true only if some Update call returned true.
        /// </summary>
        private bool UpdateBackends(
            IDictionary<string, Backend> newBackends,
            ConcurrentDictionary<string, Backend> backends,
            Func<Backend, Backend, bool> updateBackend)
        {
            bool anyUpdate = false;
            foreach (var backend in newBackends)
            {
                if (backends.TryGetValue(backend.Key, out var existingBackend))
                {
                    anyUpdate |= updateBackend(existingBackend, backend.Value);
                    ReconnectInactiveOrUnhealthyFailOpenBackend(existingBackend);
                    continue;
                }

                // A new backend gets a fresh session before it is published; the connect and probe
                // code compares the session it captured with backend.Session to drop stale
                // results.
                backend.Value.Session = Guid.NewGuid();
                // Connects only when TryAdd won, so a key added concurrently by another refresh is
                // not connected twice.
                if (backends.TryAdd(backend.Key, backend.Value))
                {
                    Connect(backend.Value);
                }
            }

            return anyUpdate;
        }

        private async Task<bool> UpdateBackendsAsync(
            IDictionary<string, Backend> newBackends,
            ConcurrentDictionary<string, Backend> backends,
            Func<Backend, Backend, Task<bool>> updateBackendAsync)
        {
            bool anyUpdate = false;
            foreach (var backend in newBackends)
            {
                if (backends.TryGetValue(backend.Key, out var existingBackend))
                {
                    anyUpdate |= await updateBackendAsync(existingBackend, backend.Value).ConfigureAwait(false);
                    ReconnectInactiveOrUnhealthyFailOpenBackend(existingBackend);
                    continue;
                }

                backend.Value.Session = Guid.NewGuid();
                if (backends.TryAdd(backend.Key, backend.Value))
                {
                    Connect(backend.Value);
                }
            }

            return anyUpdate;
        }

        /// <summary>
        /// No-op unless the route manager is enabled; legacy mode keeps retrying through its own
        /// loop.
        /// </summary>
        private void ReconnectInactiveOrUnhealthyFailOpenBackends(IEnumerable<Backend> backends)
        {
            if (!ClientConfig.RouteManagerEnabled)
            {
                return;
            }

            foreach (var backend in backends)
            {
                ReconnectInactiveOrUnhealthyFailOpenBackend(backend);
            }
        }

        private void ReconnectInactiveOrUnhealthyFailOpenBackend(Backend backend)
        {
            if (!ClientConfig.RouteManagerEnabled)
            {
                return;
            }

            // Active and healthy backends need nothing; any other state starts one new fail-open
            // connection attempt.
            if (backend.Active && backend.Healthy)
            {
                return;
            }

            // Retry failed fail-open clients on refresh endpoints.
            ConnectFailOpen(backend);
        }

        /// <summary>
        /// Each backend leaves the map before it is closed, so connect results and probe loops that
        /// look it up by key see it gone and stop.
        /// </summary>
        private void RemoveBackends(
            ConcurrentDictionary<string, Backend> backends,
            IEnumerable<Backend> toRemove,
            Action<Backend> closeBackend)
        {
            foreach (var backend in toRemove)
            {
                backends.TryRemove(backend.HostPort.ToString(), out _);
                closeBackend(backend);
            }
        }

        private async Task RemoveBackendsAsync(
            ConcurrentDictionary<string, Backend> backends,
            IEnumerable<Backend> toRemove,
            Func<Backend, Task> closeBackendAsync)
        {
            foreach (var backend in toRemove)
            {
                backends.TryRemove(backend.HostPort.ToString(), out _);
                await closeBackendAsync(backend).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Stops at the first endpoint with the Leader role; a set without a leader leaves the gate
        /// unchanged.
        /// </summary>
        private void SetLeaderFromEndpoints(IEnumerable<ServiceEndpoint> latestEndpoints)
        {
            foreach (var endpoint in latestEndpoints)
            {
                if (endpoint.HostRole == ServiceEndpoint.Role.Leader)
                {
                    _clusterHealthGate.SetNewLeader(endpoint.LeaderSessionId);
                    break;
                }
            }
        }

        /// <summary>
        /// Client for the source's own use: its pool is not recorded in _tubePools, so the reaper
        /// never visits it, and no exception listener is attached.
        /// </summary>
        IDaxClient ISourceCluster.CreateClient(IPAddress ipAddress, int port)
        {
            return new DaxClient(
                CreateTubePool(new HostPort(ipAddress, port), Guid.NewGuid(), null),
                null,
                ClientConfig.MaxConsecutiveErrorCountPerHost,
                ClientConfig.RouteManagerEnabled);
        }

        /// <summary>
        /// Wraps an already connected tube, if one is given, whose read timeout is set from
        /// RequestTimeout in milliseconds (60 s gives 60000). The pool is recorded so the reaper
        /// disposes its idle tubes; TryRemoveBackend and TryReplaceClientAsync remove the entry
        /// again.
        /// </summary>
        private IDaxClient CreateClient(HostPort hostPort, Guid session, IClientTube tube, IExceptionListener ioExceptionListener)
        {
            if (tube != null)
                tube.ReadTimeout = (int)ClientConfig.RequestTimeout.TotalMilliseconds;

            var clientPool = CreateTubePool(hostPort, session, tube);
            var client = new DaxClient(
                clientPool,
                ioExceptionListener,
                ClientConfig.MaxConsecutiveErrorCountPerHost,
                ClientConfig.RouteManagerEnabled);

            _tubePools.AddOrUpdate(client, clientPool, (k, v) => clientPool);

            return client;
        }

        /// <summary>
        /// Each pool gets its own connector and tube factory; the idle queue is seeded with the
        /// session and the handed-over tube, which may be null.
        /// </summary>
        private ITubePool CreateTubePool(HostPort hostPort, Guid session, IClientTube tube)
        {
            return new SocketTubePool(hostPort,
                                      ClientConfig.RegionEndpoint,
                                      ClientConfig.AwsCredentials,
                                      ClientConfig.StreamProvider,
                                      new DaxConnector(new TcpClientTubeFactory(ClientConfig.RequestTimeout, ClientConfig.ConnectTimeout), ClientConfig.MaxPendingConnections),
                                      ClientConfig.ConnectTimeout,
                                      new IdleTubeQueue(session, tube),
                                      new DateTimeSource());
        }

        /**
         * Converts a set of endpoints to a mapping of host and port to backends
         */
        private IDictionary<string, Backend> ToDictionary(ISet<ServiceEndpoint> serviceEndpoints)
        {
            // Uses the same HostPort.ToString() key as _backends and the fail-open maps; two
            // endpoints with the same host and port make ToDictionary throw ArgumentException.
            return serviceEndpoints.Select(serviceEndpoint => new Backend(this, serviceEndpoint, ClientConfig.MaxConsecutiveErrorCountPerHost))
                                   .ToDictionary(backend => backend.HostPort.ToString());
        }

        /**
         * Rebuilds the route manager
         */
        private void RebuildRoutes()
        {
            // Snapshots the alive set under _routeSem so concurrent adds and removes each produce
            // one complete rebuild from a consistent list.
            _routeSem.Wait();
            try
            {
                var backends = new List<Backend>(_aliveBackends.Keys);

                if (!TryInitializeRoutes(backends, out var clients, out int size, out int leaderIndex))
                {
                    return;
                }

                // Leaders fill clients from the front and followers from the back, so leaderIndex
                // ends as the leader count and the boundary. Example: backends [F1, L, F2] give
                // clients[2]=F1, then clients[0]=L with leaderIndex 1, then clients[1]=F2,
                // yielding [L, F2, F1] with leaderIndex 1.
                for (int i = 0; i < clients.Length; ++i)
                {
                    var backend = backends[i];
                    var isLeader = backend.IsLeader();
                    AssignClient(clients, backend, isLeader, ref leaderIndex, ref size);
                }

                FinalizeRoutes(clients, leaderIndex);
            }
            finally
            {
                _routeSem.Release();
            }
        }

        /**
         * Rebuilds the route manager
         */
        private async Task RebuildRoutesAsync(CancellationToken cancellationToken)
        {
            await _routeSem.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var backends = new List<Backend>(_aliveBackends.Keys);

                if (!TryInitializeRoutes(backends, out var clients, out int size, out int leaderIndex))
                {
                    return;
                }

                for (int i = 0; i < clients.Length; ++i)
                {
                    var backend = backends[i];
                    // Leadership is awaited for each backend in turn while _routeSem is held, so a
                    // slow check also holds back other rebuilds, Start and Close.
                    var isLeader = await backend.IsLeaderAsync(cancellationToken).ConfigureAwait(false);
                    AssignClient(clients, backend, isLeader, ref leaderIndex, ref size);
                }

                FinalizeRoutes(clients, leaderIndex);
            }
            finally
            {
                _routeSem.Release();
            }
        }

        /// <summary>
        /// With no alive backends, routes are cleared and waiters are signalled so they recheck and
        /// run down their own timeouts; no client array is built and the caller stops.
        /// </summary>
        private bool TryInitializeRoutes(
            IReadOnlyCollection<Backend> backends,
            out IDaxClient[] clients,
            out int size,
            out int leaderIndex)
        {
            // If we have no backends, clear our routes to prepare for any request.
            size = backends.Count;
            if (size == 0)
            {
                clients = null;
                leaderIndex = 0;
                _routeManager.ClearRoutes();
                SignalRoutesChanged();
                return false;
            }

            clients = new IDaxClient[size];

            // leaderIndex points to the start of the followers in clients
            leaderIndex = 0;
            return true;
        }

        private static void AssignClient(
            IDaxClient[] clients,
            Backend backend,
            bool isLeader,
            ref int leaderIndex,
            ref int size)
        {
            if (isLeader)
            {
                clients[leaderIndex++] = backend.Client;
            }
            else
            {
                // Doing sizeof() - 1 to simulate a reversing of the follower list
                // to remove a bias, although, in reality, it doesn't really matter.
                clients[--size] = backend.Client;
            }
        }

        /// <summary>
        /// Publishes the array and the leader boundary, then wakes any thread or task waiting for
        /// routes.
        /// </summary>
        private void FinalizeRoutes(IDaxClient[] clients, int leaderIndex)
        {
            _routeManager.BuildRoutes(clients, leaderIndex);
            SignalRoutesChanged();
        }

        /// <summary>
        /// Unlike WaitForRoutes, this does not wait: a missing route table fails at once with
        /// IOException.
        /// </summary>
        private IRouter<IDaxClient> GetRouter()
        {
            var router = _routeManager.GetAllRoutes();
            if (router == null)
                throw new IOException("No endpoints available!");
            return router;
        }

        /// <summary>
        /// Stops the reap and refresh loops and releases the wait event and the refresh semaphore;
        /// closing backends and clearing routes happen only in Close.
        /// </summary>
        public void Dispose()
        {
            // After Close the token sources are already cancelled and disposed.
            if (!_closed) _reapTokenSource?.Cancel();
            _reapTokenSource?.Dispose();
            _routesWaitEvent?.Dispose();
            _refreshSem.Dispose();
            if (!_closed) _refreshTokenSource.Cancel();
            _refreshTokenSource.Dispose();
        }

        /// <summary>
        /// Budget for waiting on routes: the larger of the connect and request timeouts minus the
        /// time already spent. Example: connect 10 s, request 60 s, 15 s elapsed gives 45 s; zero
        /// or less ends the wait.
        /// </summary>
        TimeSpan GetTimeoutForRouter(DateTime startTime)
        {
            var connectTimeout = ClientConfig.ConnectTimeout;
            var requestTimeout = ClientConfig.RequestTimeout;
            var maxTimeout = connectTimeout > requestTimeout
                ? connectTimeout
                : requestTimeout;

            return maxTimeout - (DateTime.UtcNow - startTime);
        }

        #endregion

        #region Private Static Methods
        private TimeSpan JitterInterval(TimeSpan clusterUpdateInterval)
        {
            // Jitters the cluster update interval in a +/-25% range
            var interval = clusterUpdateInterval.Ticks;
            // A quarter of the interval in ticks; Next excludes the upper bound. Example: 60 s is
            // 600,000,000 ticks, jitter 150,000,000 ticks (15 s), so the result falls in [45 s, 75
            // s).
            var jitter = (int)(interval >> 2);

            var random = ThreadStaticRandom.GetInstance();

            var next = random.Next(-jitter, jitter);
            var jitteredInterval = interval + next;

            return TimeSpan.FromTicks(jitteredInterval);
        }

        /**
         * Disposes all idle connections in all of the client pools. If no new connections are formed,
         * most of the DAX objects in the linked chain should be Garbage Collected.
         */
        private async Task ReapIdleConnections(CancellationToken cancellationToken)
        {
            // Nothing to do after close or when no pool is recorded.
            if (_closed || _tubePools.Count == 0)
                return;

            // Snapshot so pools added or removed concurrently do not disturb the loop; a pool
            // removed after the snapshot is still visited this pass.
            var copyTubePools = new List<ITubePool>(_tubePools.Values);
            Exception exception = null;
            foreach (var pool in copyTubePools)
            {
                try
                {
                    await pool.DisposeIdleTubesAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Hold the exception until all are we go through all tube pools
                    if (exception == null)
                        exception = e;
                }
            }
            // Only the first failure is rethrown, after every pool was tried; the reap loop logs
            // it and continues.
            if (exception != null)
                throw exception;
        }


        /// <summary>
        /// Rechecks the route table until it has at least minHealthy routes and minLeaders leaders,
        /// sleeping on the event in between. The event only shortens the sleep, so a signal
        /// consumed by another waiter costs at most the remaining budget; an exhausted budget
        /// throws IOException.
        /// </summary>
        private void WaitForRoutes(int minHealthy, int minLeaders)
        {
            var startTime = DateTime.UtcNow;

            while (true)
            {
                var router = _routeManager.GetAllRoutes();
                if (router != null &&
                    router.Count >= minHealthy &&
                    router.LeadersCount >= minLeaders)
                {
                    return;
                }

                var currentTimeout = GetTimeoutForRouter(startTime);
                if (currentTimeout <= TimeSpan.Zero)
                {
                    throw new IOException("Not enough endpoints connected.");
                }

                _routesWaitEvent.WaitOne(currentTimeout);
            }
        }

        private async Task WaitForRoutesAsync(int minHealthy, int minLeaders, CancellationToken cancellationToken)
        {
            var startTime = DateTime.UtcNow;

            // This is an internal infinite loop that uses a TaskCompletionSource to block
            // the caller while awaiting signals from the route. This is necessary because
            // Cluster.SignalRoutesChanged (a callback called from within the intermediate
            // awaits) could call TaskCompletionSource.TrySetResult. Otherwise, dead-locks
            // could occur between any intermediate awaits and calls to WaitForRoutesAsync.
            // Using TaskCreationOptions.RunContinuationsAsynchronously is essential, since
            // any volume of additional continuations following the TCS return (i.e. recursion)
            // could result in a stack overflow if this is a one-shot instead of looping.
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var router = _routeManager.GetAllRoutes();
                if (router != null &&
                    router.Count >= minHealthy &&
                    router.LeadersCount >= minLeaders)
                {
                    return;
                }

                var currentTimeout = GetTimeoutForRouter(startTime);
                if (currentTimeout <= TimeSpan.Zero)
                {
                    throw new IOException("Not enough endpoints connected.");
                }

                // Cache current TCS to ensure caller is signaled
                var currentWaitTcs = _routesReadyTcs;
                var delayTask = Task.Delay(currentTimeout, cancellationToken);
                // Whichever task finishes first, the loop rechecks the routes; only a delay that
                // ended through cancellation throws here, while a plain timeout falls through to
                // the budget check that throws IOException.
                var completedTask = await Task.WhenAny(currentWaitTcs.Task, delayTask).ConfigureAwait(false);

                if (ReferenceEquals(completedTask, delayTask))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Wakes one synchronous waiter and completes the current async signal. Only the caller
        /// whose TrySetResult succeeds installs the replacement, and the compare-exchange does so
        /// only while the field still holds the completed source; a waiter that caches the
        /// completed source before the swap just loops and rechecks.
        /// </summary>
        private void SignalRoutesChanged()
        {
            _routesWaitEvent.Set();

            var currentWaitTcs = _routesReadyTcs;
            if (currentWaitTcs.TrySetResult(true))
            {
                Interlocked.CompareExchange(ref _routesReadyTcs,
                    new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously),
                    currentWaitTcs);
            }
        }

        /**
         * Refreshes the cluster endpoints if enough time has passed since the last pull.
         */
        private async Task RefreshAsync(bool force, CancellationToken cancellationToken)
        {
            // Unforced calls are skipped within ClusterUpdateThresholdTime of the last stamp;
            // forced calls skip only when closed or without a source. Example: threshold 4 s and a
            // stamp 1 s old make RefreshAsync(false) return while RefreshAsync(true) pulls. The
            // semaphore covers only this check, so two forced refreshes can pull and apply at the
            // same time.
            await _refreshSem.WaitAsync(cancellationToken).ConfigureAwait(false);

            ISource source;
            List<ServiceEndpoint> endpoints;

            try
            {
                var now = DateTime.UtcNow;
                source = _source;
                if (_closed || (!force && now - _lastUpdate < ClientConfig.ClusterUpdateThresholdTime) || source == null)
                {
                    return;
                }

                // Stamped before pulling, so a pull that throws still counts toward the throttle.
                _lastUpdate = now;
            }
            finally
            {
                // Never block the Refresh on pulling, which is library code, and may take arbitrary time
                _refreshSem.Release();
            }

            // We want to release _refreshSem before awaiting so that we don't cause a deadlock
            endpoints = await source.PullAsync(cancellationToken).ConfigureAwait(false);

            // Duplicates collapse into a set, which TryPrepareEndpointUpdate compares with
            // SetEquals against the previous one.
            await UpdateEndpointsAsync(new HashSet<ServiceEndpoint>(endpoints), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Synchronous twin of RefreshAsync with the same throttle, locking and order.
        /// </summary>
        private void Refresh(bool force)
        {
            _refreshSem.Wait();

            ISource source;
            List<ServiceEndpoint> endpoints;

            try
            {
                var now = DateTime.UtcNow;
                source = _source;
                if (_closed || (!force && now - _lastUpdate < ClientConfig.ClusterUpdateThresholdTime) || source == null)
                {
                    return;
                }

                _lastUpdate = now;
            }
            finally
            {
                // Never block the Refresh on pulling, which is library code, and may take arbitrary time
                _refreshSem.Release();
            }

            // We want to release _refreshSem before pulling so that we don't cause a deadlock
            endpoints = source.Pull();

            UpdateEndpoints(new HashSet<ServiceEndpoint>(endpoints));
        }

        /**
         * Starts a cluster health check for this node.
         */
        private void Connect(Backend backend)
        {
            // Route-manager mode makes a single attempt and relies on later refreshes to retry;
            // legacy mode keeps its own reconnect loop.
            if (ClientConfig.RouteManagerEnabled)
            {
                ConnectFailOpen(backend);
                return;
            }

            ConnectLegacy(backend);
        }

        /// <summary>
        /// Runs until the backend's connect token is cancelled: connect, hand the result or the
        /// exception to OnHealthCheckAsync, then wait HealthCheckInterval. The session is read
        /// before connecting so a result for a backend whose session changed meanwhile is ignored
        /// there.
        /// </summary>
        private void ConnectLegacy(Backend backend)
        {
            Task.Run(async () =>
            {
                while (!backend.ConnectTimerToken.IsCancellationRequested)
                {
                    var session = backend.Session;

                    try
                    {
                        var tube = await _healthCheckConnector.ConnectAsync(backend.HostPort, backend.Session, ClientConfig.StreamProvider,
                                                              backend.ConnectTimerToken).ConfigureAwait(false);
                        await OnHealthCheckAsync(backend, session, tube, null, backend.ConnectTimerToken).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        await OnHealthCheckAsync(backend, session, null, e, backend.ConnectTimerToken).ConfigureAwait(false);
                    }

                    await Task.Delay(ClientConfig.HealthCheckInterval, backend.ConnectTimerToken).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// One connection attempt; a failure leaves tube null and the backend is retried through
        /// ReconnectInactiveOrUnhealthyFailOpenBackend on a later refresh.
        /// </summary>
        private void ConnectFailOpen(Backend backend)
        {
            Task.Run(async () =>
            {
                var session = backend.Session;

                // Unhealthy backends start a fail-open loop.
                IClientTube tube = null;
                try
                {
                    tube = await _healthCheckConnector.ConnectAsync(
                        backend.HostPort,
                        backend.Session,
                        ClientConfig.StreamProvider,
                        backend.ConnectTimerToken).ConfigureAwait(false);
                }
                catch
                {
                    // Connection failures are tolerated; the backend is retried on a later refresh.
                }

                // This task can complete if the startup connection attempt completes after
                // this endpoint has been removed from the refresh list. This can also occur if the endpoint is
                // removed from the refresh list, and then immediately re-added before this connection attempt
                // task completes.
                // In either case there may or may not be a fail-open loop running for this endpoint. Best-effort
                // clean up the client we've created if so, and exit.
                _backends.TryGetValue(backend.HostPort.ToString(), out var backendFromRefreshList);
                if (_closed || !ReferenceEquals(backend, backendFromRefreshList))
                {
                    backend.Close();

                    if (tube != null)
                        tube.Dispose();

                    return;
                }

                // Unless we've verified that we should start a healthcheck loop on this endpoint,
                // make sure all the resources allocated are released.
                bool closeTube = true;

                try
                {
                    // A session change during the attempt makes this result stale; returning
                    // leaves closeTube true, so the tube is disposed in finally.
                    if (session != backend.Session)
                    {
                        return;
                    }

                    // With a tube and an unhealthy backend, the tube becomes the backend's first
                    // client and a probe loop starts for this session. An already healthy backend
                    // keeps its client and the spare tube is disposed.
                    if (tube != null)
                    {
                        if (!backend.Healthy)
                        {
                            try
                            {
                                backend.ResetErrorCount();
                                backend.Healthy = true;
                                // Healthy is set before StartAsync; an IOException reverts it,
                                // stops the backend and rethrows out of the background task, and
                                // the tube is disposed in finally because closeTube is still true.
                                await backend.StartAsync(CreateClient(backend.HostPort, session, tube, backend), backend.ConnectTimerToken).ConfigureAwait(false);
                                // DO NOT AWAIT. This starts fail-open health checks.
                                RunFailOpenHealthChecksAsync(backend, session);

                                closeTube = false;
                            }
                            catch (IOException)
                            {
                                backend.Healthy = false;
                                await backend.StopAsync(backend.ConnectTimerToken).ConfigureAwait(false);
                                throw;
                            }
                        }
                    }
                }
                finally
                {
                    if (closeTube)
                    {
                        if (tube != null)
                            tube.Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// At most one probe loop runs per host key. A second call while one runs records its
        /// session as pending and, if the running loop serves another session, cancels it; the
        /// exiting loop then restarts for the pending session. Callers do not await the returned
        /// task.
        /// </summary>
        private async Task RunFailOpenHealthChecksAsync(Backend backend, Guid session)
        {
            string backendKey = backend.HostPort.ToString();

            if (!_runningFailOpenHealthCheckLoops.TryAdd(backendKey, true))
            {
                // Remember the newest session so the running loop can restart for it when it exits.
                _pendingFailOpenHealthCheckSessions.AddOrUpdate(backendKey, session, (key, oldValue) => session);

                // If the running loop belongs to an older session, cancel it so that it exits
                // and the pending session takes over.
                if (_runningFailOpenHealthCheckSessions.TryGetValue(backendKey, out var existingSession))
                {
                    // If the running loop has not yet recorded its session, nothing is cancelled;
                    // the pending entry still makes it restart when it exits.
                    if (session != existingSession && _failOpenHealthCheckLoopCancellationSources.TryGetValue(backendKey, out var cancellationTokenSource))
                    {
                        try
                        {
                            cancellationTokenSource.Cancel();
                        }
                        catch (ObjectDisposedException)
                        {
                            // The CancellationTokenSource was disposed by the exiting loop between TryGetValue
                            // and Cancel. Safe to ignore. The loop has exited so there is nothing left to cancel.
                        }
                    }
                }

                return;
            }

            try
            {
                // Session and cancellation source are published after winning TryAdd so later
                // callers can target this loop.
                _runningFailOpenHealthCheckSessions[backendKey] = session;

                var loopCancellationTokenSource = new CancellationTokenSource();
                _failOpenHealthCheckLoopCancellationSources[backendKey] = loopCancellationTokenSource;

                // Counts consecutive failed probes; the first failure switches the wait from
                // HealthCheckInterval to 500 ms.
                int failuresInCurrentProbeCycle = 0;
                var cancellationToken = backend.ConnectTimerToken;
                // The loop stops when either the backend's connect token or this loop's own source
                // is cancelled.
                using var loopLinkedCancellationSource =
                    CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        loopCancellationTokenSource.Token);
                var loopCancellationToken = loopLinkedCancellationSource.Token;

                while (!loopCancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Example with a 5 s interval: after a success the next probe comes 5 s
                        // later; after failures one and two, probes come 500 ms apart; the third
                        // failure runs the failure handling and resets the count, so the next wait
                        // is 5 s again.
                        var healthCheckDelay = failuresInCurrentProbeCycle == 0
                            ? ClientConfig.HealthCheckInterval
                            : TimeSpan.FromMilliseconds(500);

                        await Task.Delay(healthCheckDelay, loopCancellationToken).ConfigureAwait(false);

                        _backends.TryGetValue(backendKey, out var backendFromRefreshList);
                        // Exits when the cluster closed, the key now maps to another backend
                        // object or none, the backend got a new session, or it was closed.
                        if (_closed || !ReferenceEquals(backend, backendFromRefreshList) || session != backend.Session || backend.Closed)
                        {
                            break;
                        }

                        var client = backend.Client;
                        if (client == null)
                        {
                            break;
                        }

                        // Each probe is an endpoints call bounded by HealthCheckTimeout; a timeout
                        // cancels only this probe and counts as a failure in the general catch,
                        // because the filter below matches only when the loop token itself is
                        // cancelled.
                        using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(loopCancellationToken))
                        {
                            timeoutSource.CancelAfter(ClientConfig.HealthCheckTimeout);
                            await client.EndpointsAsync(timeoutSource.Token).ConfigureAwait(false);
                        }

                        failuresInCurrentProbeCycle = 0;
                        backend.ResetErrorCount();
                        // On success the client's success handler re-adds the client to the route
                        // manager through AddClient.
                        await client.HandleHealthCheckSuccessAsync(() =>
                        {
                            _routeManager.AddClient(client);
                            return Task.CompletedTask;
                        }).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (loopCancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception)
                    {
                        var client = backend.Client;
                        if (client == null)
                        {
                            break;
                        }

                        failuresInCurrentProbeCycle++;
                        bool shouldCheckClientState = failuresInCurrentProbeCycle >= 3;

                        // After three consecutive failures the client's failure handler runs the
                        // route manager's removal with the client and the current alive count,
                        // then a replacement client is tried; the count restarts at zero whether
                        // or not the replacement worked.
                        if (shouldCheckClientState)
                        {
                            await client.HandleHealthCheckFailureAsync(() =>
                            {
                                return _routeManager.RemoveClientOnHealthCheckFailure(client, _aliveBackends.Count);
                            }).ConfigureAwait(false);
                            await TryReplaceClientAsync(backend, session, client, loopCancellationToken).ConfigureAwait(false);
                            failuresInCurrentProbeCycle = 0;
                        }
                    }
                }
            }
            finally
            {
                // Clears this loop's entries and disposes its cancellation source; a caller that
                // fetched the source just before disposal gets ObjectDisposedException, which the
                // cancel path ignores.
                _runningFailOpenHealthCheckLoops.TryRemove(backendKey, out _);
                _runningFailOpenHealthCheckSessions.TryRemove(backendKey, out _);

                if (_failOpenHealthCheckLoopCancellationSources.TryRemove(backendKey, out var cancellationTokenSource))
                {
                    cancellationTokenSource.Dispose();
                }

                // Re-check in case the backend was updated while the loop was exiting due to timing.
                if (_pendingFailOpenHealthCheckSessions.TryRemove(backendKey, out var pendingSessionId))
                {
                    // The pending session restarts the loop only if the same backend object is
                    // still registered, not closed, not cancelled, still on that session and has a
                    // client; otherwise the pending request is dropped.
                    _backends.TryGetValue(backendKey, out var backendFromRefreshList);
                    if (!_closed && ReferenceEquals(backend, backendFromRefreshList) && !backend.Closed)
                    {
                        if (!backend.ConnectTimerToken.IsCancellationRequested
                            && pendingSessionId == backend.Session
                            && backend.Client != null)
                        {
                            // Kick off the loop again to ensure the updated backend doesn't miss its first health check.
                            RunFailOpenHealthChecksAsync(backend, pendingSessionId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Connects a new tube under the same session and asks the backend to swap currentClient
        /// for a client built on it. When the backend went stale, the swap was refused or anything
        /// threw, the method returns quietly and finally disposes whatever it still owns, so the
        /// probe loop continues.
        /// </summary>
        private async Task TryReplaceClientAsync(
            Backend backend,
            Guid session,
            IDaxClient currentClient,
            CancellationToken cancellationToken)
        {
            IClientTube tube = null;
            IDaxClient replacementClient = null;
            bool replaced = false;

            try
            {
                tube = await _healthCheckConnector.ConnectAsync(
                    backend.HostPort,
                    session,
                    ClientConfig.StreamProvider,
                    cancellationToken).ConfigureAwait(false);

                // we're racing with other cancel/close paths, so check the
                // cancellation token even if connect succeeded.
                if (_closed || backend.Closed || session != backend.Session || cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // CreateClient also records the new pool in _tubePools; if the swap is refused,
                // the finally disposes this client.
                replacementClient = CreateClient(backend.HostPort, session, tube, null);
                // Tube is now owned by the DaxClient.
                tube = null;

                // Only a true result moves ownership to the backend; false leaves the replacement
                // for the finally block to dispose.
                replaced = await backend.ReplaceClientAsync(currentClient, replacementClient, cancellationToken).ConfigureAwait(false);
                if (replaced)
                {
                    // Prevents leaking a reference to the old client's ITubePool in the cluster's _tubePools
                    // dictionary for the lifetime of the cluster.
                    if (currentClient != null)
                    {
                        _tubePools.TryRemove(currentClient, out _);
                    }

                    // ownership of the connection transferred to the backend
                    replacementClient = null;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                replacementClient?.Dispose();
                tube?.Dispose();
            }
        }

        /**
         * Invoked when a connection opened for health check either fails or succeeds.
         * If the passed in exception is null, the health check passed.
         */
        private async Task OnHealthCheckAsync(Backend backend, Guid session, IClientTube tube, Exception exception, CancellationToken cancellationToken)
        {
            // A result for a backend no longer registered under its key, or arriving after close,
            // closes that backend and discards the tube.
            _backends.TryGetValue(backend.HostPort.ToString(), out var backendFromRefreshList);
            if (_closed || !ReferenceEquals(backend, backendFromRefreshList))
            {
                await backend.CloseAsync(cancellationToken).ConfigureAwait(false);
                tube?.Dispose();
                return;
            }

            // Unless the tube is handed over to a new client, it is released below.
            bool closeTube = true;

            try
            {
                if (session != backend.Session)
                {
                    // No need to update this backend since its version is updated
                    return;
                }

                // A failed check stops a healthy backend; an unhealthy one stays as it is until a
                // later check succeeds.
                if (exception != null)
                {
                    // The health check failed, so stop a healthy backend
                    if (backend.Healthy)
                    {
                        backend.Healthy = false;
                        await backend.StopAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                else
                {
                    // A success brings an unhealthy, open backend up on the checked tube; any
                    // other backend, healthy or closed, only has its error count reset, and its
                    // tube is disposed in finally.
                    if (!backend.Healthy && !backend.Closed)
                    {
                        try
                        {
                            backend.ResetErrorCount();
                            backend.Healthy = true;
                            await backend.StartAsync(CreateClient(backend.HostPort, session, tube, backend), cancellationToken).ConfigureAwait(false);
                            closeTube = false;
                        }
                        catch (IOException)
                        {
                            backend.Healthy = false;
                            await backend.StopAsync(cancellationToken).ConfigureAwait(false);
                            throw;
                        }
                    }
                    else
                    {
                        backend.ResetErrorCount();
                    }
                }
            }
            finally
            {
                if (closeTube)
                {
                    tube?.Dispose();
                }
            }
        }

        #endregion

        /// <summary>
        /// Counts every known backend, alive or dead, not only routable ones.
        /// </summary>
        public int GetTotalBackendCount()
        {
            return _backends.Count;
        }
    }
}
