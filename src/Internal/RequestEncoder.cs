/*
 * Request layout, shared with the stand-in cluster in stubs/. Each request is one CBOR array
 * [method, arguments...]; the Auth request [0, accessKeyId, region, userAgent] written by
 * SocketTubePool gets no reply. Every other request gets a reply of one error header (null, or
 * the error array that ResponseDecoder.DecodeException reads) followed by its values.
 *
 *   1  Endpoints                []
 *   2  KeySchema                [table]
 *   3  AttributeList            [attributeListId]
 *   4  AttributeListId          [[names...]]
 *   5  GetItem                  [table, key, params]
 *   6  PutItem                  [table, item, params]
 *   7  UpdateItem               [table, key, params]
 *   8  DeleteItem               [table, key, params]
 *   9  Query                    [table, params]
 *   10 Scan                     [table, params]
 *   11 BatchGetItem             [{table: [[key...], params]}, params]
 *   12 BatchWriteItem           [{table: [write...]}, params]; write = ["put", item] | ["delete", key]
 *   13 TransactGetItems         [[[table, key, params]...], params]
 *   14 TransactWriteItems       [[action...], params]; action = ["put", table, item, params]
 *                               | ["update", table, key, params] | ["delete", table, key, params]
 *                               | ["check", table, key, params]
 *
 * key: a byte string, the table's hash key value as CBOR followed by the range key, if the table
 * has one, as raw bytes: UTF-8 for S, LexDecimal for N, the bytes themselves for B, so that keys
 * of one hash value sort by their bytes. item: [key, attributeListId, values...], the values of
 * the non-key attributes in the order of the attribute list (names sorted ordinally; id 1 is the
 * empty list). Values: S text, N integer or decimal (CborEncoder.EncodeStringNumber), B bytes,
 * SS/NS/BS tagged 3321/3322/3323 arrays, L array, M map, BOOL, NULL null.
 *
 * params: a map keyed by DataRequestParam. Expressions are sent parsed, with their names and
 * values substituted: a projection is [path...]; a condition, filter or key condition is a node;
 * an update is [["SET", path, node] | ["REMOVE", path] | ["ADD", path, node] | ["DELETE", path, node]...].
 * A node is ["path", name or 3324-tagged index...], ["value", value], [comparator, a, b] with
 * comparator one of = <> < <= > >=, ["and", a, b], ["or", a, b], ["not", a],
 * ["between", a, low, high], ["in", a, b...], ["+", a, b], ["-", a, b] or [function, args...].
 * ConsistentRead, ScanIndexForward are booleans, Limit, Segment, TotalSegments integers,
 * ExclusiveStartKey a key, and ReturnValues, ReturnConsumedCapacity, ReturnItemCollectionMetrics,
 * Select, IndexName and ClientRequestToken strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Amazon.DynamoDBv2.Model;
using PeterO.Cbor;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Writes each request in the layout above. The sync and async forms share one core whose
    /// only awaits are the metadata cache lookups; with sync set they complete at once.
    /// </summary>
    internal static class RequestEncoder
    {
        /// <summary>
        /// The method numbers are the first element of every request array and are all the receiver
        /// uses to tell requests apart, so each constant must stay equal to its row in the table
        /// above; changing or reusing one makes that request be read as a different method.
        /// </summary>
        private const int EndpointsMethod = 1;
        private const int KeySchemaMethod = 2;
        private const int AttributeListMethod = 3;
        private const int AttributeListIdMethod = 4;
        private const int GetItemMethod = 5;
        private const int PutItemMethod = 6;
        private const int UpdateItemMethod = 7;
        private const int DeleteItemMethod = 8;
        private const int QueryMethod = 9;
        private const int ScanMethod = 10;
        private const int BatchGetItemMethod = 11;
        private const int BatchWriteItemMethod = 12;
        private const int TransactGetItemsMethod = 13;
        private const int TransactWriteItemsMethod = 14;

        /// <summary>
        /// Writes a request with no arguments, which encodes as the one-element array [1].
        /// </summary>
        public static void EncodeEndpoints(Stream stream)
        {
            // Request builds the array in memory, and WriteTo serializes it to the stream as one
            // CBOR item only at the end.
            Request(EndpointsMethod).WriteTo(stream);
        }

        /// <summary>
        /// Writes the key schema request, whose only argument is the table name as CBOR text.
        /// </summary>
        public static void EncodeKeySchemaRequest(string tableName, Stream stream)
        {
            Request(KeySchemaMethod).Add(tableName).WriteTo(stream);
        }

        /// <summary>
        /// Writes the AttributeList request (method 3), whose single argument is a list id written
        /// as a CBOR integer, even though this method's name says Id.
        /// </summary>
        public static void EncodeAttributeIdRequest(long id, Stream stream)
        {
            Request(AttributeListMethod).Add(id).WriteTo(stream);
        }

        /// <summary>
        /// Writes the AttributeListId request (method 4). The names are written in the order the
        /// caller gives them; nothing here sorts them, whereas EncodeItemAsync sorts its name lists
        /// ordinally before using them.
        /// </summary>
        public static void EncodeAttributeNamesRequest(List<string> attributeNames, Stream stream)
        {
            // FromObject turns the list into a nested CBOR array of text, giving [4, [names...]].
            Request(AttributeListIdMethod).Add(CBORObject.FromObject(attributeNames)).WriteTo(stream);
        }

        /// <summary>
        /// Passes sync = true, so every cache lookup in the core returns an already completed task
        /// and the core finishes before returning. GetResult then hands back the value without
        /// blocking, and it rethrows a ClientValidationException as itself rather than wrapped in
        /// an AggregateException.
        /// </summary>
        public static GetItemRequest EncodeGetItemRequest(GetItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeGetItemCoreAsync(request, stream, keySchemaCache, true).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Passes sync = false, so cache lookups go through the cache's own GetAsync and may still
        /// be pending when this returns.
        /// </summary>
        public static Task<GetItemRequest> EncodeGetItemRequestAsync(GetItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeGetItemCoreAsync(request, stream, keySchemaCache, false);
        }

        /// <summary>
        /// The same pattern is used by every Encode...CoreAsync below. The key, item and parameters
        /// are all built in memory, and WriteTo is the last step, so a validation or expression
        /// error leaves nothing on the stream.
        /// </summary>
        private static async Task<GetItemRequest> EncodeGetItemCoreAsync(GetItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, bool sync)
        {
            // The key schema for the table is needed before the key can be encoded, because
            // EncodeKey reads the attribute names, types and hash/range order from it.
            var key = EncodeKey(request.Key, await GetAsync(keySchemaCache, request.TableName, sync).ConfigureAwait(false));
            var parameters = CBORObject.NewMap();
            // A projection takes no value placeholders, so it is encoded with a null values
            // dictionary; only the names are substituted.
            AddExpression(parameters, DataRequestParam.ProjectionExpression, ExpressionType.Projection, request.ProjectionExpression, request.ExpressionAttributeNames, null);
            // ConsistentRead is a nullable bool, and Add omits it when unset, so an absent option
            // is left out of the map rather than sent as CBOR null.
            Add(parameters, DataRequestParam.ConsistentRead, request.ConsistentRead);
            // ?.Value takes the string of the SDK constant; an unset property gives null and no
            // entry.
            Add(parameters, DataRequestParam.ReturnConsumedCapacity, request.ReturnConsumedCapacity?.Value);
            // The resulting array is [5, table, key, params], and the key byte[] is written as a
            // CBOR byte string.
            Request(GetItemMethod).Add(request.TableName).Add(key).Add(parameters).WriteTo(stream);
            // The same request object passed in is returned; nothing in it is modified here.
            return request;
        }

        public static PutItemRequest EncodePutItemRequest(PutItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<StringListKey, long> attributeListIdCache)
        {
            return EncodePutItemCoreAsync(request, stream, keySchemaCache, attributeListIdCache, true).GetAwaiter().GetResult();
        }

        public static Task<PutItemRequest> EncodePutItemRequestAsync(PutItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<StringListKey, long> attributeListIdCache)
        {
            return EncodePutItemCoreAsync(request, stream, keySchemaCache, attributeListIdCache, false);
        }

        /// <summary>
        /// EncodeItemAsync performs both lookups, the key schema and the attribute list id, and
        /// splits the item into key bytes and ordered non-key values.
        /// </summary>
        private static async Task<PutItemRequest> EncodePutItemCoreAsync(PutItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<StringListKey, long> attributeListIdCache, bool sync)
        {
            var item = await EncodeItemAsync(request.TableName, request.Item, keySchemaCache, attributeListIdCache, sync).ConfigureAwait(false);
            // The condition, ReturnValues, ReturnConsumedCapacity and ReturnItemCollectionMetrics
            // go into one map, and each is left out when null.
            var parameters = WriteParameters(request.ConditionExpression, request.ExpressionAttributeNames, request.ExpressionAttributeValues,
                request.ReturnValues?.Value, request.ReturnConsumedCapacity?.Value, request.ReturnItemCollectionMetrics?.Value);
            Request(PutItemMethod).Add(request.TableName).Add(item).Add(parameters).WriteTo(stream);
            return request;
        }

        public static UpdateItemRequest EncodeUpdateItemRequest(UpdateItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeUpdateItemCoreAsync(request, stream, keySchemaCache, true).GetAwaiter().GetResult();
        }

        public static Task<UpdateItemRequest> EncodeUpdateItemRequestAsync(UpdateItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeUpdateItemCoreAsync(request, stream, keySchemaCache, false);
        }

        /// <summary>
        /// The update map holds the condition and return options from WriteParameters plus the
        /// parsed update expression, and both expressions share one names and values dictionary.
        /// </summary>
        private static async Task<UpdateItemRequest> EncodeUpdateItemCoreAsync(UpdateItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, bool sync)
        {
            var key = EncodeKey(request.Key, await GetAsync(keySchemaCache, request.TableName, sync).ConfigureAwait(false));
            var parameters = WriteParameters(request.ConditionExpression, request.ExpressionAttributeNames, request.ExpressionAttributeValues,
                request.ReturnValues?.Value, request.ReturnConsumedCapacity?.Value, request.ReturnItemCollectionMetrics?.Value);
            // This is added after WriteParameters, into the same map, under a key that
            // WriteParameters never sets.
            AddExpression(parameters, DataRequestParam.UpdateExpression, ExpressionType.Update, request.UpdateExpression, request.ExpressionAttributeNames, request.ExpressionAttributeValues);
            Request(UpdateItemMethod).Add(request.TableName).Add(key).Add(parameters).WriteTo(stream);
            return request;
        }

        public static DeleteItemRequest EncodeDeleteItemRequest(DeleteItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeDeleteItemCoreAsync(request, stream, keySchemaCache, true).GetAwaiter().GetResult();
        }

        public static Task<DeleteItemRequest> EncodeDeleteItemRequestAsync(DeleteItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeDeleteItemCoreAsync(request, stream, keySchemaCache, false);
        }

        /// <summary>
        /// The delete layout matches the update layout except that no update expression is sent.
        /// </summary>
        private static async Task<DeleteItemRequest> EncodeDeleteItemCoreAsync(DeleteItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, bool sync)
        {
            var key = EncodeKey(request.Key, await GetAsync(keySchemaCache, request.TableName, sync).ConfigureAwait(false));
            var parameters = WriteParameters(request.ConditionExpression, request.ExpressionAttributeNames, request.ExpressionAttributeValues,
                request.ReturnValues?.Value, request.ReturnConsumedCapacity?.Value, request.ReturnItemCollectionMetrics?.Value);
            Request(DeleteItemMethod).Add(request.TableName).Add(key).Add(parameters).WriteTo(stream);
            return request;
        }

        public static QueryRequest EncodeQueryRequest(QueryRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeQueryCoreAsync(request, stream, keySchemaCache, true).GetAwaiter().GetResult();
        }

        public static Task<QueryRequest> EncodeQueryRequestAsync(QueryRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeQueryCoreAsync(request, stream, keySchemaCache, false);
        }

        /// <summary>
        /// Query sends no key argument. The hash value and any range condition travel inside the
        /// parsed key condition, giving [9, table, params].
        /// </summary>
        private static async Task<QueryRequest> EncodeQueryCoreAsync(QueryRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, bool sync)
        {
            // Shared Query/Scan parameters are encoded here. The key schema is fetched only when
            // ExclusiveStartKey is set.
            var parameters = await ReadParametersAsync(request.TableName, request.ProjectionExpression, request.FilterExpression, request.ExpressionAttributeNames, request.ExpressionAttributeValues,
                request.ExclusiveStartKey, request.Limit, request.ConsistentRead, request.IndexName, request.Select?.Value, request.ReturnConsumedCapacity?.Value, keySchemaCache, sync).ConfigureAwait(false);
            AddExpression(parameters, DataRequestParam.KeyConditionExpression, ExpressionType.KeyCondition, request.KeyConditionExpression, request.ExpressionAttributeNames, request.ExpressionAttributeValues);
            // ScanIndexForward is only written when set, and it is a CBOR boolean.
            Add(parameters, DataRequestParam.ScanIndexForward, request.ScanIndexForward);
            Request(QueryMethod).Add(request.TableName).Add(parameters).WriteTo(stream);
            return request;
        }

        public static ScanRequest EncodeScanRequest(ScanRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeScanCoreAsync(request, stream, keySchemaCache, true).GetAwaiter().GetResult();
        }

        public static Task<ScanRequest> EncodeScanRequestAsync(ScanRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeScanCoreAsync(request, stream, keySchemaCache, false);
        }

        /// <summary>
        /// The Scan layout is [10, table, params], where params is the shared read map plus the two
        /// segment integers.
        /// </summary>
        private static async Task<ScanRequest> EncodeScanCoreAsync(ScanRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, bool sync)
        {
            var parameters = await ReadParametersAsync(request.TableName, request.ProjectionExpression, request.FilterExpression, request.ExpressionAttributeNames, request.ExpressionAttributeValues,
                request.ExclusiveStartKey, request.Limit, request.ConsistentRead, request.IndexName, request.Select?.Value, request.ReturnConsumedCapacity?.Value, keySchemaCache, sync).ConfigureAwait(false);
            // Segment and TotalSegments are nullable ints, each omitted when unset, so a scan
            // without them carries neither entry.
            Add(parameters, DataRequestParam.Segment, request.Segment);
            Add(parameters, DataRequestParam.TotalSegments, request.TotalSegments);
            Request(ScanMethod).Add(request.TableName).Add(parameters).WriteTo(stream);
            return request;
        }

        public static BatchGetItemRequest EncodeBatchGetItemRequest(BatchGetItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeBatchGetItemCoreAsync(request, stream, keySchemaCache, true).GetAwaiter().GetResult();
        }

        public static Task<BatchGetItemRequest> EncodeBatchGetItemRequestAsync(BatchGetItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeBatchGetItemCoreAsync(request, stream, keySchemaCache, false);
        }

        /// <summary>
        /// The result maps each table name to [[key...], params]. An empty RequestItems gives an
        /// empty map, and the request is still written.
        /// </summary>
        private static async Task<BatchGetItemRequest> EncodeBatchGetItemCoreAsync(BatchGetItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, bool sync)
        {
            var tables = CBORObject.NewMap();
            foreach (var entry in request.RequestItems)
            {
                // The schema is fetched once per table and reused for every key of that table.
                var schema = await GetAsync(keySchemaCache, entry.Key, sync).ConfigureAwait(false);
                var keys = CBORObject.NewArray();
                foreach (var key in entry.Value.Keys)
                {
                    keys.Add(EncodeKey(key, schema));
                }
                // ConsistentRead and the projection are per table; ReturnConsumedCapacity is per
                // request and goes in the outer map.
                var parameters = CBORObject.NewMap();
                AddExpression(parameters, DataRequestParam.ProjectionExpression, ExpressionType.Projection, entry.Value.ProjectionExpression, entry.Value.ExpressionAttributeNames, null);
                Add(parameters, DataRequestParam.ConsistentRead, entry.Value.ConsistentRead);
                tables.Add(entry.Key, CBORObject.NewArray().Add(keys).Add(parameters));
            }
            var requestParameters = CBORObject.NewMap();
            Add(requestParameters, DataRequestParam.ReturnConsumedCapacity, request.ReturnConsumedCapacity?.Value);
            Request(BatchGetItemMethod).Add(tables).Add(requestParameters).WriteTo(stream);
            return request;
        }

        public static BatchWriteItemRequest EncodeBatchWriteItemRequest(BatchWriteItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<StringListKey, long> attributeListIdCache)
        {
            return EncodeBatchWriteItemCoreAsync(request, stream, keySchemaCache, attributeListIdCache, true).GetAwaiter().GetResult();
        }

        public static Task<BatchWriteItemRequest> EncodeBatchWriteItemRequestAsync(BatchWriteItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<StringListKey, long> attributeListIdCache)
        {
            return EncodeBatchWriteItemCoreAsync(request, stream, keySchemaCache, attributeListIdCache, false);
        }

        /// <summary>
        /// Each table maps to its writes in the order given.
        /// </summary>
        private static async Task<BatchWriteItemRequest> EncodeBatchWriteItemCoreAsync(BatchWriteItemRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<StringListKey, long> attributeListIdCache, bool sync)
        {
            var tables = CBORObject.NewMap();
            foreach (var entry in request.RequestItems)
            {
                var writes = CBORObject.NewArray();
                foreach (var write in entry.Value)
                {
                    // A write with a PutRequest is sent as a put, and any other write is sent as a
                    // delete. A write holding neither gives DeleteRequest?.Key == null, which
                    // EncodeKey rejects with ClientValidationException. Only the chosen branch of
                    // the conditional runs, so only its cache lookups happen.
                    writes.Add(write.PutRequest != null
                        ? CBORObject.NewArray().Add("put").Add(await EncodeItemAsync(entry.Key, write.PutRequest.Item, keySchemaCache, attributeListIdCache, sync).ConfigureAwait(false))
                        : CBORObject.NewArray().Add("delete").Add(EncodeKey(write.DeleteRequest?.Key, await GetAsync(keySchemaCache, entry.Key, sync).ConfigureAwait(false))));
                }
                tables.Add(entry.Key, writes);
            }
            // Only request-level options go in this map; BatchWriteItem has no per-table
            // parameters.
            var parameters = CBORObject.NewMap();
            Add(parameters, DataRequestParam.ReturnConsumedCapacity, request.ReturnConsumedCapacity?.Value);
            Add(parameters, DataRequestParam.ReturnItemCollectionMetrics, request.ReturnItemCollectionMetrics?.Value);
            Request(BatchWriteItemMethod).Add(tables).Add(parameters).WriteTo(stream);
            return request;
        }

        public static TransactGetItemsRequest EncodeTransactGetItemsRequest(TransactGetItemsRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeTransactGetItemsCoreAsync(request, stream, keySchemaCache, true).GetAwaiter().GetResult();
        }

        public static Task<TransactGetItemsRequest> EncodeTransactGetItemsRequestAsync(TransactGetItemsRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache)
        {
            return EncodeTransactGetItemsCoreAsync(request, stream, keySchemaCache, false);
        }

        /// <summary>
        /// The gets are written in the same order as TransactItems, each as [table, key, params].
        /// </summary>
        private static async Task<TransactGetItemsRequest> EncodeTransactGetItemsCoreAsync(TransactGetItemsRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, bool sync)
        {
            var gets = CBORObject.NewArray();
            foreach (var get in request.TransactItems.Select(item => item.Get))
            {
                var parameters = CBORObject.NewMap();
                // A projection uses names only; values are passed as null, as in GetItem.
                AddExpression(parameters, DataRequestParam.ProjectionExpression, ExpressionType.Projection, get.ProjectionExpression, get.ExpressionAttributeNames, null);
                gets.Add(CBORObject.NewArray().Add(get.TableName)
                    .Add(EncodeKey(get.Key, await GetAsync(keySchemaCache, get.TableName, sync).ConfigureAwait(false)))
                    .Add(parameters));
            }
            var requestParameters = CBORObject.NewMap();
            Add(requestParameters, DataRequestParam.ReturnConsumedCapacity, request.ReturnConsumedCapacity?.Value);
            Request(TransactGetItemsMethod).Add(gets).Add(requestParameters).WriteTo(stream);
            return request;
        }

        public static TransactWriteItemsRequest EncodeTransactWriteItemsRequest(TransactWriteItemsRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<StringListKey, long> attributeListIdCache)
        {
            return EncodeTransactWriteItemsCoreAsync(request, stream, keySchemaCache, attributeListIdCache, true).GetAwaiter().GetResult();
        }

        public static Task<TransactWriteItemsRequest> EncodeTransactWriteItemsRequestAsync(TransactWriteItemsRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<StringListKey, long> attributeListIdCache)
        {
            return EncodeTransactWriteItemsCoreAsync(request, stream, keySchemaCache, attributeListIdCache, false);
        }

        /// <summary>
        /// Each action is tested for Put, then Update, then Delete, and anything else is encoded as
        /// a ConditionCheck. The actions keep the order of TransactItems.
        /// </summary>
        private static async Task<TransactWriteItemsRequest> EncodeTransactWriteItemsCoreAsync(TransactWriteItemsRequest request, Stream stream, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<StringListKey, long> attributeListIdCache, bool sync)
        {
            var actions = CBORObject.NewArray();
            foreach (var item in request.TransactItems)
            {
                CBORObject action;
                if (item.Put != null)
                {
                    // Per-action parameters pass null for the three return options, so an action's
                    // map holds at most its condition and, for update, its update expression.
                    action = CBORObject.NewArray().Add("put").Add(item.Put.TableName)
                        .Add(await EncodeItemAsync(item.Put.TableName, item.Put.Item, keySchemaCache, attributeListIdCache, sync).ConfigureAwait(false))
                        .Add(WriteParameters(item.Put.ConditionExpression, item.Put.ExpressionAttributeNames, item.Put.ExpressionAttributeValues, null, null, null));
                }
                else if (item.Update != null)
                {
                    // The condition is added first and the update expression second, into the same
                    // map, as in UpdateItem.
                    var parameters = WriteParameters(item.Update.ConditionExpression, item.Update.ExpressionAttributeNames, item.Update.ExpressionAttributeValues, null, null, null);
                    AddExpression(parameters, DataRequestParam.UpdateExpression, ExpressionType.Update, item.Update.UpdateExpression, item.Update.ExpressionAttributeNames, item.Update.ExpressionAttributeValues);
                    action = CBORObject.NewArray().Add("update").Add(item.Update.TableName)
                        .Add(EncodeKey(item.Update.Key, await GetAsync(keySchemaCache, item.Update.TableName, sync).ConfigureAwait(false)))
                        .Add(parameters);
                }
                else if (item.Delete != null)
                {
                    action = CBORObject.NewArray().Add("delete").Add(item.Delete.TableName)
                        .Add(EncodeKey(item.Delete.Key, await GetAsync(keySchemaCache, item.Delete.TableName, sync).ConfigureAwait(false)))
                        .Add(WriteParameters(item.Delete.ConditionExpression, item.Delete.ExpressionAttributeNames, item.Delete.ExpressionAttributeValues, null, null, null));
                }
                else
                {
                    // This branch is reached when Put, Update and Delete are all null, and it
                    // reads the ConditionCheck member.
                    var check = item.ConditionCheck;
                    action = CBORObject.NewArray().Add("check").Add(check.TableName)
                        .Add(EncodeKey(check.Key, await GetAsync(keySchemaCache, check.TableName, sync).ConfigureAwait(false)))
                        .Add(WriteParameters(check.ConditionExpression, check.ExpressionAttributeNames, check.ExpressionAttributeValues, null, null, null));
                }
                actions.Add(action);
            }
            // Return options and ClientRequestToken apply to the whole transaction, so they go in
            // the outer map after the action array.
            var requestParameters = CBORObject.NewMap();
            Add(requestParameters, DataRequestParam.ReturnConsumedCapacity, request.ReturnConsumedCapacity?.Value);
            Add(requestParameters, DataRequestParam.ReturnItemCollectionMetrics, request.ReturnItemCollectionMetrics?.Value);
            Add(requestParameters, DataRequestParam.ClientRequestToken, request.ClientRequestToken);
            Request(TransactWriteItemsMethod).Add(actions).Add(requestParameters).WriteTo(stream);
            return request;
        }

        /// <summary>
        /// S as text, N through CborEncoder, B as bytes, sets tagged, lists and maps nested; a
        /// value with no type set is refused.
        /// </summary>
        internal static CBORObject EncodeValue(AttributeValue value)
        {
            // The members are tested in a fixed order and the first non-null one decides the
            // encoding, so a value with both S and N set is sent as S.
            if (value.S != null)
            {
                return CBORObject.FromObject(value.S);
            }
            if (value.N != null)
            {
                // N is kept as a string and handed to CborEncoder, which chooses the integer or
                // decimal form.
                return CborEncoder.EncodeStringNumber(value.N);
            }
            if (value.B != null)
            {
                return CborEncoder.Encode(value.B);
            }
            if (value.SS != null)
            {
                // Set types are delegated to CborEncoder, which applies the tags listed above.
                return CborEncoder.Encode(value.SS);
            }
            if (value.NS != null)
            {
                return CborEncoder.EncodeStringNumber(value.NS);
            }
            if (value.BS != null)
            {
                return CborEncoder.Encode(value.BS);
            }
            if (value.L != null)
            {
                // Lists recurse element by element and keep their order; an element with no type
                // set makes the whole call throw.
                var list = CBORObject.NewArray();
                foreach (var element in value.L)
                {
                    list.Add(EncodeValue(element));
                }
                return list;
            }
            if (value.M != null)
            {
                // Map entries recurse on their values and keep the string keys as CBOR text.
                var map = CBORObject.NewMap();
                foreach (var entry in value.M)
                {
                    map.Add(entry.Key, EncodeValue(entry.Value));
                }
                return map;
            }
            // This is tested against null rather than truth, so BOOL = false is still encoded, as
            // CBORObject.False.
            if (value.BOOL != null)
            {
                return value.BOOL.Value ? CBORObject.True : CBORObject.False;
            }
            // NULL only counts when it is true. An AttributeValue holding just NULL = false
            // matches nothing and falls through to the exception.
            if (value.NULL == true)
            {
                return CBORObject.Null;
            }
            throw new ClientValidationException("Supplied AttributeValue is empty, must contain exactly one of the supported datatypes");
        }

        /// <summary>
        /// The key must hold exactly the table's key attributes with their types: the hash value
        /// as CBOR, then the range value as sortable raw bytes.
        /// </summary>
        internal static byte[] EncodeKey(Dictionary<string, AttributeValue> key, List<AttributeDefinition> keySchema)
        {
            // Checking the count first rejects a null key and any key with extra or missing
            // attributes. For example, a two-attribute schema given a one-entry key throws here.
            if (key == null || key.Count != keySchema.Count)
            {
                throw new ClientValidationException("The provided key element does not match the schema");
            }
            using (var stream = new MemoryStream())
            {
                // The schema's first entry is treated as the hash key and a second one, if
                // present, as the range key, so the schema order decides the byte layout.
                for (var i = 0; i < keySchema.Count; i++)
                {
                    // A name the key lacks leaves value null. For example, a schema [id:S] given
                    // {name: "x"} passes the count check, finds no id, and throws on the test
                    // below.
                    key.TryGetValue(keySchema[i].AttributeName, out var value);
                    var type = keySchema[i].AttributeType.Value;
                    // For S or N the text member named by the schema type is read, and for B the
                    // bytes are checked instead. If the schema says N but the value carries only
                    // S, text is null and the key is rejected.
                    var text = type == "S" ? value?.S : type == "N" ? value?.N : null;
                    if (text == null && (type != "B" || value?.B == null))
                    {
                        throw new ClientValidationException("The provided key element does not match the schema");
                    }
                    if (i == 0)
                    {
                        // The hash value is written as a full CBOR item, which is self-delimiting,
                        // so the range bytes can follow with no length prefix and run to the end
                        // of the byte string.
                        EncodeValue(value).WriteTo(stream);
                    }
                    else if (type == "N")
                    {
                        // A numeric range key goes through LexDecimal, written directly to the
                        // stream.
                        LexDecimal.EncodeStringNumber(text, stream);
                    }
                    else
                    {
                        // A string range key becomes UTF-8 with no terminator, so "ab" appends the
                        // two bytes of 'a' and 'b'. A binary range key is copied from its
                        // MemoryStream with ToArray.
                        var bytes = type == "S" ? Encoding.UTF8.GetBytes(text) : value.B.ToArray();
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                // For a hash-only table the result is just the CBOR hash value.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// With sync set, the blocking Get runs now and its result is wrapped in a completed task,
        /// so the caller's await continues inline; an exception from Get is thrown inside the
        /// calling async method and reaches the caller as a faulted task. Otherwise the cache's own
        /// task is returned.
        /// </summary>
        internal static Task<V> GetAsync<K, V>(IMetadataCache<K, V> cache, K key, bool sync)
        {
            return sync ? Task.FromResult(cache.Get(key)) : cache.GetAsync(key);
        }

        /// <summary>
        /// [key, attributeListId, values...] with the non-key attribute names sorted ordinally.
        /// </summary>
        private static async Task<CBORObject> EncodeItemAsync(string tableName, Dictionary<string, AttributeValue> item, IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, IMetadataCache<StringListKey, long> attributeListIdCache, bool sync)
        {
            // The schema is fetched before the null check, so a null item still causes one schema
            // lookup before it is rejected with the key-mismatch message.
            var keySchema = await GetAsync(keySchemaCache, tableName, sync).ConfigureAwait(false);
            if (item == null)
            {
                throw new ClientValidationException("The provided key element does not match the schema");
            }
            var keyNames = keySchema.Select(attribute => attribute.AttributeName).ToList();
            // Only entries whose names are in the schema go into the key. If the item lacks a key
            // attribute, the count check in EncodeKey throws.
            var key = item.Where(entry => keyNames.Contains(entry.Key)).ToDictionary(entry => entry.Key, entry => entry.Value);
            // Ordinal sorting compares UTF-16 code units, so {"b", "B", "a"} sorts to "B", "a",
            // "b". Any input order of the same names yields the same list, and so the same cache
            // key.
            var names = item.Keys.Where(name => !keyNames.Contains(name)).OrderBy(name => name, System.StringComparer.Ordinal).ToList();
            // The id stands for this exact sorted name list, and the receiver pairs the values
            // below with it by position.
            var id = await GetAsync(attributeListIdCache, StringListKey.From(names), sync).ConfigureAwait(false);
            // The array starts as [key bytes, id], and the values follow in the loop.
            var encoded = CBORObject.NewArray().Add(EncodeKey(key, keySchema)).Add(id);
            foreach (var name in names)
            {
                // Values are appended in the sorted order of names, so the value at position i + 2
                // belongs to names[i].
                encoded.Add(EncodeValue(item[name]));
            }
            return encoded;
        }

        /// <summary>
        /// The parameters that Query and Scan share.
        /// </summary>
        private static async Task<CBORObject> ReadParametersAsync(string tableName, string projection, string filter, Dictionary<string, string> names, Dictionary<string, AttributeValue> values,
            Dictionary<string, AttributeValue> exclusiveStartKey, int? limit, bool? consistentRead, string indexName, string select, string returnConsumedCapacity,
            IMetadataCache<string, List<AttributeDefinition>> keySchemaCache, bool sync)
        {
            // Unlike GetItem, the projection here is given the values dictionary as well; both
            // expressions substitute from the same dictionaries.
            var parameters = CBORObject.NewMap();
            AddExpression(parameters, DataRequestParam.ProjectionExpression, ExpressionType.Projection, projection, names, values);
            AddExpression(parameters, DataRequestParam.FilterExpression, ExpressionType.Filter, filter, names, values);
            // The key schema is fetched only for a paging key, so a Query or Scan without one
            // makes no cache lookup at all.
            if (exclusiveStartKey != null)
            {
                // The start key is encoded exactly like an item key, using the base table's
                // schema, and is sent as a byte string.
                Add(parameters, DataRequestParam.ExclusiveStartKey, EncodeKey(exclusiveStartKey, await GetAsync(keySchemaCache, tableName, sync).ConfigureAwait(false)));
            }
            // Limit, ConsistentRead, IndexName, Select and ReturnConsumedCapacity are each left
            // out when null.
            Add(parameters, DataRequestParam.Limit, limit);
            Add(parameters, DataRequestParam.ConsistentRead, consistentRead);
            Add(parameters, DataRequestParam.IndexName, indexName);
            Add(parameters, DataRequestParam.Select, select);
            Add(parameters, DataRequestParam.ReturnConsumedCapacity, returnConsumedCapacity);
            return parameters;
        }

        /// <summary>
        /// The parameters that the item writes share.
        /// </summary>
        private static CBORObject WriteParameters(string condition, Dictionary<string, string> names, Dictionary<string, AttributeValue> values,
            string returnValues, string returnConsumedCapacity, string returnItemCollectionMetrics)
        {
            // Transaction actions pass null for all three return options, so their maps hold only
            // the condition.
            var parameters = CBORObject.NewMap();
            AddExpression(parameters, DataRequestParam.ConditionExpression, ExpressionType.Condition, condition, names, values);
            Add(parameters, DataRequestParam.ReturnValues, returnValues);
            Add(parameters, DataRequestParam.ReturnConsumedCapacity, returnConsumedCapacity);
            Add(parameters, DataRequestParam.ReturnItemCollectionMetrics, returnItemCollectionMetrics);
            return parameters;
        }

        /// <summary>
        /// A null expression adds nothing. Otherwise ExpressionEncoder parses the text and
        /// substitutes the names and values, and the parsed tree, not the text, is stored.
        /// </summary>
        private static void AddExpression(CBORObject parameters, DataRequestParam param, ExpressionType type, string expression, Dictionary<string, string> names, Dictionary<string, AttributeValue> values)
        {
            if (expression != null)
            {
                // The map key is the enum's integer value, so parameters are keyed by number.
                parameters.Add((int)param, ExpressionEncoder.Encode(type, expression, names, values));
            }
        }

        /// <summary>
        /// Add(object, object) converts both sides through CBORObject.FromObject: a boxed bool?
        /// becomes a CBOR boolean, an int an integer, a string text and a byte[] a byte string. The
        /// map's Add throws if the key is already present, so each parameter may be added only once
        /// per map.
        /// </summary>
        private static void Add(CBORObject parameters, DataRequestParam param, object value)
        {
            if (value != null)
            {
                parameters.Add((int)param, value);
            }
        }

        /// <summary>
        /// Each request starts as an array holding only its method number, and the callers append
        /// the arguments in the order given in the table above.
        /// </summary>
        private static CBORObject Request(int method)
        {
            return CBORObject.NewArray().Add(method);
        }
    }
}
