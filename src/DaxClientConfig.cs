using System;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Util;
using Amazon.DAX.Internal;


namespace Amazon.DAX
{
    public class DaxClientConfig
    {
        private static readonly Logger Logger = Logger.GetLogger(typeof(DaxClientConfig));


        /// <summary>
        /// If set to true, disables hostname verification of the certificate for secure (TLS) connections.
        /// The default is to perform hostname verification, setting this to True will skip verification.
        /// Be sure you understand the implication of doing so, which is the
        /// inability to authenticate the cluster that you are connecting to.
        /// </summary>
        internal bool DefaultSkipHostnameVerification = false;

        /// <summary>
        /// An integer representing the number of times the client will retry a failed non-mutating request.
        /// </summary>
        public int ReadRetryCount { set; get; }

        /// <summary>
        /// An integer representing the number of times the client will retry a failed mutating request.
        /// </summary>
        public int WriteRetryCount { set; get; }

        /// <summary>
        /// AWS Region.
        /// </summary>
        public RegionEndpoint RegionEndpoint { set; get; }

        /// <summary>
        /// Credentials.
        /// </summary>
        public AWSCredentials AwsCredentials { set; get; }


        /// <summary>
        /// The nodes you wish to use for cluster discovery.
        /// </summary>
        public HostPort[] ClusterDiscoveryEndpoints { set; get; }

        /// <summary>
        /// The maximum number of pending connections the client
        /// maintains on a per-node basis.
        /// </summary>
        public int MaxPendingConnections { set; get; }

        /// <summary>
        /// The threshold after which cluster refresh should be forced (e.g. if
        /// a throttling exception is thrown by a node).
        /// </summary>
        public TimeSpan ClusterUpdateThresholdTime { set; get; }

        /// <summary>
        /// TimeSpan between scheduled cluster updates. This sets the frequency of
        /// updates to the cluster configuration.
        /// </summary>
        public TimeSpan ClusterUpdateInterval { set; get; }

        /// <summary>
        /// TimeSpan between scheduled new endpoint health checks.
        /// </summary>
        public TimeSpan HealthCheckInterval { set; get; }

        /// <summary>
        /// TimeSpan to wait for completion of health checks.
        /// </summary>
        public TimeSpan HealthCheckTimeout { set; get; }

        /// <summary>
        /// Consecutive errors before a node with active connections is
        /// marked as unhealthy.
        /// </summary>
        public int MaxConsecutiveErrorCountPerHost { set; get; }

        /// <summary>
        /// The maximum backoff time to wait before retrying a failed request.
        /// </summary>
        public TimeSpan MaxRetryDelayTime { set; get; }

        /// <summary>
        /// Socket timeout on a read call
        /// </summary>
        public TimeSpan RequestTimeout { set; get; }

        /// <summary>
        /// TimeSpan to wait till a cluster host connect action gets timed out.
        /// </summary>
        public TimeSpan ConnectTimeout { set; get; }

        /// <summary>
        /// If set to true, the cluster routes through the fail-open route manager instead of the
        /// legacy one.
        /// </summary>
        public bool RouteManagerEnabled { set; get; }

        /// <summary>
        /// An optional enum specifying the IP address version for node discovery.
        /// </summary>
        public IpDiscovery? IpDiscovery { get; set; }

        /// <summary>
        /// Set only by the constructors that take an endpoint; the parameterless constructor leaves
        /// it null.
        /// </summary>
        internal StreamProvider StreamProvider { get; private set; }


        /// <summary>
        /// Defaults: 2 retries each for reads and writes, a 4 s cluster refresh, a 60 s request
        /// timeout, a 1 s health-check timeout and a 3 s connect timeout.
        /// </summary>
        public DaxClientConfig()
        {
            ReadRetryCount = 2;
            WriteRetryCount = 2;
            MaxPendingConnections = 10;
            ClusterUpdateThresholdTime = TimeSpan.FromMilliseconds(125);
            ClusterUpdateInterval = TimeSpan.FromSeconds(4);
            MaxRetryDelayTime = TimeSpan.FromSeconds(7);
            RequestTimeout = TimeSpan.FromSeconds(60);
            HealthCheckInterval = TimeSpan.FromSeconds(5);
            HealthCheckTimeout = TimeSpan.FromSeconds(1);
            MaxConsecutiveErrorCountPerHost = 5;
            ConnectTimeout = TimeSpan.FromSeconds(3);
        }

