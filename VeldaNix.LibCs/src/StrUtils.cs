using System;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Conversions between strings and bytes, Base64/Base64Url/Base32 codings, and boolean texts.
    /// </summary>
    public static class StrUtils
    {
        /// <summary>One char per byte (Latin-1).</summary>
        public static string ToStr(byte[] data)
        {
            if (data == null)
                return "";
            return Encoding.GetEncoding("ISO-8859-1").GetString(data);
        }

        public static string ToStr_UTF8(this byte[] data)
        {
            return ToStr_UTF8(data, 0);
        }

        public static string ToStr_UTF8(this byte[] data, int offset)
        {
            if (data == null || offset >= data.Length)
                return "";
            return Encoding.UTF8.GetString(data, offset, data.Length - offset);
        }

        /// <summary>The UTF-8 bytes of the text, with a trailing 0 when zeroTerminated.</summary>
        public static byte[] ToBytes(this string text, bool zeroTerminated)
        {
            byte[] result = Encoding.UTF8.GetBytes(text);
            return zeroTerminated ? BinUtils.Concat(result, (byte) 0) : result;
        }

        public static byte[] ToBytes(this string text)
        {
            return ToBytes(text, false);
        }

        /// <summary>Base64, cut in lines of lineLength chars (0: one line).</summary>
        public static string Base64Encode(this byte[] data, int lineLength)
        {
            string s = Convert.ToBase64String(data);
            if (lineLength <= 0)
                return s;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i += lineLength)
            {
                if (i > 0)
                    sb.Append('\n');
                sb.Append(s, i, Math.Min(lineLength, s.Length - i));
            }
            return sb.ToString();
        }

        public static byte[] Base64Decode(string text)
        {
            return Convert.FromBase64String(text);
        }

        public static bool Base64TryDecode(string text, out byte[] data)
        {
            data = null;
            if (text == null)
                return false;
            try
            {
                data = Convert.FromBase64String(text);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>Base64 with the URL alphabet (RFC 4648 §5) and no padding.</summary>
        public static string Base64UrlEncode(this byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Base64UrlDecode(string text)
        {
            string s = text.Trim().TrimEnd('=').Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        /// <summary>Base32 (RFC 4648 alphabet, case and padding ignored).</summary>
        public static byte[] Base32Decode(string text)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            text = text.Trim().TrimEnd('=').ToUpperInvariant();
            byte[] result = new byte[text.Length * 5 / 8];
            int buffer = 0, bits = 0, n = 0;
            foreach (char c in text)
            {
                int v = alphabet.IndexOf(c);
                if (v < 0)
                    throw new FormatException("Invalid base32 value: " + text);
                buffer = (buffer << 5) | v;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    result[n++] = (byte) (buffer >> bits);
                }
            }
            return result;
        }

        /// <summary>True for "true", "yes", "on" or a non-zero number (any case).</summary>
        public static bool ReadBoolean(string text)
        {
            if (text == null)
                return false;
            text = text.Trim().ToLowerInvariant();
            int i;
            if (int.TryParse(text, out i))
                return i != 0;
            return text == "true" || text == "yes" || text == "on" || text == "y";
        }
    }
}
