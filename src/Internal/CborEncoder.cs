/*
 * Converts client values into CBOR with PeterO.Cbor. The void overloads write one encoded item
 * straight to a stream, while those returning CBORObject build values that callers can nest before
 * writing. String, binary and number sets are wrapped in tags from DaxCborTypes, so a set can be
 * told apart from a plain array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PeterO.Cbor;
using PeterO.Numbers;

namespace Amazon.DAX.Internal
{
    // This class is for internal use only. It should not be exposed outside the client. 
    internal static class CborEncoder
    {
        public static void EncodeNull(Stream stream)
        {
            CBORObject.Null.WriteTo(stream);
        }

        public static void Encode(long value, Stream stream)
        {
            CBORObject.FromObject(value).WriteTo(stream);
        }

        public static void Encode(byte[] value, Stream stream)
        {
            CBORObject.FromObject(value).WriteTo(stream);
        }

        public static void Encode(string str, Stream stream)
        {
            // Writes the string directly, without building a CBORObject first.
            CBORObject.Write(str, stream);
        }

        public static void Encode(string[] val, Stream stream)
        {
            CBORObject.FromObject(val).WriteTo(stream);
        }

        public static void Encode(bool value, Stream stream)
        {
            (value ? CBORObject.True : CBORObject.False).WriteTo(stream);
        }

        public static void Encode<K, V>(Dictionary<K, V> map, Stream stream)
        {
            CBORObject.FromObject(map).WriteTo(stream);
        }

        public static CBORObject Encode(String val)
        {
            return CBORObject.FromObject(val);
        }

        /// <summary>
        /// MemoryStream.ToArray copies the stream's whole contents, whatever its Position.
        /// </summary>
        public static CBORObject Encode(MemoryStream byteArray)
        {
            return Encode(byteArray.ToArray());
        }

        public static CBORObject Encode(Byte[] bytes)
        {
            return CBORObject.FromObject(bytes);
        }

        public static CBORObject Encode(List<string> val)
        {
            return CBORObject.FromObjectAndTag(val, (int)DaxCborTypes.TAG_DDB_STRING_SET);
        }

        public static CBORObject Encode(List<MemoryStream> byteArrayList)
        {
            CBORObject rVal = CBORObject.NewArray();
            foreach (MemoryStream byteArray in byteArrayList)
            {
                rVal.Add(byteArray.ToArray());
            }
            // Each element becomes a byte string, and the tag marks the array as a binary set.
            return CBORObject.FromObjectAndTag(rVal, (int)DaxCborTypes.TAG_DDB_BINARY_SET);
        }

        private static readonly char[] DECIMAL_CHARS = ".eE".ToCharArray();

        /// <summary>
        /// Picks the CBOR number form from the string's shape. "12.5" or "1e3" contain a decimal
        /// mark or exponent and become a decimal; "1234567890123456789" has 19 characters and
        /// becomes a big integer; "-42" becomes a long.
        /// </summary>
        public static CBORObject EncodeStringNumber(String n)
        {
            if (n.IndexOfAny(DECIMAL_CHARS) != -1)
            {
                EDecimal val = EDecimal.FromString(n);
                return CBORObject.FromObject(val);
            }
            else
            {
                // Any string of 18 or fewer characters, even all digits, stays below
                // long.MaxValue, so Convert.ToInt64 cannot overflow here; a minus sign counts
                // toward the length.
                if (n.Length > 18)
                {
                    // May not fit in a long, encode as big integer
                    EInteger large = EInteger.FromString(n);
                    return CBORObject.FromObject(large);
                }

                long value = Convert.ToInt64(n);
                return CBORObject.FromObject(value);
            }
        }

        public static void EncodeStringNumber(String n, Stream stream)
        {
            EncodeStringNumber(n).WriteTo(stream);
        }

        public static CBORObject EncodeStringNumber(List<string> ns)
        {
            CBORObject rVal = CBORObject.NewArray();
            foreach (string n in ns)
            {
                rVal.Add(EncodeStringNumber(n));
            }
            // Every element goes through the single-value EncodeStringNumber, so one set can mix
            // longs, big integers and decimals.
            return CBORObject.FromObjectAndTag(rVal, (int)DaxCborTypes.TAG_DDB_NUMBER_SET);
        }
    }
}
