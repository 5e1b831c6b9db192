/*
 * Discovers the cluster's service endpoints from a list of seed host and port pairs. Seeds are
 * tried in their given order. Each seed is resolved through the DNS service, its addresses are
 * narrowed to the configured IP family and shuffled, and each address in turn gets a short-lived
 * client that is asked for the endpoint list. The first non-empty list, narrowed to the same
 * family, is returned; if none succeeds, an IOException is thrown carrying the first error seen.
 * Cluster and DaxClientConfig must be assigned before Pull or PullAsync, which read both.
 */
using System;
using System.Linq;

namespace Amazon.DAX.Internal
{
    internal class Source : ISource
    {
        private readonly HostPort[] _hostPorts;
        private readonly IDnsService _dnsService;

        /// <summary>
        /// Supplies CreateClient for each pull; it can only be set from outside, and is read only
        /// by PullFrom and PullFromSync.
        /// </summary>
        public ISourceCluster Cluster { private get; set; }
        /// <summary>
        /// Only IpDiscovery is read, by FilterByIpDiscovery, to choose the address family.
        /// </summary>
        public DaxClientConfig DaxClientConfig { private get; set; }

        public Source(HostPort[] hostPorts, IDnsService dnsService)
        {
            ArgumentValidator.ValidateNotNull(hostPorts, "hostPorts");
            ArgumentValidator.ValidateNotNull(dnsService, "dnsService");

            // An empty seed list is rejected here; otherwise Pull would have nothing to try and
            // would always end in an IOException without a cause.
            if (hostPorts.Length == 0)
            {
                throw new ArgumentException("No configuration seed hosts provided");
            }
            _hostPorts = hostPorts;
            _dnsService = dnsService;
        }

