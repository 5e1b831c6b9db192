/*
 * Adds a Dispose extension method to TcpClient that simply closes the client connection.
 */
#pragma warning disable 419

using System.Net.Sockets;

namespace Amazon.DAX.Internal
{
    internal static class Extension
    {
        public static void Dispose(this TcpClient tcpClient)
        {
            tcpClient.Close();
        }
    }

}

#pragma warning restore 419
