/*
 * Sends DynamoDB item operations through a DAX cluster instead of using the inherited
 * implementation. Each overridden call puts the same operation in a lambda and passes it to one of
 * two retry handlers built over the shared cluster. Reads (BatchGetItem, GetItem, Query, Scan,
 * TransactGetItems) go to the read handler, and mutations go to the write handler. The handler
 * supplies the client that the lambda runs against. The cluster is started in the internal
 * constructor and closed on Dispose, and operations not overridden here are inherited unchanged
 * from AmazonDynamoDBClient.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Amazon.DAX.Internal;
using Amazon.Runtime.Internal.Util;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DataModel;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;

namespace Amazon.DAX
{
    /// <summary>
    /// A client for DynamoDB Accelerator.
    ///
    /// DynamoDB Accelerator (DAX) is a fully managed, highly available, in-memory cache for Amazon DynamoDB that delivers
    /// microsecond response times for accessing eventually consistent data. DAX requires only minimal functional changes
    /// to use with an existing application since it is API-compatible with DynamoDB.
    /// </summary>
    [ComVisible(false)]
    public class ClusterDaxClient : AmazonDynamoDBClient
    {
        /// <summary>
        /// This logger is static, so all instances share it; here it only records a cluster start
        /// failure that the constructor swallows.
        /// </summary>
        private static readonly Logger Logger = Logger.GetLogger(typeof(ClusterDaxClient));
        /// <summary>
        /// This client owns the cluster: it is started in the constructor and closed in
        /// Dispose(true), so if two clients get the same cluster, disposing either one closes it
        /// for both.
        /// </summary>
        private readonly ICluster _cluster;
        /// <summary>
        /// Handles the five read operations and their async forms.
        /// </summary>
        private readonly RetryHandler _readRetryHandler;
        /// <summary>
        /// Handles the five mutating operations and their async forms; both handlers are built from
        /// the same cluster instance.
        /// </summary>
        private readonly WriteOperationRetryHandler _writeRetryHandler;

        /// <summary>
        /// Constructs the client with the supplied configuration
        /// </summary>
        /// <param name="clientConfig">The configuration object</param>
        public ClusterDaxClient(DaxClientConfig clientConfig)
            : this(
                new Cluster(clientConfig,
                    new Source(clientConfig.ClusterDiscoveryEndpoints, new DnsService()),
                    new DaxConnector(new TcpClientTubeFactory(clientConfig.HealthCheckTimeout),
                        int.MaxValue), new RouterFactory()))
        {
        }

        // For internal use
        internal ClusterDaxClient(ICluster cluster)
            : base(cluster.ClientConfig.AwsCredentials, cluster.ClientConfig.RegionEndpoint)
        {
            // Assigned before Start is attempted, so Dispose still has a cluster to close if Start
            // failed and the error was only logged.
            _cluster = cluster;

            // The handlers are created before Start, so they exist even when a start failure is
            // swallowed below.
            _readRetryHandler = new RetryHandler(cluster);
            _writeRetryHandler = new WriteOperationRetryHandler(cluster);

            try
            {
                // Only IOException is caught here, which includes this library's ConnectException;
                // any other exception from Start propagates and construction fails.
                _cluster.Start();
            }
            catch (IOException e)
            {
                // Walks to the innermost cause: for an IOException whose InnerException wraps
                // another exception that in turn wraps a FileLoadException, the loop stops on the
                // FileLoadException.
                Exception cause = e;

                while (cause.InnerException != null)
                {
                    cause = cause.InnerException;
                }

                // A FileLoadException at the root is rethrown so construction fails; because only
                // the innermost cause is checked, one wrapped at any depth still counts.
                if (cause is FileLoadException)
                {
                    throw e;
                }

                // Any other IOException is logged and swallowed, so the client is returned even
                // though its cluster did not start.
                Logger.Error(e, "Exception caught while starting the cluster client: ", e.Message);
            }
        }

        // Synchronous API overrides

        /// <inheritdoc />
        public override BatchGetItemResponse BatchGetItem(BatchGetItemRequest request)
        {
            // The lambda is not run here; the read handler invokes it with a client of its
            // choosing, and because the request is captured, the same request object is used on
            // every invocation.
            return _readRetryHandler
                .RunRequestWithRetries(client => client.BatchGetItem(request));
        }

        /// <inheritdoc />
        public override BatchWriteItemResponse BatchWriteItem(BatchWriteItemRequest request)
        {
            // Batch writes go to the write handler, and the captured request is passed as-is each
            // time the handler invokes the lambda.
            return _writeRetryHandler
                .RunRequestWithRetries(client => client.BatchWriteItem(request));
        }

        /// <inheritdoc />
        public override DeleteItemResponse DeleteItem(DeleteItemRequest request)
        {
            return _writeRetryHandler
                .RunRequestWithRetries(client => client.DeleteItem(request));
        }

        /// <inheritdoc />
        public override GetItemResponse GetItem(GetItemRequest request)
        {
            return _readRetryHandler
                .RunRequestWithRetries(client => client.GetItem(request));
        }

        /// <inheritdoc />
        public override PutItemResponse PutItem(PutItemRequest request)
        {
            return _writeRetryHandler
                .RunRequestWithRetries(client => client.PutItem(request));
        }

        /// <inheritdoc />
        public override QueryResponse Query(QueryRequest request)
        {
            return _readRetryHandler
                .RunRequestWithRetries(client => client.Query(request));
        }

        /// <inheritdoc />
        public override ScanResponse Scan(ScanRequest request)
        {
            return _readRetryHandler
                .RunRequestWithRetries(client => client.Scan(request));
        }

        /// <inheritdoc />
        public override TransactGetItemsResponse TransactGetItems(TransactGetItemsRequest request)
        {
            // Transactional reads still count as reads and use the read handler rather than the
            // write handler.
            return _readRetryHandler
                .RunRequestWithRetries(client => client.TransactGetItems(request));
        }

        /// <inheritdoc />
        public override TransactWriteItemsResponse TransactWriteItems(TransactWriteItemsRequest request)
        {
            return _writeRetryHandler
                .RunRequestWithRetries(client => client.TransactWriteItems(request));
        }

        /// <inheritdoc />
        public override UpdateItemResponse UpdateItem(UpdateItemRequest request)
        {
            return _writeRetryHandler
                .RunRequestWithRetries(client => client.UpdateItem(request));
        }

        // Asynchronous API overrides

        /// <inheritdoc />
        public override Task<BatchGetItemResponse> BatchGetItemAsync(BatchGetItemRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The async overrides capture the caller's cancellationToken in the lambda, so every
            // invocation the handler makes gets that same token; the handler's task is returned
            // without being awaited here.
            return _readRetryHandler
                .RunRequestWithRetriesAsync(client => client.BatchGetItemAsync(request, cancellationToken));
        }

        /// <inheritdoc />
        public override Task<BatchWriteItemResponse> BatchWriteItemAsync(BatchWriteItemRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _writeRetryHandler
                .RunRequestWithRetriesAsync(client => client.BatchWriteItemAsync(request, cancellationToken));
        }

        /// <inheritdoc />
        public override Task<DeleteItemResponse> DeleteItemAsync(DeleteItemRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _writeRetryHandler
                .RunRequestWithRetriesAsync(client => client.DeleteItemAsync(request, cancellationToken));
        }

        /// <inheritdoc />
        public override Task<GetItemResponse> GetItemAsync(GetItemRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _readRetryHandler
                .RunRequestWithRetriesAsync(client => client.GetItemAsync(request, cancellationToken));
        }

        /// <inheritdoc />
        public override Task<PutItemResponse> PutItemAsync(PutItemRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _writeRetryHandler
                .RunRequestWithRetriesAsync(client => client.PutItemAsync(request, cancellationToken));
        }

        /// <inheritdoc />
        public override Task<QueryResponse> QueryAsync(QueryRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _readRetryHandler
                .RunRequestWithRetriesAsync(client => client.QueryAsync(request, cancellationToken));
        }

        /// <inheritdoc />
        public override Task<ScanResponse> ScanAsync(ScanRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _readRetryHandler
                .RunRequestWithRetriesAsync(client => client.ScanAsync(request, cancellationToken));
        }

        /// <inheritdoc />
        public override Task<TransactGetItemsResponse> TransactGetItemsAsync(TransactGetItemsRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _readRetryHandler
                .RunRequestWithRetriesAsync(client => client.TransactGetItemsAsync(request, cancellationToken));
        }

        /// <inheritdoc />
        public override Task<TransactWriteItemsResponse> TransactWriteItemsAsync(TransactWriteItemsRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _writeRetryHandler
                .RunRequestWithRetriesAsync(client => client.TransactWriteItemsAsync(request, cancellationToken));
        }

        /// <inheritdoc />
        public override Task<UpdateItemResponse> UpdateItemAsync(UpdateItemRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _writeRetryHandler
                .RunRequestWithRetriesAsync(client => client.UpdateItemAsync(request, cancellationToken));
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // On the finalizer path (disposing false) the cluster is not closed; only explicit
            // disposal closes it.
            if (disposing)
            {
                _cluster.Close();
            }
            // Base disposal runs in both cases and always after Close, so the inherited client is
            // torn down last.
            base.Dispose(disposing);
        }
    }
}