        public System.Collections.Generic.List<ServiceEndpoint> Pull()
        {
            // start with last exception to keep around as inner exception in case of failure
            Exception lastException = null;

            // attempt to pull cluster configuration from the specified hosts in the given order
            foreach (HostPort hostPort in _hostPorts)
            {
                // map hostname to ip addresses
                System.Net.IPAddress[] ipAddresses;
                try
                {
                    ipAddresses = _dnsService.GetHostAddresses(hostPort.HostName);
                }
                catch (Exception ex)
                {
                    // Only the first error is kept, so the final IOException reports the earliest
                    // failure even if later seeds fail differently.
                    if (lastException == null)
                    {
                        lastException = ex;
                    }
                    continue;
                }

                // sanity check that at least one ip address was returned
                if (ipAddresses == null || ipAddresses.Length == 0)
                {
                    // A seed that resolves to no addresses is skipped without recording an error.
                    continue;
                }
                // This call is outside the try. If the configured family has no addresses for this
                // seed, the ArgumentException ends Pull at once instead of moving to the next
                // seed.
                ipAddresses = FilterByIpDiscovery(ipAddresses.ToList()).ToArray();

                // shuffle list of ip addresses to make sorting order random
                if (ipAddresses.Length > 1)
                {
                    // A Fisher-Yates shuffle spreads first attempts across addresses. With three
                    // addresses, i = 2 swaps slot 2 with a random slot from 0 to 2, then i = 1
                    // swaps slot 1 with slot 0 or 1.
                    var randomGenerator = Utils.ThreadStaticRandom.GetInstance();
                    for (int i = ipAddresses.Length - 1; i > 0; i--)
                    {
                        int n = randomGenerator.Next(i + 1);
                        var temp = ipAddresses[n];
                        ipAddresses[n] = ipAddresses[i];
                        ipAddresses[i] = temp;
                    }
                }

                // attempt to pull cluster configuration from each ip address exactly once in the shuffled order,
                // until we have a successful pull, at which point we return the filtered endpoints,
                // else we fall to the exception at the end of this function
                foreach (var ipAddress in ipAddresses)
                {
                    try
                    {
                        //no token for sync client
                        var serviceEndpointList = PullFromSync(ipAddress, hostPort.Port);
                        // A null or empty endpoint list counts as no answer: the next address is
                        // tried and no error is recorded.
                        if (serviceEndpointList != null && serviceEndpointList.Count > 0)
                        {
                            // The endpoints are narrowed to the same family. Here an
                            // ArgumentException for a missing family is caught below and recorded,
                            // and the search continues.
                            serviceEndpointList = FilterByIpDiscovery(serviceEndpointList);
                            return serviceEndpointList;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (lastException == null)
                        {
                            lastException = ex;
                        }
                    }
                } // foreach ipAddress
            } // for each hostPort
            // Reached when every address of every seed failed or answered empty; the IOException
            // has no cause if no attempt threw.
            var message = "Failed to configure cluster endpoints from hosts";
            if (lastException != null)
            {
                throw new System.IO.IOException(message, lastException);
            }
            else
            {
                throw new System.IO.IOException(message);
            }
        }

        /// <summary>
        /// Async counterpart of Pull, with the same order, filtering, shuffle and error rules; the
        /// token goes to each endpoint request but not to the DNS lookup.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<ServiceEndpoint>> PullAsync(System.Threading.CancellationToken cancellationToken)
        {
            // start with last exception to keep around as inner exception in case of failure
            Exception lastException = null;

            // attempt to pull cluster configuration from the specified hosts in the given order
            foreach (HostPort hostPort in _hostPorts)
            {
                // map hostname to ip addresses
                System.Net.IPAddress[] ipAddresses;
                try
                {
                    ipAddresses = await _dnsService.GetHostAddressesAsync(hostPort.HostName).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    if (lastException == null)
                    {
                        lastException = ex;
                    }
                    continue;
                }

                // sanity check that at least one ip address was returned
                if (ipAddresses == null || ipAddresses.Length == 0)
                {
                    continue;
                }
                ipAddresses = FilterByIpDiscovery(ipAddresses.ToList()).ToArray();

                if (ipAddresses.Length > 1)
                {
                    var randomGenerator = Utils.ThreadStaticRandom.GetInstance();
                    for (int i = ipAddresses.Length - 1; i > 0; i--)
                    {
                        int n = randomGenerator.Next(i + 1);
                        var temp = ipAddresses[n];
                        ipAddresses[n] = ipAddresses[i];
                        ipAddresses[i] = temp;
                    }
                }

                // attempt to pull cluster configuration from each ip address exactly once in the shuffled order,
                // until we have a successful pull, at which point we return the filtered endpoints,
                // else we fall to the exception at the end of this function
                foreach (var ipAddress in ipAddresses)
                {
                    try
                    {
                        var serviceEndpointList = await PullFrom(ipAddress, hostPort.Port, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                        if (serviceEndpointList != null && serviceEndpointList.Count > 0)
                        {
                            serviceEndpointList = FilterByIpDiscovery(serviceEndpointList);
                            return serviceEndpointList;
                        }
                    }
                    catch (System.OperationCanceledException)
                    {
                        // Only a cancellation of this token stops discovery. An
                        // OperationCanceledException from elsewhere is neither rethrown nor
                        // recorded, and the next address is tried.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            throw;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (lastException == null)
                        {
                            lastException = ex;
                        }
                    }
                } // foreach ipAddress
            } // for each hostPort
            var message = "Failed to configure cluster endpoints from hosts";
            if (lastException != null)
            {
                throw new System.IO.IOException(message, lastException);
            }
            else
            {
                throw new System.IO.IOException(message);
            }
        }

        // pull cluster endpoints through a new client from the specified ip address
        private async System.Threading.Tasks.Task<System.Collections.Generic.List<ServiceEndpoint>> PullFrom(System.Net.IPAddress ipAddress, int port, System.Threading.CancellationToken cancellationToken)
        {
            // The client lives only for this call. The await stays inside the using block, so the
            // client is disposed after the endpoint request completes, whether it succeeds or
            // throws.
            using (var client = Cluster.CreateClient(ipAddress, port))
            {
                return await client.EndpointsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        private System.Collections.Generic.List<ServiceEndpoint> PullFromSync(System.Net.IPAddress ipAddress, int port)
        {
            // Does the same as PullFrom, but blocks and takes no token.
            using (var client = Cluster.CreateClient(ipAddress, port))
            {
                return client.Endpoints();
            }
        }

        /// <summary>
        /// Works on both IPAddress and ServiceEndpoint lists. Entries with no address or with
        /// another family are dropped, and an ArgumentException is thrown when IPV4 or IPV6 is
        /// configured but nothing matches. Otherwise IPv4 wins whenever present: two IPv4 entries
        /// and one IPv6 entry give the two IPv4 ones, and a list with no IPv4 gives its IPv6
        /// entries, possibly none.
        /// </summary>
        private System.Collections.Generic.List<T> FilterByIpDiscovery<T>(System.Collections.Generic.List<T> addresses)
        {
            var ipv4 = addresses.Where(a => IsFamily(a, System.Net.Sockets.AddressFamily.InterNetwork)).ToList();
            var ipv6 = addresses.Where(a => IsFamily(a, System.Net.Sockets.AddressFamily.InterNetworkV6)).ToList();
            bool hasAnyV4 = ipv4.Any();
            bool hasAnyV6 = ipv6.Any();

            //based on the network, filter the list to select the specified ipdiscovery type
            switch (DaxClientConfig.IpDiscovery)
            {
                case Amazon.DAX.IpDiscovery.IPV4:
                    if (!hasAnyV4) { throw new ArgumentException($"IpDiscovery does not match the SupportedNetworkType. IpDiscovery: {IpDiscovery.IPV4}, SupportedNetworkType: {IpDiscovery.IPV6}."); }
                    return ipv4;
                case Amazon.DAX.IpDiscovery.IPV6:
                    if (!hasAnyV6) { throw new ArgumentException($"IpDiscovery does not match the SupportedNetworkType. IpDiscovery: {IpDiscovery.IPV6}, SupportedNetworkType: {IpDiscovery.IPV4}."); }
                    return ipv6;
                default:
                    return hasAnyV4 ? ipv4 : ipv6;
            }
        }

        /// <summary>
        /// Returns the address itself, an endpoint's IpAddress, or null for anything else,
        /// including an endpoint without an address.
        /// </summary>
        internal static System.Net.IPAddress AddressOf<T>(T address)
        {
            if (address is System.Net.IPAddress ipAddress) return ipAddress;
            if (address is ServiceEndpoint serviceEndpoint && serviceEndpoint.IpAddress != null) { return serviceEndpoint.IpAddress; }
            return null;
        }

        internal static bool IsFamily<T>(T address, System.Net.Sockets.AddressFamily family)
        {
            var ip = AddressOf(address);
            return ip != null && ip.AddressFamily == family;
        }
    }
}
