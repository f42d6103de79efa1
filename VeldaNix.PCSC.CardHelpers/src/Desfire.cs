/*
 * MIFARE DESFire EV1 commands, sent as ISO 7816 wrapped native commands (CLA 90, status in SW2)
 * in mode 1, or as raw native frames (status in the first byte) otherwise. After AES (AA) or
 * ISO 2K3DES (1A) authentication, the EV1 secure messaging runs on one IV chain: every plain
 * command updates the CMAC, every plain answer carries an 8-byte CMAC, and enciphered data ends
 * with a CRC32 before its zero padding. Methods return ST_SUCCESS, the card's status byte, or
 * ST_ERROR when the exchange failed or the answer did not verify.
 */
using System;
using System.Linq;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

using VeldaNix.LibCs;

namespace VeldaNix.PCSC.CardHelpers
{
    public class Desfire : CardHelper
    {
        public const long ST_SUCCESS = 0;
        private const long ST_ERROR = -1;
        private const byte ST_MORE = 0xAF;

        public const uint AID_ROOT = 0;

        public struct DF_VERSION_INFO
        {
            public byte bSwStorageSize;
        }

        /// <summary>
        /// Largest data part of one frame; longer commands continue with AF frames
        /// </summary>
        private const int FrameSize = 52;

        private readonly byte mode;

        /* Session, while authenticated (cipher is null otherwise) */
        private IBlockCipher cipher;
        private byte[] sessionKey;
        private byte[] iv;
        private byte authKeyNo;

        public Desfire(ICardApduTransmitter Channel, byte mode) : base(Channel)
        {
            this.mode = mode;
        }

        public override bool SelfTest()
        {
            return true;
        }


        #region Exchanges

        /// <summary>
        /// One frame: command code and data out, status and data back
        /// </summary>
        private long Frame(byte cmd, byte[] data, out byte[] answer)
        {
            answer = null;
            RAPDU rapdu = Channel.Transmit((mode == 1) ? new CAPDU(0x90, cmd, 0x00, 0x00, data, 0x00) : new CAPDU(BinUtils.Concat(cmd, data)));
            byte[] bytes = (rapdu == null) ? new byte[0] : rapdu.GetBytes();
            if (mode == 1 ? (rapdu == null || (rapdu.SW >> 8) != 0x91) : bytes.Length < 1)
            {
                Logger.Debug("Desfire: no valid answer to command {0:X02}", cmd);
                return ST_ERROR;
            }
            answer = (mode == 1) ? rapdu.DataBytes : bytes.Skip(1).ToArray();
            return (mode == 1) ? (rapdu.SW & 0xFF) : bytes[0];
        }

        /// <summary>
        /// A whole command: its data goes out in frames of FrameSize, and the answer is gathered
        /// while the card says AF (additional frame)
        /// </summary>
        private long Exchange(byte cmd, byte[] data, out byte[] answer)
        {
            answer = new byte[0];
            int offset = 0;
            while (true)
            {
                int length = Math.Min(FrameSize, data.Length - offset);
                long status = Frame(cmd, data.Skip(offset).Take(length).ToArray(), out byte[] part);
                offset += length;
                if (status == ST_ERROR)
                    return ST_ERROR;
                answer = BinUtils.Concat(answer, part);
                if (status != ST_MORE)
                    return status;
                cmd = ST_MORE;
            }
        }

        /// <summary>
        /// A command within the secure messaging. header goes plain; secret (when not null) is
        /// enciphered with its padding; plainLength >= 0 expects an enciphered answer of that many
        /// bytes, otherwise a plain answer with its CMAC (none when withMac is false).
        /// </summary>
        private long Command(byte cmd, byte[] header, byte[] secret, int plainLength, out byte[] answer, bool withMac = true)
        {
            answer = null;
            byte[] data = header;
            if (cipher != null)
            {
                if (secret != null)
                    data = BinUtils.Concat(header, Cbc(cipher, sessionKey, true, iv, Pad(secret, iv.Length)));
                else
                    iv = Cmac(cipher, sessionKey, iv, BinUtils.Concat(cmd, header));
            }
            else if (secret != null)
                return ST_ERROR;

            long status = Exchange(cmd, data, out answer);
            if (status != ST_SUCCESS || cipher == null || !withMac)
            {
                if (status != ST_SUCCESS)
                    cipher = null;
                return status;
            }

            if (plainLength >= 0)
            {
                byte[] plain = (answer.Length % iv.Length == 0) ? Cbc(cipher, sessionKey, false, iv, answer) : new byte[0];
                if (plain.Length < plainLength + 4 || !BinUtils.Equals(Crc32(BinUtils.Concat(plain.Take(plainLength).ToArray(), 0x00)), plain.Skip(plainLength).Take(4).ToArray()))
                    return Failed("wrong CRC in the enciphered answer");
                answer = plain.Take(plainLength).ToArray();
                return ST_SUCCESS;
            }

            if (answer.Length < 8)
                return Failed("no CMAC in the answer");
            byte[] mac = answer.Skip(answer.Length - 8).ToArray();
            answer = answer.Take(answer.Length - 8).ToArray();
            iv = Cmac(cipher, sessionKey, iv, BinUtils.Concat(answer, 0x00));
            if (!BinUtils.Equals(mac, iv.Take(8).ToArray()))
                return Failed("wrong CMAC in the answer");
            return ST_SUCCESS;
        }

