using System;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Helpers on byte arrays. Numbers are big-endian unless an Endianness is given.
    /// </summary>
    public static class BinUtils
    {
        public enum Endianness
        {
            BigEndian,
            LittleEndian,
            BIG_ENDIAN = BigEndian,
            Big = BigEndian,
            Little = LittleEndian,
            LE = LittleEndian
        }

        /// <summary>Copies length bytes from offset; a length of 0 copies up to the end.</summary>
        public static byte[] Copy(this byte[] src, int offset, int length)
        {
            if (length == 0)
                length = src.Length - offset;
            byte[] result = new byte[length];
            Array.Copy(src, offset, result, 0, length);
            return result;
        }

        public static byte[] Copy(byte[] src, int offset)
        {
            return Copy(src, offset, 0);
        }

        public static byte[] Concat(byte[] a, byte[] b)
        {
            if (a == null)
                a = new byte[0];
            if (b == null)
                b = new byte[0];
            byte[] result = new byte[a.Length + b.Length];
            Array.Copy(a, 0, result, 0, a.Length);
            Array.Copy(b, 0, result, a.Length, b.Length);
            return result;
        }

        public static byte[] Concat(byte a, byte[] b)
        {
            return Concat(new byte[] { a }, b);
        }

        public static byte[] Concat(byte[] a, byte b)
        {
            return Concat(a, new byte[] { b });
        }

        public static bool Equals(byte[] a, byte[] b)
        {
            if (a == null || b == null)
                return a == b;
            return a.Length == b.Length && Equals(a, b, a.Length);
        }

        /// <summary>Compares the first n bytes.</summary>
        public static bool Equals(byte[] a, byte[] b, int n)
        {
            if (a == null || b == null || a.Length < n || b.Length < n)
                return false;
            for (int i = 0; i < n; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        /// <summary>Pads with zeros at the end up to min bytes, or cuts the end down to max bytes.</summary>
        public static byte[] EnsureSize(byte[] data, int min, int max)
        {
            if (data.Length < min)
                return Concat(data, new byte[min - data.Length]);
            if (data.Length > max)
                return Copy(data, 0, max);
            return data;
        }

        /// <summary>The first 4 bytes, big-endian.</summary>
        public static uint BytesToUInt32(this byte[] data)
        {
            return ToDword(data);
        }

        public static uint ToDword(byte[] data, Endianness endianness = Endianness.BigEndian)
        {
            if (endianness == Endianness.LittleEndian)
                return (uint) (data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24));
            return (uint) ((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]);
        }

        public static ushort ToWord(byte[] data, Endianness endianness = Endianness.BigEndian)
        {
            if (endianness == Endianness.LittleEndian)
                return (ushort) (data[0] | (data[1] << 8));
            return (ushort) ((data[0] << 8) | data[1]);
        }

        public static byte[] FromDword(uint value, Endianness endianness = Endianness.BigEndian)
        {
            byte[] result = { (byte) (value >> 24), (byte) (value >> 16), (byte) (value >> 8), (byte) value };
            if (endianness == Endianness.LittleEndian)
                Array.Reverse(result);
            return result;
        }

        public static byte[] FromWord(ushort value, Endianness endianness = Endianness.BigEndian)
        {
            byte[] result = { (byte) (value >> 8), (byte) value };
            if (endianness == Endianness.LittleEndian)
                Array.Reverse(result);
            return result;
        }

        public static byte[] MD5(byte[] data)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                return md5.ComputeHash(data);
        }
    }
}
