using System;
using System.Linq;

using VeldaNix.LibCs;

namespace VeldaNix.Bluetooth
{
    /// <summary>
    /// A Bluetooth (GATT) UUID. The bytes are kept in the order they travel over the air, least
    /// significant first, as BGAPI and the advertising data give them; the text is the usual form,
    /// most significant first: "7A4385C9-F7C7-4E22-9AFD-16D68FC588CA", or "180A" for a 16-bit UUID.
    /// </summary>
    public class BluetoothUuid
    {
        protected byte[] value;

        protected BluetoothUuid()
        {
        }

        public BluetoothUuid(byte[] value)
        {
            this.value = value;
        }

        /// <summary>
        /// Takes the text form, dashes optional; throws FormatException when it is not hexadecimal.
        /// </summary>
        public BluetoothUuid(string uuid)
        {
            value = BinConvert.HexToBytes(uuid.Replace("-", ""));
            Array.Reverse(value);
        }

        public byte[] ToBytes()
        {
            return value;
        }

        public static implicit operator byte[](BluetoothUuid uuid)
        {
            return (uuid == null) ? null : uuid.value;
        }

        public override string ToString()
        {
            byte[] bytes = (byte[])value.Clone();
            Array.Reverse(bytes);
            string s = BinConvert.ToHex(bytes);
            if (s.Length != 32)
            {
                return s;
            }
            return s.Substring(0, 8) + "-" + s.Substring(8, 4) + "-" + s.Substring(12, 4) + "-" + s.Substring(16, 4) + "-" + s.Substring(20);
        }

        /// <summary>
        /// Equal to a BluetoothUuid with the same bytes, or to a string holding its text form (any
        /// case, dashes optional).
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is string)
            {
                return string.Equals(ToString().Replace("-", ""), ((string)obj).Replace("-", ""), StringComparison.OrdinalIgnoreCase);
            }
            BluetoothUuid other = obj as BluetoothUuid;
            return (other != null) && value.SequenceEqual(other.value);
        }
    }
}
