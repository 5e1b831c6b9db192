// Part of a stand-in for the cache cluster server, used for tests and the example.
// Carries out each request on the shared store and builds the values of its reply.
using System;
using System.Collections.Generic;
using System.Linq;
using PeterO.Cbor;

namespace DaxStandIn
{
    public sealed class Requests
    {
        private const int Projection = 0, ConsistentRead = 2, ReturnCapacity = 3, ConditionParam = 4, ReturnValues = 7,
            UpdateParam = 8, ExclusiveStartKey = 9, Filter = 10, IndexName = 11, KeyCondition = 12, Limit = 13,
            ScanIndexForward = 14, Select = 15, Segment = 16, TotalSegments = 17;

        private readonly Store _store;
        private readonly Func<CBORObject> _endpoints;

        public Requests(Store store, Func<CBORObject> endpoints)
        {
            _store = store;
            _endpoints = endpoints;
        }

        /// <summary>The reply values of one request [method, arguments...]; throws StandInError.</summary>
        public List<CBORObject> Handle(CBORObject request)
        {
            if (request == null || request.Type != CBORType.Array || request.Count == 0 || !request[0].IsNumber)
            {
                throw StandInError.Validation("A request must be [method, arguments...]");
            }
            var method = request[0].AsInt32Value();
            lock (_store.Lock)
            {
                switch (method)
                {
                    case 1: return One(_endpoints());
                    case 2: return One(KeySchema(_store.Table(Arg(request, 1))));
                    case 3: return One(CBORObject.FromObject(_store.ListNames(Arg(request, 1))));
                    case 4: return One(CBORObject.FromObject(_store.ListId(Names(Arg(request, 1)))));
                    case 5: return One(GetItem(_store.Table(Arg(request, 1)), Arg(request, 2), Params(request, 3)));
                    case 6: return One(PutItem(_store.Table(Arg(request, 1)), Arg(request, 2), Params(request, 3)));
                    case 7: return One(UpdateItem(_store.Table(Arg(request, 1)), Arg(request, 2), Params(request, 3)));
                    case 8: return One(DeleteItem(_store.Table(Arg(request, 1)), Arg(request, 2), Params(request, 3)));
                    case 9: return One(Read(_store.Table(Arg(request, 1)), Params(request, 2), true));
                    case 10: return One(Read(_store.Table(Arg(request, 1)), Params(request, 2), false));
                    case 11: return BatchGet(Arg(request, 1));
                    case 12: return BatchWrite(Arg(request, 1), Params(request, 2));
                    case 13: return One(TransactGet(Arg(request, 1), Params(request, 2)));
                    case 14: return One(TransactWrite(Arg(request, 1), Params(request, 2)));
                    default: throw StandInError.Validation("Unknown method id " + method);
                }
            }
        }

        private static CBORObject KeySchema(TableDef table)
        {
            var schema = CBORObject.NewOrderedMap().Add(table.HashName, table.HashType);
            return table.RangeName == null ? schema : schema.Add(table.RangeName, table.RangeType);
        }

        private CBORObject GetItem(TableDef table, CBORObject key, CBORObject parameters)
        {
            var stored = Find(table, key, out _);
            var reply = CBORObject.NewMap();
            if (stored != null) reply.Add("Item", Attributes(table, stored, Param(parameters, Projection)));
            AddCapacity(reply, parameters, table, ReadUnits(parameters, 1));
            return reply;
        }

        private CBORObject PutItem(TableDef table, CBORObject item, CBORObject parameters)
        {
            var key = _store.ParseItem(table, item, out var attributes);
            var returnValues = ReturnValuesOf(parameters, "NONE", "ALL_OLD");
            table.Items.TryGetValue(key, out var old);
            CheckCondition(parameters, old);
            table.Items[key] = attributes;
            return WriteReply(table, parameters, returnValues == "ALL_OLD" ? old : null, null);
        }

