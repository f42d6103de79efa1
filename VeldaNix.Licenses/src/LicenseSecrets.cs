using System;

namespace VeldaNix.Licenses
{
    /// <summary>
    /// This class contains secret codes for validating license properties.
    /// </summary>
    class LicenseSecrets
    {
        internal const int SaltLength = 4;

        /// <summary>
        /// AES key used to ecrypt proposed license request strings.
        ///
        /// <see cref="LicenseManager.ProtectRequest(string requestString)"/>
        /// </summary>
        internal static readonly byte[] RequestProtectAesKey = new byte[]
        {
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
        };

        internal static byte[] MachineId;

        internal static readonly DateTime LoadedDateTime = System.DateTime.Now;
    }
}
