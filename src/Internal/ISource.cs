using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Where the cluster pulls its current endpoint list from.
    /// </summary>
    internal interface ISource
    {
        ISourceCluster Cluster { set; }

        DaxClientConfig DaxClientConfig { set; }

        List<ServiceEndpoint> Pull();

        Task<List<ServiceEndpoint>> PullAsync(CancellationToken cancellationToken);
    }
}