        private CBORObject UpdateItem(TableDef table, CBORObject key, CBORObject parameters)
        {
            var returnValues = ReturnValuesOf(parameters, "NONE", "ALL_OLD", "ALL_NEW", "UPDATED_OLD", "UPDATED_NEW");
            var old = Find(table, key, out var storedKey);
            CheckCondition(parameters, old);
            var updated = Updated(table, key, old, Param(parameters, UpdateParam), out var touched);
            table.Items[storedKey] = updated;
            switch (returnValues)
            {
                case "ALL_OLD": return WriteReply(table, parameters, old, null);
                case "ALL_NEW": return WriteReply(table, parameters, updated, null);
                case "UPDATED_OLD": return WriteReply(table, parameters, old, touched);
                case "UPDATED_NEW": return WriteReply(table, parameters, updated, touched);
                default: return WriteReply(table, parameters, null, null);
            }
        }

        private CBORObject DeleteItem(TableDef table, CBORObject key, CBORObject parameters)
        {
            var returnValues = ReturnValuesOf(parameters, "NONE", "ALL_OLD");
            var old = Find(table, key, out var storedKey);
            CheckCondition(parameters, old);
            table.Items.Remove(storedKey);
            return WriteReply(table, parameters, returnValues == "ALL_OLD" ? old : null, null);
        }

        /// <summary>The item after the update actions, created from its key when missing.</summary>
        private Dictionary<string, CBORObject> Updated(TableDef table, CBORObject key, Dictionary<string, CBORObject> old,
            CBORObject actions, out HashSet<string> touched)
        {
            var before = old ?? new Dictionary<string, CBORObject>();
            if (old == null) _store.ParseKey(table, key, before);
            var updated = before.ToDictionary(entry => entry.Key, entry => Values.Clone(entry.Value));
            touched = actions == null ? new HashSet<string>() : Expressions.Update(actions, table, before, updated);
            return updated;
        }

        /// <summary>{"Attributes": ..., "ConsumedCapacity": ...}; names limits the attributes to those.</summary>
        private CBORObject WriteReply(TableDef table, CBORObject parameters, Dictionary<string, CBORObject> attributes, HashSet<string> names)
        {
            var reply = CBORObject.NewMap();
            if (attributes != null && (names == null || names.Any(attributes.ContainsKey)))
            {
                reply.Add("Attributes", AttributeValues(table, attributes, names));
            }
            // Each single-item write is charged a flat 1.0 unit whatever its size, whereas the
            // real server charges one write unit per 1 KB written.
            AddCapacity(reply, parameters, table, 1.0);
            return reply;
        }

        /// <summary>Query (when query is set) or Scan.</summary>
        private CBORObject Read(TableDef table, CBORObject parameters, bool query)
        {
            // Any index name is rejected here, so only the base table can be queried or scanned,
            // whereas the real server runs queries and scans against a table's secondary indexes.
            if (Param(parameters, IndexName) != null) throw StandInError.Validation("The table does not have the specified index: " + Param(parameters, IndexName));
            IEnumerable<KeyValuePair<StoredKey, Dictionary<string, CBORObject>>> items = table.Items;
            StoredKey start = null;
            var startKey = Param(parameters, ExclusiveStartKey);
            if (startKey != null) start = _store.ParseKey(table, startKey, new Dictionary<string, CBORObject>());
            if (query)
            {
                var hash = SplitKeyCondition(table, Param(parameters, KeyCondition), out var rangeCondition);
                var hashBytes = hash.EncodeToBytes();
                items = items.Where(entry => entry.Key.Hash.SequenceEqual(hashBytes)
                    && (rangeCondition == null || Expressions.Condition(rangeCondition, entry.Value)));
                var forward = Param(parameters, ScanIndexForward)?.AsBoolean() ?? true;
                if (!forward) items = items.Reverse();
                if (start != null)
                {
                    items = items.Where(entry => Values.CompareBytes(entry.Key.Range, start.Range) * (forward ? 1 : -1) > 0);
                }
            }
            else
            {
                var segment = Param(parameters, Segment);
                var total = Param(parameters, TotalSegments);
                if ((segment == null) != (total == null)) throw StandInError.Validation("Segment and TotalSegments go together");
                if (total != null)
                {
                    int segmentValue = segment.AsInt32Value(), totalValue = total.AsInt32Value();
                    if (totalValue < 1 || segmentValue < 0 || segmentValue >= totalValue) throw StandInError.Validation("Segment must be less than TotalSegments");
                    items = items.Where(entry => SegmentOf(entry.Key.Hash, totalValue) == segmentValue);
                }
                if (start != null) items = items.Where(entry => StoredKey.Comparer.Compare(entry.Key, start) > 0);
            }
            // Only the item count ends a page here. The real server also ends a page once about 1
            // MB has been read, and then returns LastEvaluatedKey.
            var limit = Param(parameters, Limit)?.AsInt32Value() ?? int.MaxValue;
            if (limit < 1) throw StandInError.Validation("Limit must be at least 1");
            var candidates = items.ToList();
            var evaluated = candidates.Take(limit).ToList();
            var filter = Param(parameters, Filter);
            var projection = Param(parameters, Projection);
            var results = CBORObject.NewArray();
            foreach (var entry in evaluated.Where(entry => filter == null || Expressions.Condition(filter, entry.Value)))
            {
                results.Add(projection != null ? Expressions.Project(projection, entry.Value) : Item(table, entry.Key, entry.Value));
            }
            var reply = CBORObject.NewMap();
            if (Param(parameters, Select)?.AsString() != "COUNT") reply.Add("Items", results);
            reply.Add("Count", results.Count).Add("ScannedCount", evaluated.Count);
            if (evaluated.Count < candidates.Count) reply.Add("LastEvaluatedKey", evaluated[evaluated.Count - 1].Key.Bytes);
            AddCapacity(reply, parameters, table, ReadUnits(parameters, evaluated.Count));
            return reply;
        }

