/*
 * Writes a decimal number, given as a string, as bytes whose unsigned byte-by-byte order follows
 * numeric order, and reads such bytes back. The value starts with a header of one byte, or five
 * for large exponents, that carries the sign and decimal exponent. The mantissa follows as
 * three-digit blocks packed into 10-bit units, closed by a terminator unit that tells how many
 * trailing digits of the last block are padding. Descending order uses the same layout with every
 * byte inverted through xorMask. Decode returns how many bytes it consumed, so callers can keep
 * reading after the value.
 */
using PeterO.Numbers;
using System;
using System.IO;

namespace Amazon.DAX.Internal
{
    internal class LexDecimal
    {
        // Decimals are added in a varied-length format that preserves
        // lexicographic ordering of the original decimal string.

        /// <summary>
        /// XOR mask for ascending order
        /// </summary>
        private const int ASCENDING_XOR_MASK = 0;

        /// <summary>
        /// XOR mask for descending order
        /// </summary>
        private const int DESCENDING_XOR_MASK = -1;

        // Used to identify null values when decoding binary buffers of encoding H or N
        private const byte NULL_BYTE_LOW = 0;
        /// <summary>
        /// The bytes 0 and 255 never start an encoded number, in either order, so Decode reads
        /// either one as a null value.
        /// </summary>
        private const byte NULL_BYTE_HIGH = 255;

        private static readonly EInteger ONE_THOUSAND = EInteger.FromInt32(1000);
        private static readonly EInteger ONE_HUNDRED = EInteger.FromInt32(100);

        public static void EncodeStringNumber(String number, Stream stream, bool ascending = true)
        {
            // xorMask is XORed into every output byte; an all-ones mask inverts each byte, which
            // reverses unsigned order and gives a descending sort.
            int xorMask = ascending ? ASCENDING_XOR_MASK : DESCENDING_XOR_MASK;
            EDecimal value = EDecimal.FromString(number);

            // Zero's 0x80 sits above every negative header and below every positive one.
            if (value.IsZero)
            {
                // Zero is encoded as a single byte.
                stream.WriteByte((byte)(0x80 ^ xorMask));
                return;
            }

            // Get the precision...(Unscaled)
            int precision = value.Precision().ToInt32Checked();

            // ...and adjusted exponent (Scaled)
            int exponent = precision + value.Exponent.ToInt32Checked();

            // Sign and exponent.
            if (value.Sign < 0)
            {
                // exponent is the position of the decimal point relative to the first digit: for
                // "12.5" the mantissa is 125 with exponent -1 and precision 3, so exponent is 2.
                // Small negative values use 63 - exponent, giving bytes 2 to 125, so a larger
                // magnitude sorts lower.
                if (exponent >= -62 && exponent < 62)
                {
                    // A single "small" exponent byte.
                    stream.WriteByte((byte)((63 - exponent) ^ xorMask));
                }
                else
                {
                    // Negatives outside -62..61 use marker 0x01 (huge magnitude, lowest) or 0x7E
                    // (tiny magnitude, just below zero), then four exponent bytes. XOR with
                    // 0x7fffffff inverts all bits except the sign, so within each marker a larger
                    // exponent gives smaller bytes.
                    if (exponent < 0)
                    {
                        stream.WriteByte((byte)(0x7E ^ xorMask));
                    }
                    else
                    {
                        stream.WriteByte((byte)(0x01 ^ xorMask));
                    }
                    EncodeIntBigEndian((exponent ^ xorMask) ^ 0x7fffffff, stream);
                }
            }
            else // positive
            {
                // Small positive exponents map to 192 + exponent, bytes 130 to 253, so a larger
                // exponent sorts higher; "12.5" gets 194 (0xC2).
                if (exponent >= -62 && exponent < 62)
                {
                    // A single "small" exponent byte
                    stream.WriteByte((byte)((exponent + 192) ^ xorMask));
                }
                else
                {
                    // Large positives use 0x81 (tiny, just above zero) or 0xFE (huge, highest).
                    // Flipping the sign bit makes the big-endian bytes of the signed exponent
                    // compare in numeric order.
                    if (exponent < 0)
                    {
                        stream.WriteByte((byte)(0x81 ^ xorMask));
                    }
                    else
                    {
                        stream.WriteByte((byte)(0xFE ^ xorMask));
                    }
                    EncodeIntBigEndian((exponent ^ xorMask) ^ -2147483648, stream);
                }
            }

            // The mantissa...

            EInteger unscaledValue = value.Mantissa;
            int shift = 2;
            // The mantissa is right-padded with zeros to a multiple of three digits, and shift
            // records the padding: 2 means none, 1 means one zero, 0 means two. For 125, with
            // three digits, shift stays 2.
            int blocksLeadingZeros = precision % 3;
            if (blocksLeadingZeros == 1)
            {
                shift = 0;
                unscaledValue = unscaledValue.Multiply(ONE_HUNDRED);
            }
            else if (blocksLeadingZeros == 2)
            {
                shift = 1;
                unscaledValue = unscaledValue.Multiply(EInteger.Ten);
            }

            int bias;

            if (unscaledValue.Sign >= 0)
            {
                // Positive blocks 0..999 become units 12..1011, leaving 0, 1 and 2 free for
                // terminators. Negatives use bias 1011 and the mirrored terminators 1023 - shift,
                // which are the values Decode checks for.
                bias = 12;
            }
            else
            {
                // Negative...keep all except one bit
                bias = 1011;
                shift = 1023 - shift;
            }

            // One unit per 10 bits of mantissa, plus one for the terminator. Since 2^10 exceeds
            // 1000 this estimate can only fall short, and the branch in the loop below adds a slot
            // at the front when it does.
            int size = ((unscaledValue.GetSignedBitLengthAsEInteger().ToInt32Checked() + 9) / 10) + 1;
            int[] units = new int[size];

            // The terminator goes last; blocks are then filled from the right, least significant
            // first.
            units[--size] = shift;

            while (unscaledValue.Sign != 0)
            {
                EInteger[] split = unscaledValue.DivRem(ONE_THOUSAND);
                if (--size < 0)
                {
                    // Next digit not already allocated, allocate more space
                    int[] literals = new int[units.Length + 1];
                    Array.Copy(units, 0, literals, 1, units.Length);
                    units = literals;
                    size = 0;
                }

                // For 125 this gives 125 + 12 = 137, so "12.5" becomes units 137 and 2.
                units[size] = split[1].ToInt32Checked() + bias;
                unscaledValue = split[0];
            }

            int acc = 0;
            int bits = 0;
            // Units are packed as 10-bit fields, most significant bit first, and a byte is emitted
            // whenever eight bits are pending. Only the low bits of acc matter, because the byte
            // cast drops the rest.
            for (int i = 0; i < units.Length; i++)
            {
                acc = (acc << 10) | units[i];
                bits += 10;
                do
                {
                    stream.WriteByte((byte)((acc >> (bits -= 8)) ^ xorMask));
                } while (bits >= 8);
            }
            if (bits != 0)
            {
                // Leftover bits are left-aligned and zero-padded. For units 137 and 2 the 20 bits
                // give 0x22, 0x40 and then 0x20, so "12.5" encodes as 0xC2 0x22 0x40 0x20.
                stream.WriteByte((byte)((acc << (8 - bits)) ^ xorMask));
            }
        }