        private long Failed(string reason)
        {
            Logger.Debug("Desfire: {0}", reason);
            cipher = null;
            return ST_ERROR;
        }

        private static byte[] Bytes3(uint value)
        {
            return BitConverter.GetBytes(value).Take(3).ToArray();
        }

        #endregion

        #region Authentication

        /// <summary>
        /// Mutual authentication: the card sends E(RndB), the PCD answers E(RndA || RndB rotated),
        /// the card proves itself with E(RndA rotated); all of it on one CBC chain from a zero IV
        /// </summary>
        private long Authenticate(byte cmd, byte keyNo, byte[] key, IBlockCipher engine)
        {
            cipher = null;
            int bs = engine.GetBlockSize();
            byte[] chain = new byte[bs];

            long status = Frame(cmd, new byte[] { keyNo }, out byte[] encRndB);
            if (status != ST_MORE)
                return status;
            if (encRndB.Length != bs)
                return ST_ERROR;
            byte[] rndB = Cbc(engine, key, false, chain, encRndB);
            byte[] rndA = new DefaultRandomGenerator().Get(bs);

            status = Frame(ST_MORE, Cbc(engine, key, true, chain, BinUtils.Concat(rndA, Rotate(rndB))), out byte[] encRndA);
            if (status != ST_SUCCESS)
                return status;
            if (encRndA.Length != bs || !BinUtils.Equals(Cbc(engine, key, false, chain, encRndA), Rotate(rndA)))
                return Failed("the card did not prove the key");

            if (bs == 16)
                sessionKey = BinUtils.Concat(BinUtils.Concat(rndA.Take(4).ToArray(), rndB.Take(4).ToArray()), BinUtils.Concat(rndA.Skip(12).Take(4).ToArray(), rndB.Skip(12).Take(4).ToArray()));
            else
            {
                /* 2K3DES; a key whose halves are equal is single DES, and so is the session key */
                bool single = BinUtils.Equals(key.Take(8).ToArray(), key.Skip(8).ToArray());
                sessionKey = BinUtils.Concat(BinUtils.Concat(rndA.Take(4).ToArray(), rndB.Take(4).ToArray()), BinUtils.Concat(rndA.Skip(single ? 0 : 4).Take(4).ToArray(), rndB.Skip(single ? 0 : 4).Take(4).ToArray()));
            }
            cipher = engine;
            iv = new byte[bs];
            authKeyNo = keyNo;
            return ST_SUCCESS;
        }

        public long AuthenticateAes(byte keyNo, byte[] key)
        {
            return Authenticate(0xAA, keyNo, key, new AesEngine());
        }

        public long AuthenticateIso(byte keyNo, byte[] key)
        {
            return Authenticate(0x1A, keyNo, key, new DesEdeEngine());
        }

        /// <summary>
        /// keyNo 0x80 is the PICC master key, made an AES key. Changing another key than the
        /// authenticated one needs its old value (XORed into the cryptogram); changing the
        /// authenticated key ends the session.
        /// </summary>
        public long ChangeKeyAes(byte keyNo, byte keyVersion, byte[] newKey, byte[] oldKey)
        {
            bool sameKey = (keyNo & 0x3F) == authKeyNo;
            byte[] key = sameKey ? newKey : newKey.Select((b, i) => (byte)(b ^ oldKey[i])).ToArray();
            byte[] secret = BinUtils.Concat(key, keyVersion);
            secret = BinUtils.Concat(secret, Crc32(BinUtils.Concat(new byte[] { 0xC4, keyNo }, secret)));
            if (!sameKey)
                secret = BinUtils.Concat(secret, Crc32(newKey));
            long status = Command(0xC4, new byte[] { keyNo }, secret, -1, out byte[] answer, !sameKey);
            if (sameKey)
                cipher = null;
            return status;
        }