        /// <summary>
        /// Accepts "hash = value" or "(hash = value) and rangeCondition" with the range condition
        /// one of = &lt; &lt;= &gt; &gt;=, between or begins_with on the range key.
        /// </summary>
        private static CBORObject SplitKeyCondition(TableDef table, CBORObject node, out CBORObject rangeCondition)
        {
            rangeCondition = null;
            var hash = HashEquals(table, node);
            if (hash != null) return hash;
            if (IsOp(node, "and", 2))
            {
                hash = HashEquals(table, node[1]);
                rangeCondition = node[2];
                if (hash == null)
                {
                    hash = HashEquals(table, node[2]);
                    rangeCondition = node[1];
                }
                if (hash != null && table.RangeName != null && IsRangeCondition(table, rangeCondition))
                {
                    return Values.TypeOf(hash) == "N" ? Values.FromNumber(Values.Number(hash)) : hash;
                }
            }
            throw StandInError.Validation("Query key condition not supported: it must be hash = value, optionally and a condition on the range key");
        }

        private static CBORObject HashEquals(TableDef table, CBORObject node)
        {
            if (!IsOp(node, "=", 2)) return null;
            var value = IsKeyPath(node[1], table.HashName) ? ValueOf(node[2]) : IsKeyPath(node[2], table.HashName) ? ValueOf(node[1]) : null;
            if (value == null) return null;
            if (Values.TypeOf(value) != table.HashType) throw StandInError.Validation("The key condition's value does not match the hash key's type");
            return Values.TypeOf(value) == "N" ? Values.FromNumber(Values.Number(value)) : value;
        }

        private static bool IsRangeCondition(TableDef table, CBORObject node)
        {
            CBORObject[] values;
            if (new[] { "=", "<", "<=", ">", ">=" }.Any(op => IsOp(node, op, 2)))
            {
                values = new[] { IsKeyPath(node[1], table.RangeName) ? node[2] : IsKeyPath(node[2], table.RangeName) ? node[1] : null };
            }
            else if (IsOp(node, "between", 3) && IsKeyPath(node[1], table.RangeName))
            {
                values = new[] { node[2], node[3] };
            }
            else if (IsOp(node, "begins_with", 2) && IsKeyPath(node[1], table.RangeName) && table.RangeType != "N")
            {
                values = new[] { node[2] };
            }
            else
            {
                return false;
            }
            if (values.Any(value => Values.TypeOf(ValueOf(value)) != table.RangeType))
            {
                throw StandInError.Validation("The key condition's value does not match the range key's type");
            }
            return true;
        }

