/*
 * Converts license data between bytes and text, and wraps payloads in a salted, encrypted
 * envelope. The Base32 codec packs 5 bits per symbol using a shuffled 32-character alphabet. The
 * static constructor derives `MASK`, `SHIFT` and the reverse lookup from that alphabet, so the
 * codec depends on it. `Armor` appends a one-byte XOR checksum, encrypts with AES-CTR through
 * `LicenseCrypto` using an IV built from a salt, and prepends the salt. `Unarmor` undoes these
 * steps in reverse order. Hex, UTF-8 and byte-array helpers support both paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace VeldaNix.Licenses
{
    static class LicenseUtils
    {

        /**
         * The alphabet is agnostic, the digits from this alphabet are from 0 to 31 (00 to 1F).
         *
         * The padding char is '='.
         */

        private static readonly char[] DIGITS =
        {
            'N', '4', 'B', 'V',
            'C', 'X', 'W', 'M',
            'L', 'K', '3', 'J',
            'H', 'G', 'F', '2',
            'D', 'S', 'Q', 'P',
            'O', 'I', '7', 'U',
            'Y', 'T', 'R', 'E',
            'Z', 'A', '6', '5',
        };

        /// <summary>
        /// Both values are set from `DIGITS.Length` (32) in the static constructor, giving `MASK` =
        /// 31 and `SHIFT` = 5 bits per symbol.
        /// </summary>
        private static int MASK;
        private static int SHIFT;

        /// <summary>
        /// Reverse lookup from alphabet character to its 0–31 value; `Base32Decode` rejects any
        /// character not in it.
        /// </summary>
        private static Dictionary<char, int> CHAR_MAP = new Dictionary<char, int>();

        private const string SEPARATOR = "-";

        /// <summary>
        /// Runs once before any member is used, so `MASK`, `SHIFT` and `CHAR_MAP` always match
        /// `DIGITS`.
        /// </summary>
        static LicenseUtils()
        {
            MASK = DIGITS.Length - 1;
            SHIFT = numberOfTrailingZeros(DIGITS.Length);
            for (int i = 0; i < DIGITS.Length; i++)
            {
                CHAR_MAP[DIGITS[i]] = i;
            }
        }

        /// <summary>
        /// Counts the low zero bits by binary search, shifting left by 16, 8, 4 and 2 and keeping
        /// each shift that leaves a nonzero value. For 32, the shifts by 16, 8 and 2 are kept, so n
        /// goes 31→15→7→5; the shift by 4 overflows to 0 and is skipped. The final bit test
        /// subtracts 0, giving 5.
        /// </summary>
        private static int numberOfTrailingZeros(int i)
        {
            if (i == 0) return 32;
            int n = 31;
            int y;

            y = i << 16;
            if (y != 0)
            {
                n -= 16;
                i = y;
            }
            y = i << 8;
            if (y != 0)
            {
                n -= 8;
                i = y;
            }
            y = i << 4;
            if (y != 0)
            {
                n -= 4;
                i = y;
            }
            y = i << 2;
            if (y != 0)
            {
                n -= 2;
                i = y;
            }
            // The last step subtracts 1 when the second-lowest remaining bit is set, resolving the
            // final two candidate positions.
            return n - (int)(((uint)(i << 1)) >> 31);
        }

        /// <summary>
        /// Accepts lowercase letters, "-" separators and trailing "=" padding, so a grouped or
        /// padded string decodes the same as the bare form.
        /// </summary>
        public static byte[] Base32Decode(String encoded)
        {
            // Remove separators
            encoded = encoded.Trim().Replace(SEPARATOR, "");

            // Remove padding
            encoded = Regex.Replace(encoded, "[=]*$", "");

            // to upcase
            encoded = encoded.ToUpper();

            if (encoded.Length == 0)
            {
                return new byte[0];
            }

            // Leftover bits that do not fill a whole byte are dropped: 13 symbols hold 65 bits and
            // yield 65/8 = 8 bytes, matching the 8-byte machine ID encoding.
            byte[] result = new byte[encoded.Length * SHIFT / 8];
            int buffer = 0;
            int bufferBitLength = 0;
            int pos = 0;

            foreach (var c in encoded.ToCharArray())
            {

                if (!CHAR_MAP.ContainsKey(c))
                {
                    throw new LicenseException("Illegal character: " + c);
                }
                // `buffer` keeps shifting left and older high bits overflow away; this is harmless
                // because the byte cast below reads only the 8 bits just above the unconsumed
                // ones.
                buffer <<= SHIFT;
                buffer |= CHAR_MAP[c] & MASK;
                bufferBitLength += SHIFT;

                if (bufferBitLength >= 8)
                {
                    result[pos++] = (byte)(buffer >> (bufferBitLength - 8));
                    bufferBitLength -= 8;
                }
            }

            return result;
        }

        /// <summary>
        /// Emits one symbol per 5 bits, MSB first. For example, 8 bytes (64 bits) become 13
        /// symbols, and the last symbol carries 4 data bits plus 1 zero bit.
        /// </summary>
        public static string Base32Encode(byte[] data, bool padOutput = false)
        {
            if (data.Length == 0)
            {
                return "";
            }
            if (data.Length >= (1 << 28))
            {
                // The computation below will fail, so don't do it.
                throw new ArgumentOutOfRangeException("data");
            }

            StringBuilder stringBuilder = new StringBuilder((data.Length * 8 + SHIFT - 1) / SHIFT);
            int buffer = data[0];
            int next = 1;
            int bitsLeft = 8;
            // The loop continues while unread bits remain in `buffer` or bytes remain in `data`.
            // It refills 8 bits at a time whenever fewer than 5 bits are left.
            while (bitsLeft > 0 || next < data.Length)
            {
                if (bitsLeft < SHIFT)
                {
                    if (next < data.Length)
                    {
                        buffer <<= 8;
                        buffer |= (data[next++] & 0xff);
                        bitsLeft += 8;
                    }
                    else
                    {
                        // At the end of the input, zero bits are shifted in so the final partial
                        // group becomes a full 5-bit symbol.
                        int pad = SHIFT - bitsLeft;
                        buffer <<= pad;
                        bitsLeft += pad;
                    }
                }
                int index = MASK & (buffer >> (bitsLeft - SHIFT));
                bitsLeft -= SHIFT;
                stringBuilder.Append(DIGITS[index]);
            }

            if (padOutput)
            {
                // Pads to a multiple of 8 symbols. With 13 symbols, 13 % 8 = 5, so 3 "=" are
                // added; a length already divisible by 8 gives padding 8, which the ternary turns
                // into none.
                int padding = 8 - (stringBuilder.Length % 8);
                if (padding > 0)
                {
                    stringBuilder.Append(new string('=', padding == 8 ? 0 : padding));
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Armor some payload.
        /// 
        /// Armor is a level of protection applied to license blocks with a reverse-XOR of all bytes and given random salt.
        /// </summary>
        /// <param name="salt"></param>
        /// <param name="keyValue"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        internal static byte[] Armor(byte[] salt, byte[] keyValue, byte[] buffer)
        {
            // Only the first 4 salt bytes feed the IV and are written to the output. The output is
            // therefore the salt, then the encrypted payload, then one encrypted checksum byte.
            if (salt.Length > 4)
                salt = Copy(salt, 0, 4);

            var ivBytes = LicenseCrypto.CreateIV(salt);

            // compute the armor value
            byte oneByteXorSum = 0;
            // The appended byte equals the XOR of all payload bytes, so the XOR over payload plus
            // that byte is 0, which is exactly what `Unarmor` tests.
            for (int i = 0; i < buffer.Length; i++)
                oneByteXorSum ^= buffer[i];

            buffer = Concat(buffer, oneByteXorSum);

            // encrypt armored license string
            buffer = LicenseCrypto.AES_CTR_Encrypt(keyValue, buffer, ivBytes);

            // prepend salt bytes to message for IV derivation
            buffer = Concat(salt, buffer);

            return buffer;
        }

        /// <summary>
        /// Armor a payload.
        /// </summary>
        /// <param name="keyValue"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        internal static byte[] Armor(byte[] keyValue, byte[] buffer)
        {
            // A fresh random salt of `SaltLength` bytes gives a different IV, and so different
            // ciphertext, each time the same payload is armored.
            return Armor(LicenseCrypto.GetRandomBytes(LicenseSecrets.SaltLength), keyValue, buffer);
        }

        /// <summary>
        /// Remove armor from an armored license block.
        /// </summary>
        /// <param name="keyValue"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        internal static byte[] Unarmor(byte[] keyValue, byte[] buffer)
        {
            // prepend salt bytes to message for IV derivation
            if (buffer.Length >= LicenseSecrets.SaltLength + 1)
            {
                // The first 4 bytes are the salt written by `Armor`; they rebuild the same IV that
                // was used for encryption.
                var ivBytes = LicenseCrypto.CreateIV(Copy(buffer, 0, LicenseSecrets.SaltLength));

                buffer = Copy(buffer, LicenseSecrets.SaltLength, buffer.Length - LicenseSecrets.SaltLength);

                buffer = LicenseCrypto.AES_CTR_Decrypt(keyValue, buffer, ivBytes);

                // compute armor checksum
                byte oneByteXorSum = 0;
                for (int i = 0; i < buffer.Length; i++)
                    oneByteXorSum ^= buffer[i];

                // Input that is too short, or that fails the zero-XOR check after decryption,
                // falls through to the same `InvalidLicenseArmor` exception.
                if (oneByteXorSum == 0)
                {
                    // strip xor byte
                    buffer = Copy(buffer, 0, buffer.Length - 1);
                    return buffer;
                }
            }
            throw new LicenseException(LicenseStrings.InvalidLicenseArmor);
        }

        internal static byte[] ToBytes(string input)
        {
            return System.Text.Encoding.UTF8.GetBytes(input);
        }

        /// <summary>
        /// Produces two uppercase hex digits per byte; a null or empty array gives an empty string.
        /// </summary>
        internal static string ToHex(byte[] val)
        {
            string result = "";
            if (val != null)
            {
                for (int i = 0; i < val.Length; i++)
                    result += String.Format("{0:X2}", val[i]);
            }
            return result;
        }

        private static int ParseNibble(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';
            else if (c >= 'A' && c <= 'F')
                return c - 'A' + 10;
            else if (c >= 'a' && c <= 'f')
                return c - 'a' + 10;
            else
                throw new System.ArgumentException("Invalid hex digit: " + c);
        }

        /// <summary>
        /// Reads pairs of characters; an odd trailing character is ignored because the length is
        /// halved with integer division.
        /// </summary>
        internal static byte[] FromHex(string val)
        {
            var result = new byte[val.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = (byte)((ParseNibble(val[2 * i]) << 4) | (ParseNibble(val[2 * i + 1])));
            return result;
        }

        /// <summary>
        /// Decodes only up to the first zero byte, so zero-filled trailing space in a fixed-size
        /// buffer is not included in the string.
        /// </summary>
        internal static string ToStr(byte[] buffer)
        {
            int len = 0;
            while ((len < buffer.Length) && (buffer[len] != 0))
                len++;
            return System.Text.Encoding.UTF8.GetString(buffer, 0, len);
        }

        internal static byte[] Concat(byte[] a, byte[] b)
        {
            int l1 = a.Length;
            int l2 = b.Length;
            byte[] result = new byte[l1 + l2];
            System.Array.Copy(a, 0, result, 0, l1);
            System.Array.Copy(b, 0, result, l1, l2);
            return result;
        }

        /// <summary>
        /// With `length` 0, a negative offset takes the last |offset| bytes, a positive offset
        /// takes everything from that offset, and offset 0 gives an empty array. A negative
        /// `length` drops that many bytes from the end: for a 10-byte array, `Copy(a, 2, -3)` gives
        /// length 10−3−2 = 5, which is bytes 2 to 6.
        /// </summary>
        internal static byte[] Copy(byte[] a, int offset = 0, int length = 0)
        {
            if (length == 0)
            {
                if (offset < 0)
                {
                    length = Math.Abs(offset);
                    offset = a.Length - length;
                }
                else if (offset > 0)
                {
                    length = a.Length - offset;
                }
            }
            else if (length < 0)
            {
                length = Math.Abs(length);
                length = a.Length - length - offset;
            }

            byte[] result = new byte[length];
            System.Array.Copy(a, offset, result, 0, length);

            return result;
        }

        /// <summary>
        /// Appends one byte; `Armor` uses this to attach the checksum byte.
        /// </summary>
        internal static byte[] Concat(byte[] a, byte b)
        {
            int l1 = a.Length;
            byte[] result = new byte[l1 + 1];
            System.Array.Copy(a, 0, result, 0, l1);
            result[l1] = b;
            return result;
        }

        /// <summary>
        /// Prepends one byte to a copy of `b`.
        /// </summary>
        internal static byte[] Concat(byte a, byte[] b)
        {
            int l2 = b.Length;
            byte[] result = new byte[1 + l2];
            result[0] = a;
            System.Array.Copy(b, 0, result, 1, l2);
            return result;
        }
    }
}
