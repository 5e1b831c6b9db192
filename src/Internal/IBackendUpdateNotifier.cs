/*
 * Contract for being notified when a backend is added or removed, with a blocking form and a
 * cancellable asynchronous form of each notification.
 */
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    internal interface IBackendUpdateNotifier
    {
        void AddBackend(Backend backend);

        Task AddBackendAsync(Backend backend, CancellationToken cancellationToken);

        void RemoveBackend(Backend backend);

        Task RemoveBackendAsync(Backend backend, CancellationToken cancellationToken);
    }
}
