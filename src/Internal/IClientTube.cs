using System;
using System.IO;
using System.Net.Sockets;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// One connection to a node. It carries one request at a time and is owned by whoever took it
    /// from the pool until it is recycled, reset or disposed.
    /// </summary>
    internal interface IClientTube : IDisposable
    {
        /// <summary>
        /// Stream for requests and replies; the socket stream itself or a TLS wrapper around it.
        /// </summary>
        Stream Stream { get; }

        /// <summary>
        /// The socket stream under Stream, polled with DataAvailable while reading a reply.
        /// </summary>
        NetworkStream InnerStream { get; }

        /// <summary>
        /// Read timeout in milliseconds; zero or less means no timeout.
        /// </summary>
        int ReadTimeout { get; set; }

        /// <summary>
        /// Pool session the tube was opened under; a tube from an older session is closed when
        /// it comes back to the pool.
        /// </summary>
        Guid Session { get; }

        /// <summary>
        /// False until the pool has written the Auth request, and again after InvalidateAuth.
        /// </summary>
        bool IsAuthenticated { get; set; }

        /// <summary>
        /// Makes the pool send the Auth request again before the next request on this tube.
        /// </summary>
        void InvalidateAuth();
    }
}
