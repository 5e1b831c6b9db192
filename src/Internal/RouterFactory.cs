/*
 * Picks how requests spread over a set of clients: eight or more clients get a router keyed to the
 * calling thread, fewer get a random router, and both are given the leader count.
 */
namespace Amazon.DAX.Internal
{
    internal class RouterFactory :IRouterFactory
    {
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
