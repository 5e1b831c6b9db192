using System;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Opens new tubes to a node.
    /// </summary>
    internal interface IDaxConnector
    {
        /// <summary>
        /// Returns a connected tube tagged with the session; failures throw ConnectException.
        /// </summary>
        Task<IClientTube> ConnectAsync(HostPort hostPort, Guid session, StreamProvider streamProvider, CancellationToken cancellationToken = default(CancellationToken));
    }
}
