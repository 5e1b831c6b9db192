namespace Amazon.DAX
{
    /// <summary>
    /// The IP address version used for node discovery.
    /// </summary>
    public enum IpDiscovery
    {
        IPV4,
        IPV6
    }
}
