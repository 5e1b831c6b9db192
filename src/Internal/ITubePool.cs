using System;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Hands out authenticated tubes to one node and takes them back. Recycle and Reset accept a
    /// null tube and then do nothing.
    /// </summary>
    internal interface ITubePool : IDisposable
    {
        IClientTube Allocate();

        Task<IClientTube> AllocateAsync(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Returns a tube that finished its request cleanly, for reuse.
        /// </summary>
        void Recycle(IClientTube tube);

        Task RecycleAsync(IClientTube tube, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Closes a tube whose stream state is unknown after a failure.
        /// </summary>
        void Reset(IClientTube tube);

        Task ResetAsync(IClientTube tube, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Closes the tubes that stayed idle for too long.
        /// </summary>
        Task DisposeIdleTubesAsync(CancellationToken cancellationToken = default(CancellationToken));
    }
}
