/*
 * Holds an endpoint as either a host name or a resolved IP address, together with a port and, when
 * parsed from a URL, its scheme. parseHostPort turns configuration strings into instances and
 * fills in 8111 for dax or 9111 for daxs when no port is given. From builds one from a discovered
 * endpoint and attaches its address bytes when present. ToString prints the address if one is set,
 * otherwise the host name.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Amazon.DAX
{
    /// <summary>
    /// Immutable value class for <c>host:port</c> tuple.
    /// </summary>
    public class HostPort
    {
        public string HostName { get; private set; }
        public int Port { get; private set; }
        public IPAddress IpAddress { get; private set; }
        public string Scheme { get; private set; }

        /// <summary>
        /// Construct a host endpoint for configuration purposes.
        /// </summary>
        /// <param name="hostName">The host name</param>
        /// <param name="port">The port</param>
        public HostPort(string hostName, int port)
        {
            HostName = hostName;
            Port = port;
        }

        /// <summary>
        /// Construct a host endpoint for configuration purposes.
        /// </summary>
        /// <param name="hostName">The host name</param>
        /// <param name="port">The port</param>
        /// <param name="scheme">The scheme (<c>dax</c> or <c>daxs</c>)</param>
        public HostPort(string hostName, int port, string scheme)
        {
            HostName = hostName;
            Port = port;
            Scheme = scheme;
        }

        /// <summary>
        /// Leaves HostName and Scheme null; ToString still works because it prints the address.
        /// </summary>
        public HostPort(IPAddress ipAddress, int port)
        {
            IpAddress = ipAddress;
            Port = port;
        }

        internal static HostPort From(Internal.ServiceEndpoint endpoint)
        {
            var hostPort = new HostPort(endpoint.HostName, endpoint.Port);
            // Null or empty address bytes leave IpAddress null, so ToString falls back to the host
            // name; a non-empty array must be 4 or 16 bytes, or the IPAddress constructor throws.
            if (endpoint.Address != null && endpoint.Address.Length > 0)
            {
                hostPort.IpAddress = new IPAddress(endpoint.Address);
            }

            return hostPort;
        }

        public override string ToString()
        {
            return (IpAddress == null)
                ? $"{HostName}:{Port}"
                : $"{IpAddress}:{Port}";
        }

        private static Dictionary<string, int> DefaultPorts = new Dictionary<string, int>
        {
            {
                "dax", 8111
            },
            {
                "daxs", 9111
            }
        };


        public static HostPort parseHostPort(string hostport)
        {
            var uriPart = hostport;
            Uri url;
            if (uriPart.IndexOf("://") == -1)
            {
                if (uriPart.IndexOf(':') == -1)
                {
                    throw new ArgumentException("Invalid hostport: " + hostport);
                }

                uriPart = "dax://" + uriPart;
            }

            try
            {
                url = new Uri(uriPart);
            }
            catch (UriFormatException e)
            {
                throw new ArgumentException("Invalid hostport: " + hostport, e);
            }

            var scheme = url.Scheme;
            if (!DefaultPorts.ContainsKey(scheme))
            {
                throw new ArgumentException("URL scheme must be one of " + string.Join(", ", DefaultPorts.Keys));
            }

            var host = url.Host;
            var port = url.Port;
            if (host == null)
            {
                throw new ArgumentException("Invalid hostport: " + hostport);
            }

            if (port == -1)
            {
                port = DefaultPorts[scheme];
            }

            return new HostPort(host, port, scheme);
        }
    }
}
