namespace Amazon.DAX.Internal
{
    internal sealed partial class Cluster
    {
        /// <summary>
        /// Picks the fail-open route manager when the config enables it, else the legacy one.
        /// </summary>
        public Cluster(DaxClientConfig clientConfig, ISource source, IDaxConnector daxConnector, IRouterFactory routerFactory)
            : this(clientConfig, source, daxConnector, clientConfig.RouteManagerEnabled
                ? (IRouteManager)new FailOpenRouteManager(routerFactory)
                : new LegacyRouteManager(routerFactory))
        {
        }
    }
}
