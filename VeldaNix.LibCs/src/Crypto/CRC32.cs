namespace VeldaNix.LibCs.Crypto
{
    /// <summary>CRC-32 (IEEE 802.3, as in zip/Ethernet).</summary>
    public static class CRC32
    {
        /// <summary>The CRC of the data, 4 bytes, most significant first.</summary>
        public static byte[] Hash(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = ((crc & 1) != 0) ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return BinUtils.FromDword(~crc);
        }
    }
}
