/*
 * Wraps BouncyCastle elliptic-curve operations on the secp256r1 curve. It turns raw bytes into
 * public and private key objects, recomputes a public key from a private scalar, writes points in
 * compressed and uncompressed form, and computes an ECDH shared secret. Each method looks up the
 * curve by name and rebuilds the domain parameters itself, so no state is shared between calls. A
 * typical path imports a private key and a peer public key, then passes both to Derive. Derive's
 * fixed 32-byte output is the kind of shared secret the KDF in this namespace takes as Z.
 */
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;

using VeldaNix.LibCs;
using Org.BouncyCastle.Security;

namespace VeldaNix.PCSC.CardHelpers.Apple.VAS
{
    internal static class ECDH
    {
        public const string Curve = "secp256r1";
        private const string Algorithm = "ECDH";

        /// <summary>
        /// With expand set, encoded is treated as a bare X coordinate and prefixed with 0x02,
        /// forming a SEC1 compressed point with even Y; for example, 32 bytes become 33. Otherwise
        /// it must already be a point encoding that DecodePoint accepts. The method returns null
        /// when the curve name cannot be resolved.
        /// </summary>
        public static ECPublicKeyParameters ImportPublicKey(byte[] encoded, bool expand = false)
        {
            if (expand)
            {
                var test = new byte[encoded.Length + 1];
                test[0] = 0x02;
                Array.Copy(encoded, 0, test, 1, encoded.Length);
                encoded = test;
            }

            Logger.Debug("ImportPublicKey");
            Logger.Debug("\t" + BinConvert.ToHex(encoded));

            var dp = SecNamedCurves.GetByName(Curve);
            if (dp == null)
            {
                Logger.Debug("\tUnknown curve");
                return null;
            }

            var cp = new ECDomainParameters(dp.Curve, dp.G, dp.N, dp.H, dp.GetSeed());

            var pk = new ECPublicKeyParameters(Algorithm, dp.Curve.DecodePoint(encoded), cp);

            if (pk != null)
                Logger.Debug("\tPublic key imported");

            return pk;
        }

        public static ECPrivateKeyParameters ImportPrivateKey(byte[] encoded)
        {
            Logger.Debug("ImportPrivateKey");
            Logger.Debug("\t" + (encoded != null ? encoded.Length : 0) + " bytes");

            // Only a 32-byte slice at offset 7 is kept as the scalar, so the caller must supply
            // the key at that position within a longer structure; all other bytes are ignored.
            encoded = BinUtils.Copy(encoded, 7, 32);

            var dp = SecNamedCurves.GetByName(Curve);
            if (dp == null)
            {
                Logger.Debug("\tUnknown curve");
                return null;
            }

            var cp = new ECDomainParameters(dp.Curve, dp.G, dp.N, dp.H, dp.GetSeed());

            ECPrivateKeyParameters sk = null;

            // Sign 1 reads the bytes as an unsigned big-endian number, so a first byte of 0x80 or
            // more still gives a positive scalar.
            sk = new ECPrivateKeyParameters(Algorithm, new BigInteger(1, encoded), cp);

            if (sk != null)
                Logger.Debug("\tPrivate key imported");

            return sk;
        }

        public static uint ComputePrivateKeyId(ECPrivateKeyParameters privateKey)
        {
            // The ID comes from the public key. The 32-byte X coordinate of D·G is hashed with
            // SHA256.Hash, and BinUtils.BytesToUInt32 turns the digest into a uint, so keys whose
            // public points share an X coordinate get the same ID.
            return (BinUtils.BytesToUInt32(SHA256.Hash(ExtractPublicKey(privateKey).Q.XCoord.GetEncoded())));
        }

        public static ECPublicKeyParameters ExtractPublicKey(ECPrivateKeyParameters key)
        {
            var dp = SecNamedCurves.GetByName(Curve);
            var cp = new ECDomainParameters(dp.Curve, dp.G, dp.N, dp.H, dp.GetSeed());

            // Public point Q = D·G, computed from the curve's generator.
            var q = dp.G.Multiply(key.D);

            return new ECPublicKeyParameters(Algorithm, q, cp);
        }

        public static byte[] Encode(ECPublicKeyParameters key)
        {
            var encoded = new byte[1];
            // This is the SEC1 compressed form: prefix 0x03 for odd Y or 0x02 for even Y, followed
            // by the 32-byte X, for 33 bytes in total.
            if (key.Q.YCoord.TestBitZero())
            {
                encoded[0] = 0x03;
            }
            else
            {
                encoded[0] = 0x02;
            }

            encoded = BinUtils.Concat(encoded, key.Q.XCoord.GetEncoded());

            return encoded;
        }

        public static void DumpPublic(ECPublicKeyParameters key)
        {
            // This is the uncompressed form 0x04 || X || Y, 65 bytes for this curve, and it is
            // only logged.
            var encoded = new Byte[1];
            encoded[0] = 0x04;

            encoded = BinUtils.Concat(encoded, key.Q.XCoord.GetEncoded());
            encoded = BinUtils.Concat(encoded, key.Q.YCoord.GetEncoded());

            Logger.Debug("PublicKey={0}", BinConvert.ToHex(encoded));
        }

        public static void DumpPrivate(ECPrivateKeyParameters key)
        {
            var publicKey = ExtractPublicKey(key);
            DumpPublic(publicKey);
        }

        public static byte[] Derive(ECPrivateKeyParameters privateKey, ECPublicKeyParameters publicKey)
        {
            var ecdh = new ECDHBasicAgreement();
            ecdh.Init(privateKey);

            // ToByteArray is signed big-endian. An X coordinate whose top bit is set comes back as
            // 33 bytes with a leading 0x00, and one with leading zero bytes comes back shorter.
            var result = ecdh.CalculateAgreement(publicKey).ToByteArray();
            if (result != null)
            {
                // The result is normalized to exactly 32 bytes. Longer values keep only their last
                // 32 bytes, which drops the sign byte. Shorter values are left-padded with zeros;
                // for example, a 31-byte value gets one 0x00 in front.
                if (result.Length > 32)
                {
                    result = BinUtils.Copy(result, result.Length - 32, 32);
                }
                else if (result.Length < 32)
                {
                    var padded = new byte[32];
                    Array.Copy(result, 0, padded, 32 - result.Length, result.Length);
                    result = padded;
                }

                Logger.Debug("SharedKey computed ({0} bytes)", result.Length);
            }

            return result;
        }
    }
}
