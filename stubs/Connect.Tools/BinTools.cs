// Stand-in for the maker's helper library (Connect.Tools): the byte, hex and bit-string conversions
// that the SDK calls.
using System;
using System.Linq;
using System.Text;

namespace Connect.Tools
{
    public enum EEndianess
    {
        BigEndian
    }

    public static class BinTools
    {
        /// <summary>A string of '0'/'1' characters, 8 to a byte, first bit most significant.</summary>
        public static byte[] GetBytesFromBinaryString(string bits, EEndianess endianess)
        {
            var result = new byte[(bits.Length + 7) / 8];
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i] == '1')
                    result[i / 8] |= (byte)(0x80 >> (i % 8));
                else if (bits[i] != '0')
                    throw new FormatException("Not a binary string: " + bits);
            }
            return result;
        }

        public static byte[] GetBytesFromHexString(string hex)
        {
            return Convert.FromHexString(hex.Replace(" ", string.Empty));
        }

        /// <summary>The bits of the data, first byte first; with separate each byte is followed by a space.</summary>
        public static string GetBinaryString(byte[] data, bool separate)
        {
            var builder = new StringBuilder();
            foreach (var b in data)
            {
                builder.Append(Convert.ToString(b, 2).PadLeft(8, '0'));
                if (separate)
                    builder.Append(' ');
            }
            return builder.ToString().TrimEnd();
        }

        public static string GetHexString(byte[] data)
        {
            return Convert.ToHexString(data);
        }

        /// <summary>Eight bytes from the offset, the first one most significant.</summary>
        public static ulong GetUInt64(byte[] data, int offset, EEndianess endianess)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++)
            {
                value = (value << 8) | data[offset + i];
            }
            return value;
        }

        /// <summary>Reads 64 bits from the given byte offset, first bit most significant.</summary>
        public static ulong GetUInt64Bits(byte[] data, int offset)
        {
            ulong value = 0;
            for (int bit = 0; bit < 64; bit++)
            {
                value = (value << 1) | (byte)((data[offset + bit / 8] >> (7 - bit % 8)) & 1);
            }
            return value;
        }

        public static short[] ArrayFromStringSigned(string text, char[] separators)
        {
            return text.Split(separators, StringSplitOptions.RemoveEmptyEntries).Select(short.Parse).ToArray();
        }

        public static string StringFromArray(this short[] values, char separator)
        {
            return string.Join(separator.ToString(), values);
        }
    }

    public static class HexEncoding
    {
        /// <summary>Parses hex text; count is the number of hex characters converted.</summary>
        public static byte[] GetBytes(string hex, out int count)
        {
            var digits = new string(hex.Where(Uri.IsHexDigit).ToArray());
            if (digits.Length % 2 != 0)
                digits = digits.Substring(0, digits.Length - 1);
            count = digits.Length;
            return Convert.FromHexString(digits);
        }
    }

    /// <summary>A growable byte buffer.</summary>
    public class DataBuffer
    {
        private byte[] _content;

        public DataBuffer()
        {
            _content = new byte[0];
        }

        public DataBuffer(byte[] data)
        {
            _content = (byte[])data.Clone();
        }

        public byte[] Content
        {
            get { return _content; }
        }

        public void AppendByteArray(byte[] data)
        {
            _content = _content.Concat(data).ToArray();
        }

        /// <summary>count bytes from the byte offset.</summary>
        public byte[] GetContent(int offset, int count)
        {
            var result = new byte[count];
            Array.Copy(_content, offset, result, 0, count);
            return result;
        }
    }
}
