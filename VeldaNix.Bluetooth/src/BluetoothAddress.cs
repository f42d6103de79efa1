using System;

namespace VeldaNix.Bluetooth
{
    /// <summary>
    /// A 6-byte Bluetooth device address. Like BluetoothUuid, the bytes are in over-the-air order
    /// (least significant first, as BGAPI gives them) and the text is most significant first:
    /// "01:23:45:67:89:AB".
    /// </summary>
    public class BluetoothAddress
    {
        private byte[] value;

        public BluetoothAddress(byte[] value)
        {
            if ((value == null) || (value.Length != 6))
            {
                throw new ArgumentException("A Bluetooth address has 6 bytes");
            }
            this.value = value;
        }

        /// <summary>
        /// Takes the text form "01:23:45:67:89:AB"; throws FormatException on any other text.
        /// </summary>
        public BluetoothAddress(string address)
        {
            string[] parts = address.Split(':');
            if (parts.Length != 6)
            {
                throw new FormatException("Invalid Bluetooth address: " + address);
            }
            value = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                value[5 - i] = Convert.ToByte(parts[i], 16);
            }
        }

        public byte[] ToBytes()
        {
            return value;
        }

        public override string ToString()
        {
            byte[] bytes = (byte[])value.Clone();
            Array.Reverse(bytes);
            return BitConverter.ToString(bytes).Replace("-", ":");
        }
    }
}