        private static bool IsOp(CBORObject node, string op, int count)
        {
            return node != null && node.Type == CBORType.Array && node.Count == count + 1 && node[0].Type == CBORType.TextString && node[0].AsString() == op;
        }

        private static bool IsKeyPath(CBORObject node, string name)
        {
            return IsOp(node, "path", 1) && node[1].Type == CBORType.TextString && node[1].AsString() == name;
        }

        private static CBORObject ValueOf(CBORObject node)
        {
            return IsOp(node, "value", 1) ? node[1] : null;
        }

        /// <summary>A stable split of the hash key bytes (FNV-1a).</summary>
        private static int SegmentOf(byte[] hash, int total)
        {
            var h = 2166136261u;
            foreach (var b in hash) h = (h ^ b) * 16777619u;
            return (int)(h % (uint)total);
        }

        private List<CBORObject> BatchGet(CBORObject tables)
        {
            if (tables.Type != CBORType.Map) throw StandInError.Validation("BatchGetItem needs {table: [[key...], params]}");
            var responses = CBORObject.NewMap();
            foreach (var name in tables.Keys)
            {
                var table = _store.Table(name);
                var entry = tables[name];
                if (entry.Type != CBORType.Array || entry.Count != 2 || entry[0].Type != CBORType.Array)
                {
                    throw StandInError.Validation("BatchGetItem needs {table: [[key...], params]}");
                }
                // Only the projection is read from each table's parameters. ConsistentRead is
                // ignored, and no consumed capacity is returned for a batch get, whereas the real
                // server can report it per table.
                var projection = Param(entry[1], Projection);
                var found = CBORObject.NewArray();
                // Duplicate keys are not rejected here: each one adds the item again. The real
                // server rejects duplicate keys, and more than 100 keys, with a validation error.
                foreach (var key in entry[0].Values)
                {
                    var stored = Find(table, key, out var storedKey);
                    if (stored != null) found.Add(projection != null ? Expressions.Project(projection, stored) : Item(table, storedKey, stored));
                }
                responses.Add(name, found);
            }
            return new List<CBORObject> { responses, CBORObject.NewMap() };
        }

        private List<CBORObject> BatchWrite(CBORObject tables, CBORObject parameters)
        {
            if (tables.Type != CBORType.Map) throw StandInError.Validation("BatchWriteItem needs {table: [write...]}");
            var writes = new List<Action>();
            var capacity = CBORObject.NewArray();
            foreach (var name in tables.Keys)
            {
                var table = _store.Table(name);
                var seen = new HashSet<StoredKey>();
                var count = 0;
                // This stub accepts any number of writes per call, whereas the real server rejects
                // a batch write of more than 25 requests.
                foreach (var write in tables[name].Values)
                {
                    var kind = write.Type == CBORType.Array && write.Count == 2 && write[0].Type == CBORType.TextString ? write[0].AsString() : null;
                    StoredKey key;
                    if (kind == "put")
                    {
                        key = _store.ParseItem(table, write[1], out var attributes);
                        writes.Add(() => table.Items[key] = attributes);
                    }
                    else if (kind == "delete")
                    {
                        key = _store.ParseKey(table, write[1], new Dictionary<string, CBORObject>());
                        writes.Add(() => table.Items.Remove(key));
                    }
                    else
                    {
                        throw StandInError.Validation("A batch write must be [\"put\", item] or [\"delete\", key]");
                    }
                    if (seen.Any(k => StoredKey.Comparer.Compare(k, key) == 0)) throw StandInError.Validation("Provided list of item keys contains duplicates");
                    seen.Add(key);
                    count++;
                }
                var units = Capacity(parameters, table, count);
                if (units != null) capacity.Add(units);
            }
            writes.ForEach(write => write());
            return new List<CBORObject> { CBORObject.NewMap(), Wanted(parameters) ? capacity : CBORObject.Null, CBORObject.Null };
        }

