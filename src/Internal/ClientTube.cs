using System;
using System.IO;
using System.Net.Sockets;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// A tube over a connected TcpClient. Disposing it closes the wrapping stream and the socket.
    /// </summary>
    internal class ClientTube : IClientTube
    {
        private readonly TcpClient _client;
        private int _readTimeout;

        public ClientTube(TcpClient client, Stream stream, Guid session)
        {
            _client = client;
            InnerStream = client.GetStream();
            Stream = stream ?? InnerStream;
            Session = session;
        }

        public Stream Stream { get; }

        public NetworkStream InnerStream { get; }

        public Guid Session { get; }

        public bool IsAuthenticated { get; set; }

        /// <summary>
        /// Also applied as the socket receive timeout, which bounds the synchronous reads.
        /// </summary>
        public int ReadTimeout
        {
            get { return _readTimeout; }
            set
            {
                _readTimeout = value;
                _client.ReceiveTimeout = value > 0 ? value : 0;
            }
        }

        public void InvalidateAuth()
        {
            IsAuthenticated = false;
        }

        public void Dispose()
        {
            if (!ReferenceEquals(Stream, InnerStream))
            {
                Stream.Dispose();
            }

            _client.Close();
        }
    }
}
