namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Builds a router over clients whose first leaderCount entries are leaders.
    /// </summary>
    internal interface IRouterFactory
    {
        IRouter<IDaxClient> GetRouter(IDaxClient[] clients, int leaderCount);
    }
}
