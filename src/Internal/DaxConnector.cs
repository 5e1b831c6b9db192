using System;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Opens tubes through a factory while limiting how many connects run at once; a connect
    /// beyond the limit waits for a slot until its token is cancelled.
    /// </summary>
    internal class DaxConnector : IDaxConnector
    {
        private readonly TcpClientTubeFactory _factory;
        private readonly SemaphoreSlim _pending;

        public DaxConnector(TcpClientTubeFactory factory, int maxPendingConnections)
        {
            if (maxPendingConnections < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxPendingConnections), "Must be at least 1.");
            }

            _factory = ArgumentValidator.ValidateNotNull(factory, nameof(factory));
            _pending = new SemaphoreSlim(maxPendingConnections, maxPendingConnections);
        }

        public async Task<IClientTube> ConnectAsync(HostPort hostPort, Guid session, StreamProvider streamProvider, CancellationToken cancellationToken = default(CancellationToken))
        {
            await _pending.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await _factory.CreateAsync(hostPort, session, streamProvider, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _pending.Release();
            }
        }
    }
}
