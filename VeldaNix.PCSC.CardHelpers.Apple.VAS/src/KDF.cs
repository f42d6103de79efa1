/*
 * Derives key material from a shared secret following the ANSI X9.63 scheme with SHA-256. Each
 * block is SHA-256 over Z, a 4-byte big-endian counter starting at 1, and the optional SharedInfo,
 * and the blocks are concatenated. Counter builds the counter bytes, ANSI_X963_SHA256 runs the
 * loop, and no state is kept between calls.
 */
using System;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using VeldaNix.LibCs;

namespace VeldaNix.PCSC.CardHelpers.Apple.VAS
{
    internal static class KDF
    {
        /// <summary>
        /// Uses a big-endian encoding of the low 32 bits; for example, 1 gives 00 00 00 01 and 258
        /// gives 00 00 01 02.
        /// </summary>
        private static byte[] Counter(int iteration)
        {
            /*
             * counter ist ein 4-byte Array aus der iterations Variable
             */
            return new byte[]
            {
                (byte)((iteration>>24) & 0xff),
                (byte)((iteration>>16) & 0xff),
                (byte)((iteration>>8) & 0xff),
                (byte)(iteration & 0xff),
            };
        }

        public static byte[] ANSI_X963_SHA256(byte[] Z, byte[] SharedInfo, int KeyLen)
        {
            /*
             * z = Shared Secret
             * sharedinfo = shared Info
             */
            var sha256 = new Sha256Digest();

            // Anzahl an iterationen um die gewünschte keylen zu haben
            var iterations = KeyLen / sha256.GetDigestSize();
            byte[] counter; // iteration zeit 4 byte
            byte[] result = new byte[] { }; // Här kommer resultatet in

            // The loop runs KeyLen/32 + 1 times. For example, KeyLen 48 gives two blocks (64
            // bytes), and KeyLen 16 gives one block (32 bytes).
            for (int i = 0; i <= iterations; i++)
            {
                counter = Counter(i + 1);
                /*
                 *  load the input 
                 */
                sha256.Reset();
                sha256.BlockUpdate(Z, 0, Z.Length);
                sha256.BlockUpdate(counter, 0, counter.Length);
                // When SharedInfo is null it is skipped, so only Z and the counter are hashed.
                if (SharedInfo != null)
                {
                    sha256.BlockUpdate(SharedInfo, 0, SharedInfo.Length);
                }
                var temp = new byte[sha256.GetDigestSize()];
                sha256.DoFinal(temp, 0);
                result = BinUtils.Concat(result, temp);
            }

            Logger.Debug("ANSI_X963_SHA256 SharedSecret computed ({0} bytes)", result.Length);

            // The concatenated blocks are passed to BinUtils.EnsureSize with KeyLen as both size
            // bounds, to fit the output to the requested length.
            result = BinUtils.EnsureSize(result, KeyLen, KeyLen);
            return result;
        }
    }
}
