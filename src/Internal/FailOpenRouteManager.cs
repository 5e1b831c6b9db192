/*
 * Keeps the set of cluster clients that requests are routed to. A non-leader is dropped after a
 * request failure, and any client after a health-check failure; the router is then rebuilt from
 * the remaining clients, leaders first. If a removal leaves fewer active clients than two-thirds
 * of the backend count passed in, the failed client is probed by fetching its endpoints with a
 * 3-second timeout. It is put back if the probe succeeds and the route set was not rebuilt in the
 * meantime. All route state changes under one SemaphoreSlim, which the async paths can also await.
 * The router is published with Volatile, so read and write selection take no lock. A generation
 * counter, bumped by BuildRoutes, ClearRoutes and the addition of a new client, lets a probe
 * detect that its snapshot went stale while it ran outside the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime.Internal.Util;

namespace Amazon.DAX.Internal
{
    internal class FailOpenRouteManager : IRouteManager, IDisposable
    {
        private const string FailOpenLogPrefix = "[FailOpenRouteManager]";
        /// <summary>
        /// Bounds each probe's endpoint fetch; a slower answer cancels the fetch and counts as a
        /// failed probe.
        /// </summary>
        private static readonly TimeSpan ReadFailureProbeTimeout = TimeSpan.FromSeconds(3);
        private static readonly Logger Logger =
            Logger.GetLogger(typeof(FailOpenRouteManager));

        private readonly IRouterFactory _routerFactory;
        /// <summary>
        /// A one-slot SemaphoreSlim can be awaited, which a lock statement cannot. It guards
        /// _leaderClients, _excludedClients, _allClients and every router rebuild.
        /// </summary>
        private readonly SemaphoreSlim _routesLock = new SemaphoreSlim(1, 1);

        // Leader clients; ordinary request failures do not remove them from the active routes.
        private readonly HashSet<IDaxClient> _leaderClients = new HashSet<IDaxClient>();

        // Clients currently excluded from the active routes after a failure.
        private readonly HashSet<IDaxClient> _excludedClients = new HashSet<IDaxClient>();

        /// <summary>
        /// Used as a concurrent set. If a client is already present, a removal for it is in
        /// progress, so a second concurrent removal returns at once. The entry is removed in
        /// finally when the first removal ends.
        /// </summary>
        private readonly ConcurrentDictionary<IDaxClient, byte> _pendingRemovals =
            new ConcurrentDictionary<IDaxClient, byte>();

        /// <summary>
        /// Built only from active clients. Null means none are active, which makes GetReadClient
        /// and GetWriteClient throw.
        /// </summary>
        private IRouter<IDaxClient> _router;

        /// <summary>
        /// Every known client, whether active or excluded. The array is replaced, never changed in
        /// place.
        /// </summary>
        private IDaxClient[] _allClients = Array.Empty<IDaxClient>();

        /// <summary>
        /// Compared before and after a probe; any change means the route set was rebuilt or cleared
        /// in between.
        /// </summary>
        private long _routesGeneration;
        /// <summary>
        /// Kept as ints rather than bools so Volatile and Interlocked.Exchange can be used; 1 means
        /// true.
        /// </summary>
        private int _isEnabled;
        private int _disposed;

        public FailOpenRouteManager(IRouterFactory routerFactory) : this(routerFactory, true)
        {
        }

        internal FailOpenRouteManager(IRouterFactory routerFactory, bool enabled)
        {
            _routerFactory = ArgumentValidator.ValidateNotNull(routerFactory, nameof(routerFactory));

            Volatile.Write(ref _isEnabled, enabled ? 1 : 0);
        }

        public void AddClient(IDaxClient client)
        {
            if (client == null)
            {
                return;
            }

            _routesLock.Wait();
            try
            {
                // A known, active client needs nothing. An unknown client is appended, and a known
                // but excluded one is re-enabled; both of these cases rebuild the router.
                var isKnownClient = IsKnownClientLocked(client);
                var wasExcluded = _excludedClients.Contains(client);

                if (isKnownClient && !wasExcluded)
                {
                    return;
                }

                if (!isKnownClient)
                {
                    // A new client changes the topology, so a probe already in flight will not
                    // restore into the changed route set.
                    Interlocked.Increment(ref _routesGeneration);

                    var expanded = new IDaxClient[_allClients.Length + 1];
                    Array.Copy(_allClients, expanded, _allClients.Length);
                    expanded[_allClients.Length] = client;

                    _allClients = expanded;
                }

                if (_excludedClients.Remove(client))
                {
                    Logger.DebugFormat($"{FailOpenLogPrefix} Re-enabling previously excluded client. Client={{0}}.", client);
                }

                Logger.DebugFormat($"{FailOpenLogPrefix} Added client to active routes. Rebuilding active routes. Client={{0}}.", client);
                RebuildActiveRoutesLocked();
            }
            finally
            {
                _routesLock.Release();
            }
        }

        public void BuildRoutes(IDaxClient[] clients, int leaderCount)
        {
            if (Volatile.Read(ref _disposed) == 1)
            {
                return;
            }

            var validClients = ArgumentValidator.ValidateNotNull(clients, nameof(clients));
            // Cloned so that later changes to the caller's array do not alter the routes.
            var snapshot = (IDaxClient[])validClients.Clone();

            _routesLock.Wait();
            try
            {
                Logger.DebugFormat($"{FailOpenLogPrefix} Building routes with clients: clientsCount={{0}}, leaderCount={{1}}.", snapshot.Length, leaderCount);
                Interlocked.Increment(ref _routesGeneration);

                _allClients = snapshot;

                // Exclusions carry over only for clients still in the new list, matched by Equals.
                // A client that failed before the rebuild stays out until it is probed back or
                // re-added.
                _excludedClients.IntersectWith(snapshot);
                _leaderClients.Clear();
                // Leaders are the first leaderCount entries. Zero or a negative count gives no
                // leaders, and a count above the array length throws IndexOutOfRangeException from
                // this loop.
                for (int i = 0; i < leaderCount; i++)
                {
                    _leaderClients.Add(snapshot[i]);
                }

                RebuildActiveRoutesLocked();
            }
            finally
            {
                _routesLock.Release();
            }
        }

        public void ClearRoutes()
        {
            _routesLock.Wait();
            try
            {
                // Bumped so any in-flight probe drops its restore. Unlike BuildRoutes, this also
                // forgets every exclusion.
                Interlocked.Increment(ref _routesGeneration);
                _leaderClients.Clear();
                _excludedClients.Clear();
                _allClients = Array.Empty<IDaxClient>();
                Volatile.Write(ref _router, null);
            }
            finally
            {
                _routesLock.Release();
            }
        }

        public IRouter<IDaxClient> GetAllRoutes()
        {
            return Volatile.Read(ref _router);
        }

        public IDaxClient GetReadClient(IDaxClient previousClient)
        {
            var router = GetRouter();
            // previousClient is passed to the router, whose Next receives it to steer away from
            // the client just used.
            var client = router.Next(previousClient);
            return client;
        }

        public IDaxClient GetWriteClient(IDaxClient previousClient)
        {
            var router = GetRouter();
            var client = router.NextLeader(previousClient);
            return client;
        }

        public bool IsEnabled()
        {
            // Both flags are checked, so a disposed manager reports disabled even if the enabled
            // flag was somehow set again.
            return Volatile.Read(ref _disposed) == 0 && Volatile.Read(ref _isEnabled) == 1;
        }

        /// <summary>
        /// Removes a failed client synchronously. When fail-open is triggered, the failed client
        /// is probed and restored if the probe succeeds.
        /// </summary>
        public void RemoveClient(IDaxClient client, int totalBackends)
        {
            // TryAdd fails when a removal of the same client is already running; the second call
            // is dropped, not queued.
            if (client == null || !_pendingRemovals.TryAdd(client, 0))
            {
                return;
            }

            try
            {
                // The synchronous OnFailure may block the caller for up to the 3 s probe timeout.
                OnFailure(client, totalBackends);
            }
            finally
            {
                _pendingRemovals.TryRemove(client, out _);
            }
        }

        public Task RemoveClientAsync(IDaxClient client, int totalBackends)
        {
            return RemoveClientAsync(client, totalBackends, isHealthCheckFailure: false);
        }

        public Task RemoveClientOnHealthCheckFailure(IDaxClient client, int totalBackends)
        {
            return RemoveClientAsync(client, totalBackends, isHealthCheckFailure: true);
        }

        private async Task RemoveClientAsync(
            IDaxClient client,
            int totalBackends,
            bool isHealthCheckFailure)
        {
            if (client == null)
            {
                return;
            }

            if (!_pendingRemovals.TryAdd(client, 0))
            {
                Logger.DebugFormat($"{FailOpenLogPrefix} Duplicate remove request suppressed for client={{0}}.", client);
                return;
            }

            try
            {
                await OnFailureAsync(client, totalBackends, isHealthCheckFailure).ConfigureAwait(false);
            }
            finally
            {
                _pendingRemovals.TryRemove(client, out _);
            }
        }

        public void Dispose()
        {
            // Exchange makes any second Dispose return at once. Clearing _isEnabled first makes
            // running OnFailure and probe steps stop at their IsEnabled checks.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            Volatile.Write(ref _isEnabled, 0);

            _routesLock.Wait();
            try
            {
                _leaderClients.Clear();
                _excludedClients.Clear();
                _allClients = Array.Empty<IDaxClient>();
                Volatile.Write(ref _router, null);
            }
            finally
            {
                _routesLock.Release();
            }
        }

        private IRouter<IDaxClient> GetRouter()
        {
            var router = Volatile.Read(ref _router);
            if (router == null)
            {
                throw new IOException("No endpoints available!");
            }

            return router;
        }

        /// <summary>
        /// Rebuild active routing pool: active leaders first, then active followers.
        /// Callers must hold <see cref="_routesLock"/>.
        /// </summary>
        private void RebuildActiveRoutesLocked()
        {
            var activeLeaders = new List<IDaxClient>();
            var activeFollowers = new List<IDaxClient>(_allClients.Length);

            // For example, with all clients [A,B,C,D], leaders {A,C} and B excluded, the router
            // gets [A,C,D] with 2 leaders.
            foreach (var client in _allClients)
            {
                if (_excludedClients.Contains(client))
                {
                    continue;
                }

                // Leaders first, then followers.
                if (_leaderClients.Contains(client))
                {
                    activeLeaders.Add(client);
                }
                else
                {
                    activeFollowers.Add(client);
                }
            }

            // With no active clients the router is cleared rather than built empty, so client
            // selection throws IOException.
            if (activeLeaders.Count + activeFollowers.Count == 0)
            {
                Volatile.Write(ref _router, null);
                Logger.DebugFormat($"{FailOpenLogPrefix} RouteManager has no active clients remaining; router set to null.");
                return;
            }

            var activeSnapshot = new IDaxClient[activeLeaders.Count + activeFollowers.Count];
            activeLeaders.CopyTo(activeSnapshot, 0);
            activeFollowers.CopyTo(activeSnapshot, activeLeaders.Count);

            foreach (var client in activeSnapshot)
            {
                // Every client that ends up active has its health status reset, including clients
                // that were already active before this rebuild.
                client.ResetHealthStatus();
            }

            var router = _routerFactory.GetRouter(activeSnapshot, activeLeaders.Count);
            Volatile.Write(ref _router, router);

            Logger.DebugFormat($"{FailOpenLogPrefix} Rebuilt active routes. Count={{0}}, Leaders={{1}}, Router={{2}}.", activeSnapshot.Length, activeLeaders.Count, router.GetType().Name);
        }

        private void OnFailure(IDaxClient failedClient, int totalBackends)
        {
            bool isFailOpen = false;

            _routesLock.Wait();
            try
            {
                // Checked under the lock, so a Dispose that has already finished its locked
                // section is seen here.
                if (!IsEnabled())
                {
                    return;
                }

                // Leader-client protection: data-plane failures to a leader do not remove it from the routes.
                if (_leaderClients.Contains(failedClient))
                {
                    return;
                }

                // A client that is unknown or already excluded gives a stale failure, such as a
                // second report after a rebuild, and nothing changes.
                if (!IsActiveClientLocked(failedClient))
                {
                    return;
                }

                _excludedClients.Add(failedClient);

                var current = Volatile.Read(ref _router);
                // The client stays excluded even here; with no router there is nothing to count or
                // rebuild.
                if (current == null)
                {
                    return;
                }

                // current.Count still includes the failed client, because it was active, so one is
                // subtracted.
                int remainingActive = current.Count - 1;

                // Fail-open if remaining < ceil(totalBackends * 2 / 3),
                // i.e., remainingActive < (2 * totalBackends) / 3 in integer math.
                isFailOpen = (3 * remainingActive) < (2 * totalBackends);

                // The failed client leaves the router either way. With totalBackends 6, a router
                // of 5 leaves 4, and 12 < 12 is false, so there is no probe. A router of 4 leaves
                // 3, and 9 < 12 is true, so the client is probed after the lock is released.
                RebuildActiveRoutesLocked();
            }
            finally
            {
                _routesLock.Release();
            }

            // The probe runs outside the lock, and ProbeAndRestoreClient takes the lock again
            // itself.
            if (isFailOpen)
            {
                ProbeAndRestoreClient(failedClient);
            }
        }

        /// <summary>
        /// Async counterpart to <see cref="OnFailure(IDaxClient, int)"/>. Health-check failures bypass
        /// the enabled and leader-protection checks. The probe-and-restore branch executes the probe
        /// asynchronously via <see cref="ProbeAndRestoreClientAsync"/>.
        /// </summary>
        private async Task OnFailureAsync(IDaxClient failedClient, int totalBackends, bool isHealthCheckFailure)
        {
            // The outcome is recorded in these flags under the lock and logged only after release,
            // which keeps logging out of the locked section.
            bool disabled = false;
            bool protectedLeader = false;
            bool staleFailure = false;
            bool noActiveRoutes = false;

            bool removedFailedClient = false;
            bool isFailOpen = false;
            bool failOpenRoutesRebuilt = false;

            int activeCount = 0;
            int activeCountAfterFailOpen = 0;

            // Probe callout is intentionally kept after successful failure removal
            bool shouldProbeFailedClient = false;

            await _routesLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The checks run in order: disabled, protected leader, stale. Health-check
                // failures skip the first two, so a leader is excluded only through
                // RemoveClientOnHealthCheckFailure.
                if (!IsEnabled() && !isHealthCheckFailure)
                {
                    disabled = true;
                }
                else if (!isHealthCheckFailure && _leaderClients.Contains(failedClient))
                {
                    protectedLeader = true;
                }
                else if (!IsActiveClientLocked(failedClient))
                {
                    staleFailure = true;
                }
                else
                {
                    _excludedClients.Add(failedClient);

                    var current = Volatile.Read(ref _router);
                    if (current == null)
                    {
                        noActiveRoutes = true;
                    }
                    else
                    {
                        // Includes the failed client, since it was still active; the same
                        // threshold arithmetic as the synchronous path follows.
                        activeCount = current.Count;

                        int remainingActive = activeCount - 1;

                        // Fail-open if remaining < ceil(totalBackends * 2 / 3),
                        // i.e., remainingActive < (2 * totalBackends) / 3 in integer math.
                        isFailOpen = (3 * remainingActive) < (2 * totalBackends);
                        removedFailedClient = true;

                        if (isFailOpen)
                        {
                            RebuildActiveRoutesLocked();
                            failOpenRoutesRebuilt = true;

                            // Counted after the rebuild, so the log reports the active clients
                            // remaining without the failed one.
                            activeCountAfterFailOpen = GetActiveClientCountLocked();

                            shouldProbeFailedClient = true;
                        }
                        else
                        {
                            RebuildActiveRoutesLocked();
                        }
                    }
                }
            }
            finally
            {
                _routesLock.Release();
            }

            if (disabled)
            {
                Logger.DebugFormat($"{FailOpenLogPrefix} Read failure detected but fail-open route manager is disabled. Failed client={{0}}.", failedClient);
                return;
            }

            if (protectedLeader)
            {
                Logger.DebugFormat($"{FailOpenLogPrefix} Request failure detected for leader; keeping leader in active routes. Client={{0}}.", failedClient);
                return;
            }

            if (staleFailure)
            {
                Logger.DebugFormat($"{FailOpenLogPrefix} Ignoring stale failure for inactive client. Client={{0}}.", failedClient);
                return;
            }

            if (noActiveRoutes)
            {
                Logger.DebugFormat($"{FailOpenLogPrefix} Read failure detected but no active routes available. Failed client={{0}}.", failedClient);
                return;
            }

            Logger.DebugFormat($"{FailOpenLogPrefix} Read failure detected. Failed client={{0}}, activeCount={{1}}, totalCount={{2}}, failOpen={{3}}.", failedClient, activeCount, totalBackends, isFailOpen);

            if (isFailOpen)
            {
                if (failOpenRoutesRebuilt)
                {
                    Logger.DebugFormat($"{FailOpenLogPrefix} Fail-open: active routes rebuilt with known healthy clients. Count={{0}}.", activeCountAfterFailOpen);
                }
                else
                {
                    Logger.DebugFormat($"{FailOpenLogPrefix} Fail-open: active client set unchanged. Skipping route rebuild.");
                }

                if (shouldProbeFailedClient)
                {
                    // Awaited, so the task from RemoveClientAsync completes only after the probe
                    // and any restore. The pending-removal entry stays in place until then, which
                    // suppresses duplicate removals for the whole time.
                    await ProbeAndRestoreClientAsync(failedClient).ConfigureAwait(false);
                }

                return;
            }

            if (removedFailedClient)
            {
                Logger.DebugFormat($"{FailOpenLogPrefix} Removed failed client from active routes. Rebuilt routes.");
            }
        }

        /// <summary>
        /// Async probe-and-restore: snapshot while holding the route lock, release the lock
        /// (so unrelated read traffic is not blocked), run the probe asynchronously via
        /// <see cref="ProbeClientAsync"/>, then re-acquire the lock and restore only if no
        /// route change/disable happened in between.
        /// </summary>
        private async Task ProbeAndRestoreClientAsync(IDaxClient probeCandidate)
        {
            await _routesLock.WaitAsync().ConfigureAwait(false);
            long probeGeneration;
            try
            {
                // The probe is skipped if the manager is disabled, if someone else already
                // re-enabled the client, or if a rebuild dropped it from the known clients.
                if (!IsEnabled() ||
                    !_excludedClients.Contains(probeCandidate) ||
                    !IsKnownClientLocked(probeCandidate))
                {
                    return;
                }

                // Records the generation so the restore step can detect a route change made while
                // the probe ran.
                probeGeneration = Volatile.Read(ref _routesGeneration);
            }
            finally
            {
                _routesLock.Release();
            }

            // Endpoint discovery is async, so the probe does not hold the route lock while it waits.
            var success = await ProbeClientAsync(probeCandidate).ConfigureAwait(false);
            if (!success)
            {
                return;
            }

            bool restored = false;

            await _routesLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Any BuildRoutes, ClearRoutes or new-client addition during the probe changes the
                // generation, and the probe result is then discarded.
                if (!IsEnabled() ||
                    probeGeneration != Volatile.Read(ref _routesGeneration) ||
                    !_excludedClients.Contains(probeCandidate))
                {
                    return;
                }

                if (!IsKnownClientLocked(probeCandidate))
                {
                    return;
                }

                // Restoring means removing the client from the exclusion set and rebuilding, which
                // also resets the health status of every active client.
                _excludedClients.Remove(probeCandidate);
                RebuildActiveRoutesLocked();
                restored = true;
            }
            finally
            {
                _routesLock.Release();
            }

            if (restored)
            {
                Logger.DebugFormat($"{FailOpenLogPrefix} Probe succeeded; restored excluded client to active routes. Client={{0}}.", probeCandidate);
            }
        }

        /// <summary>
        /// Synchronous probe-and-restore. Blocking path — kept for the sync <see cref="OnFailure(IDaxClient, int)"/>
        /// flow. Uses an acquire/release/probe/acquire pattern
        /// so the probe runs outside the route lock and a fetch failure cannot deadlock other sync callers.
        /// </summary>
        private void ProbeAndRestoreClient(IDaxClient probeCandidate)
        {
            _routesLock.Wait();
            long probeGeneration;
            try
            {
                if (!IsEnabled() ||
                    !_excludedClients.Contains(probeCandidate) ||
                    !IsKnownClientLocked(probeCandidate))
                {
                    return;
                }

                probeGeneration = Volatile.Read(ref _routesGeneration);
            }
            finally
            {
                _routesLock.Release();
            }

            // Blocks the calling thread for up to the probe timeout; the semaphore is free
            // meanwhile, so other callers proceed.
            var success = ProbeClient(probeCandidate);
            if (!success)
            {
                return;
            }

            _routesLock.Wait();
            try
            {
                if (!IsEnabled() ||
                    probeGeneration != Volatile.Read(ref _routesGeneration) ||
                    !_excludedClients.Contains(probeCandidate) ||
                    !IsKnownClientLocked(probeCandidate))
                {
                    return;
                }

                _excludedClients.Remove(probeCandidate);
                RebuildActiveRoutesLocked();
            }
            finally
            {
                _routesLock.Release();
            }
        }

        private bool IsKnownClientLocked(IDaxClient client)
        {
            for (int i = 0; i < _allClients.Length; i++)
            {
                // Matches by reference, whereas the HashSets match by Equals.
                if (ReferenceEquals(_allClients[i], client))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsActiveClientLocked(IDaxClient client)
        {
            return IsKnownClientLocked(client) && !_excludedClients.Contains(client);
        }

        private int GetActiveClientCountLocked()
        {
            int count = 0;
            // Counts the known clients that are not excluded, which equals the size of a router
            // rebuilt from the same state.
            foreach (var client in _allClients)
            {
                if (!_excludedClients.Contains(client))
                {
                    count++;
                }
            }

            return count;
        }

        private static async Task<bool> ProbeClientAsync(IDaxClient client)
        {
            if (client == null)
            {
                return false;
            }

            try
            {
                using (var probeCancellationSource = new CancellationTokenSource(ReadFailureProbeTimeout))
                {
                    // The endpoint list is fetched only to show that the node answers, and the
                    // result is discarded. Cancellation after 3 s surfaces as an exception and is
                    // caught below.
                    await client.EndpointsAsync(probeCancellationSource.Token).ConfigureAwait(false);
                    return true;
                }
            }
            catch (Exception)
            {
                // Every exception, including the timeout's cancellation, counts as a failed probe
                // and leaves the client excluded.
                return false;
            }
        }

        private static bool ProbeClient(IDaxClient client)
        {
            if (client == null)
            {
                return false;
            }

            try
            {
                using (var probeCancellationSource = new CancellationTokenSource(ReadFailureProbeTimeout))
                {
                    // Blocks the thread until the fetch completes or the 3 s token cancels it.
                    client
                        .EndpointsAsync(probeCancellationSource.Token)
                        .ConfigureAwait(false)
                        .GetAwaiter()
                        .GetResult();

                    return true;
                }
            }
            catch (Exception)
            {
                // Probe is best-effort; exclusion remains if probe fails.
                return false;
            }
        }
    }
}
