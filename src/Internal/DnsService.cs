/*
 * Resolves a host name or IP address string to its addresses by passing it straight to
 * System.Net.Dns, in blocking and awaitable forms behind IDnsService.
 */
using System.Net;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Provides a thin DNS service wrapper around .NET's <see cref="Dns"/> APIs.
    /// </summary>
    internal class DnsService : IDnsService
    {
        /// <summary>
        /// Resolves a host name to all of its IP addresses synchronously.
        /// </summary>
        /// <param name="hostName">The host name or IP address string to resolve.</param>
        /// <returns>The resolved IP addresses.</returns>
        public IPAddress[] GetHostAddresses(string hostName)
        {
            return Dns.GetHostAddresses(hostName);
        }

        /// <summary>
        /// Resolves a host name to all of its IP addresses asynchronously.
        /// </summary>
        /// <param name="hostName">The host name or IP address string to resolve.</param>
        /// <returns>A task that returns the resolved IP addresses.</returns>
        public async Task<IPAddress[]> GetHostAddressesAsync(string hostName)
        {
            // ConfigureAwait(false) lets the continuation run on a pool thread instead of the
            // caller's synchronization context. The array comes back as resolved, with no
            // filtering or ordering.
            return await Dns.GetHostAddressesAsync(hostName).ConfigureAwait(false);
        }
    }
}