        private static void EncodeIntBigEndian(int v, Stream stream)
        {
            // BitConverter follows machine byte order, so on little-endian hosts the bytes are
            // reversed to big-endian, where byte order matches numeric order.
            byte[] bytes = BitConverter.GetBytes(v);
            if (BitConverter.IsLittleEndian)
            {
                byte tmp = bytes[0];
                bytes[0] = bytes[3];
                bytes[3] = tmp;

                tmp = bytes[1];
                bytes[1] = bytes[2];
                bytes[2] = tmp;
            }
            stream.Write(bytes, 0, 4);
        }

        public static String DecodeToString(byte[] toDecode)
        {
            return DecodeToString(toDecode, 0);
        }

        /// <summary>
        /// Decodes an ascending encoding starting at srcOffset and formats the result with
        /// EDecimal.ToString.
        /// </summary>
        public static string DecodeToString(byte[] toDecode, int srcOffset)
        {
            EDecimal decodedBigDecimal;

            Decode(toDecode, srcOffset, out decodedBigDecimal);
            return decodedBigDecimal.ToString();
        }

        public static int Decode(byte[] src, int srcOffset, out EDecimal valueRef)
        {
            return Decode(src, srcOffset, out valueRef, ASCENDING_XOR_MASK);
        }

        public static int DecodeDesc(byte[] src, int srcOffset, out EDecimal valueRef)
        {
            return Decode(src, srcOffset, out valueRef, DESCENDING_XOR_MASK);
        }

