/*
 * MIFARE SAM AV2/AV3 in a contact reader: the version check and the PKI hash, signature and
 * verification commands (CLA 80). Long inputs go out in frames chained with P2 = AF; answers
 * that go on (SW 90AF) are fetched with further AF commands.
 */
using System;
using System.Linq;

using VeldaNix.LibCs;

namespace VeldaNix.PCSC.CardHelpers
{
    public class SamAV : CardHelper
    {
        /// <summary>
        /// Hash algorithm, as the SAM's P1 byte
        /// </summary>
        public enum EPKIHash : byte
        {
            SHA_384 = 0x04,
            SHA384 = SHA_384
        }

        private const byte CLA = 0x80;
        private const byte INS_GET_VERSION = 0x60;
        private const byte INS_PKI_GENERATE_SIGNATURE = 0x16;
        private const byte INS_PKI_GENERATE_HASH = 0x17;
        private const byte INS_PKI_SEND_SIGNATURE = 0x1A;
        private const byte INS_PKI_VERIFY_SIGNATURE = 0x1B;
        private const byte INS_ADDITIONAL_FRAME = 0xAF;
        private const ushort SW_OK = 0x9000, SW_MORE = 0x90AF, SW_INTEGRITY_ERROR = 0x901E;

        /// <summary>
        /// Largest data part of one frame
        /// </summary>
        private const int FrameSize = 224;

        public SamAV(ICardApduTransmitter Channel) : base(Channel)
        {
        }

        public override bool SelfTest()
        {
            return ReadVersion();
        }

        /// <summary>
        /// SW of the last frame (0 when the exchange failed); answer gathers the data of all the answers
        /// </summary>
        private ushort Command(byte ins, byte p1, byte[] data, out byte[] answer)
        {
            answer = new byte[0];
            RAPDU rapdu = null;
            for (int offset = 0; offset == 0 || offset < data.Length; offset += FrameSize)
            {
                bool last = offset + FrameSize >= data.Length;
                byte[] part = data.Skip(offset).Take(FrameSize).ToArray();
                rapdu = Channel.Transmit(last ? new CAPDU(CLA, ins, p1, 0x00, part, 0x00) : new CAPDU(CLA, ins, p1, INS_ADDITIONAL_FRAME, part));
                if (rapdu == null || (!last && rapdu.SW != SW_MORE))
                    return (rapdu == null) ? (ushort)0 : rapdu.SW;
            }
            answer = rapdu.DataBytes;
            while (rapdu.SW == SW_MORE)
            {
                rapdu = Channel.Transmit(new CAPDU(CLA, INS_ADDITIONAL_FRAME, 0x00, 0x00, 0x00));
                if (rapdu == null)
                    return 0;
                answer = BinUtils.Concat(answer, rapdu.DataBytes);
            }
            if (rapdu.SW != SW_OK)
                Logger.Debug("SamAV: command {0:X02} -> SW={1:X04}", ins, rapdu.SW);
            return rapdu.SW;
        }

        /// <summary>
        /// True when the card answers GetVersion as a SAM does
        /// </summary>
        public bool ReadVersion()
        {
            return Command(INS_GET_VERSION, 0x00, new byte[0], out byte[] version) == SW_OK && version.Length > 0;
        }

        /// <summary>
        /// The SAM hashes the message; the first frame starts with the message length (4 bytes, MSB first)
        /// </summary>
        public bool PKIGenerateHash(EPKIHash hashAlgorithm, byte[] message, out byte[] hash)
        {
            byte[] length = BitConverter.GetBytes(message.Length).Reverse().ToArray();
            return Command(INS_PKI_GENERATE_HASH, (byte)hashAlgorithm, BinUtils.Concat(length, message), out hash) == SW_OK && hash.Length > 0;
        }

        /// <summary>
        /// Signs the hash with the private key of entry keyNo, then fetches the signature
        /// </summary>
        public bool PKIGenerateSignature(byte keyNo, EPKIHash hashAlgorithm, byte[] hash, out byte[] signature)
        {
            signature = null;
            if (Command(INS_PKI_GENERATE_SIGNATURE, (byte)hashAlgorithm, BinUtils.Concat(keyNo, hash), out byte[] answer) != SW_OK)
                return false;
            return Command(INS_PKI_SEND_SIGNATURE, 0x00, new byte[0], out signature) == SW_OK && signature.Length > 0;
        }

        /// <summary>
        /// Checks the signature with the public key of entry keyNo. Returns false when the SAM could
        /// not check it, else tells in valid whether it matches.
        /// </summary>
        public bool PKIVerifySignature(byte keyNo, EPKIHash hashAlgorithm, byte[] hash, byte[] signature, out bool valid)
        {
            ushort sw = Command(INS_PKI_VERIFY_SIGNATURE, (byte)hashAlgorithm, BinUtils.Concat(BinUtils.Concat(keyNo, hash), signature), out byte[] answer);
            valid = (sw == SW_OK);
            return valid || sw == SW_INTEGRITY_ERROR;
        }
    }
}
