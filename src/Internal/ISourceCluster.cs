using System.Net;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Lets a source make a client for a discovery node.
    /// </summary>
    internal interface ISourceCluster
    {
        IDaxClient CreateClient(IPAddress ipAddress, int port);
    }
}
