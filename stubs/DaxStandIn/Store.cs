// Part of a stand-in for the cache cluster server, used for tests and the example.
// The in-memory tables, their keys and the attribute list registry, shared by all nodes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PeterO.Cbor;

namespace DaxStandIn
{
    public sealed class TableDef
    {
        public string Name, HashName, HashType, RangeName, RangeType;

        public readonly SortedDictionary<StoredKey, Dictionary<string, CBORObject>> Items =
            new SortedDictionary<StoredKey, Dictionary<string, CBORObject>>(StoredKey.Comparer);

        public bool IsKey(string name)
        {
            return name == HashName || (RangeName != null && name == RangeName);
        }
    }

    /// <summary>A key as stored: the hash value's CBOR bytes and the range value's sortable bytes.</summary>
    public sealed class StoredKey
    {
        public static readonly IComparer<StoredKey> Comparer = new KeyComparer();

        public readonly byte[] Hash, Range;

        public StoredKey(byte[] hash, byte[] range)
        {
            Hash = hash;
            Range = range;
        }

        public byte[] Bytes => Hash.Concat(Range).ToArray();

        private sealed class KeyComparer : IComparer<StoredKey>
        {
            public int Compare(StoredKey a, StoredKey b)
            {
                var c = Values.CompareBytes(a.Hash, b.Hash);
                return c != 0 ? c : Values.CompareBytes(a.Range, b.Range);
            }
        }
    }

    public sealed class Store
    {
        /// <summary>Held by every request for its whole run.</summary>
        public readonly object Lock = new object();

        private readonly Dictionary<string, TableDef> _tables = new Dictionary<string, TableDef>();
        private readonly List<string[]> _lists = new List<string[]> { new string[0] };
        private readonly Dictionary<string, long> _listIds = new Dictionary<string, long> { { "0\0", 1 } };

        /// <summary>Reads lines "Name hashName:Type [rangeName:Type]"; # starts a comment line.</summary>
        public Store(string tablesFile)
        {
            foreach (var raw in File.ReadAllLines(tablesFile))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts.Length > 3) throw new FormatException("Bad table line: " + raw);
                var table = new TableDef { Name = parts[0] };
                ParseAttribute(parts[1], raw, out table.HashName, out table.HashType);
                if (parts.Length == 3) ParseAttribute(parts[2], raw, out table.RangeName, out table.RangeType);
                _tables[table.Name] = table;
            }
        }

        private static void ParseAttribute(string text, string line, out string name, out string type)
        {
            var parts = text.Split(':');
            if (parts.Length != 2 || parts[0].Length == 0 || !new[] { "S", "N", "B" }.Contains(parts[1]))
            {
                throw new FormatException("Bad key attribute in table line: " + line);
            }
            name = parts[0];
            type = parts[1];
        }

        public TableDef Table(CBORObject name)
        {
            if (name == null || name.Type != CBORType.TextString) throw StandInError.Validation("A table name is required");
            if (!_tables.TryGetValue(name.AsString(), out var table)) throw StandInError.TableNotFound(name.AsString());
            return table;
        }

        /// <summary>The id of a list of names, registering it when new; ids start at 2.</summary>
        public long ListId(IList<string> names)
        {
            var joined = names.Count + "\0" + string.Join("\0", names);
            if (!_listIds.TryGetValue(joined, out var id))
            {
                _lists.Add(names.ToArray());
                id = _lists.Count;
                _listIds[joined] = id;
            }
            return id;
        }

        public string[] ListNames(CBORObject id)
        {
            if (id == null || !id.IsNumber || !id.AsNumber().CanFitInInt64()) throw StandInError.Validation("An attribute list id is required");
            var value = id.AsNumber().ToInt64Checked();
            if (value < 1 || value > _lists.Count) throw StandInError.Validation("Unknown attribute list id: " + value);
            return _lists[(int)value - 1];
        }

        /// <summary>
        /// Decodes a key: the hash value as CBOR, then the range value's raw bytes. The stored key
        /// is rebuilt from the decoded values, so equal numbers give equal keys.
        /// </summary>
        public StoredKey ParseKey(TableDef table, CBORObject key, Dictionary<string, CBORObject> attributes)
        {
            if (key == null || key.Type != CBORType.ByteString) throw BadKey();
            var bytes = key.GetByteString();
            var stream = new MemoryStream(bytes);
            CBORObject hash;
            try
            {
                hash = CBORObject.Read(stream, Values.Options);
            }
            catch (CBORException)
            {
                throw BadKey();
            }
            if (Values.TypeOf(hash) != table.HashType) throw BadKey();
            if (table.HashType == "N") hash = Values.FromNumber(Values.Number(hash));
            // Key values are not checked for length here, so an empty string or binary key value
            // is accepted, unlike DynamoDB, which rejects a key attribute with an empty value.
            attributes[table.HashName] = hash;
            var rest = bytes.Skip((int)stream.Position).ToArray();
            if (table.RangeName == null)
            {
                if (rest.Length != 0) throw BadKey();
                return new StoredKey(hash.EncodeToBytes(), new byte[0]);
            }
            CBORObject range;
            switch (table.RangeType)
            {
                case "S":
                    range = CBORObject.FromObject(Encoding.UTF8.GetString(rest));
                    break;
                case "B":
                    range = CBORObject.FromObject(rest);
                    break;
                default:
                    var number = LexDecimal.Decode(rest, out var used);
                    if (used != rest.Length) throw BadKey();
                    range = Values.FromNumber(number);
                    rest = LexDecimal.Encode(number);
                    break;
            }
            attributes[table.RangeName] = range;
            return new StoredKey(hash.EncodeToBytes(), rest);
        }

        /// <summary>Parses an item [key, attributeListId, values...] into all its attributes.</summary>
        public StoredKey ParseItem(TableDef table, CBORObject item, out Dictionary<string, CBORObject> attributes)
        {
            if (item == null || item.Type != CBORType.Array || item.Count < 2) throw StandInError.Validation("An item must be [key, attributeListId, values...]");
            attributes = new Dictionary<string, CBORObject>();
            var key = ParseKey(table, item[0], attributes);
            var names = ListNames(item[1]);
            if (item.Count != names.Length + 2) throw StandInError.Validation("The item's values do not match its attribute list");
            for (var i = 0; i < names.Length; i++)
            {
                if (table.IsKey(names[i])) throw StandInError.Validation("Attribute " + names[i] + " is a key attribute and belongs in the key");
                // Any value that TypeOf recognises is stored as given, so empty sets and sets with
                // repeated elements are kept in this stub, while DynamoDB rejects both with a
                // validation error.
                if (Values.TypeOf(item[i + 2]) == null) throw StandInError.Validation("Unsupported value for attribute " + names[i]);
                attributes[names[i]] = item[i + 2];
            }
            return key;
        }

        private static StandInError BadKey()
        {
            return StandInError.Validation("The provided key element does not match the schema");
        }
    }
}
