// Part of a stand-in for the cache cluster server, used for tests and the example.
// Attribute values as they travel on the wire: their types, equality, order and numbers, the
// LexDecimal bytes of number range keys, and the error headers of a reply.
using System;
using System.IO;
using System.Linq;
using System.Text;
using PeterO.Cbor;
using PeterO.Numbers;

namespace DaxStandIn
{
    /// <summary>A request that fails; Header is the reply's error header.</summary>
    public sealed class StandInError : Exception
    {
        public CBORObject Header { get; }

        private StandInError(string message, CBORObject header) : base(message)
        {
            Header = header;
        }

        private static StandInError Make(int[] codes, string message, int errorCode)
        {
            var header = CBORObject.NewArray().Add(CBORObject.FromObject(codes)).Add(message)
                .Add(errorCode).Add(400).Add(false).Add(false);
            return new StandInError(message, header);
        }

        public static StandInError Validation(string message)
        {
            return Make(new[] { 4, 37, 38, 39, 46 }, message, 0);
        }

        public static StandInError TableNotFound(string table)
        {
            return Make(new[] { 4, 23, 24 }, "Requested resource not found: Table: " + table + " not found", 4);
        }

        public static StandInError ConditionFailed()
        {
            return Make(new[] { 4, 37, 38, 39, 43 }, "The conditional request failed", 1);
        }

        /// <summary>failed[i] tells whether action i's condition failed.</summary>
        public static StandInError Cancelled(bool[] failed)
        {
            var names = failed.Select(f => f ? "ConditionalCheckFailed" : "None").ToArray();
            var error = Make(new[] { 4, 37, 38, 58 },
                "Transaction cancelled, please refer cancellation reasons for specific reasons [" + string.Join(", ", names) + "]", 11);
            var messages = CBORObject.NewArray();
            var items = CBORObject.NewArray();
            foreach (var f in failed)
            {
                messages.Add(f ? CBORObject.FromObject("The conditional request failed") : CBORObject.Null);
                items.Add(CBORObject.Null);
            }
            error.Header.Add(CBORObject.FromObject(names)).Add(messages).Add(items.EncodeToBytes());
            return error;
        }
    }

    public static class Values
    {
        public const int StringSetTag = 3321, NumberSetTag = 3322, BinarySetTag = 3323, IndexTag = 3324;

        public static readonly CBOREncodeOptions Options = new CBOREncodeOptions("keepkeyorder=true");

        /// <summary>S, N, B, SS, NS, BS, L, M, BOOL or NULL; null for anything else.</summary>
        public static string TypeOf(CBORObject v)
        {
            if (v == null) return null;
            if (v.HasMostOuterTag(StringSetTag)) return "SS";
            if (v.HasMostOuterTag(NumberSetTag)) return "NS";
            if (v.HasMostOuterTag(BinarySetTag)) return "BS";
            if (v.IsNumber) return "N";
            if (v.IsNull) return "NULL";
            switch (v.Type)
            {
                case CBORType.TextString: return "S";
                case CBORType.ByteString: return "B";
                case CBORType.Array: return "L";
                case CBORType.Map: return "M";
                case CBORType.Boolean: return "BOOL";
                default: return null;
            }
        }

        public static bool IsSet(string type)
        {
            return type == "SS" || type == "NS" || type == "BS";
        }

        public static int SetTag(string type)
        {
            return type == "SS" ? StringSetTag : type == "NS" ? NumberSetTag : BinarySetTag;
        }

        public static EDecimal Number(CBORObject v)
        {
            return v.AsNumber().ToEDecimal();
        }

        /// <summary>An integer when integral, else a reduced decimal fraction.</summary>
        public static CBORObject FromNumber(EDecimal d)
        {
            // Numbers of any size and precision are taken here and by LexDecimal.Encode, while
            // DynamoDB rejects numbers with more than 38 significant digits.
            return d.IsInteger() ? CBORObject.FromObject(d.ToEInteger()) : CBORObject.FromObject(d.Reduce(null));
        }

        public static CBORObject Clone(CBORObject v)
        {
            return CBORObject.DecodeFromBytes(v.EncodeToBytes(), Options);
        }

        public static int CompareBytes(byte[] a, byte[] b)
        {
            var n = Math.Min(a.Length, b.Length);
            for (var i = 0; i < n; i++)
            {
                if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1;
            }
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>Order of two S, N or B values of one type; null when they cannot be ordered.</summary>
        public static int? Compare(CBORObject a, CBORObject b)
        {
            var type = TypeOf(a);
            if (type != TypeOf(b)) return null;
            switch (type)
            {
                case "N": return Math.Sign(Number(a).CompareTo(Number(b)));
                case "S": return CompareBytes(Encoding.UTF8.GetBytes(a.AsString()), Encoding.UTF8.GetBytes(b.AsString()));
                case "B": return CompareBytes(a.GetByteString(), b.GetByteString());
                default: return null;
            }
        }

        /// <summary>Deep equality: numbers by value, sets in any order.</summary>
        public static bool Equal(CBORObject a, CBORObject b)
        {
            var type = TypeOf(a);
            if (type == null || type != TypeOf(b)) return false;
            switch (type)
            {
                case "N":
                case "S":
                case "B":
                    return Compare(a, b) == 0;
                case "BOOL": return a.AsBoolean() == b.AsBoolean();
                case "NULL": return true;
                case "L":
                    return a.Count == b.Count && Enumerable.Range(0, a.Count).All(i => Equal(a[i], b[i]));
                case "M":
                    return a.Count == b.Count && a.Keys.All(k => b.ContainsKey(k) && Equal(a[k], b[k]));
                default:
                    return a.Count == b.Count && a.Values.All(x => b.Values.Any(y => Equal(x, y)));
            }
        }

        public static bool Contains(CBORObject collection, CBORObject element)
        {
            return collection.Values.Any(x => Equal(x, element));
        }
    }

