using System;
using System.Globalization;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Conversions between binary values and hexadecimal text (upper case, no separator).
    /// </summary>
    public static class BinConvert
    {
        public static string ToHex(this byte[] data)
        {
            if (data == null)
                return "";
            return ToHex(data, 0, data.Length);
        }

        public static string ToHex(byte[] data, int length)
        {
            return ToHex(data, 0, length);
        }

        public static string ToHex(byte[] data, uint length)
        {
            return ToHex(data, 0, (int) length);
        }

        public static string ToHex(byte[] data, int offset, int length)
        {
            if (data == null)
                return "";
            StringBuilder sb = new StringBuilder(2 * length);
            for (int i = offset; i < offset + length; i++)
                sb.Append(data[i].ToString("X2"));
            return sb.ToString();
        }

        public static string ToHex(byte value)
        {
            return value.ToString("X2");
        }

        public static string ToHex(ushort value)
        {
            return value.ToString("X4");
        }

        public static string ToHex(this uint value)
        {
            return value.ToString("X8");
        }

        /// <summary>Lower-case form of ToHex(byte[]).</summary>
        public static string tohex(byte[] data)
        {
            return ToHex(data).ToLowerInvariant();
        }

        /// <summary>True when the text is a non-empty, even-length run of hexadecimal digits (blanks ignored).</summary>
        public static bool IsHex(this string text)
        {
            if (text == null)
                return false;
            text = Clean(text);
            if (text.Length == 0 || (text.Length % 2) != 0)
                return false;
            foreach (char c in text)
                if (!Uri.IsHexDigit(c))
                    return false;
            return true;
        }

        /// <summary>Converts hexadecimal text (blanks ignored); throws FormatException on bad text.</summary>
        public static byte[] HexToBytes(string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            text = Clean(text);
            if (text.Length > 0 && !IsHex(text))
                throw new FormatException("Invalid hexadecimal value: " + text);
            byte[] result = new byte[text.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = byte.Parse(text.Substring(2 * i, 2), NumberStyles.HexNumber);
            return result;
        }

        public static byte HexToByte(this string text)
        {
            byte[] b = HexToBytes(text);
            if (b.Length != 1)
                throw new FormatException("Invalid hexadecimal byte: " + text);
            return b[0];
        }

        public static ushort HexToWord(string text)
        {
            byte[] b = HexToBytes(text);
            if (b.Length != 2)
                throw new FormatException("Invalid hexadecimal word: " + text);
            return (ushort) ((b[0] << 8) | b[1]);
        }

        /// <summary>Parses a hexadecimal number, with or without a 0x prefix.</summary>
        public static int ParseHexInt32(string text)
        {
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2);
            return int.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static bool TryHexToBytes(string text, out byte[] result)
        {
            result = TryHexToBytes(text);
            return result != null;
        }

        public static bool TryHexToBytes(string text, out byte[] result, int minLength, int maxLength)
        {
            result = TryHexToBytes(text, minLength, maxLength);
            return result != null;
        }

        /// <summary>Returns null when the text is not hexadecimal.</summary>
        public static byte[] TryHexToBytes(string text)
        {
            if (text == null)
                return null;
            text = Clean(text);
            if (text.Length > 0 && !IsHex(text))
                return null;
            return HexToBytes(text);
        }

        /// <summary>Returns null when the text is not hexadecimal or its length in bytes is out of [minLength, maxLength].</summary>
        public static byte[] TryHexToBytes(string text, int minLength, int maxLength)
        {
            byte[] result = TryHexToBytes(text);
            if (result == null || result.Length < minLength || result.Length > maxLength)
                return null;
            return result;
        }

        private static string Clean(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
                if (!char.IsWhiteSpace(c))
                    sb.Append(c);
            return sb.ToString();
        }
    }
}
