using System.Net;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Thin wrapper over Dns so that resolution can be replaced behind IDnsService.
    /// </summary>
    internal class DnsService : IDnsService
    {
        public async Task<IPAddress[]> GetHostAddressesAsync(string hostName)
        {
            var addresses = await Dns.GetHostAddressesAsync(hostName).ConfigureAwait(false);
            return addresses;
        }
    }
}
