/*
 * Reply layout, shared with the stand-in cluster in stubs/ (requests: see RequestEncoder). A reply
 * starts with an error header: null when the request succeeded, otherwise
 * [[codes...], message, errorCode, status, retryable, waitForRecovery] with errorCode an ErrorCodes
 * ordinal or null and status an HTTP status or null, and nothing follows it. A
 * TransactionCanceledException adds [reasonCodes...], [reasonMessages...] and the cancelled items
 * as one byte string. After a null header come the values:
 *
 *   Endpoints        [{ServiceEndpoint.Field: value}...]
 *   KeySchema        {name: "S" | "N" | "B"} in key order, the hash key first
 *   AttributeList    [names...]
 *   AttributeListId  id
 *   GetItem          {"Item": attributes, "ConsumedCapacity": capacity}
 *   Put/Update/DeleteItem  {"Attributes": attributes, "ConsumedCapacity": capacity}
 *   Query, Scan      {"Items": [item...], "Count": n, "ScannedCount": n, "LastEvaluatedKey": key,
 *                    "ConsumedCapacity": capacity}
 *   BatchGetItem     {table: [item...]}, then the unprocessed keys {table: [[key...], params]}
 *   BatchWriteItem   the unprocessed writes {table: [write...]}, then [capacity...] or null, then
 *                    the item collection metrics, null for tables without a local index
 *   TransactGetItems {"Responses": [attributes or null...], "ConsumedCapacity": [capacity...]}
 *   TransactWriteItems {"ConsumedCapacity": [capacity...]}
 *
 * A map entry is left out when it has no value. attributes: [attributeListId, values...] of the
 * item's non-key attributes (the caller holds the key); item: [key, attributeListId, values...].
 * When the request had a projection, either one is [values...] in projection order, with
 * undefined for a path the item does not have. ReturnValues ALL_OLD and ALL_NEW give all non-key
 * attributes, UPDATED_OLD and UPDATED_NEW the updated ones. capacity: a map keyed by
 * ConsumedCapacityField, sent when ReturnConsumedCapacity is TOTAL or INDEXES.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using PeterO.Cbor;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Reads each reply in the layout above into the SDK response. The sync and async forms share
    /// one core whose only awaits are the metadata cache lookups.
    /// </summary>
    internal static class ResponseDecoder
    {
        /// <summary>
        /// Passed to CBORObject.Read for the error header so that any map inside it keeps the order
        /// in which its keys arrived.
        /// </summary>
        private static readonly CBOREncodeOptions KeepKeyOrder = new CBOREncodeOptions("keepkeyorder=true");

        /// <summary>
        /// Reads the error header. An authentication error (codes x.23.31) invalidates the tube's
        /// authentication before the exception is thrown.
        /// </summary>
        public static void DecodeException(Stream stream, Action invalidateAuth)
        {
            // Reads exactly one CBOR item, the header, and leaves the stream just past it, so on
            // success the caller can read the values that follow from the same stream.
            var error = CBORObject.Read(stream, KeepKeyOrder);
            if (error.IsNull)
            {
                return;
            }
            // The first header element is an array of integer codes. For example, [4, 23, 31]
            // becomes the array {4, 23, 31}, which the next check matches.
            var codes = error[0].Values.Select(code => code.AsInt32()).ToArray();
            // The length test comes first so that a shorter code list such as [4, 23] cannot index
            // past its end. Only the second and third codes are compared, so any first code with
            // 23 and 31 after it matches.
            if (codes.Length >= 3 && codes[1] == 23 && codes[2] == 31)
            {
                // This runs before either throw, so authentication is already invalidated when the
                // exception reaches the caller.
                invalidateAuth();
            }
            var message = error[1].AsString();
            // An ordinal is turned into its ErrorCodes name. For an ordinal the enum does not
            // define, ToString gives the number itself as text, so the transaction check below
            // cannot match it.
            var errorCode = error[2].IsNull ? null : ((ErrorCodes)error[2].AsInt32()).ToString();
            // A null status becomes default(HttpStatusCode), which is 0, and is not left unset.
            var status = error[3].IsNull ? default(HttpStatusCode) : (HttpStatusCode)error[3].AsInt32();
            // Only this error code carries the three extra header elements. Every other error is
            // built from the first six elements alone.
            if (errorCode == ErrorCodes.TransactionCanceledException.ToString())
            {
                // Reason codes and messages pass through AsString, so a null entry in either array
                // becomes a null string and does not throw. The cancelled items stay as one
                // undecoded byte string.
                throw new DaxTransactionCanceledException(message, null, errorCode, status, codes, error[4].AsBoolean(), error[5].AsBoolean(),
                    error[6].Values.Select(AsString).ToArray(), error[7].Values.Select(AsString).ToArray(), error[8].GetByteString());
            }
            // Both exceptions take the same first seven arguments. The two booleans at header
            // positions 4 and 5 are the retryable and wait-for-recovery flags, in that order.
            throw new DaxServiceException(message, null, errorCode, status, codes, error[4].AsBoolean(), error[5].AsBoolean());
        }

        public static List<ServiceEndpoint> DecodeEndpoints(List<CBORObject> response)
        {
            // Each node is a map keyed by ServiceEndpoint.Field ordinals. Host name, zone and
            // address go through AsString or ?., so a missing or null entry gives null. Node id,
            // port, role and leader session id are read with no null check.
            return response[0].Values.Select(node => new ServiceEndpoint
            {
                NodeId = node[(int)ServiceEndpoint.Field.Node].AsInt64Value(),
                HostName = AsString(node[(int)ServiceEndpoint.Field.HostName]),
                Address = node[(int)ServiceEndpoint.Field.Address]?.GetByteString(),
                Port = node[(int)ServiceEndpoint.Field.Port].AsInt32(),
                HostRole = (ServiceEndpoint.Role)node[(int)ServiceEndpoint.Field.Role].AsInt32(),
                Zone = AsString(node[(int)ServiceEndpoint.Field.Zone]),
                LeaderSessionId = node[(int)ServiceEndpoint.Field.LeaderSessionId].AsInt64Value()
            }).ToList();
        }

        public static List<AttributeDefinition> DecodeKeySchema(List<CBORObject> response)
        {
            // Each map key becomes one definition, in the order the map yields its keys. DecodeKey
            // later treats the first of these as the hash key and the second as the range key, so
            // that order must be kept. The type letter is mapped with
            // ScalarAttributeType.FindValue.
            return response[0].Keys.Select(name => new AttributeDefinition
            {
                AttributeName = name.AsString(),
                AttributeType = ScalarAttributeType.FindValue(response[0][name].AsString())
            }).ToList();
        }

        public static List<string> DecodeAttributeList(List<CBORObject> response)
        {
            // The list index of a name is the position of its value in an attributes or item
            // array, counted after the attribute list id.
            return response[0].Values.Select(name => name.AsString()).ToList();
        }

        public static long DecodeAttributeListId(List<CBORObject> response)
        {
            // This id is the cache key that DecodeAttributesAsync later resolves back to the name
            // list.
            return response[0].AsInt64Value();
        }

        public static GetItemResponse DecodeGetItemResponse(GetItemRequest request, List<CBORObject> response, IMetadataCache<long, List<string>> attributeListCache)
        {
            // Passes true for sync and blocks on the task. GetAwaiter().GetResult() rethrows the
            // original exception rather than wrapping it in an AggregateException.
            return DecodeGetItemCoreAsync(request, response, attributeListCache, true).GetAwaiter().GetResult();
        }

        public static Task<GetItemResponse> DecodeGetItemResponseAsync(GetItemRequest request, List<CBORObject> response, IMetadataCache<long, List<string>> attributeListCache)
        {
            return DecodeGetItemCoreAsync(request, response, attributeListCache, false);
        }

        private static async Task<GetItemResponse> DecodeGetItemCoreAsync(GetItemRequest request, List<CBORObject> response, IMetadataCache<long, List<string>> attributeListCache, bool sync)
        {
            // An absent Item entry means the reply held no item. The response then has a null
            // Item, and the attribute list cache is not consulted.
            var item = response[0].GetOrDefault("Item", null);
            return new GetItemResponse
            {
                Item = item == null ? null : await DecodeAttributesAsync(item, request.Key, request.ProjectionExpression, request.ExpressionAttributeNames, attributeListCache, sync).ConfigureAwait(false),
                ConsumedCapacity = DecodeConsumedCapacity(response[0].GetOrDefault("ConsumedCapacity", null))
            };
        }

        public static PutItemResponse DecodePutItemResponse(PutItemRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache)
        {
            return DecodePutItemCoreAsync(request, response, keySchemaCache, attributeListCache, true).GetAwaiter().GetResult();
        }

        public static Task<PutItemResponse> DecodePutItemResponseAsync(PutItemRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache)
        {
            return DecodePutItemCoreAsync(request, response, keySchemaCache, attributeListCache, false);
        }

        private static async Task<PutItemResponse> DecodePutItemCoreAsync(PutItemRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache, bool sync)
        {
            // PutItem has no separate key in its request, so the key names are taken from the
            // table's cached key schema.
            var keyNames = (await RequestEncoder.GetAsync(keySchemaCache, request.TableName, sync).ConfigureAwait(false)).Select(attribute => attribute.AttributeName);
            // The key is rebuilt from the request's own item. For example, with key names [pk, sk]
            // and an item {pk, sk, color}, the key is {pk, sk}.
            var key = request.Item.Where(entry => keyNames.Contains(entry.Key)).ToDictionary(entry => entry.Key, entry => entry.Value);
            return new PutItemResponse
            {
                Attributes = await DecodeReturnedAttributesAsync(response[0], key, request.ReturnValues, attributeListCache, sync).ConfigureAwait(false),
                ConsumedCapacity = DecodeConsumedCapacity(response[0].GetOrDefault("ConsumedCapacity", null))
            };
        }

        public static UpdateItemResponse DecodeUpdateItemResponse(UpdateItemRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache)
        {
            // The key schema cache is not passed on, because UpdateItem's request already carries
            // the key in request.Key.
            return DecodeUpdateItemCoreAsync(request, response, attributeListCache, true).GetAwaiter().GetResult();
        }

        public static Task<UpdateItemResponse> DecodeUpdateItemResponseAsync(UpdateItemRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache)
        {
            return DecodeUpdateItemCoreAsync(request, response, attributeListCache, false);
        }

        private static async Task<UpdateItemResponse> DecodeUpdateItemCoreAsync(UpdateItemRequest request, List<CBORObject> response, IMetadataCache<long, List<string>> attributeListCache, bool sync)
        {
            return new UpdateItemResponse
            {
                Attributes = await DecodeReturnedAttributesAsync(response[0], request.Key, request.ReturnValues, attributeListCache, sync).ConfigureAwait(false),
                ConsumedCapacity = DecodeConsumedCapacity(response[0].GetOrDefault("ConsumedCapacity", null))
            };
        }

        public static DeleteItemResponse DecodeDeleteItemResponse(DeleteItemRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache)
        {
            // As with UpdateItem, request.Key supplies the key, so the key schema cache is not
            // passed on.
            return DecodeDeleteItemCoreAsync(request, response, attributeListCache, true).GetAwaiter().GetResult();
        }

        public static Task<DeleteItemResponse> DecodeDeleteItemResponseAsync(DeleteItemRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache)
        {
            return DecodeDeleteItemCoreAsync(request, response, attributeListCache, false);
        }

        private static async Task<DeleteItemResponse> DecodeDeleteItemCoreAsync(DeleteItemRequest request, List<CBORObject> response, IMetadataCache<long, List<string>> attributeListCache, bool sync)
        {
            return new DeleteItemResponse
            {
                Attributes = await DecodeReturnedAttributesAsync(response[0], request.Key, request.ReturnValues, attributeListCache, sync).ConfigureAwait(false),
                ConsumedCapacity = DecodeConsumedCapacity(response[0].GetOrDefault("ConsumedCapacity", null))
            };
        }

        public static QueryResponse DecodeQueryResponse(QueryRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache)
        {
            return DecodeQueryCoreAsync(request, response, keySchemaCache, attributeListCache, true).GetAwaiter().GetResult();
        }

        public static Task<QueryResponse> DecodeQueryResponseAsync(QueryRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache)
        {
            return DecodeQueryCoreAsync(request, response, keySchemaCache, attributeListCache, false);
        }

        private static async Task<QueryResponse> DecodeQueryCoreAsync(QueryRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache, bool sync)
        {
            // Query and Scan replies have the same shape, so both go through DecodePageAsync,
            // which returns the items and the LastEvaluatedKey as a pair.
            var page = await DecodePageAsync(request.TableName, request.ProjectionExpression, request.ExpressionAttributeNames, response[0], keySchemaCache, attributeListCache, sync).ConfigureAwait(false);
            return new QueryResponse
            {
                Items = page.Item1,
                Count = response[0].GetOrDefault("Count", null)?.AsInt32(),
                ScannedCount = response[0].GetOrDefault("ScannedCount", null)?.AsInt32(),
                LastEvaluatedKey = page.Item2,
                ConsumedCapacity = DecodeConsumedCapacity(response[0].GetOrDefault("ConsumedCapacity", null))
            };
        }

        public static ScanResponse DecodeScanResponse(ScanRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache)
        {
            return DecodeScanCoreAsync(request, response, keySchemaCache, attributeListCache, true).GetAwaiter().GetResult();
        }

        public static Task<ScanResponse> DecodeScanResponseAsync(ScanRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache)
        {
            return DecodeScanCoreAsync(request, response, keySchemaCache, attributeListCache, false);
        }

        private static async Task<ScanResponse> DecodeScanCoreAsync(ScanRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache, bool sync)
        {
            // This is the same page decoding as Query, with the Scan request's table, projection
            // and names.
            var page = await DecodePageAsync(request.TableName, request.ProjectionExpression, request.ExpressionAttributeNames, response[0], keySchemaCache, attributeListCache, sync).ConfigureAwait(false);
            return new ScanResponse
            {
                Items = page.Item1,
                Count = response[0].GetOrDefault("Count", null)?.AsInt32(),
                ScannedCount = response[0].GetOrDefault("ScannedCount", null)?.AsInt32(),
                LastEvaluatedKey = page.Item2,
                ConsumedCapacity = DecodeConsumedCapacity(response[0].GetOrDefault("ConsumedCapacity", null))
            };
        }

        public static BatchGetItemResponse DecodeBatchGetItemResponse(BatchGetItemRequest request, List<CBORObject> response, IMetadataCache<long, List<string>> attributeListCache, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return DecodeBatchGetItemCoreAsync(request, response, attributeListCache, keySchemaCache, true).GetAwaiter().GetResult();
        }

        public static Task<BatchGetItemResponse> DecodeBatchGetItemResponseAsync(BatchGetItemRequest request, List<CBORObject> response, IMetadataCache<long, List<string>> attributeListCache, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return DecodeBatchGetItemCoreAsync(request, response, attributeListCache, keySchemaCache, false);
        }

        private static async Task<BatchGetItemResponse> DecodeBatchGetItemCoreAsync(BatchGetItemRequest request, List<CBORObject> response, IMetadataCache<long, List<string>> attributeListCache, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, bool sync)
        {
            var result = new BatchGetItemResponse
            {
                Responses = new Dictionary<string, List<Dictionary<string, AttributeValue>>>(),
                UnprocessedKeys = new Dictionary<string, KeysAndAttributes>()
            };
            // Each table in the first reply value maps to a list of full items. Every table named
            // there must also appear in request.RequestItems, or the lookup below fails.
            foreach (var table in response[0].Keys)
            {
                var name = table.AsString();
                var items = new List<Dictionary<string, AttributeValue>>();
                foreach (var item in response[0][table].Values)
                {
                    // Each table's own projection and names from the request decide whether an
                    // item is read as projected values or as [key, attributeListId, values...].
                    items.Add(await DecodeItemAsync(name, item, request.RequestItems[name].ProjectionExpression, request.RequestItems[name].ExpressionAttributeNames, keySchemaCache, attributeListCache, sync).ConfigureAwait(false));
                }
                // A table that appears in the reply with an empty list still gets an entry holding
                // an empty list.
                result.Responses[name] = items;
            }
            // The second reply value holds the unprocessed keys. Each table's entry is [[key
            // bytes...], params], and only the key list at index 0 is read.
            foreach (var table in response[1].Keys)
            {
                var name = table.AsString();
                // The key schema is needed to split each key's bytes into the hash value and the
                // range value.
                var keySchema = await RequestEncoder.GetAsync(keySchemaCache, name, sync).ConfigureAwait(false);
                var requested = request.RequestItems[name];
                result.UnprocessedKeys[name] = new KeysAndAttributes
                {
                    Keys = response[1][table][0].Values.Select(key => DecodeKey(key.GetByteString(), keySchema)).ToList(),
                    ProjectionExpression = requested.ProjectionExpression,
                    ExpressionAttributeNames = requested.ExpressionAttributeNames,
                    ConsistentRead = requested.ConsistentRead
                };
            }
            return result;
        }

        public static BatchWriteItemResponse DecodeBatchWriteItemResponse(BatchWriteItemRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache)
        {
            // The request is not passed on. Table names come from the reply itself, and
            // unprocessed puts are always decoded as full items.
            return DecodeBatchWriteItemCoreAsync(response, keySchemaCache, attributeListCache, true).GetAwaiter().GetResult();
        }

        public static Task<BatchWriteItemResponse> DecodeBatchWriteItemResponseAsync(BatchWriteItemRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache)
        {
            return DecodeBatchWriteItemCoreAsync(response, keySchemaCache, attributeListCache, false);
        }

        /// <summary>
        /// The third value, item collection metrics, is not read: it is null for tables without a
        /// local index.
        /// </summary>
        private static async Task<BatchWriteItemResponse> DecodeBatchWriteItemCoreAsync(List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache, bool sync)
        {
            var result = new BatchWriteItemResponse
            {
                UnprocessedItems = new Dictionary<string, List<WriteRequest>>(),
                ConsumedCapacity = DecodeConsumedCapacities(response[1])
            };
            foreach (var table in response[0].Keys)
            {
                var name = table.AsString();
                // The schema is fetched once per table, before its writes are read, and is used
                // for any delete keys.
                var keySchema = await RequestEncoder.GetAsync(keySchemaCache, name, sync).ConfigureAwait(false);
                var writes = new List<WriteRequest>();
                foreach (var write in response[0][table].Values)
                {
                    // Each write is [kind, payload]. The kind "put" makes the payload a full item,
                    // decoded with no projection. Any other kind is treated as a delete, whose
                    // payload is the key's encoded bytes.
                    writes.Add(write[0].AsString() == "put"
                        ? new WriteRequest { PutRequest = new PutRequest { Item = await DecodeItemAsync(name, write[1], null, null, keySchemaCache, attributeListCache, sync).ConfigureAwait(false) } }
                        : new WriteRequest { DeleteRequest = new DeleteRequest { Key = DecodeKey(write[1].GetByteString(), keySchema) } });
                }
                // The order of the writes within each table follows the reply's array.
                result.UnprocessedItems[name] = writes;
            }
            return result;
        }

        public static TransactGetItemsResponse DecodeTransactGetItemsResponse(TransactGetItemsRequest request, List<CBORObject> response, IMetadataCache<long, List<string>> attributeListCache)
        {
            return DecodeTransactGetItemsCoreAsync(request, response, attributeListCache, true).GetAwaiter().GetResult();
        }

        public static Task<TransactGetItemsResponse> DecodeTransactGetItemsResponseAsync(TransactGetItemsRequest request, List<CBORObject> response, IMetadataCache<long, List<string>> attributeListCache)
        {
            return DecodeTransactGetItemsCoreAsync(request, response, attributeListCache, false);
        }

        private static async Task<TransactGetItemsResponse> DecodeTransactGetItemsCoreAsync(TransactGetItemsRequest request, List<CBORObject> response, IMetadataCache<long, List<string>> attributeListCache, bool sync)
        {
            var items = new List<ItemResponse>();
            // Responses is read with the indexer, not GetOrDefault, so it must be present. Each
            // element is either attributes or CBOR null.
            var found = response[0]["Responses"];
            for (var i = 0; i < found.Count; i++)
            {
                // The reply is matched to the request by position: element i belongs to
                // TransactItems[i], whose Get supplies the key, projection and names for that
                // element.
                var get = request.TransactItems[i].Get;
                items.Add(new ItemResponse
                {
                    Item = found[i].IsNull ? null : await DecodeAttributesAsync(found[i], get.Key, get.ProjectionExpression, get.ExpressionAttributeNames, attributeListCache, sync).ConfigureAwait(false)
                });
            }
            return new TransactGetItemsResponse
            {
                Responses = items,
                ConsumedCapacity = DecodeConsumedCapacities(response[0].GetOrDefault("ConsumedCapacity", null))
            };
        }

        public static TransactWriteItemsResponse DecodeTransactWriteItemsResponse(TransactWriteItemsRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            // Only consumed capacity is read. There are no item values to decode and no cache
            // lookups, so nothing here awaits.
            return new TransactWriteItemsResponse
            {
                ConsumedCapacity = DecodeConsumedCapacities(response[0].GetOrDefault("ConsumedCapacity", null))
            };
        }

        public static Task<TransactWriteItemsResponse> DecodeTransactWriteItemsResponseAsync(TransactWriteItemsRequest request, List<CBORObject> response, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            // The async form wraps the sync result with Task.FromResult, because there is no cache
            // lookup to await.
            return Task.FromResult(DecodeTransactWriteItemsResponse(request, response, keySchemaCache));
        }

        /// <summary>
        /// S, B, BOOL, NULL, L and M by CBOR type, N from any CBOR number, sets by their tags.
        /// </summary>
        internal static AttributeValue DecodeValue(CBORObject value)
        {
            // The set tags are checked before the CBOR type because a tagged set is itself an
            // array. Without these checks first, a set would fall through to the Array case and
            // come back as L.
            if (value.HasMostOuterTag((int)DaxCborTypes.TAG_DDB_STRING_SET))
            {
                return new AttributeValue { SS = value.Values.Select(element => element.AsString()).ToList() };
            }
            if (value.HasMostOuterTag((int)DaxCborTypes.TAG_DDB_NUMBER_SET))
            {
                // Each element goes through AsNumberString, so set members use the same decimal
                // text as a single N value.
                return new AttributeValue { NS = value.Values.Select(AsNumberString).ToList() };
            }
            if (value.HasMostOuterTag((int)DaxCborTypes.TAG_DDB_BINARY_SET))
            {
                // Each byte string gets its own MemoryStream over that element's bytes.
                return new AttributeValue { BS = value.Values.Select(element => new MemoryStream(element.GetByteString())).ToList() };
            }
            // This is checked before the switch, so every value the library treats as a number
            // becomes N, whatever its CBOR encoding.
            if (value.IsNumber)
            {
                return new AttributeValue { N = AsNumberString(value) };
            }
            switch (value.Type)
            {
                case CBORType.TextString:
                    return new AttributeValue { S = value.AsString() };
                case CBORType.ByteString:
                    return new AttributeValue { B = new MemoryStream(value.GetByteString()) };
                case CBORType.Boolean:
                    return new AttributeValue { BOOL = value.AsBoolean() };
                case CBORType.Array:
                    // Nested lists are decoded recursively, so list elements keep the full
                    // mapping, including sets and numbers.
                    return new AttributeValue { L = value.Values.Select(DecodeValue).ToList() };
                case CBORType.Map:
                    // Map keys are read as text and each value is decoded recursively. A non-text
                    // key would fail in AsString.
                    return new AttributeValue { M = value.Keys.ToDictionary(name => name.AsString(), name => DecodeValue(value[name])) };
                default:
                    // CBOR null, undefined and any other remaining type all become NULL = true.
                    return new AttributeValue { NULL = true };
            }
        }

        /// <summary>
        /// The inverse of RequestEncoder.EncodeKey: the hash value as CBOR, then the range value
        /// from the rest of the bytes.
        /// </summary>
        internal static Dictionary<string, AttributeValue> DecodeKey(byte[] key, List<AttributeDefinition> keySchema)
        {
            using (var stream = new MemoryStream(key))
            {
                // CBORObject.Read consumes only the first CBOR item, the hash value, and leaves
                // stream.Position at the first byte of the range value. keySchema[0] must
                // therefore be the hash key.
                var result = new Dictionary<string, AttributeValue> { { keySchema[0].AttributeName, DecodeValue(CBORObject.Read(stream)) } };
                // With a hash-only schema, any bytes after the hash value are not read.
                if (keySchema.Count > 1)
                {
                    // The range value is every remaining byte. For a 10-byte key whose hash value
                    // takes 4 bytes, the range is the last 6 bytes.
                    var range = new byte[key.Length - stream.Position];
                    Array.Copy(key, stream.Position, range, 0, range.Length);
                    var type = keySchema[1].AttributeType.Value;
                    // The range value has no CBOR framing, so its schema type picks the decoding:
                    // N through LexDecimal, S as UTF-8 text, and anything else as raw binary.
                    result[keySchema[1].AttributeName] = type == "N" ? new AttributeValue { N = LexDecimal.DecodeToString(range) }
                        : type == "S" ? new AttributeValue { S = Encoding.UTF8.GetString(range) }
                        : new AttributeValue { B = new MemoryStream(range) };
                }
                return result;
            }
        }

        /// <summary>
        /// Items and LastEvaluatedKey of a Query or Scan page.
        /// </summary>
        private static async Task<Tuple<List<Dictionary<string, AttributeValue>>, Dictionary<string, AttributeValue>>> DecodePageAsync(string tableName, string projection, Dictionary<string, string> names,
            CBORObject page, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache, bool sync)
        {
            var items = new List<Dictionary<string, AttributeValue>>();
            // A missing Items entry is read as an empty array, so the result holds an empty list
            // rather than null.
            foreach (var item in page.GetOrDefault("Items", CBORObject.NewArray()).Values)
            {
                items.Add(await DecodeItemAsync(tableName, item, projection, names, keySchemaCache, attributeListCache, sync).ConfigureAwait(false));
            }
            // LastEvaluatedKey is a byte string in the same form as DecodeKey's input. The key
            // schema is fetched only when this entry is present.
            var lastKey = page.GetOrDefault("LastEvaluatedKey", null);
            return Tuple.Create(items, lastKey == null ? null
                : DecodeKey(lastKey.GetByteString(), await RequestEncoder.GetAsync(keySchemaCache, tableName, sync).ConfigureAwait(false)));
        }

        /// <summary>
        /// An item: projected values, or [key, attributeListId, values...].
        /// </summary>
        private static async Task<Dictionary<string, AttributeValue>> DecodeItemAsync(string tableName, CBORObject item, string projection, Dictionary<string, string> names,
            IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<long, List<string>> attributeListCache, bool sync)
        {
            // A projected item has no key element or attribute list id. It is read purely by
            // position against the projection, and no key schema is fetched.
            if (projection != null)
            {
                return DecodeProjection(item, projection, names);
            }
            // The first element is the item's encoded key, split with the table's cached schema.
            var key = DecodeKey(item[0].GetByteString(), await RequestEncoder.GetAsync(keySchemaCache, tableName, sync).ConfigureAwait(false));
            // The remaining elements are copied into a new array so that the attribute list id
            // sits at index 0, as DecodeAttributesAsync expects. For example, [keyBytes, 7, "a",
            // 5] becomes [7, "a", 5].
            var rest = CBORObject.NewArray();
            for (var i = 1; i < item.Count; i++)
            {
                rest.Add(item[i]);
            }
            return await DecodeAttributesAsync(rest, key, null, null, attributeListCache, sync).ConfigureAwait(false);
        }

        /// <summary>
        /// Attributes of an item whose key the caller holds: projected values, or the key together
        /// with [attributeListId, values...].
        /// </summary>
        private static async Task<Dictionary<string, AttributeValue>> DecodeAttributesAsync(CBORObject attributes, Dictionary<string, AttributeValue> key, string projection, Dictionary<string, string> names,
            IMetadataCache<long, List<string>> attributeListCache, bool sync)
        {
            // In the projection case the key passed in is not added. Only paths named in the
            // projection appear in the result.
            if (projection != null)
            {
                return DecodeProjection(attributes, projection, names);
            }
            // The id at index 0 is resolved through the attribute list cache to the ordered names
            // of the non-key attributes.
            var attributeNames = await RequestEncoder.GetAsync(attributeListCache, attributes[0].AsInt64Value(), sync).ConfigureAwait(false);
            // When a key is passed in, it is copied into a new dictionary, so the caller's key
            // dictionary is not changed. A null key starts an empty result.
            var result = key == null ? new Dictionary<string, AttributeValue>() : new Dictionary<string, AttributeValue>(key);
            for (var i = 0; i < attributeNames.Count; i++)
            {
                // Value i+1 belongs to name i, because index 0 is the id. For example, names
                // [color, size] with [7, "red", 3] give color=S "red" and size=N "3". The loop
                // reads as many values as there are names.
                result[attributeNames[i]] = DecodeValue(attributes[i + 1]);
            }
            return result;
        }

        /// <summary>
        /// ALL_OLD and ALL_NEW hold the whole item, so the key is added back; UPDATED_OLD and
        /// UPDATED_NEW hold only the updated attributes.
        /// </summary>
        private static Task<Dictionary<string, AttributeValue>> DecodeReturnedAttributesAsync(CBORObject response, Dictionary<string, AttributeValue> key, ReturnValue returnValues,
            IMetadataCache<long, List<string>> attributeListCache, bool sync)
        {
            // An absent Attributes entry gives a null result, as when ReturnValues asked for
            // nothing. The attribute list cache is then not consulted.
            var attributes = response.GetOrDefault("Attributes", null);
            if (attributes == null)
            {
                return Task.FromResult<Dictionary<string, AttributeValue>>(null);
            }
            // The UPDATED_ forms return only the changed attributes, so the key is left out for
            // them by passing null.
            var wholeItem = returnValues == ReturnValue.ALL_OLD || returnValues == ReturnValue.ALL_NEW;
            // A null projection is always passed, so returned attributes are always read as
            // [attributeListId, values...].
            return DecodeAttributesAsync(attributes, wholeItem ? key : null, null, null, attributeListCache, sync);
        }

        /// <summary>
        /// Rebuilds nested attributes from values given in the order of the projection's paths.
        /// </summary>
        private static Dictionary<string, AttributeValue> DecodeProjection(CBORObject values, string projection, Dictionary<string, string> names)
        {
            // ItemBuilder gathers the values, and ToMap then produces the nested attribute map.
            var builder = ItemBuilder.Create();
            // The projection is split on commas. The i-th path is paired with the i-th reply
            // value, so the reply's values must follow the projection's written order.
            var paths = projection.Split(',');
            for (var i = 0; i < paths.Length; i++)
            {
                // An undefined value marks a path that the item does not have. Skipping it keeps
                // that path out of the result instead of adding it as NULL.
                if (!values[i].IsUndefined)
                {
                    // Each path is trimmed of spaces around the comma and passed, together with
                    // the expression attribute names, to DocumentPath.From.
                    builder.Add(DocumentPath.From(paths[i].Trim(), names), DecodeValue(values[i]));
                }
            }
            return builder.ToMap();
        }

        private static List<ConsumedCapacity> DecodeConsumedCapacities(CBORObject capacities)
        {
            // Both an absent entry (C# null) and CBOR null give a null list. Otherwise each map is
            // decoded in reply order.
            return capacities == null || capacities.IsNull ? null : capacities.Values.Select(DecodeConsumedCapacity).ToList();
        }

        private static ConsumedCapacity DecodeConsumedCapacity(CBORObject capacity)
        {
            // An absent map gives a null ConsumedCapacity. The reply sends one only when
            // ReturnConsumedCapacity asked for it.
            if (capacity == null)
            {
                return null;
            }
            var result = new ConsumedCapacity();
            foreach (var field in capacity.Keys)
            {
                var value = capacity[field];
                // Map keys are ConsumedCapacityField ordinals. Keys that match none of the four
                // cases below leave the result unchanged.
                switch ((ConsumedCapacityField)field.AsInt32())
                {
                    case ConsumedCapacityField.CapacityUnits:
                        // AsDoubleValue reads the number as a double, whether it was sent as an
                        // integer or a float.
                        result.CapacityUnits = value.AsDoubleValue();
                        break;
                    case ConsumedCapacityField.ReadCapacityUnits:
                        result.ReadCapacityUnits = value.AsDoubleValue();
                        break;
                    case ConsumedCapacityField.WriteCapacityUnits:
                        result.WriteCapacityUnits = value.AsDoubleValue();
                        break;
                    case ConsumedCapacityField.TableName:
                        result.TableName = value.AsString();
                        break;
                }
            }
            return result;
        }

        private static string AsNumberString(CBORObject number)
        {
            // The number goes through EDecimal, so an integer such as 42 becomes "42" with no
            // float rounding.
            return number.AsNumber().ToEDecimal().ToString();
        }

        private static string AsString(CBORObject value)
        {
            // A missing entry and CBOR null both give null, so optional strings such as host name,
            // zone and reason messages do not throw.
            return value == null || value.IsNull ? null : value.AsString();
        }
    }
}