        /// <summary>
        /// Construct a configuration object using the given endpoint for cluster discovery. This constructor assumes the cluster
        /// is encrypted and will perform certificate hostname verification.
        /// </summary>
        /// <param name="endpointUri">The URL of the endpoint. e.g. <c>dax://127.0.0.1</c> or <c>dax://127.0.0.1:1234</c></param>
        public DaxClientConfig(string endpointUri) : this()
        {
            initializeConfig(endpointUri, DefaultSkipHostnameVerification);
        }

        /// <summary>
        /// Construct a configuration object using the given endpoint for cluster discovery and optional IP version.
        /// This constructor assumes the cluster is encrypted and will perform certificate hostname verification.
        /// </summary>
        /// <param name="endpointUri">The URL of the endpoint. e.g. <c>dax://127.0.0.1</c> or <c>dax://127.0.0.1:1234</c></param>
        /// <param name="ipDiscovery">The IP address version that the cluster only supports.</param>
        public DaxClientConfig(string endpointUri, IpDiscovery? ipDiscovery) : this()
        {
            initializeConfig(endpointUri, DefaultSkipHostnameVerification, ipDiscovery);
        }

        /// <summary>
        /// Construct a configuration object using the given endpoint for cluster discovery and cert validation.
        /// </summary>
        /// <param name="endpointUri">The URL of the endpoint. e.g. <c>dax://127.0.0.1</c> or <c>dax://127.0.0.1:1234</c></param>
        /// <param name="skipHostnameVerification"> If set to true, disables hostname verification of the certificate for secure (TLS) connections. The default is to perform hostname verification, setting this to True will skip verification. Be sure you understand the implication of doing so, which is the inability to authenticate the cluster that you are connecting to.</param>
        public DaxClientConfig(string endpointUri, bool skipHostnameVerification) : this()
        {
            initializeConfig(endpointUri, skipHostnameVerification);
        }

        /// <summary>
        /// Construct a configuration object using the given endpoint for cluster discovery. This constructor
        /// assumes the cluster is encrypted and will perform certificate hostname verification.
        /// </summary>
        /// <param name="endpointName">The endpoint DNS name.</param>
        /// <param name="port">The endpoint port.</param>
        public DaxClientConfig(string endpointName, int port) : this()
        {
            // Without a scheme the joined "name:port" is parsed as dax, so these constructors
            // always build an unencrypted setup.
            var endpointUri = endpointName + ":" + port.ToString();
            initializeConfig(endpointUri, DefaultSkipHostnameVerification);
        }

        /// <summary>
        /// Construct a configuration object using the given endpoint for cluster discovery.
        /// </summary>
        /// <param name="endpointName">The endpoint DNS name.</param>
        /// <param name="port">The endpoint port.</param>
        /// <param name="skipHostnameVerification"> If set to true, disables hostname verification of the certificate for secure (TLS) connections. The default is to perform hostname verification, setting this to True will skip verification. Be sure you understand the implication of doing so, which is the inability to authenticate the cluster that you are connecting to.</param>
        public DaxClientConfig(string endpointName, int port, bool skipHostnameVerification) : this()
        {
            var endpointUri = endpointName + ":" + port.ToString();
            initializeConfig(endpointUri, skipHostnameVerification);
        }

        private void initializeConfig(string endpointUri, bool skipHostnameVerification, IpDiscovery? ipDiscovery = null)
        {
            var isSecure = false;
            var hostPort = HostPort.parseHostPort(endpointUri);

            // Only the daxs scheme turns on TLS.
            if ("daxs".Equals(hostPort.Scheme))
            {
                isSecure = true;
            }

            // Replaces any discovery endpoints set before, leaving the single parsed endpoint.
            ClusterDiscoveryEndpoints = new HostPort[] { hostPort };

            // The warning is logged only when TLS is on; on plain dax the flag has no effect.
            if (isSecure & skipHostnameVerification)
            {
                Logger.InfoFormat(
                    "WARN: Skip hostname verification of TLS connections. The default is to perform hostname verification, setting this to True will skip verification. Be sure you understand the implication of doing so, which is the inability to authenticate the cluster that you are connecting to.");
            }

            // The provider gets the host name, which is the name later checked against the
            // certificate.
            StreamProvider = new StreamProvider(hostPort.HostName, isSecure, skipHostnameVerification);
            IpDiscovery = ipDiscovery;
        }
    }
}
