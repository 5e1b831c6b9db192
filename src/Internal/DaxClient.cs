/*
 * Runs every client call through one request pipeline. Each public operation supplies three parts
 * and hands them to ProcessOperation or ProcessOperationAsync: an encoder, a reader that pulls a
 * fixed number of CBOR values from the reply, and a decoder. The pipeline encodes into memory
 * first, then takes a tube from the pool, writes, reads, returns the tube, and only then decodes.
 * Three metadata caches (key schemas, attribute-list ids, attribute lists) are shared by the
 * encoders and decoders. Each cache's loader is one of this class's Define methods, and those
 * loaders run through the same pipeline. Either a HealthStatus or an IO exception listener
 * observes outcomes, depending on how the client was built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Amazon.DynamoDBv2.Model;
using PeterO.Cbor;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Util;
using System.Runtime.ExceptionServices;
using Amazon.Util.Internal;

namespace Amazon.DAX.Internal
{
    using DataModel = Amazon.DynamoDBv2.Model;
    using System.Buffers;

    /// <summary>
    /// Holds one tube pool for its lifetime and runs in one of two monitoring modes chosen in the
    /// constructor. With the route manager enabled it keeps a HealthStatus and the listener stays
    /// null. Otherwise only the listener is set, and every Handle method does nothing.
    /// </summary>
    internal class DaxClient : IDaxClient, IDisposable
    {
        /// <summary>
        /// Source of every connection used by the pipeline; disposing the client disposes this
        /// pool.
        /// </summary>
        private readonly ITubePool _tubepool;
        /// <summary>
        /// Maps a list of attribute names to the numeric id the service assigned. It is loaded
        /// through DefineAttributeListId and handed to the write encoders.
        /// </summary>
        private readonly IMetadataCache<StringListKey, long> _attributeListIdCache;
        private readonly IExceptionListener _ioExceptionListener;
        /// <summary>
        /// Reverse mapping from id to attribute names. It is loaded through DefineAttributeList and
        /// handed to most response decoders.
        /// </summary>
        private readonly IMetadataCache<long, List<string>> _attributeListCache;
        /// <summary>
        /// Per-table key attribute definitions, loaded through DefineKeySchema. It is the only
        /// cache given a TTL (one minute), so an entry is fetched again after it expires.
        /// </summary>
        private readonly IMetadataCache<string, List<DataModel.AttributeDefinition>> _keySchemaCache;
        /// <summary>
        /// Null unless the route manager is enabled; every health method below checks for null and
        /// does nothing then.
        /// </summary>
        private readonly HealthStatus _healthStatus;
        /// <summary>
        /// Built once per process from the assembly's informational version, for example
        /// "DaxDotNetClient-Unknown" when the attribute cannot be read.
        /// </summary>
        internal static readonly string AgentName = $"DaxDotNetClient-{ReadClientVersion()}";
        /// <summary>
        /// Entry limit passed to each of the three metadata caches.
        /// </summary>
        private const int MaxCacheCount = 1000;
        private static readonly Logger Logger = Logger.GetLogger(typeof(DaxClient));
        /// <summary>
        /// Reserved id for an empty attribute list. It is handled locally in both directions, so no
        /// request is ever sent for it.
        /// </summary>
        private const long EMPTY_ATTRIBUTE_LIST_ID = 1L; // Defined by the service
        private readonly TimeSpan KeyCacheTtl = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Keeps map keys in wire order when reading CBOR; shared by every reader in this class.
        /// </summary>
        private static CBOREncodeOptions encodeOptionsToKeepOrderTrue = new CBOREncodeOptions("keepkeyorder=true");

        /// <summary>
        /// Resolves the region by its system name and takes the default credentials at
        /// construction, then builds a socket tube pool. No listener is passed on this path, so
        /// only HealthStatus, when enabled, observes failures.
        /// </summary>
        public DaxClient(HostPort endpoint, string region, StreamProvider streamProvider, int clientFailureThreshold, bool isRouteManagerEnabled) : this(endpoint, RegionEndpoint.GetBySystemName(region),
            Runtime.Credentials.DefaultAWSCredentialsIdentityResolver.GetCredentials(null), streamProvider, clientFailureThreshold, isRouteManagerEnabled)
        {
        }

        private DaxClient(HostPort endpoint, RegionEndpoint region, Runtime.AWSCredentials credentials, StreamProvider streamProvider, int clientFailureThreshold, bool isRouteManagerEnabled) : this(
            new SocketTubePool(endpoint, region, credentials, streamProvider), null, clientFailureThreshold, isRouteManagerEnabled)
        {
        }

        /// <summary>
        /// Only the tube pool is validated; a null listener is allowed and simply skipped. The
        /// failure threshold is used only when the route manager is enabled.
        /// </summary>
        public DaxClient(ITubePool tubePool, IExceptionListener ioExceptionListener, int clientFailureThreshold, bool isRouteManagerEnabled)
        {
            _tubepool = ArgumentValidator.ValidateNotNull(tubePool, "tubePool");
            // Each cache gets a sync and an async loader. A miss invokes the loader, which
            // performs its own round trip through the pool.
            _keySchemaCache = new SimpleCache<string, List<DataModel.AttributeDefinition>>(DefineKeySchema, DefineKeySchemaAsync, MaxCacheCount, KeyCacheTtl);
            _attributeListCache = new SimpleCache<long, List<string>>(DefineAttributeList, DefineAttributeListAsync, MaxCacheCount);
            _attributeListIdCache = new SimpleCache<StringListKey, long>(DefineAttributeListId, DefineAttributeListIdAsync, MaxCacheCount);
            if (isRouteManagerEnabled)
            {
                _healthStatus = new HealthStatus(clientFailureThreshold);
            }
            else
            {
                _ioExceptionListener = ioExceptionListener;
            }
        }

        public DataModel.BatchGetItemResponse BatchGetItem(DataModel.BatchGetItemRequest request)
        {
            // Reads exactly two CBOR values in order, and the decoder receives them as a
            // two-element list; most other operations read one.
            List<CBORObject> ReadResponse(Stream stream)
            {
                return new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue), CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) };
            }

            return ProcessOperation(
                stream => RequestEncoder.EncodeBatchGetItemRequest(request, stream, _keySchemaCache),
                ReadResponse,
                (req, resp) => ResponseDecoder.DecodeBatchGetItemResponse(req, resp, _attributeListCache, _keySchemaCache)
            );
        }

        /// <summary>
        /// Same pipeline as the sync call. The caller's token governs tube allocation and the send
        /// and read, but not encoding or decoding.
        /// </summary>
        public async Task<DataModel.BatchGetItemResponse> BatchGetItemAsync(DataModel.BatchGetItemRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            List<CBORObject> ReadResponse(Stream stream)
            {
                return new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue), CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) };
            }

            return await ProcessOperationAsync(
                stream => RequestEncoder.EncodeBatchGetItemRequestAsync(request, stream, _keySchemaCache),
                ReadResponse,
                (req, resp) => ResponseDecoder.DecodeBatchGetItemResponseAsync(req, resp, _attributeListCache, _keySchemaCache),
                cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
        }

        public DataModel.BatchWriteItemResponse BatchWriteItem(DataModel.BatchWriteItemRequest request)
        {
            List<CBORObject> ReadResponse(Stream stream)
            {
                // This reply carries three CBOR values, so the reader reads three before decoding.
                return new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue), CBORObject.Read(stream, encodeOptionsToKeepOrderTrue), CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) };
            }

            // The encoder also gets the attribute-list-id cache, as in PutItem and
            // TransactWriteItems.
            return ProcessOperation(
                stream => RequestEncoder.EncodeBatchWriteItemRequest(request, stream, _keySchemaCache, _attributeListIdCache),
                ReadResponse,
                (req, resp) => ResponseDecoder.DecodeBatchWriteItemResponse(req, resp, _keySchemaCache, _attributeListCache)
            );
        }

        public async Task<DataModel.BatchWriteItemResponse> BatchWriteItemAsync(DataModel.BatchWriteItemRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            List<CBORObject> ReadResponse(Stream stream)
            {
                return new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue), CBORObject.Read(stream, encodeOptionsToKeepOrderTrue), CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) };
            }

            return await ProcessOperationAsync(
                stream => RequestEncoder.EncodeBatchWriteItemRequestAsync(request, stream, _keySchemaCache, _attributeListIdCache),
                ReadResponse,
                (req, resp) => ResponseDecoder.DecodeBatchWriteItemResponseAsync(req, resp, _keySchemaCache, _attributeListCache),
                cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Single-value reply; this decoder needs the key schema cache besides the attribute-list
        /// cache.
        /// </summary>
        public DataModel.DeleteItemResponse DeleteItem(DataModel.DeleteItemRequest request)
        {
            return ProcessOperation(
                stream => RequestEncoder.EncodeDeleteItemRequest(request, stream, _keySchemaCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeDeleteItemResponse(req, resp, _keySchemaCache, _attributeListCache)
            );
        }

        public async Task<DataModel.DeleteItemResponse> DeleteItemAsync(DataModel.DeleteItemRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await ProcessOperationAsync(
                stream => RequestEncoder.EncodeDeleteItemRequestAsync(request, stream, _keySchemaCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeDeleteItemResponseAsync(req, resp, _keySchemaCache, _attributeListCache),
                cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// The GetItem decoder is given only the attribute-list cache, not the key schema cache.
        /// </summary>
        public DataModel.GetItemResponse GetItem(DataModel.GetItemRequest request)
        {
            return ProcessOperation(
                stream => RequestEncoder.EncodeGetItemRequest(request, stream, _keySchemaCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeGetItemResponse(req, resp, _attributeListCache)
            );
        }

        public async Task<DataModel.GetItemResponse> GetItemAsync(DataModel.GetItemRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await ProcessOperationAsync(
                stream => RequestEncoder.EncodeGetItemRequestAsync(request, stream, _keySchemaCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeGetItemResponseAsync(req, resp, _attributeListCache),
                cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
        }

        public DataModel.PutItemResponse PutItem(DataModel.PutItemRequest request)
        {
            return ProcessOperation(
                stream => RequestEncoder.EncodePutItemRequest(request, stream, _keySchemaCache, _attributeListIdCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodePutItemResponse(req, resp, _keySchemaCache, _attributeListCache)
            );
        }

        public async Task<DataModel.PutItemResponse> PutItemAsync(DataModel.PutItemRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await ProcessOperationAsync(
                stream => RequestEncoder.EncodePutItemRequestAsync(request, stream, _keySchemaCache, _attributeListIdCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodePutItemResponseAsync(req, resp, _keySchemaCache, _attributeListCache),
                cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
        }
        public DataModel.QueryResponse Query(DataModel.QueryRequest request)
        {
            return ProcessOperation(
                stream => RequestEncoder.EncodeQueryRequest(request, stream, _keySchemaCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeQueryResponse(req, resp, _keySchemaCache, _attributeListCache)
            );
        }

        public async Task<DataModel.QueryResponse> QueryAsync(DataModel.QueryRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await ProcessOperationAsync(
                stream => RequestEncoder.EncodeQueryRequestAsync(request, stream, _keySchemaCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeQueryResponseAsync(req, resp, _keySchemaCache, _attributeListCache),
                cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
        }

        public DataModel.ScanResponse Scan(DataModel.ScanRequest request)
        {
            return ProcessOperation(
                stream => RequestEncoder.EncodeScanRequest(request, stream, _keySchemaCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeScanResponse(req, resp, _keySchemaCache, _attributeListCache)
            );
        }

        public async Task<DataModel.ScanResponse> ScanAsync(DataModel.ScanRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await ProcessOperationAsync(
                stream => RequestEncoder.EncodeScanRequestAsync(request, stream, _keySchemaCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeScanResponseAsync(req, resp, _keySchemaCache, _attributeListCache),
                cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Only the key schema cache reaches this decoder, while the encoder also uses the
        /// attribute-list-id cache.
        /// </summary>
        public DataModel.TransactWriteItemsResponse TransactWriteItems(DataModel.TransactWriteItemsRequest request)
        {
            return ProcessOperation(
                stream => RequestEncoder.EncodeTransactWriteItemsRequest(request, stream, _keySchemaCache, _attributeListIdCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeTransactWriteItemsResponse(req, resp, _keySchemaCache)
            );
        }

        public async Task<DataModel.TransactWriteItemsResponse> TransactWriteItemsAsync(DataModel.TransactWriteItemsRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await ProcessOperationAsync(
                stream => RequestEncoder.EncodeTransactWriteItemsRequestAsync(request, stream, _keySchemaCache, _attributeListIdCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeTransactWriteItemsResponseAsync(req, resp, _keySchemaCache),
                cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
        }

        public DataModel.TransactGetItemsResponse TransactGetItems(DataModel.TransactGetItemsRequest request)
        {
            return ProcessOperation(
                stream => RequestEncoder.EncodeTransactGetItemsRequest(request, stream, _keySchemaCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeTransactGetItemsResponse(req, resp, _attributeListCache)
            );
        }

        public async Task<DataModel.TransactGetItemsResponse> TransactGetItemsAsync(DataModel.TransactGetItemsRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await ProcessOperationAsync(
                stream => RequestEncoder.EncodeTransactGetItemsRequestAsync(request, stream, _keySchemaCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeTransactGetItemsResponseAsync(req, resp, _attributeListCache),
                cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
        }

        public DataModel.UpdateItemResponse UpdateItem(DataModel.UpdateItemRequest request)
        {
            return ProcessOperation(
                stream => RequestEncoder.EncodeUpdateItemRequest(request, stream, _keySchemaCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeUpdateItemResponse(req, resp, _keySchemaCache, _attributeListCache)
            );
        }

        public async Task<DataModel.UpdateItemResponse> UpdateItemAsync(DataModel.UpdateItemRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await ProcessOperationAsync(
                stream => RequestEncoder.EncodeUpdateItemRequestAsync(request, stream, _keySchemaCache),
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (req, resp) => ResponseDecoder.DecodeUpdateItemResponseAsync(req, resp, _keySchemaCache, _attributeListCache),
                cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// The encoder writes a request with no parameters and returns null as the request object,
        /// because the decoder reads only the reply.
        /// </summary>
        public List<ServiceEndpoint> Endpoints()
        {
            return ProcessOperation(
                stream =>
                {
                    RequestEncoder.EncodeEndpoints(stream);
                    return (object)null;
                },
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (_, resp) => ResponseDecoder.DecodeEndpoints(resp)
            );
        }

        /// <summary>
        /// Returns the pipeline's task directly instead of awaiting it, with Task.FromResult
        /// adapting the synchronous encoder and decoder.
        /// </summary>
        public Task<List<ServiceEndpoint>> EndpointsAsync(CancellationToken cancellationToken)
        {
            return ProcessOperationAsync(
                stream =>
                {
                    RequestEncoder.EncodeEndpoints(stream);
                    return Task.FromResult<object>(null);
                },
                stream => new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) },
                (_, resp) => Task.FromResult(ResponseDecoder.DecodeEndpoints(resp)),
                cancellationToken
            );
        }

        /// <summary>
        /// Does nothing when health tracking is off.
        /// </summary>
        public void HandleReadSuccess()
        {
            _healthStatus?.OnReadSuccess();
        }

        public async Task HandleReadSuccessAsync()
        {
            if (_healthStatus != null)
            {
                await _healthStatus.OnReadSuccessAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// The handler is passed to HealthStatus, which decides whether to run it; when health
        /// tracking is off it is never run.
        /// </summary>
        public async Task HandleReadFailureAsync(Func<Task> failureHandler)
        {
            if (_healthStatus != null)
            {
                await _healthStatus.OnReadFailureAsync(failureHandler).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        public void HandleReadFailure(Action failureHandler)
        {
            _healthStatus?.OnReadFailure(failureHandler);
        }

        public async Task HandleHealthCheckFailureAsync(Func<Task> failureHandler)
        {
            if (_healthStatus != null)
            {
                await _healthStatus.OnHealthCheckFailureAsync(failureHandler).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Logs only when tracking is on, identifying the client by its ToString.
        /// </summary>
        public async Task HandleHealthCheckSuccessAsync(Func<Task> successHandler)
        {
            if (_healthStatus != null)
            {
                Logger.InfoFormat("[DaxClient] Health check succeeded for client {0}.", this);
                await _healthStatus.OnHealthCheckSuccessAsync(successHandler).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        public void ResetHealthStatus()
        {
            _healthStatus?.Reset();
        }

        /// <summary>
        /// Loader for the attribute-list-id cache. A null or empty name list resolves to id 1
        /// locally, for example an empty StringListKey returns 1 without touching the pool. Any
        /// other list is sent to the service and the single CBOR reply is decoded into the id.
        /// </summary>
        public long DefineAttributeListId(StringListKey attributeNames)
        {
            if (TryGetEmptyAttributeListId(attributeNames, out var attributeListId))
            {
                return attributeListId;
            }

            return ProcessOperation(
                stream =>
                {
                    RequestEncoder.EncodeAttributeNamesRequest(attributeNames.List, stream);
                    // The name list is returned as the request object, though the decoder ignores
                    // it.
                    return attributeNames.List;
                },
                ReadSingleCborResponse,
                decodeAttributeListIdResponse
            );

            long decodeAttributeListIdResponse(object req, List<CBORObject> resp)
            {
                return ResponseDecoder.DecodeAttributeListId(resp);
            }
        }

        /// <summary>
        /// Async loader; it uses CancellationToken.None because the cache calls it with only the
        /// key and no token.
        /// </summary>
        public async Task<long> DefineAttributeListIdAsync(StringListKey attributeNames)
        {
            if (TryGetEmptyAttributeListId(attributeNames, out var attributeListId))
            {
                return attributeListId;
            }

            return await ProcessOperationAsync(
                stream =>
                {
                    RequestEncoder.EncodeAttributeNamesRequest(attributeNames.List, stream);
                    return Task.FromResult(attributeNames.List);
                },
                ReadSingleCborResponse,
                (req, resp) => Task.FromResult(ResponseDecoder.DecodeAttributeListId(resp)),
                CancellationToken.None
            )
            .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Loader for the key schema cache: sends the table name and decodes one CBOR value into
        /// attribute definitions. There is no local shortcut, so every miss is a round trip.
        /// </summary>
        public List<DataModel.AttributeDefinition> DefineKeySchema(string tableName)
        {
            return ProcessOperation(
                stream =>
                {
                    RequestEncoder.EncodeKeySchemaRequest(tableName, stream);
                    return tableName;
                },
                ReadResponse,
                decodeKeySchemaResponse
            );

            List<CBORObject> ReadResponse(Stream stream)
            {
                return new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) };
            }

            List<DataModel.AttributeDefinition> decodeKeySchemaResponse(object req, List<CBORObject> resp)
            {
                return ResponseDecoder.DecodeKeySchema(resp);
            }
        }

        /// <summary>
        /// Private async loader handed to the cache; the pipeline task is returned without awaiting
        /// it here.
        /// </summary>
        private Task<List<DataModel.AttributeDefinition>> DefineKeySchemaAsync(string tableName)
        {
            return ProcessOperationAsync(
                stream =>
                {
                    RequestEncoder.EncodeKeySchemaRequest(tableName, stream);
                    return Task.FromResult(tableName);
                },
                ReadResponse,
                decodeKeySchemaResponse,
                CancellationToken.None
            );

            List<CBORObject> ReadResponse(Stream stream)
            {
                return new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) };
            }

            Task<List<DataModel.AttributeDefinition>> decodeKeySchemaResponse(object req, List<CBORObject> resp)
            {
                return Task.FromResult(ResponseDecoder.DecodeKeySchema(resp));
            }
        }

        /// <summary>
        /// Loader for the attribute-list cache. Id 1 yields a new empty list locally, the
        /// counterpart of TryGetEmptyAttributeListId; every other id is fetched from the service.
        /// </summary>
        public List<string> DefineAttributeList(long id)
        {
            if (id == EMPTY_ATTRIBUTE_LIST_ID)
            {
                return new List<string>();
            }

            return ProcessOperation(
                stream =>
                {
                    RequestEncoder.EncodeAttributeIdRequest(id, stream);
                    return id;
                },
                ReadSingleCborResponse,
                decodeAttributeListResponse
            );

            List<string> decodeAttributeListResponse(long req, List<CBORObject> resp)
            {
                return ResponseDecoder.DecodeAttributeList(resp);
            }
        }

        private async Task<List<string>> DefineAttributeListAsync(long id)
        {
            if (id == EMPTY_ATTRIBUTE_LIST_ID)
            {
                return new List<string>();
            }

            return await ProcessOperationAsync(
                stream =>
                {
                    RequestEncoder.EncodeAttributeIdRequest(id, stream);
                    return Task.FromResult(id);
                },
                ReadSingleCborResponse,
                (req, resp) => Task.FromResult(ResponseDecoder.DecodeAttributeList(resp)),
                CancellationToken.None
            )
            .ConfigureAwait(continueOnCapturedContext: false);
        }
        #region IDisposable Support
        /// <summary>
        /// Set on the first Dispose so later calls do nothing.
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// Only the tube pool is released, and only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _tubepool?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        /// <summary>
        /// Sync pipeline. It encodes fully into memory, allocates a tube, writes and flushes, reads
        /// the reply values, recycles the tube, then decodes. Because decoding follows recycling, a
        /// decoder that misses a cache can take a tube of its own while this one is already back in
        /// the pool.
        /// </summary>
        private TResponse ProcessOperation<TRequest, TResponse>(
            Func<Stream, TRequest> encode,
            Func<Stream, List<CBORObject>> reader,
            Func<TRequest, List<CBORObject>, TResponse> decode
        )
        {
            // Null until allocation, and cleared again once the tube is recycled or reset. The
            // Recycle in the finally block therefore receives a tube only when no earlier step has
            // handed it back.
            IClientTube tube = null;
            // Marks an IOException so the finally block can skip OnSuccess for that case alone.
            bool isIOException = false;

            try
            {
                // Encoding errors, including a failing cache loader called by the encoder, happen
                // before any tube is taken, so tube is still null in the catch blocks.
                var (request, requestBytes) = EncodeRequest(encode);

                tube = _tubepool.Allocate();
                tube.Stream.Write(requestBytes, 0, requestBytes.Length);
                tube.Stream.Flush();

                // The error check inside the read throws DaxServiceException for a service error
                // reply, which reaches the first catch while the tube is still held.
                var responseAsCbor = ReadResponse(reader, tube);

                _tubepool.Recycle(tube);
                tube = null;

                return decode(request, responseAsCbor);
            }
            catch (DaxServiceException ex)
            {
                // The tube is neither reset nor cleared here. When the exception came from the
                // read, the finally block returns the tube to the pool through Recycle; when it
                // came from decode, tube is already null.
                throw ExceptionTranslator.TranslateException(ex);
            }
            catch (AmazonClientException)
            {
                // Client exceptions, including those from nested cache loads, reset the tube
                // instead of recycling it. Clearing the reference keeps the finally block from
                // recycling it too.
                _tubepool.Reset(tube);
                tube = null;
                throw;
            }
            catch (IOException ioEx)
            {
                // The tube is reset, the listener is notified, and the IOException is rethrown
                // wrapped as AmazonClientException, so callers see one exception type for
                // transport failures.
                isIOException = true;
                _tubepool.Reset(tube);
                tube = null;
                _ioExceptionListener?.OnIOException();
                throw new AmazonClientException(ioEx.Message, ioEx);
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped in the same way after the tube is reset.
                _tubepool.Reset(tube);
                tube = null;
                throw new AmazonClientException(ex.Message, ex);
            }
            finally
            {
                // OnSuccess fires for every outcome except an IOException, including service
                // errors and other wrapped failures.
                if (!isIOException)
                {
                    _ioExceptionListener?.OnSuccess();
                }

                _tubepool.Recycle(tube);
            }
        }

        /// <summary>
        /// Buffers the whole request so the tube receives one write of complete bytes. The request
        /// object returned by encode is carried alongside for the decoder.
        /// </summary>
        private static Tuple<TRequest, byte[]> EncodeRequest<TRequest>(Func<Stream, TRequest> encode)
        {
            using (var stream = new BufferStream())
            {
                var request = encode(stream);
                return Tuple.Create(request, stream.ToArray());
            }
        }

        /// <summary>
        /// Null and empty name lists both map to id 1. For anything else the out value is 0 and the
        /// false result means a service lookup is needed.
        /// </summary>
        private static bool TryGetEmptyAttributeListId(StringListKey attributeNames, out long attributeListId)
        {
            if (attributeNames == null || attributeNames.Count == 0)
            {
                attributeListId = EMPTY_ATTRIBUTE_LIST_ID;
                return true;
            }

            attributeListId = 0;
            return false;
        }

        /// <summary>
        /// Reader for replies that carry exactly one CBOR value.
        /// </summary>
        private static List<CBORObject> ReadSingleCborResponse(Stream stream)
        {
            return new List<CBORObject> { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) };
        }

        /// <summary>
        /// Wraps both of the tube's streams in a BufferStream and initializes reading, then runs
        /// the error check before the caller's reader.
        /// </summary>
        private static List<CBORObject> ReadResponse(Func<Stream, List<CBORObject>> reader, IClientTube tube)
        {
            using (var stream = new BufferStream(tube.Stream, tube.InnerStream))
            {
                stream.InitRead();
                return DecodeAndReadResponse(reader, tube, stream);
            }
        }

        /// <summary>
        /// Only the initial read is awaited with the token; the error check and the reader then run
        /// synchronously on the BufferStream.
        /// </summary>
        private static async Task<List<CBORObject>> ReadResponseAsync(Func<Stream, List<CBORObject>> reader, IClientTube tube, CancellationToken cancellationToken)
        {
            using (var stream = new BufferStream(tube.Stream, tube.InnerStream))
            {
                await stream.InitReadAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                return DecodeAndReadResponse(reader, tube, stream);
            }
        }

        /// <summary>
        /// Checks for an error reply first, passing a callback that invalidates the tube's
        /// authentication for the decoder to call. The reader consumes the payload values only if
        /// that check throws nothing.
        /// </summary>
        private static List<CBORObject> DecodeAndReadResponse(Func<Stream, List<CBORObject>> reader, IClientTube tube, BufferStream stream)
        {
            ResponseDecoder.DecodeException(stream, () => tube.InvalidateAuth());
            return reader(stream);
        }

        /// <summary>
        /// Async pipeline with the same order and exception mapping as ProcessOperation. Cleanup
        /// goes through TryResetTubeAsync and TryRecycleTubeAsync, which swallow their own errors
        /// so the original exception is the one that surfaces. Timeout and cancellation exceptions
        /// from the send and read are neither IOException nor AmazonClientException, so they reach
        /// the general catch and are wrapped in AmazonClientException.
        /// </summary>
        private async Task<TResponse> ProcessOperationAsync<TRequest, TResponse>(
            Func<Stream, Task<TRequest>> encode,
            Func<Stream, List<CBORObject>> reader,
            Func<TRequest, List<CBORObject>, Task<TResponse>> decode,
            CancellationToken cancellationToken)
        {
            IClientTube tube = null;
            bool isIOException = false;

            try
            {
                var (request, requestBytes) = await EncodeRequestAsync(encode).ConfigureAwait(false);
                // Allocation honors the caller's token; the encoding step above does not.
                tube = await _tubepool.AllocateAsync(cancellationToken).ConfigureAwait(false);
                // The write, flush and read are bound to the tube's read timeout as well as to the
                // caller's token.
                var responseAsCbor = await SendAndReadResponseAsync(requestBytes, reader, tube, cancellationToken).ConfigureAwait(false);
                await _tubepool.RecycleAsync(tube, cancellationToken).ConfigureAwait(false);
                tube = null;

                return await decode(request, responseAsCbor).ConfigureAwait(false);
            }
            catch (DaxServiceException ex)
            {
                throw ExceptionTranslator.TranslateException(ex);
            }
            catch (AmazonClientException)
            {
                await TryResetTubeAsync(tube).ConfigureAwait(false);
                tube = null;
                throw;
            }
            catch (IOException ioEx)
            {
                isIOException = true;
                await TryResetTubeAsync(tube).ConfigureAwait(false);
                tube = null;
                _ioExceptionListener?.OnIOException();
                throw new AmazonClientException(ioEx.Message, ioEx);
            }
            catch (Exception ex)
            {
                await TryResetTubeAsync(tube).ConfigureAwait(false);
                tube = null;
                throw new AmazonClientException(ex.Message, ex);
            }
            finally
            {
                if (!isIOException)
                {
                    _ioExceptionListener?.OnSuccess();
                }

                // The tube is non-null here only when a DaxServiceException came from the read, as
                // in the sync path.
                await TryRecycleTubeAsync(tube).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Links the caller's token with a timer of tube.ReadTimeout milliseconds. When either
        /// fires, the registered callback disposes the tube's inner stream so a blocked write or
        /// read fails rather than waiting.
        /// </summary>
        private static async Task<List<CBORObject>> SendAndReadResponseAsync(
            byte[] requestBytes,
            Func<Stream, List<CBORObject>> reader,
            IClientTube tube,
            CancellationToken cancellationToken)
        {
            var requestTimeout = tube.ReadTimeout;
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // A timeout of zero or less sets no timer, leaving only the caller's token; a
                // ReadTimeout of 5000, for example, cancels the linked token after five seconds.
                if (requestTimeout > 0)
                {
                    timeoutSource.CancelAfter(requestTimeout);
                }

                var requestToken = timeoutSource.Token;
                try
                {
                    using (requestToken.Register(() => tube.InnerStream?.Dispose(), useSynchronizationContext: false))
                    {
                        // Stops before any bytes are written if the token was already canceled.
                        requestToken.ThrowIfCancellationRequested();

                        await tube.Stream.WriteAsync(requestBytes, 0, requestBytes.Length, requestToken)
                            .ConfigureAwait(false);
                        await tube.Stream.FlushAsync(requestToken).ConfigureAwait(false);

                        var result = await ReadResponseAsync(reader, tube, requestToken).ConfigureAwait(false);
                        // A cancellation that fired while the read was completing still fails the
                        // request instead of returning the result.
                        requestToken.ThrowIfCancellationRequested();
                        return result;
                    }
                }
                catch (Exception ex) when (timeoutSource.IsCancellationRequested &&
                                          (ex is OperationCanceledException ||
                                           ex is IOException ||
                                           ex is ObjectDisposedException ||
                                           ex is MalformedResultException ||
                                           ex is CBORException))
                {
                    // The filter matches only after the linked token fired, since disposing the
                    // inner stream surfaces as several exception types, including CBOR errors on a
                    // cut-off reply. The caller's token is checked first, so a caller cancellation
                    // takes precedence over a timeout that fired at the same time.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("The request was canceled.", ex, cancellationToken);
                    }

                    // Otherwise the timer fired; with ReadTimeout 5000 the message reads "The
                    // request timed out after 5000 milliseconds."
                    throw new TimeoutException($"The request timed out after {requestTimeout} milliseconds.", ex);
                }
            }
        }

        /// <summary>
        /// Resets with CancellationToken.None so cleanup still runs after the caller canceled. Any
        /// error is dropped so the exception already being thrown is kept.
        /// </summary>
        private async Task TryResetTubeAsync(IClientTube tube)
        {
            try
            {
                await _tubepool.ResetAsync(tube, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Ignored.
            }
        }

        /// <summary>
        /// Same pattern for recycling. It is called from the finally block, usually with a null
        /// tube.
        /// </summary>
        private async Task TryRecycleTubeAsync(IClientTube tube)
        {
            try
            {
                await _tubepool.RecycleAsync(tube, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Ignored.
            }
        }

        /// <summary>
        /// Async form of EncodeRequest. The encoder may await cache loaders that make their own
        /// round trips, all before this call takes a tube.
        /// </summary>
        private static async Task<Tuple<TRequest, byte[]>> EncodeRequestAsync<TRequest>(Func<Stream, Task<TRequest>> encode)
        {
            using (var stream = new BufferStream())
            {
                var request = await encode(stream).ConfigureAwait(false);
                return Tuple.Create(request, stream.ToArray());
            }
        }

        /// <summary>
        /// Returns "Unknown" on any failure, including a missing attribute, so the static AgentName
        /// initializer never throws.
        /// </summary>
        private static string ReadClientVersion()
        {
            try
            {
                return typeof(DaxClient)
                    .GetTypeInfo()
                    .Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    .InformationalVersion;
            }
            catch (Exception ex)
            {
                // Runs while the static fields are set up, before the Logger field is assigned.
                Logger.GetLogger(typeof(DaxClient)).Debug(ex, "Exception caught while reading client version", ex.Message);
                return "Unknown";
            }
        }
    }
}