        #endregion

        #region Card and applications

        public long GetVersion(ref DF_VERSION_INFO info)
        {
            long status = Command(0x60, new byte[0], null, -1, out byte[] answer);
            if (status == ST_SUCCESS && answer.Length >= 14)
                info.bSwStorageSize = answer[12];
            return status;
        }

        /// <summary>
        /// The real UID (7 bytes), which the card only gives enciphered to an authenticated PCD
        /// </summary>
        public long GetCardUID(out byte[] uid)
        {
            return Command(0x51, new byte[0], null, 7, out uid);
        }

        public long FormatPICC()
        {
            return Command(0xFC, new byte[0], null, -1, out byte[] answer);
        }

        public long SelectApplication(uint aid)
        {
            cipher = null;
            return Exchange(0x5A, Bytes3(aid), out byte[] answer);
        }

        public long GetApplicationIDs(byte max, ref uint[] aids, ref byte count)
        {
            long status = Command(0x6A, new byte[0], null, -1, out byte[] answer);
            if (status != ST_SUCCESS)
                return status;
            count = (byte)Math.Min(max, answer.Length / 3);
            for (int i = 0; i < count; i++)
                aids[i] = (uint)(answer[3 * i] | (answer[3 * i + 1] << 8) | (answer[3 * i + 2] << 16));
            return ST_SUCCESS;
        }

        public long CreateApplication(uint aid, byte keySettings, byte keyCountAndType)
        {
            return Command(0xCA, BinUtils.Concat(Bytes3(aid), new byte[] { keySettings, keyCountAndType }), null, -1, out byte[] answer);
        }

        #endregion

        #region Files

        public long CreateStdDataFile(byte fileNo, byte commMode, ushort accessRights, uint size)
        {
            return Command(0xCD, new byte[] { fileNo, commMode }.Concat(BitConverter.GetBytes(accessRights)).Concat(Bytes3(size)).ToArray(), null, -1, out byte[] answer);
        }

        public long CreateCyclicRecordFile(byte fileNo, byte commMode, ushort accessRights, uint recordSize, uint maxRecords)
        {
            return Command(0xC0, new byte[] { fileNo, commMode }.Concat(BitConverter.GetBytes(accessRights)).Concat(Bytes3(recordSize)).Concat(Bytes3(maxRecords)).ToArray(), null, -1, out byte[] answer);
        }

        /// <summary>
        /// commMode 3 enciphers the data (with its CRC32), any other mode sends it plain
        /// </summary>
        public long WriteData(byte fileNo, byte commMode, uint offset, uint length, byte[] data)
        {
            byte[] header = new byte[] { fileNo }.Concat(Bytes3(offset)).Concat(Bytes3(length)).ToArray();
            data = data.Take((int)length).ToArray();
            if (commMode == 3)
                return Command(0x3D, header, BinUtils.Concat(data, Crc32(BinUtils.Concat(0x3D, BinUtils.Concat(header, data)))), -1, out byte[] answer);
            return Command(0x3D, BinUtils.Concat(header, data), null, -1, out byte[] answer2);
        }

        /// <summary>
        /// Communication mode and size (the record size for record files) from GetFileSettings
        /// </summary>
        private long GetFileSettings(byte fileNo, out byte commMode, out uint size)
        {
            commMode = 0;
            size = 0;
            long status = Command(0xF5, new byte[] { fileNo }, null, -1, out byte[] answer);
            if (status == ST_SUCCESS && answer.Length >= 7)
            {
                commMode = (byte)(answer[1] & 0x03);
                size = (uint)(answer[4] | (answer[5] << 8) | (answer[6] << 16));
            }
            return status;
        }

        /// <summary>
        /// Reads in the file's own communication mode; length 0 reads up to the end of the file
        /// </summary>
        public long ReadData2(byte fileNo, uint offset, uint length, ref byte[] data, ref uint read)
        {
            long status = GetFileSettings(fileNo, out byte commMode, out uint size);
            if (status != ST_SUCCESS)
                return status;
            int plainLength = (commMode != 3) ? -1 : (int)((length != 0) ? length : size - offset);
            status = Command(0xBD, new byte[] { fileNo }.Concat(Bytes3(offset)).Concat(Bytes3(length)).ToArray(), null, plainLength, out byte[] answer);
            return Received(status, answer, ref data, ref read);
        }

