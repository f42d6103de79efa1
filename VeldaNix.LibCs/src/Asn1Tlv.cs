using System;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// A BER-TLV: tag of one or more bytes (low 5 bits all set in the first byte, then bit 8 set while more follow),
    /// length in short form or long form (0x81 nn, 0x82 nn nn, ...), value.
    /// </summary>
    public class Asn1Tlv
    {
        /// <summary>The tag bytes, as in the encoding.</summary>
        public byte[] T { get; private set; }

        public byte[] V { get; private set; }

        public int L
        {
            get { return V.Length; }
        }

        public byte T_AsByte
        {
            get { return T[T.Length - 1]; }
        }

        public ushort T_AsWord
        {
            get { return (ushort)((T.Length > 1 ? T[T.Length - 2] << 8 : 0) | T[T.Length - 1]); }
        }

        private Asn1Tlv(byte[] tag, byte[] value)
        {
            T = tag;
            V = value;
        }

        public Asn1Tlv(int tag, byte[] value)
        {
            int n = (tag > 0xFFFF) ? 3 : (tag > 0xFF) ? 2 : 1;
            T = new byte[n];
            for (int i = 0; i < n; i++)
                T[i] = (byte)(tag >> (8 * (n - 1 - i)));
            V = value ?? new byte[0];
        }

        public byte[] Serialize()
        {
            byte[] length;
            if (V.Length < 0x80)
                length = new byte[] { (byte)V.Length };
            else if (V.Length <= 0xFF)
                length = new byte[] { 0x81, (byte)V.Length };
            else if (V.Length <= 0xFFFF)
                length = new byte[] { 0x82, (byte)(V.Length >> 8), (byte)V.Length };
            else
                length = new byte[] { 0x83, (byte)(V.Length >> 16), (byte)(V.Length >> 8), (byte)V.Length };
            return BinUtils.Concat(BinUtils.Concat(T, length), V);
        }

        /// <summary>Reads the first TLV of the buffer; null if it is not a valid TLV.</summary>
        public static Asn1Tlv Unserialize(byte[] buffer)
        {
            byte[] rest;
            return Unserialize(buffer, out rest);
        }

        /// <summary>Reads the first TLV of the buffer and gives the bytes after it; null (and no rest) if it is not a valid TLV.</summary>
        public static Asn1Tlv Unserialize(byte[] buffer, out byte[] rest)
        {
            rest = null;
            if ((buffer == null) || (buffer.Length < 2))
                return null;

            int p = 1;
            if ((buffer[0] & 0x1F) == 0x1F)
            {
                while ((p < buffer.Length) && ((buffer[p] & 0x80) != 0))
                    p++;
                p++;
            }
            if (p >= buffer.Length)
                return null;
            byte[] tag = BinUtils.Copy(buffer, 0, p);

            int length = buffer[p++];
            if (length > 0x80)
            {
                int n = length & 0x7F;
                if ((n > 3) || (p + n > buffer.Length))
                    return null;
                length = 0;
                for (int i = 0; i < n; i++)
                    length = (length << 8) | buffer[p++];
            }
            else if (length == 0x80)
            {
                return null;
            }
            if (p + length > buffer.Length)
                return null;

            rest = new byte[buffer.Length - p - length];
            Array.Copy(buffer, p + length, rest, 0, rest.Length);
            byte[] value = new byte[length];
            Array.Copy(buffer, p, value, 0, length);
            return new Asn1Tlv(tag, value);
        }

        /// <summary>Same as Unserialize.</summary>
        public static Asn1Tlv Deserialize(byte[] buffer, out byte[] rest)
        {
            return Unserialize(buffer, out rest);
        }
    }
}
