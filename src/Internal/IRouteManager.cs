using System;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Keeps the routes over the cluster's clients and hands out read and write clients.
    /// </summary>
    internal interface IRouteManager : IDisposable
    {
        bool IsEnabled();

        void AddClient(IDaxClient client);

        void BuildRoutes(IDaxClient[] clients, int leaderCount);

        void ClearRoutes();

        IRouter<IDaxClient> GetAllRoutes();

        IDaxClient GetReadClient(IDaxClient previousClient);

        IDaxClient GetWriteClient(IDaxClient previousClient);

        void RemoveClient(IDaxClient client, int totalBackends);

        Task RemoveClientAsync(IDaxClient client, int totalBackends);

        Task RemoveClientOnHealthCheckFailure(IDaxClient client, int totalBackends);
    }
}
