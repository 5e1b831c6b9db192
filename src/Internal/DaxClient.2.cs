using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Amazon.Runtime.Credentials;
using Amazon.Runtime.Internal.Util;
using Amazon.Runtime.SharedInterfaces;
using Amazon.Util;
using PeterO.Cbor;
using AttributeValue = Amazon.DynamoDBv2.Model.AttributeValue;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Client to connect to a given DAX server
    /// </summary>
    internal class DaxClient : IDaxClient
    {
        // Max cache size
        private const int MaxCacheCount = 1000;

        // Empty AttributeList ID
        private const long EMPTY_ATTRIBUTE_LIST_ID = 1;

        /// <summary>
        /// A single logger is shared by all DaxClient instances.
        /// </summary>
        private static readonly Logger Logger = Logger.GetLogger(typeof(DaxClient));

        /// <summary>
        /// keepkeyorder=true keeps CBOR map keys in their wire order when decoded, instead of
        /// letting the library reorder them.
        /// </summary>
        private static CBOREncodeOptions encodeOptionsToKeepOrderTrue = new CBOREncodeOptions("keepkeyorder=true");

        private readonly ITubePool _tubepool;
        /// <summary>
        /// Key schemas are refreshed after one minute, so a change to a table's key shape is seen
        /// by this client within about that time.
        /// </summary>
        private readonly TimeSpan KeyCacheTtl = TimeSpan.FromMinutes(1.0);

        private readonly IMetadataCache<StringListKey, long> _attributeListIdCache;

        private readonly IExceptionListener _ioExceptionListener;
        private readonly IMetadataCache<long, List<string>> _attributeListCache;
        private readonly IMetadataCache<string, List<AttributeDefinition>> _keySchemaCache;

        private bool disposedValue;

        /// <summary>
        /// The version is read once per process. For example, an informational version of 2.1.0
        /// gives the name "DaxDotNetClient-2.1.0".
        /// </summary>
        internal static readonly string AgentName = $"DaxDotNetClient-{ReadClientVersion()}";

        private static string ReadClientVersion()
        {
            try
            {
                // If the assembly has no informational version attribute, GetCustomAttribute
                // returns null and the dereference throws. That exception is caught below and the
                // version falls back to "Unknown".
                return typeof(DaxClient).GetTypeInfo().Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>().InformationalVersion;
            }
            catch (Exception ex)
            {
                // Failure to read the version is logged at debug level only and never stops
                // construction.
                Logger.Debug(ex, "Exception caught while reading client version", ex.Message);
                return "Unknown";
            }
        }

        /// <summary>
        /// Constructor that performs all the initialization
        /// </summary>
        public DaxClient(HostPort endpoint, string region, StreamProvider streamProvider)
             : this(endpoint, 
                   RegionEndpoint.GetBySystemName(region),
                   DefaultAWSCredentialsIdentityResolver.GetCredentials(null), 
                   streamProvider)
        {
        }

        /// <summary>
        /// Constructor that performs all the initialization
        /// </summary>
        public DaxClient(HostPort endpoint, RegionEndpoint region, AWSCredentials credentials, StreamProvider streamProvider)
             : this(new SocketTubePool(endpoint, region, credentials, streamProvider), null)
        {
        }

        /// <summary>
        /// Constructor that performs some basic initialization
        /// </summary>
        public DaxClient(ITubePool tubePool, IExceptionListener ioExceptionListener)
        {
            // The pool is the only required dependency. The exception listener may be null, and
            // every use of it is null-checked.
            _tubepool = ArgumentValidator.ValidateNotNull(tubePool, nameof(tubePool));
            // Only key schemas expire, after KeyCacheTtl of one minute. Attribute lists and their
            // ids are cached with a size limit of MaxCacheCount but no TTL.
            _keySchemaCache = new SimpleCache<string, List<AttributeDefinition>>(DefineKeySchema, DefineKeySchemaAsync, MaxCacheCount, KeyCacheTtl);
            // The id-to-names and names-to-id caches are separate, and each is filled through its
            // own server request.
            _attributeListCache = new SimpleCache<long, List<string>>(DefineAttributeList, DefineAttributeListAsync, MaxCacheCount);
            _attributeListIdCache = new SimpleCache<StringListKey, long>(DefineAttributeListId, DefineAttributeListIdAsync, MaxCacheCount);

            // The listener may be null, so every call on it is guarded.
            _ioExceptionListener = ioExceptionListener;
        }

        public BatchGetItemResponse BatchGetItem(BatchGetItemRequest request)
        {
            // A BatchGetItem response is made of two consecutive CBOR objects, read in order from
            // the same stream.
            List<CBORObject> ReadResponse(Stream stream)
            {
                // Both objects are read in order before the decoder runs.
                return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue), CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) };
            }

            return ProcessOperation(
                (stream) => RequestEncoder.EncodeBatchGetItemRequest(request, stream, _keySchemaCache),
                (stream) => ReadResponse(stream),
                (req, resp) => ResponseDecoder.DecodeBatchGetItemResponse(req, resp, _attributeListCache, _keySchemaCache)
            );
        }

        public Task<BatchGetItemResponse> BatchGetItemAsync(BatchGetItemRequest request, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // A BatchGetItem response is made of two consecutive CBOR objects, and both are read
            // before decoding.
            List<CBORObject> ReadResponse(Stream stream)
            {
                return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue), CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) };
            }

            return ProcessOperationAsync(
                (stream) => RequestEncoder.EncodeBatchGetItemRequestAsync(request, stream, _keySchemaCache),
                (stream) => ReadResponse(stream),
                (req, resp) => ResponseDecoder.DecodeBatchGetItemResponseAsync(req, resp, _attributeListCache, _keySchemaCache),
                cancellationToken
            );
        }

        public BatchWriteItemResponse BatchWriteItem(BatchWriteItemRequest request)
        {
            // A BatchWriteItem response is made of three consecutive CBOR objects. All of them
            // must be consumed so the connection ends at a message boundary.
            List<CBORObject> ReadResponse(Stream stream)
            {
                return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue), CBORObject.Read(stream, encodeOptionsToKeepOrderTrue), CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) };
            }

            return ProcessOperation(
                (stream) => RequestEncoder.EncodeBatchWriteItemRequest(request, stream, _keySchemaCache, _attributeListIdCache),
                (stream) => ReadResponse(stream),
                (req, resp) => ResponseDecoder.DecodeBatchWriteItemResponse(req, resp, _keySchemaCache, _attributeListCache)
            );
        }

        public Task<BatchWriteItemResponse> BatchWriteItemAsync(BatchWriteItemRequest request, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // A BatchWriteItem response is made of three consecutive CBOR objects, and all are
            // read before decoding.
            List<CBORObject> ReadResponse(Stream stream)
            {
                return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue), CBORObject.Read(stream, encodeOptionsToKeepOrderTrue), CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) };
            }

            return ProcessOperationAsync(
                (stream) => RequestEncoder.EncodeBatchWriteItemRequestAsync(request, stream, _keySchemaCache, _attributeListIdCache),
                (stream) => ReadResponse(stream),
                (req, resp) => ResponseDecoder.DecodeBatchWriteItemResponseAsync(req, resp, _keySchemaCache, _attributeListCache),
                cancellationToken
            );
        }

        public DeleteItemResponse DeleteItem(DeleteItemRequest request)
        {
            return ProcessOperation(
                (stream) => RequestEncoder.EncodeDeleteItemRequest(request, stream, _keySchemaCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeDeleteItemResponse(req, resp, _keySchemaCache, _attributeListCache)
            );
        }


        public Task<DeleteItemResponse> DeleteItemAsync(DeleteItemRequest request, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return ProcessOperationAsync(
                (stream) => RequestEncoder.EncodeDeleteItemRequestAsync(request, stream, _keySchemaCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeDeleteItemResponseAsync(req, resp, _keySchemaCache, _attributeListCache),
                cancellationToken
            );
        }

        public GetItemResponse GetItem(GetItemRequest request)
        {
            return ProcessOperation(
                (stream) => RequestEncoder.EncodeGetItemRequest(request, stream, _keySchemaCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeGetItemResponse(req, resp, _attributeListCache)
            );
        }

        public Task<GetItemResponse> GetItemAsync(GetItemRequest request, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return ProcessOperationAsync(
                (stream) => RequestEncoder.EncodeGetItemRequestAsync(request, stream, _keySchemaCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeGetItemResponseAsync(req, resp, _attributeListCache),
                cancellationToken
            );
        }

        public PutItemResponse PutItem(PutItemRequest request)
        {
            return ProcessOperation(
                (stream) => RequestEncoder.EncodePutItemRequest(request, stream, _keySchemaCache, _attributeListIdCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodePutItemResponse(req, resp, _keySchemaCache, _attributeListCache)
            );
        }

        public Task<PutItemResponse> PutItemAsync(PutItemRequest request, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return ProcessOperationAsync(
                (stream) => RequestEncoder.EncodePutItemRequestAsync(request, stream, _keySchemaCache, _attributeListIdCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodePutItemResponseAsync(req, resp, _keySchemaCache, _attributeListCache),
                cancellationToken
            );
        }

        public QueryResponse Query(QueryRequest request)
        {
            return ProcessOperation(
                (stream) => RequestEncoder.EncodeQueryRequest(request, stream, _keySchemaCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeQueryResponse(req, resp, _keySchemaCache, _attributeListCache)
            );
        }

        public Task<QueryResponse> QueryAsync(QueryRequest request, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return ProcessOperationAsync(
                (stream) => RequestEncoder.EncodeQueryRequestAsync(request, stream, _keySchemaCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeQueryResponseAsync(req, resp, _keySchemaCache, _attributeListCache),
                cancellationToken
            );
        }

        public ScanResponse Scan(ScanRequest request)
        {
            return ProcessOperation(
                (stream) => RequestEncoder.EncodeScanRequest(request, stream, _keySchemaCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeScanResponse(req, resp, _keySchemaCache, _attributeListCache)
            );
        }

        public Task<ScanResponse> ScanAsync(ScanRequest request, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return ProcessOperationAsync(
                (stream) => RequestEncoder.EncodeScanRequestAsync(request, stream, _keySchemaCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeScanResponseAsync(req, resp, _keySchemaCache, _attributeListCache),
                cancellationToken
            );
        }

        public TransactWriteItemsResponse TransactWriteItems(TransactWriteItemsRequest request)
        {
            return ProcessOperation(
                (stream) => RequestEncoder.EncodeTransactWriteItemsRequest(request, stream, _keySchemaCache, _attributeListIdCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeTransactWriteItemsResponse(req, resp, _keySchemaCache)
            );
        }

        public Task<TransactWriteItemsResponse> TransactWriteItemsAsync(TransactWriteItemsRequest request, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return ProcessOperationAsync(
                (stream) => RequestEncoder.EncodeTransactWriteItemsRequestAsync(request, stream, _keySchemaCache, _attributeListIdCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeTransactWriteItemsResponseAsync(req, resp, _keySchemaCache),
                cancellationToken
            );
        }

        public TransactGetItemsResponse TransactGetItems(TransactGetItemsRequest request)
        {
            return ProcessOperation(
                (stream) => RequestEncoder.EncodeTransactGetItemsRequest(request, stream, _keySchemaCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeTransactGetItemsResponse(req, resp, _attributeListCache)
            );
        }

        public Task<TransactGetItemsResponse> TransactGetItemsAsync(TransactGetItemsRequest request, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return ProcessOperationAsync(
                (stream) => RequestEncoder.EncodeTransactGetItemsRequestAsync(request, stream, _keySchemaCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeTransactGetItemsResponseAsync(req, resp, _attributeListCache),
                cancellationToken
            );
        }

        public UpdateItemResponse UpdateItem(UpdateItemRequest request)
        {
            return ProcessOperation(
                (stream) => RequestEncoder.EncodeUpdateItemRequest(request, stream, _keySchemaCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeUpdateItemResponse(req, resp, _keySchemaCache, _attributeListCache)
            );
        }

        public Task<UpdateItemResponse> UpdateItemAsync(UpdateItemRequest request, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return ProcessOperationAsync(
                (stream) => RequestEncoder.EncodeUpdateItemRequestAsync(request, stream, _keySchemaCache),
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (req, resp) => ResponseDecoder.DecodeUpdateItemResponseAsync(req, resp, _keySchemaCache, _attributeListCache),
                cancellationToken
            );
        }

        public List<ServiceEndpoint> Endpoints()
        {
            return ProcessOperation(
                (stream) =>
                {
                    RequestEncoder.EncodeEndpoints(stream);
                    // Endpoints has no request object to carry into decoding, so null is returned
                    // and the decoder ignores it.
                    return (object)null;
                },
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (_, resp) => ResponseDecoder.DecodeEndpoints(resp)
            );
        }

        public Task<List<ServiceEndpoint>> EndpointsAsync()
        {
            return ProcessOperationAsync(
                (stream) =>
                {
                    RequestEncoder.EncodeEndpoints(stream);
                    // Encoding is synchronous, so the Task is already complete.
                    return Task.FromResult<object>(null);
                },
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                (_, resp) => Task.FromResult(ResponseDecoder.DecodeEndpoints(resp)),
                System.Threading.CancellationToken.None
            );
        }

        public long DefineAttributeListId(StringListKey attributeNames)
        {
            // With sync set to true, the core method returns a Task that is already completed
            // through Task.FromResult. GetResult therefore does not block waiting on asynchronous
            // work.
            return DefineAttributeListIdCoreAsync(attributeNames, true).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task<long> DefineAttributeListIdAsync(StringListKey attributeNames)
        {
            return DefineAttributeListIdCoreAsync(attributeNames, false);
        }

        private Task<long> DefineAttributeListIdCoreAsync(StringListKey attributeNames, bool sync)
        {
            // Both null and an empty key are treated as an empty list.
            if (attributeNames == null || attributeNames.Count == 0)
            {
                // A null or empty name list always maps to EMPTY_ATTRIBUTE_LIST_ID with no round
                // trip to the server. DefineAttributeListCoreAsync maps that id back to an empty
                // list.
                return Task.FromResult(EMPTY_ATTRIBUTE_LIST_ID);
            }

            long Decode(object req, List<CBORObject> resp)
            {
                return ResponseDecoder.DecodeAttributeListId(resp);
            }

            // The two branches send the same request and differ only in how the pool and stream
            // are driven.
            if (sync)
            {
                return Task.FromResult(ProcessOperation(
                    (stream) =>
                    {
                        RequestEncoder.EncodeAttributeNamesRequest(attributeNames.List, stream);
                        // The name list is returned as the request value, and the decoder receives
                        // it as req.
                        return attributeNames.List;
                    },
                    (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                    Decode
                ));
            }
            else
            {
                return ProcessOperationAsync(
                    (stream) =>
                    {
                        RequestEncoder.EncodeAttributeNamesRequest(attributeNames.List, stream);
                        return Task.FromResult(attributeNames.List);
                    },
                    (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                    (req, resp) => Task.FromResult(Decode(req, resp)),
                    System.Threading.CancellationToken.None
                );
            }

        }

        public List<AttributeDefinition> DefineKeySchema(string tableName)
        {
            return ProcessOperation(
                (stream) =>
                {
                    RequestEncoder.EncodeKeySchemaRequest(tableName, stream);
                    // The table name becomes the request value. The decoder only uses the
                    // response.
                    return tableName;
                },
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                decodeKeySchemaResponse
            );

            List<AttributeDefinition> decodeKeySchemaResponse(object req, List<CBORObject> resp)
            {
                return ResponseDecoder.DecodeKeySchema(resp);
            };
        }

        private Task<List<AttributeDefinition>> DefineKeySchemaAsync(string tableName)
        {
            return ProcessOperationAsync(
                (stream) =>
                {
                    RequestEncoder.EncodeKeySchemaRequest(tableName, stream);
                    return Task.FromResult(tableName);
                },
                (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                decodeKeySchemaResponse,
                System.Threading.CancellationToken.None
            );

            Task<List<AttributeDefinition>> decodeKeySchemaResponse(object req, List<CBORObject> resp)
            {
                return Task.FromResult(ResponseDecoder.DecodeKeySchema(resp));
            };
        }


        public List<string> DefineAttributeList(long id)
        {
            // With sync set to true, the returned Task is already complete, so GetResult returns
            // without waiting.
            return DefineAttributeListCoreAsync(id, true).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private Task<List<string>> DefineAttributeListAsync(long id)
        {
            return DefineAttributeListCoreAsync(id, false);
        }

        private Task<List<string>> DefineAttributeListCoreAsync(long id, bool sync)
        {
            // EMPTY_ATTRIBUTE_LIST_ID resolves locally to a new empty list, so the server is never
            // asked about it.
            if (id == EMPTY_ATTRIBUTE_LIST_ID)
            {
                return Task.FromResult(new List<string>());
            }

            List<string> Decode(long req, List<CBORObject> resp)
            {
                return ResponseDecoder.DecodeAttributeList(resp);
            }

            if (sync)
            {
                return Task.FromResult(ProcessOperation(
                    (stream) =>
                    {
                        RequestEncoder.EncodeAttributeIdRequest(id, stream);
                        // The id is passed through to the decoder as req.
                        return id;
                    },
                    (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                    Decode
                ));
            }
            else
            {
                return ProcessOperationAsync(
                    (stream) =>
                    {
                        RequestEncoder.EncodeAttributeIdRequest(id, stream);
                        return Task.FromResult(id);
                    },
                    (stream) => { return new List<CBORObject>() { CBORObject.Read(stream, encodeOptionsToKeepOrderTrue) }; },
                    (req, resp) => Task.FromResult(Decode(req, resp)),
                    System.Threading.CancellationToken.None
                );
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only the tube pool is released. Caches and the listener are not disposed
                    // here.
                    _tubepool?.Dispose();
                }

                // This flag makes repeated Dispose calls do nothing.
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }

        // Send operation request, and retrieve response
        private TResponse ProcessOperation<TRequest, TResponse>(Func<Stream, TRequest> encode, Func<Stream, List<CBORObject>> reader, Func<TRequest, List<CBORObject>, TResponse> decode)
        {
            IClientTube tube = null;
            bool skipIOExceptionCheck = false;
            try
            {
                // Encoding runs before a tube is taken from the pool. The encoders receive
                // _keySchemaCache, and a cache miss loads through DefineKeySchema, which sends its
                // own request through ProcessOperation. Encoding first means that nested request
                // never runs while this call is holding a connection.
                var encodedRequest = EncodeRequest(encode);
                var request = encodedRequest.Item1;
                var bytes = encodedRequest.Item2;

                tube = _tubepool.Allocate();
                tube.Stream.Write(bytes, 0, bytes.Length);
                tube.Stream.Flush();

                var list = ReadResponse(reader, tube);
                // The full response has been read, so the connection is back at a message boundary
                // and can be reused. Nulling tube afterwards stops the catch blocks and the
                // finally block from resetting or recycling the same tube a second time.
                _tubepool.Recycle(tube);
                tube = null;
                // Decoding happens after the tube is returned. Decoders get _attributeListCache,
                // whose loader, DefineAttributeList, can issue another request on the pool.
                return decode(request, list);
            }
            catch (DaxServiceException ex)
            {
                // A DaxServiceException leaves tube untouched, so the finally block recycles the
                // connection instead of resetting it. Service faults are translated into the
                // client-facing exception type.
                throw ExceptionTranslator.TranslateException(ex);
            }
            catch (AmazonClientException)
            {
                // AmazonClientException is rethrown unchanged, but the connection is reset because
                // its stream state is unknown.
                _tubepool.Reset(tube);
                tube = null;
                throw;
            }
            catch (IOException ex)
            {
                // Setting this flag keeps the finally block from reporting OnSuccess after the
                // listener has been told about the I/O failure.
                skipIOExceptionCheck = true;
                _tubepool.Reset(tube);
                tube = null;
                _ioExceptionListener?.OnIOException();
                throw new AmazonClientException(ex.Message, ex);
            }
            catch (Exception ex)
            {
                _tubepool.Reset(tube);
                tube = null;
                throw new AmazonClientException(ex.Message, ex);
            }
            finally
            {
                // OnSuccess is reported on every exit except the IOException path, including other
                // exceptions.
                if(!skipIOExceptionCheck && _ioExceptionListener != null)
                {
                    _ioExceptionListener.OnSuccess();
                }
                // By this point tube is null unless it was allocated and a DaxServiceException was
                // caught, or an exception occurred before allocation.
                _tubepool.Recycle(tube);
            }
        }

        private static Tuple<TRequest, byte[]> EncodeRequest<TRequest>(Func<Stream, TRequest> encode)
        {
            // The buffer is disposed only after ToArray copies its contents, so the returned bytes
            // do not depend on the stream.
            using var stream = new BufferStream();
            TRequest request = encode(stream);
            return new Tuple<TRequest, byte[]>(request, stream.ToArray());
        }

        private static List<CBORObject> ReadResponse(Func<Stream, List<CBORObject>> reader, IClientTube tube)
        {
            // The sync path calls InitRead instead of InitReadAsync, so the awaited Task finishes
            // synchronously.
            return ReadResponseCoreAsync(reader, tube, true).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private static async Task<List<CBORObject>> ReadResponseCoreAsync(Func<Stream, List<CBORObject>> reader, IClientTube tube, bool sync)
        {
            // The buffer wraps both the tube stream and its inner stream, and reading is
            // initialised before any decoding.
            using var stream = new BufferStream(tube.Stream, tube.InnerStream);
            if (sync)
            {
                stream.InitRead();
            }
            else { await stream.InitReadAsync(System.Threading.CancellationToken.None).ConfigureAwait(false); }

            // The response is checked for a server error before the operation's own reader
            // consumes it. tube.InvalidateAuth is passed in so the decoder can act on the
            // connection's authentication when it sees an error.
            ResponseDecoder.DecodeException(stream, tube.InvalidateAuth);
            return reader(stream);
        }


        private static Task<List<CBORObject>> ReadResponseAsync(Func<Stream, List<CBORObject>> reader, IClientTube tube)
        {
            return ReadResponseCoreAsync(reader, tube, false);
        }

        private async Task<TResponse> ProcessOperationAsync<TRequest, TResponse>(Func<Stream, Task<TRequest>> encode, Func<Stream, List<CBORObject>> reader, Func<TRequest, List<CBORObject>, Task<TResponse>> decode, System.Threading.CancellationToken cancellationToken)
        {
            IClientTube tube = null;
            bool skipIOExceptionCheck = false;
            try
            {
                var encodedRequest = await EncodeRequestAsync(encode).ConfigureAwait(false);

                var request = encodedRequest.Item1;
                var bytes = encodedRequest.Item2;

                // The check comes after encoding but before a connection is taken, so cancelling
                // here holds no tube.
                cancellationToken.ThrowIfCancellationRequested();
                tube = await _tubepool.AllocateAsync().ConfigureAwait(false);

                // This is the last cancellation point before bytes go on the wire. Once the write
                // starts, the response is always read in full before cancellation is checked
                // again.
                cancellationToken.ThrowIfCancellationRequested();
                await tube.Stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                await tube.Stream.FlushAsync().ConfigureAwait(false);

                // The async read still uses the synchronous reader delegate once the buffer has
                // been filled asynchronously.
                var list = await ReadResponseAsync(reader, tube).ConfigureAwait(false);
                // As in ProcessOperation, the tube is returned before decoding, because decoders
                // may send their own requests through the caches.
                await _tubepool.RecycleAsync(tube).ConfigureAwait(false);
                tube = null;

                // Cancellation here comes after the tube has already been recycled, so only
                // decoding is skipped.
                cancellationToken.ThrowIfCancellationRequested();
                var result = await decode(request, list).ConfigureAwait(false);

                return result;
            }
            catch (OperationCanceledException ex)
            {
                await _tubepool.RecycleAsync(tube).ConfigureAwait(false);
                tube = null;
                // Capture().Throw() rethrows with the original stack trace kept. The throw that
                // follows is never reached.
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
            catch (DaxServiceException ex)
            {
                // The tube is not reset here, so the finally block recycles it.
                throw ExceptionTranslator.TranslateException(ex);
            }
            catch (AmazonClientException ex)
            {
                await _tubepool.ResetAsync(tube).ConfigureAwait(false);
                tube = null;
                // Capture().Throw() rethrows after the awaited reset with the original stack trace
                // kept. The throw that follows is never reached.
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
            catch (IOException ex)
            {
                skipIOExceptionCheck = true;
                // The connection is reset before the listener is told, and OnSuccess is skipped in
                // the finally block.
                await _tubepool.ResetAsync(tube).ConfigureAwait(false);
                tube = null;
                if (_ioExceptionListener != null)
                {
                    await _ioExceptionListener.OnIOExceptionAsync().ConfigureAwait(false);
                }
                throw new AmazonClientException(ex.Message, ex);
            }
            catch (Exception ex)
            {
                await _tubepool.ResetAsync(tube).ConfigureAwait(false);
                tube = null;
                throw new AmazonClientException(ex.Message, ex);
            }
            finally
            {
                // OnSuccess is called synchronously, even on this async path.
                if (!skipIOExceptionCheck && _ioExceptionListener != null)
                {
                    _ioExceptionListener.OnSuccess();
                }
                // This runs even after a successful path has already recycled the tube and set it
                // to null.
                await _tubepool.RecycleAsync(tube).ConfigureAwait(false);
            }
        }

        private static async Task<Tuple<TRequest, byte[]>> EncodeRequestAsync<TRequest>(Func<Stream, Task<TRequest>> encode)
        {
            // ToArray copies the bytes before the buffer is disposed when the method exits.
            using var stream = new BufferStream();
            TRequest request = await encode(stream).ConfigureAwait(false);
            return new Tuple<TRequest, byte[]>(request, stream.ToArray());
        }
    }
}
