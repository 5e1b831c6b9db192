namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Picks a routing strategy by cluster size: thread affinity for larger clusters, random choice
    /// for smaller ones.
    /// </summary>
    internal class RouterFactory : IRouterFactory
    {
        /// <summary>
        /// Clusters with 8 or more clients get thread affinity; 7 or fewer are routed randomly.
        /// </summary>
        private const int MinClusterSizeUsingThreadAffinity = 8;

        public IRouter<IDaxClient> GetRouter(IDaxClient[] clients, int leaderCount)
        {
            ArgumentValidator.ValidateNotNull(clients, "clients");

            if (clients.Length >= MinClusterSizeUsingThreadAffinity)
            {
                return new ThreadAffinityRouter<IDaxClient>(clients, leaderCount);
            }

            return new RandomRouter<IDaxClient>(clients, leaderCount);
        }
    }
}