        /// <summary>
        /// Reverses the encoder: the header gives sign, bias and exponent, then 10-bit units are
        /// read until a terminator appears. Each block is folded into unscaledValue one step late,
        /// so that when the terminator arrives the last block can still be trimmed of its padding
        /// digits.
        /// </summary>
        private static int Decode(byte[] src, int srcOffset, out EDecimal valueRef, int xorMask)
        {
            int initialOffset = srcOffset;
            EInteger unscaledValue;
            EInteger scale;

            int bits = (src[srcOffset] ^ xorMask) & 0xFF;

            int bias;
            int decodedExponent;

            switch (bits)
            {
                case NULL_BYTE_LOW:
                case NULL_BYTE_HIGH:
                    valueRef = null;
                    return 1; // Return that one byte was read
                // 0x7f is read as zero along with the encoder's 0x80.
                case 0x7f:
                case 0x80:
                    valueRef = EDecimal.Zero;
                    return 1; // Return that one byte was read
                case 0x01:
                case 0x7e:
                    // Five header bytes, the marker plus four exponent bytes, undoing the
                    // encoder's XOR steps.
                    bias = 1011;
                    decodedExponent = DecodeIntBigEndian(src, srcOffset + 1) ^ xorMask;
                    srcOffset += 4;
                    decodedExponent = decodedExponent ^ 0x7fffffff;
                    srcOffset += 1;
                    break;
                case 0x81:
                case 0xfe:
                    bias = 12;
                    decodedExponent = DecodeIntBigEndian(src, srcOffset + 1) ^ xorMask;
                    decodedExponent = (int)(decodedExponent ^ 0x80000000L);
                    srcOffset += 4;
                    srcOffset += 1;
                    break;
                default:
                    decodedExponent = (src[srcOffset++] ^ xorMask) & 0xFF;
                    // Small positive headers are 130..253 and small negative ones 2..125, so 130
                    // separates them.
                    if (decodedExponent >= 130)
                    {
                        bias = 12;
                        decodedExponent -= 192;
                    }
                    else
                    {
                        bias = 1011;
                        decodedExponent = 63 - decodedExponent;
                    }
                    break;
            }

            unscaledValue = null;
            int totalDigits = 0;
            int byteCopy = 0;
            int bitsCopy = 0;
            EInteger block = null;
            bool foundEnd = false;
            while (!foundEnd)
            {
                byteCopy = (byteCopy << 8) | ((src[srcOffset++] ^ xorMask) & 0xFF);
                bitsCopy += 8;
                if (bitsCopy >= 10)
                {
                    // Takes the oldest 10 pending bits as the next unit.
                    int v = (byteCopy >> (bitsCopy - 10)) & 0x3FF;
                    if (v == 0 || v == 1023)
                    {                       // 2-digit block of leading zeros
                        if (block == null)
                        {
                            block = EInteger.Zero;
                        }
                        // The last block held two padding zeros; dividing by 100 drops them, and
                        // only one real digit is counted.
                        block = block.Divide(ONE_HUNDRED);
                        if (unscaledValue == null)
                        {
                            unscaledValue = block;
                        }
                        else
                        {
                            unscaledValue = unscaledValue.Multiply(EInteger.Ten).Add(block);
                        }
                        totalDigits++;
                        foundEnd = true;
                        continue;
                    }
                    else if (v == 1 || v == 1022)
                    {                  // 1-digit block of leading zeros
                        if (block == null)
                        {
                            block = EInteger.Zero;
                        }
                        // The last block held one padding zero; dividing by 10 drops it, leaving
                        // two digits.
                        block = block.Divide(EInteger.Ten);
                        if (unscaledValue == null)
                        {
                            unscaledValue = block;
                        }
                        else
                        {
                            unscaledValue = unscaledValue.Multiply(ONE_HUNDRED).Add(block);
                        }
                        totalDigits += 2;
                        foundEnd = true;
                        continue;
                    }
                    else if (v == 2 || v == 1021)
                    {         // zero block
                        // No padding, so the last block keeps all three digits. For "12.5" the
                        // block 125 from unit 137 is folded in here.
                        if (unscaledValue == null)
                        {
                            unscaledValue = block;
                        }
                        else
                        {
                            unscaledValue = unscaledValue.Multiply(
                              ONE_THOUSAND).Add(block);
                        }
                        totalDigits += 3;
                        foundEnd = true;
                        continue;
                    }

                    // At the first unit there is no earlier block, so block is still null and no
                    // digits are counted.
                    if (unscaledValue == null)
                    {
                        unscaledValue = block;
                        if (unscaledValue != null)
                        {
                            totalDigits += 3;
                        }
                    }
                    else
                    {
                        unscaledValue = unscaledValue.Multiply(ONE_THOUSAND).Add(block);
                        totalDigits += 3;
                    }
                    bitsCopy -= 10;
                    block = EInteger.FromInt32(v - bias);
                }
            }
            // The scale is the exponent minus the digits read: for "12.5", 2 - 3 = -1, giving
            // 125E-1.
            scale = EInteger.FromInt32(decodedExponent - totalDigits);
            valueRef = EDecimal.Create(unscaledValue, scale);
            // Counts both header and mantissa bytes: four for "12.5".
            return srcOffset - initialOffset;
        }

        private static int DecodeIntBigEndian(byte[] b, int offset)
        {
            // The lower three bytes are masked to their unsigned value, and the first byte
            // supplies the sign bit.
            return (b[offset] << 24) | ((b[offset + 1] & 0xFF) << 16) | ((b[offset + 2] & 0xFF) << 8) | (b[offset + 3] & 0xFF);
        }
    }
}
