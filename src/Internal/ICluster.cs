using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// The set of cluster nodes as the retry handlers and the public client see it.
    /// </summary>
    internal interface ICluster
    {
        long LeaderSessionId { get; }

        DaxClientConfig ClientConfig { get; }

        IRouteManager RouteManager { get; }

        void Start();

        Task StartAsync(CancellationToken cancellationToken);

        void Close();

        IDaxClient GetNextReplica(IDaxClient client);

        IDaxClient GetNextLeader(IDaxClient client);

        void WaitForRecovery(long leaderSessionId);

        Task WaitForRecoveryAsync(long leaderSessionId, CancellationToken cancellationToken);

        int GetTotalBackendCount();
    }
}