        public long ReadRecords2(byte fileNo, uint first, uint count, uint recordSize, ref byte[] data, ref uint read)
        {
            long status = GetFileSettings(fileNo, out byte commMode, out uint size);
            if (status != ST_SUCCESS)
                return status;
            status = Command(0xBB, new byte[] { fileNo }.Concat(Bytes3(first)).Concat(Bytes3(count)).ToArray(), null, (commMode != 3) ? -1 : (int)(count * recordSize), out byte[] answer);
            return Received(status, answer, ref data, ref read);
        }

        private static long Received(long status, byte[] answer, ref byte[] data, ref uint read)
        {
            if (status != ST_SUCCESS)
                return status;
            if (data == null || data.Length < answer.Length)
                data = new byte[answer.Length];
            Array.Copy(answer, data, answer.Length);
            read = (uint)answer.Length;
            return ST_SUCCESS;
        }

        public long ClearRecordFile(byte fileNo)
        {
            return Command(0xEB, new byte[] { fileNo }, null, -1, out byte[] answer);
        }

        public long CommitTransaction()
        {
            return Command(0xC7, new byte[0], null, -1, out byte[] answer);
        }

        #endregion

        #region Crypto helpers

        /// <summary>
        /// CBC over whole blocks, starting from iv; iv ends as the last ciphertext block
        /// </summary>
        internal static byte[] Cbc(IBlockCipher engine, byte[] key, bool encrypt, byte[] iv, byte[] data)
        {
            int bs = iv.Length;
            engine.Init(encrypt, new KeyParameter(key));
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i += bs)
            {
                byte[] block = new byte[bs];
                for (int j = 0; j < bs; j++)
                    block[j] = encrypt ? (byte)(data[i + j] ^ iv[j]) : data[i + j];
                engine.ProcessBlock(block, 0, result, i);
                for (int j = 0; j < bs; j++)
                {
                    if (!encrypt)
                        result[i + j] ^= iv[j];
                    iv[j] = encrypt ? result[i + j] : data[i + j];
                }
            }
            return result;
        }

        /// <summary>
        /// CMAC (NIST SP 800-38B) chained from iv; returns the whole last block, which is also the next iv
        /// </summary>
        internal static byte[] Cmac(IBlockCipher engine, byte[] key, byte[] iv, byte[] message)
        {
            int bs = iv.Length;
            byte[] k1 = Shift(Cbc(engine, key, true, new byte[bs], new byte[bs]));
            byte[] k2 = Shift(k1);
            bool complete = message.Length > 0 && message.Length % bs == 0;
            byte[] m = complete ? (byte[])message.Clone() : Pad(BinUtils.Concat(message, 0x80), bs);
            for (int j = 0; j < bs; j++)
                m[m.Length - bs + j] ^= (complete ? k1 : k2)[j];
            byte[] c = Cbc(engine, key, true, (byte[])iv.Clone(), m);
            return c.Skip(c.Length - bs).ToArray();
        }

        private static byte[] Shift(byte[] b)
        {
            byte[] r = new byte[b.Length];
            for (int i = 0; i < b.Length; i++)
                r[i] = (byte)((b[i] << 1) | ((i + 1 < b.Length) ? b[i + 1] >> 7 : 0));
            if ((b[0] & 0x80) != 0)
                r[b.Length - 1] ^= (byte)((b.Length == 16) ? 0x87 : 0x1B);
            return r;
        }

        /// <summary>
        /// Zero padding up to a whole number of blocks
        /// </summary>
        internal static byte[] Pad(byte[] data, int bs)
        {
            byte[] r = new byte[(data.Length + bs - 1) / bs * bs];
            Array.Copy(data, r, data.Length);
            return r;
        }

        /// <summary>
        /// The DESFire CRC32: the IEEE 802.3 CRC without its final inversion, LSB first
        /// </summary>
        internal static byte[] Crc32(byte[] data)
        {
            return BinUtils.FromDword(~BinUtils.ToDword(VeldaNix.LibCs.Crypto.CRC32.Hash(data)), BinUtils.Endianness.LittleEndian);
        }

        private static byte[] Rotate(byte[] b)
        {
            return b.Skip(1).Concat(b.Take(1)).ToArray();
        }

        #endregion
    }
}
