/*
 * Backs the Type 2 tag logic with an NTAG reached over I2C instead of a PC/SC reader. It reuses
 * `TagType2` for NDEF handling and checks and overrides only the raw byte transfer and `Format`,
 * working in 16-byte blocks addressed by a single byte. Block 0 holds the header, and user data
 * starts at block 1.
 */
using System;

using VeldaNix.PCSC;
using VeldaNix.PCSC.CardHelpers;
using VeldaNix.LibCs;
using VeldaNix.NfcForum.Tags;
using VeldaNix.NfcForum.Ndef;

namespace VeldaNix.SmartReader.MasterCardV2
{
    class NtagI2c : TagType2
    {
        NTAG_I2C ntagI2c;

        public NtagI2c(MasterCardV2 parentCard, NTAG_I2C ntagI2c)
        {
            // Uses the protected base constructor, so `mifareUlCard` stays null and
            // `TagType2.Erase` falls back to `RawWrite`.
            this.UseFakeNonce = true;

            Logger.Debug("Instanciating a new NTAG card over the I2C channel");

            this.parentCard = parentCard;
            this.ntagI2c = ntagI2c;

            // If the device is not valid, `UID` and `tagHeader` stay null, and every later check
            // that needs the header returns false.
            if (ntagI2c.Valid)
            {
                UID = ntagI2c.UID;
                Logger.Debug("UID=" + BinConvert.ToHex(UID));

                tagHeader = ntagI2c.Read16(0);
                Logger.Debug("Tag header=" + BinConvert.ToHex(tagHeader));
            }

        }

        /// <summary>
        /// Writes `data` in 16-byte blocks from block 1 upward; a final partial block is padded
        /// with zeros. Block numbers stop at 0xFF because the address is one byte.
        /// </summary>
        protected override bool RawWrite(byte[] data)
        {
            int j = 1;
            int k = 0;

            while (j <= 0xFF && k < data.Length)
            {
                byte[] buf16 = new byte[16];

                int remaining = data.Length - k;
                if (remaining >= 16)
                {
                    Array.Copy(data, k, buf16, 0, 16);
                }
                else
                {
                    Array.Copy(data, k, buf16, 0, remaining);
                }

                if (!ntagI2c.Write16((byte)j, buf16))
                {
                    Logger.Debug("Failed to write the card at address " + j);
                    return false;
                }
                
                j++;
                k += 16;
            }

            return true;
        }

        /// <summary>
        /// Reads whole 16-byte blocks from block 1 and copies only the first `length` bytes, so
        /// e.g. 872 bytes need 55 blocks, the last one partly discarded.
        /// </summary>
        public override byte[] RawRead(uint length)
        {
            int j = 1;
            int k = 0;
            byte[] buf = new byte[length];

            while (j <= 0xFF && k < buf.Length) // i2c supports 8-bit addressing
            {
                byte[] buf16 = ntagI2c.Read16((byte)j);
                if (buf16 == null)
                {
                    Logger.Debug("Failed to read the card at address " + j);
                    return null;
                }

                for (int i = 0; i < 16; i++)
                {
                    if (k < buf.Length)
                        buf[k++] = buf16[i];
                }

                j++;
            }

            return buf;
        }


        /// <summary>
        /// Sets the header bytes 12–15 as `TagType2.Format` does, but writes back the whole 16-byte
        /// block 0 rather than only its last 4 bytes.
        /// </summary>
        public override bool Format()
        {
            if (tagHeader == null)
                return false;

            tagHeader[12] = 0xE1;
            tagHeader[13] = 0x10;
            tagHeader[14] = 0x6D;
            tagHeader[15] = 0;

            if (!ntagI2c.Write16(0, tagHeader))
                return false;

            return true;
        }
    }
}
