using System.Net;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Resolves host names to addresses.
    /// </summary>
    internal interface IDnsService
    {
        IPAddress[] GetHostAddresses(string hostName);

        Task<IPAddress[]> GetHostAddressesAsync(string hostName);
    }
}