        private CBORObject TransactGet(CBORObject gets, CBORObject parameters)
        {
            if (gets.Type != CBORType.Array) throw StandInError.Validation("TransactGetItems needs [[table, key, params]...]");
            var responses = CBORObject.NewArray();
            var perTable = new List<KeyValuePair<TableDef, int>>();
            foreach (var get in gets.Values)
            {
                if (get.Type != CBORType.Array || get.Count != 3) throw StandInError.Validation("TransactGetItems needs [[table, key, params]...]");
                var table = _store.Table(get[0]);
                var stored = Find(table, get[1], out _);
                responses.Add(stored == null ? CBORObject.Null : Attributes(table, stored, Param(get[2], Projection)));
                Count(perTable, table);
            }
            var reply = CBORObject.NewMap().Add("Responses", responses);
            if (Wanted(parameters))
            {
                // Transactional reads are charged here like plain eventually consistent reads, 0.5
                // per item, while the real server charges a transactional read twice what a
                // strongly consistent read costs.
                reply.Add("ConsumedCapacity", CBORObject.FromObject(perTable.Select(entry => Capacity(parameters, entry.Key, ReadUnits(null, entry.Value))).ToArray()));
            }
            return reply;
        }

        /// <summary>
        /// Checks every condition against the items as they are, then applies all writes or none.
        /// </summary>
        private CBORObject TransactWrite(CBORObject actions, CBORObject parameters)
        {
            if (actions.Type != CBORType.Array) throw StandInError.Validation("TransactWriteItems needs [action...]");
            var failed = new bool[actions.Count];
            var writes = new List<Action>();
            var seen = new List<KeyValuePair<TableDef, StoredKey>>();
            var perTable = new List<KeyValuePair<TableDef, int>>();
            for (var i = 0; i < actions.Count; i++)
            {
                var action = actions[i];
                var kind = action.Type == CBORType.Array && action.Count == 4 && action[0].Type == CBORType.TextString ? action[0].AsString() : null;
                if (kind != "put" && kind != "update" && kind != "delete" && kind != "check")
                {
                    throw StandInError.Validation("A transaction action must be [put|update|delete|check, table, key or item, params]");
                }
                var table = _store.Table(action[1]);
                var actionParams = action[3];
                Dictionary<string, CBORObject> attributes = null;
                var key = kind == "put" ? _store.ParseItem(table, action[2], out attributes) : _store.ParseKey(table, action[2], new Dictionary<string, CBORObject>());
                if (seen.Any(entry => entry.Key == table && StoredKey.Comparer.Compare(entry.Value, key) == 0))
                {
                    throw StandInError.Validation("Transaction request cannot include multiple operations on one item");
                }
                seen.Add(new KeyValuePair<TableDef, StoredKey>(table, key));
                table.Items.TryGetValue(key, out var old);
                var condition = Param(actionParams, ConditionParam);
                if (kind == "check" && condition == null) throw StandInError.Validation("A condition check needs a condition");
                failed[i] = condition != null && !Expressions.Condition(condition, old ?? new Dictionary<string, CBORObject>());
                if (kind == "put") writes.Add(() => table.Items[key] = attributes);
                if (kind == "delete") writes.Add(() => table.Items.Remove(key));
                if (kind == "update" && !failed[i])
                {
                    var updated = Updated(table, action[2], old, Param(actionParams, UpdateParam), out _);
                    writes.Add(() => table.Items[key] = updated);
                }
                if (kind != "check") Count(perTable, table);
            }
            if (failed.Any(f => f)) throw StandInError.Cancelled(failed);
            writes.ForEach(write => write());
            var reply = CBORObject.NewMap();
            if (Wanted(parameters))
            {
                // Each put, update or delete is charged a flat 1 unit here, while the real server
                // charges transactional writes at twice the normal write rate.
                reply.Add("ConsumedCapacity", CBORObject.FromObject(perTable.Select(entry => Capacity(parameters, entry.Key, entry.Value * 1.0)).ToArray()));
            }
            return reply;
        }

        private static void Count(List<KeyValuePair<TableDef, int>> perTable, TableDef table)
        {
            var index = perTable.FindIndex(entry => entry.Key == table);
            if (index < 0) perTable.Add(new KeyValuePair<TableDef, int>(table, 1));
            else perTable[index] = new KeyValuePair<TableDef, int>(table, perTable[index].Value + 1);
        }