    /// <summary>
    /// The sortable bytes of a number range key (ascending only): a sign-and-exponent byte (or a
    /// marker and four exponent bytes), then the digits in blocks of three packed as 10-bit units,
    /// and an end unit that tells how many digits the last block really has.
    /// </summary>
    public static class LexDecimal
    {
        public static byte[] Encode(EDecimal value)
        {
            if (value.IsZero) return new byte[] { 0x80 };
            value = value.IsInteger() ? EDecimal.FromEInteger(value.ToEInteger()) : value.Reduce(null);
            var negative = value.Sign < 0;
            var digits = value.Mantissa.Abs().ToString();
            var exponent = digits.Length + value.Exponent.ToInt32Checked();
            var output = new MemoryStream();
            var small = exponent >= -62 && exponent < 62;
            if (negative)
            {
                output.WriteByte((byte)(small ? 63 - exponent : exponent < 0 ? 0x7E : 0x01));
                if (!small) WriteInt(output, exponent ^ 0x7fffffff);
            }
            else
            {
                output.WriteByte((byte)(small ? exponent + 192 : exponent < 0 ? 0x81 : 0xFE));
                if (!small) WriteInt(output, exponent ^ int.MinValue);
            }
            var pad = (3 - digits.Length % 3) % 3;
            digits += new string('0', pad);
            var units = Enumerable.Range(0, digits.Length / 3)
                .Select(i => int.Parse(digits.Substring(i * 3, 3)))
                .Select(block => negative ? 1011 - block : block + 12).ToList();
            units.Add(negative ? 1023 - (2 - pad) : 2 - pad);
            int acc = 0, bits = 0;
            foreach (var unit in units)
            {
                acc = (acc << 10) | unit;
                bits += 10;
                while (bits >= 8)
                {
                    output.WriteByte((byte)(acc >> (bits -= 8)));
                }
                acc &= (1 << bits) - 1;
            }
            if (bits != 0) output.WriteByte((byte)(acc << (8 - bits)));
            return output.ToArray();
        }

        /// <summary>Decodes one number from the start of src; used is the number of bytes it took.</summary>
        public static EDecimal Decode(byte[] src, out int used)
        {
            var pos = 0;
            var first = Byte(src, pos++);
            if (first == 0x80)
            {
                used = 1;
                return EDecimal.Zero;
            }
            bool negative;
            int exponent;
            if (first == 0x01 || first == 0x7E)
            {
                negative = true;
                exponent = ReadInt(src, pos) ^ 0x7fffffff;
                pos += 4;
            }
            else if (first == 0x81 || first == 0xFE)
            {
                negative = false;
                exponent = ReadInt(src, pos) ^ int.MinValue;
                pos += 4;
            }
            else
            {
                negative = first < 130;
                exponent = negative ? 63 - first : first - 192;
            }
            var digits = new StringBuilder();
            int acc = 0, bits = 0;
            while (true)
            {
                acc = ((acc << 8) | Byte(src, pos++)) & 0xFFFFF;
                bits += 8;
                if (bits < 10) continue;
                var unit = (acc >> (bits - 10)) & 0x3FF;
                bits -= 10;
                var end = negative ? (unit >= 1021 ? 1023 - unit : -1) : (unit <= 2 ? unit : -1);
                if (end >= 0)
                {
                    if (digits.Length == 0) throw StandInError.Validation("Malformed number key");
                    digits.Length -= 2 - end;
                    break;
                }
                var block = negative ? 1011 - unit : unit - 12;
                if (block < 0 || block > 999) throw StandInError.Validation("Malformed number key");
                digits.Append(block.ToString("D3"));
            }
            used = pos;
            var mantissa = EInteger.FromString(digits.ToString());
            return EDecimal.Create(negative ? mantissa.Negate() : mantissa, EInteger.FromInt32(exponent - digits.Length));
        }

        private static int Byte(byte[] src, int pos)
        {
            if (pos >= src.Length) throw StandInError.Validation("Malformed number key");
            return src[pos];
        }

        private static void WriteInt(Stream output, int v)
        {
            output.WriteByte((byte)(v >> 24));
            output.WriteByte((byte)(v >> 16));
            output.WriteByte((byte)(v >> 8));
            output.WriteByte((byte)v);
        }

        private static int ReadInt(byte[] src, int pos)
        {
            return (Byte(src, pos) << 24) | (Byte(src, pos + 1) << 16) | (Byte(src, pos + 2) << 8) | Byte(src, pos + 3);
        }
    }
}
