/*
 * Routes reads and writes over whatever client list it was last given, with no exclusion, probing
 * or restoring. Add and removal requests do nothing, and IsEnabled reports false. BuildRoutes
 * replaces the router with one built from a copy of the list. ClearRoutes or Dispose drop the
 * router, after which client selection throws IOException until routes are built again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime.Internal.Util;

namespace Amazon.DAX.Internal
{
    internal class LegacyRouteManager : IRouteManager, IDisposable
    {
        private static readonly Logger Logger = Logger.GetLogger(typeof(LegacyRouteManager));

        /// <summary>
        /// Factory stored to create new IRouter instances in the future
        /// </summary>
        private readonly IRouterFactory _routerFactory;

        /// <summary>
        /// The routing instance for different operations
        /// </summary>
        private IRouter<IDaxClient> _router;

        /// <summary>
        /// Creates a route manager that routes over all given clients without fail-open handling;
        /// client removal requests are ignored.
        /// </summary>
        /// <param name="routerFactory">The router factory to use</param>
        public LegacyRouteManager(IRouterFactory routerFactory)
        {
            _routerFactory = ArgumentValidator.ValidateNotNull(routerFactory, nameof(routerFactory));
        }

        /// <inheritdoc />
        public bool IsEnabled()
        {
            // Fail-open handling is reported as off in every state, including before any routes
            // are built.
            return false;
        }

        /// <inheritdoc />
        public void AddClient(IDaxClient client)
        {
            // No-op.
        }

        /// <inheritdoc />
        public void BuildRoutes(IDaxClient[] clients, int leaderCount)
        {
            var validClients = ArgumentValidator.ValidateNotNull(clients, nameof(clients));
            // Copied so that later changes to the caller's array do not alter the routes;
            // leaderCount goes to the factory unchecked.
            var snapshot = (IDaxClient[])validClients.Clone();

            var router = _routerFactory.GetRouter(snapshot, leaderCount);
            // The router is replaced whole; clients missing from the new list simply stop
            // receiving requests.
            _router = router;
            Logger.DebugFormat("LegacyRouteManager built routes. Count={0}, Leaders={1}", snapshot.Length, leaderCount);
        }

        /// <inheritdoc />
        public void ClearRoutes()
        {
            _router = null;
            Logger.DebugFormat("LegacyRouteManager cleared routes.");
        }

        /// <inheritdoc />
        public IRouter<IDaxClient> GetAllRoutes()
        {
            return Volatile.Read(ref _router);
        }

        /// <inheritdoc />
        public IDaxClient GetReadClient(IDaxClient previousClient)
        {
            var router = GetRouter();
            var client = router.Next(previousClient);
            // The log records only whether a previous client was given, not which client was
            // picked.
            Logger.DebugFormat("LegacyRouteManager read route selected. Previous client null: {0}", previousClient == null);
            return client;
        }

        /// <inheritdoc />
        public IDaxClient GetWriteClient(IDaxClient previousClient)
        {
            var router = GetRouter();
            var client = router.NextLeader(previousClient);
            Logger.DebugFormat("LegacyRouteManager write route selected. Previous client null: {0}", previousClient == null);
            return client;
        }

        /// <inheritdoc />
        public void RemoveClient(IDaxClient client, int totalBackends)
        {
            // No-op.
        }

        public Task RemoveClientAsync(IDaxClient client, int totalBackends)
        {
            // An already completed task, so awaiting callers continue at once.
            return Task.CompletedTask;
        }

        public Task RemoveClientOnHealthCheckFailure(IDaxClient client, int totalBackends)
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Only drops the router; the factory and the clients it routed to are not disposed
            // here.
            ClearRoutes();
        }

        private IRouter<IDaxClient> GetRouter()
        {
            var router = Volatile.Read(ref _router);
            if (router == null)
            {
                // Reached before the first BuildRoutes or after ClearRoutes or Dispose.
                throw new System.IO.IOException("No endpoints available!");
            }

            return router;
        }
    }
}