        private Dictionary<string, CBORObject> Find(TableDef table, CBORObject key, out StoredKey storedKey)
        {
            storedKey = _store.ParseKey(table, key, new Dictionary<string, CBORObject>());
            table.Items.TryGetValue(storedKey, out var item);
            return item;
        }

        private static void CheckCondition(CBORObject parameters, Dictionary<string, CBORObject> old)
        {
            var condition = Param(parameters, ConditionParam);
            if (condition != null && !Expressions.Condition(condition, old ?? new Dictionary<string, CBORObject>()))
            {
                throw StandInError.ConditionFailed();
            }
        }

        private static string ReturnValuesOf(CBORObject parameters, params string[] allowed)
        {
            var value = Param(parameters, ReturnValues);
            if (value == null) return "NONE";
            if (value.Type != CBORType.TextString || !allowed.Contains(value.AsString()))
            {
                throw StandInError.Validation("ReturnValues must be one of " + string.Join(", ", allowed));
            }
            return value.AsString();
        }

        /// <summary>attributes, or the projected values when there is a projection.</summary>
        private CBORObject Attributes(TableDef table, Dictionary<string, CBORObject> item, CBORObject projection)
        {
            return projection != null ? Expressions.Project(projection, item) : AttributeValues(table, item, null);
        }

        /// <summary>[id of the sorted non-key names, values...], limited to names when given.</summary>
        private CBORObject AttributeValues(TableDef table, Dictionary<string, CBORObject> item, HashSet<string> names)
        {
            var sorted = item.Keys.Where(name => !table.IsKey(name) && (names == null || names.Contains(name)))
                .OrderBy(name => name, StringComparer.Ordinal).ToList();
            var values = CBORObject.NewArray().Add(_store.ListId(sorted));
            sorted.ForEach(name => values.Add(item[name]));
            return values;
        }

        /// <summary>[key, id, values...].</summary>
        private CBORObject Item(TableDef table, StoredKey key, Dictionary<string, CBORObject> item)
        {
            var attributes = AttributeValues(table, item, null);
            attributes.Insert(0, key.Bytes);
            return attributes;
        }

        private static double ReadUnits(CBORObject parameters, int items)
        {
            // Each item costs a flat 0.5, or 1 with ConsistentRead, whatever its size, so a scan
            // that evaluates 3 items reports 1.5. The real server charges per 4 KB read and sums
            // query and scan sizes before rounding.
            return items * (Param(parameters, ConsistentRead)?.AsBoolean() == true ? 1.0 : 0.5);
        }

        private static bool Wanted(CBORObject parameters)
        {
            var value = Param(parameters, ReturnCapacity);
            // INDEXES is accepted but gives the same table-only figure as TOTAL, whereas the real
            // server adds a per-index breakdown.
            return value != null && value.Type == CBORType.TextString && (value.AsString() == "TOTAL" || value.AsString() == "INDEXES");
        }

        private static CBORObject Capacity(CBORObject parameters, TableDef table, double units)
        {
            return Wanted(parameters) ? CBORObject.NewOrderedMap().Add(4, table.Name).Add(1, units) : null;
        }

        private static void AddCapacity(CBORObject reply, CBORObject parameters, TableDef table, double units)
        {
            var capacity = Capacity(parameters, table, units);
            if (capacity != null) reply.Add("ConsumedCapacity", capacity);
        }

        private static CBORObject Param(CBORObject parameters, int id)
        {
            return parameters != null && parameters.Type == CBORType.Map ? parameters.GetOrDefault(id, null) : null;
        }

        private static CBORObject Arg(CBORObject request, int index)
        {
            if (index >= request.Count) throw StandInError.Validation("Request method " + request[0] + " is missing argument " + index);
            return request[index];
        }

        private static CBORObject Params(CBORObject request, int index)
        {
            return index < request.Count ? request[index] : null;
        }

        private static List<string> Names(CBORObject names)
        {
            if (names.Type != CBORType.Array || names.Values.Any(name => name.Type != CBORType.TextString))
            {
                throw StandInError.Validation("AttributeListId needs [names...]");
            }
            return names.Values.Select(name => name.AsString()).ToList();
        }

        private static List<CBORObject> One(CBORObject value)
        {
            return new List<CBORObject> { value };
        }
    }
}
