using Amazon.DAX.Utils;
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Discovers cluster endpoints by resolving the seed hosts and asking one of the resolved
    /// addresses for the endpoint list.
    /// </summary>
    internal class Source : ISource
    {
        private readonly HostPort[] _hostPorts;
        private readonly IDnsService _dnsService;

        /// <summary>
        /// Both properties must be set before Pull runs: PullFrom uses Cluster, and the address
        /// filter uses DaxClientConfig.
        /// </summary>
        public ISourceCluster Cluster { private get; set; }

        public DaxClientConfig DaxClientConfig { private get; set; }
        public Source(HostPort[] hostPorts, IDnsService dnsService)
        {
            ArgumentValidator.ValidateNotNull(hostPorts, nameof(hostPorts));
            ArgumentValidator.ValidateNotNull(dnsService, nameof(dnsService));

            if (hostPorts.Length == 0)
            {
                throw new ArgumentException("No configuration seed hosts provided");
            }

            _hostPorts = hostPorts;
            _dnsService = dnsService;
        }

        /// <summary>
        /// Returns the first non-empty endpoint list. If none is found, it throws an IOException
        /// whose cause is the first error seen, if there was one.
        /// </summary>
        public async Task<List<ServiceEndpoint>> Pull()
        {
            Exception exception = null;

            foreach (var hostPort in _hostPorts)
            {
                IPAddress[] addresses;

                try
                {
                    addresses = await _dnsService.GetHostAddressesAsync(hostPort.HostName).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    // Only the first failure is kept as the cause; later ones are dropped.
                    if (exception == null)
                    {
                        exception = ex;
                    }
                    continue;  // DNS entry not found for a given seed hostname.
                }

                if (addresses != null && addresses.Length > 0)
                {
                    // A seed whose addresses do not fit IpDiscovery throws here, outside the try,
                    // so the remaining seeds are not tried.
                    addresses = FilterByIpDiscovery(addresses.ToList()).ToArray();

                    // Fisher-Yates shuffle, so that clients using the same seed do not all hit the
                    // same address first.
                    if (addresses.Length > 1)
                    {
                        var randomGenerator = ThreadStaticRandom.GetInstance();
                        for (int i = addresses.Length - 1; i > 0; i--)
                        {
                            int swapIndex = randomGenerator.Next(i + 1);
                            var tmp = addresses[swapIndex];
                            addresses[swapIndex] = addresses[i];
                            addresses[i] = tmp;
                        }
                    }

                    foreach (IPAddress ipAddress in addresses) // try each address in a round-robin fashion
                    {
                        try
                        {
                            var endpoints = await PullFrom(ipAddress, hostPort.Port).ConfigureAwait(continueOnCapturedContext: false);

                            // An empty or null list falls through to the next address instead of
                            // being returned.
                            if (endpoints != null && endpoints.Count > 0)
                            {
                                endpoints = FilterByIpDiscovery(endpoints);

                                return endpoints;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (exception == null)
                            {
                                exception = ex;
                            }
                        }
                    }
                }
            }

            string message = "Failed to configure cluster endpoints from hosts";

            if (exception != null)
            {
                throw new IOException(message, exception);
            }
            throw new IOException(message);
        }

        private async Task<List<ServiceEndpoint>> PullFrom(IPAddress ipAddress, int hostPort)
        {
            // The client is created only for this one query and disposed afterwards.
            using (IDaxClient client = Cluster.CreateClient(ipAddress, hostPort))
            {
                return await client.EndpointsAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// With IPV4 or IPV6 set, only that family is kept, and having none of it throws. Otherwise
        /// IPv4 is preferred when present. Items with no IP address are always dropped.
        /// </summary>
        private List<T> FilterByIpDiscovery<T>(List<T> addresses)
        {
            List<T> addressesIpv4 = addresses.Where(a => IsAddressOfType(a, AddressFamily.InterNetwork)).ToList();
            List<T> addressesIpv6 = addresses.Where(a => IsAddressOfType(a, AddressFamily.InterNetworkV6)).ToList();

            bool ipv4AddressesExist = addressesIpv4.Any();
            bool ipv6AddressesExist = addressesIpv6.Any();
            if (DaxClientConfig.IpDiscovery == IpDiscovery.IPV4)
            {
                if (!ipv4AddressesExist)
                {
                    throw new ArgumentException($"IpDiscovery does not match the SupportedNetworkType. IpDiscovery: {IpDiscovery.IPV4}, SupportedNetworkType: {IpDiscovery.IPV6}.");
                }

                return addressesIpv4;
            }

            if (DaxClientConfig.IpDiscovery == IpDiscovery.IPV6)
            {
                if (!ipv6AddressesExist)
                {
                    throw new ArgumentException($"IpDiscovery does not match the SupportedNetworkType. IpDiscovery: {IpDiscovery.IPV6}, SupportedNetworkType: {IpDiscovery.IPV4}.");
                }

                return addressesIpv6;
            }

            return ipv4AddressesExist ? addressesIpv4 : addressesIpv6;
        }

        internal static IPAddress GetIpAddress<T>(T address)
        {
            if (address is IPAddress)
            {
                return address as IPAddress;
            }

            if (address is ServiceEndpoint serviceEndpoint && serviceEndpoint.IpAddress != null)
            {
                return serviceEndpoint.IpAddress;
            }

            return null;
        }

        internal static bool IsAddressOfType<T>(T address, AddressFamily family)
        {
            var ipAddress = GetIpAddress(address);

            return ipAddress != null && ipAddress.AddressFamily == family;
        }
    }
}
