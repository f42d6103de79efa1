/*
 * Helpers for opening Apple VAS messages on P-256: key import and export, ECDH done either in
 * software through BouncyCastle or inside a secure element reached by APDUs, an ANSI X9.63 SHA-256
 * key derivation, AES-GCM decryption and SHA-256. A caller derives the shared secret with one of
 * the two Derive overloads, passes it to KDF.ANSI_X963_SHA256 to get the AES key, then opens the
 * cryptogram with AES_GCM_Decrypt. Key ids are a 32-bit value taken by BytesToUInt32 from SHA-256
 * of a public key's X coordinate, so a software key and a secure-element key for the same point
 * give the same id. Apart from constants, no state is shared between calls.
 */
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Modes.Gcm;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using VeldaNix.LibCs;
using VeldaNix.PCSC;
using System;
using System.Collections.Generic;

namespace VeldaNix.AppleVas
{
    public static partial class AppleVasCrypto
    {
        // ==============================
        // wrapper for EC-based functions
        // ==============================
        public static partial class ECC
        {
            /// <summary>
            /// The curve is looked up by this SEC name on every import. P-256 makes every scalar
            /// and every coordinate here 32 bytes long.
            /// </summary>
            public const string Curve = "secp256r1";
            /// <summary>
            /// Algorithm tag given to every key parameters object built in this class.
            /// </summary>
            const string Algorithm = "ECDH";
            // ************************************************************************
            // Import a raw public key
            //
            // encoded = a P-256 public key, either 32-bytes (in that case we expect
            //           that the optional expand parameter is set to true) or 33-bytes
            // ************************************************************************
            public static ECPublicKeyParameters ImportPublicKey(byte[] encoded, bool expand = false)
            {
                Logger.Debug("ImportPublicKey");
                Logger.Debug("\tEncoded value: " + BinConvert.ToHex(encoded));
                // With expand, the 32-byte X coordinate gets a 0x02 prefix, which gives a 33-byte
                // compressed point that always selects the even-Y root: 32 bytes AB.. become 33
                // bytes 02 AB... For ECDH the choice does not matter, because P and -P give shared
                // points with the same X, and X is all that Derive returns.
                if (expand)
                {
                    byte[] b = new byte[encoded.Length + 1];
                    b[0] = (byte)2;
                    Array.Copy(encoded, 0, b, 1, encoded.Length);
                    encoded = b;
                    Logger.Debug("\tExpanded: " + BinConvert.ToHex(encoded));
                }
                // If the curve lookup fails, the method returns null instead of throwing.
                X9ECParameters p = SecNamedCurves.GetByName(Curve);
                if (p == null)
                {
                    Logger.Debug("\tUnknown curve");
                    return null;
                }
                ECDomainParameters domain = new ECDomainParameters(p.Curve, p.G, p.N, p.H, p.GetSeed());
                var k = new ECPublicKeyParameters(Algorithm, p.Curve.DecodePoint(encoded), domain);
                if (k != null)
                {
                    Logger.Debug("Public key imported:");
                    DumpPublic(k);
                }
                return k;
            }

            /// <summary>
            /// Loads the public key from a PEM file through ImportPublicKeyFromPem and returns its
            /// id. This is the id format that AppleVasData reads from the first four bytes of a
            /// message.
            /// </summary>
            public static uint ComputeKeyIdFromPem(string pemFile)
            {
                ECPublicKeyParameters key = ImportPublicKeyFromPem(pemFile);
                return ComputeKeyId(key);
            }

            /// <summary>
            /// Accepts a bare scalar of 32 bytes, or 33 bytes with a leading byte, or an encoded
            /// key of at least 39 bytes with a matching header. Any other length below 39, or any
            /// other header, returns null.
            /// </summary>
            public static ECPrivateKeyParameters ImportPrivateKey(byte[] encoded)
            {
                Logger.Debug("ImportPrivateKey");
                byte[] key;
                if ((encoded.Length == 32) || (encoded.Length == 33))
                {
                    key = encoded;
                }
                else if (encoded.Length >= 39)
                {
                    // The header checked here is the prefix that EncodePrivatePem writes. The 32
                    // bytes after its first 7 bytes are taken as the scalar.
                    if (BinUtils.Equals(new byte[] { 0x30, 0x77, 0x02, 0x01, 0x01, 0x04, 0x20, 0x2A }, encoded, 7))
                    {
                        key = BinUtils.Copy(encoded, 7, 32);
                    }
                    else
                    {
                        Logger.Debug("\tUnsupported PEM header");
                        return null;
                    }
                }
                else
                {
                    Logger.Debug("\tToo short");
                    return null;
                }
                X9ECParameters p = SecNamedCurves.GetByName(Curve);
                if (p == null)
                {
                    Logger.Debug("\tUnknown curve");
                    return null;
                }
                // BouncyCastle's BigInteger(byte[]) reads two's complement, so a scalar whose
                // first byte is 0x80 or above would become negative. A zero byte is prepended to
                // keep it positive: 32 bytes starting C3 become 33 bytes starting 00 C3.
                if ((key[0] & 0x80) != 0)
                {
                    key = BinUtils.Concat((byte)0, key);
                }
                ECDomainParameters domain = new ECDomainParameters(p.Curve, p.G, p.N, p.H, p.GetSeed());
                ECPrivateKeyParameters k = new ECPrivateKeyParameters(Algorithm, new Org.BouncyCastle.Math.BigInteger(key), domain);
                if (k != null)
                {
                    // The public key is recomputed from D only for this debug dump.
                    Logger.Debug("Private key imported, public key is:");
                    DumpPublic(AppleVasCrypto.ECC.ExtractPublicKey(k));
                }
                return k;
            }

            /// <summary>
            /// Returns D with no sign byte and no padding, so a scalar with leading zero bytes
            /// comes out shorter than 32 bytes.
            /// </summary>
            public static byte[] EncodePrivate(ECPrivateKeyParameters privateKey)
            {
                return privateKey.D.ToByteArrayUnsigned();
            }

            /// <summary>
            /// Writes a fixed header, then the scalar left-padded to exactly 32 bytes, then a fixed
            /// middle part, then the encoded public point recomputed from D, and returns the whole
            /// Base64-encoded. lineLength goes straight to Base64Encode. Its header is the one
            /// ImportPrivateKey looks for.
            /// </summary>
            public static string EncodePrivatePem(ECPrivateKeyParameters privateKey, int lineLength = 0)
            {
                byte[] data = new byte[0];
                data = BinUtils.Concat(data, BinConvert.HexToBytes("30770201010420"));
                data = BinUtils.Concat(data, Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, privateKey.D));
                data = BinUtils.Concat(data, BinConvert.HexToBytes("A00A06082A8648CE3D030107A144034200"));
                data = BinUtils.Concat(data, AppleVasCrypto.ECC.ExtractPublicKey(privateKey).Q.GetEncoded());
                return "" + data.Base64Encode(lineLength);
            }

            public static uint ComputeKeyId(ECPrivateKeyParameters privateKey)
            {
                return ComputeKeyId(AppleVasCrypto.ECC.ExtractPublicKey(privateKey));
            }

            /// <summary>
            /// Only the 32-byte X coordinate is hashed, so the id ignores the parity of Y. A key
            /// rebuilt with expand from its X therefore gets the same id as the full key.
            /// </summary>
            public static uint ComputeKeyId(ECPublicKeyParameters publicKey)
            {
                return AppleVasCrypto.SHA256(publicKey.Q.XCoord.GetEncoded()).BytesToUInt32();
            }

            /// <summary>
            /// Recomputes Q = D·G from the private scalar; no stored public key is read.
            /// </summary>
            public static ECPublicKeyParameters ExtractPublicKey(ECPrivateKeyParameters key)
            {
                Logger.Debug("Using key passed to the library");
                X9ECParameters p = SecNamedCurves.GetByName(Curve);
                ECDomainParameters domain = new ECDomainParameters(p.Curve, p.G, p.N, p.H, p.GetSeed());
                Org.BouncyCastle.Math.EC.ECPoint q = p.G.Multiply(key.D);
                return new ECPublicKeyParameters(Algorithm, q, domain);
            }

            // Extract the public key fom provided private key (SE)
            public static bool ExtractPublicKey(byte privateKeyIndex, ICardApduTransmitter cardChannel, out ECPublicKeyParameters publicKey)
            {
                Logger.Debug("Using key inside the secure element of the device");
                // apdu command: get public key
                // CLA  INS  P1 P2 Lc Le
                // FF   F9   E3 keyIndex-Le
                var apdu = new CAPDU(0xFF, 0xF9, 0xE3, privateKeyIndex, "", 0x00);
                // Any status word other than 9000 returns false and sets publicKey to null.
                RAPDU resultApdu = cardChannel.Transmit(apdu);
                if (resultApdu.SW != 0x9000)
                {
                    Logger.Error("Failed to get public key from the secure element, sw = " + BinConvert.ToHex(resultApdu.SW));
                    publicKey = null;
                    return false;
                }
                // Only the first 32 bytes of the response are used, as the X coordinate, and they
                // are expanded to an even-Y point. Any bytes after them are ignored.
                List<byte> fullPublicKeyExtracted = new List<byte>(resultApdu.data.GetBytes()); // result is copied into the vector
                publicKey = ImportPublicKey(fullPublicKeyExtracted.GetRange(0, 32).ToArray(), expand: true);
                if (publicKey == null)
                {
                    Logger.Error("Unable to extract public key");
                    return false;
                }
                return true;
            }

            public static byte[] EncodePublic(ECPublicKeyParameters key)
            {
                // Builds the 33-byte compressed form: 0x02 when Y is even and 0x03 when Y is odd,
                // followed by the 32-byte X. For example, a Y ending in bit 1 gives 03 || X.
                byte[] encoded = new byte[1];
                if (key.Q.YCoord.TestBitZero())
                {
                    encoded[0] = 3;
                }
                else
                {
                    encoded[0] = 2;
                }
                encoded = BinUtils.Concat(encoded, key.Q.XCoord.GetEncoded());
                return encoded;
            }

            /// <summary>
            /// Debug output only: logs the coordinates, the compressed bytes, their PEM form from
            /// AppleVasConfig.EncodePublicPem, and the key id.
            /// </summary>
            public static void DumpPublic(ECPublicKeyParameters publicKey)
            {
                byte[] x = publicKey.Q.XCoord.GetEncoded();
                Logger.Debug("\tX: {0}", x.ToHex());
                byte[] y = publicKey.Q.YCoord.GetEncoded();
                Logger.Debug("\tY: {0}", y.ToHex());
                byte[] raw = EncodePublic(publicKey);
                Logger.Debug("\t(raw, hex)   : {0}", raw.ToHex());
                var pem = AppleVasConfig.EncodePublicPem(raw);
                Logger.Debug("\t(pem, hex)   : {0}", pem.ToHex());
                Logger.Debug("\t(pem, base64): {0}", pem.Base64Encode(0));
                Logger.Debug("\tId: {0}", ComputeKeyId(publicKey).ToHex());
            }

            // software version of ECDH
            public static byte[] Derive(ECPrivateKeyParameters privateKey, ECPublicKeyParameters publicKey)
            {
                if (privateKey == null)
                {
                    Logger.Error("PrivateKey is Null");
                }
                if (publicKey == null)
                {
                    Logger.Error("PublicKey is Null");
                }
                // ECDHBasicAgreement returns the X coordinate of D·Q as a BigInteger.
                // AsUnsignedByteArray left-pads it to 32 bytes, so a secret with leading zero
                // bytes keeps its full length for the KDF.
                ECDHBasicAgreement generator = new ECDHBasicAgreement();
                generator.Init(privateKey);
                byte[] sharedSecret = Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, generator.CalculateAgreement(publicKey));
                if (sharedSecret != null)
                {
                    // If the array is longer than 32 bytes, only its last 32 bytes are kept.
                    if (sharedSecret.Length > 32)
                    {
                        sharedSecret = sharedSecret.Copy(sharedSecret.Length - 32, 32);
                    }
                }
                return sharedSecret;
            }

            // hardware (SE) version of ECDH
            public static byte[] Derive(byte privateKeyIndex, ICardApduTransmitter cardChannel, ECPublicKeyParameters publicKey)
            {
                Logger.Debug("Using key inside the secure element of the device");
                // apdu command: ECDH
                // CLA  INS  P1 P2       Lc Command data (X coordinate of the public key) Le
                // FF   F9   E8 keyIndex Lc X (32 bytes)                                   00
                var apdu = new CAPDU(0xFF, 0xF9, 0xE8, privateKeyIndex, publicKey.Q.XCoord.GetEncoded(), 0x00);
                // Only the 32-byte X of the mobile key is sent. The response data is returned as
                // the shared secret without a length check; null means no response or a status
                // word other than 9000.
                RAPDU resultApdu = cardChannel.Transmit(apdu);
                if (resultApdu == null)
                {
                    Logger.Error("Failed to compute ECDH with the secure element, RAPDU is null");
                    return null;
                }
                if (resultApdu.SW != 0x9000)
                {
                    Logger.Error("Failed to compute ECDH with the secure element, sw = " + BinConvert.ToHex(resultApdu.SW));
                    return null;
                }
                return resultApdu.data.GetBytes();
            }
        }

        // ==============================
        // wrapper for KDF functions
        // ==============================
        public static class KDF
        {
            /// <summary>
            /// Encodes the counter as four big-endian bytes: 1 gives 00 00 00 01, and 258 gives 00
            /// 00 01 02.
            /// </summary>
            static byte[] Counter(int iteration)
            {
                return new byte[] { (byte)((iteration >> 24) & 0xFF), (byte)((iteration >> 16) & 0xFF), (byte)((iteration >> 8) & 0xFF), (byte)(iteration & 0xFF) };
            }

            /// <summary>
            /// Each block is SHA-256(Z || counter || SharedInfo), with the counter starting at 1; a
            /// null SharedInfo is simply left out. The loop runs KeyLen/32 + 1 times, so KeyLen 32
            /// and KeyLen 40 both produce two blocks (64 bytes) before the result is cut to KeyLen.
            /// </summary>
            public static byte[] ANSI_X963_SHA256(byte[] Z, byte[] SharedInfo, int KeyLen)
            {
                Sha256Digest md = new Sha256Digest();
                int iterations_OK = KeyLen / md.GetDigestSize();
                byte[] result = new byte[0];
                for (int i = 0; i <= iterations_OK; i++)
                {
                    byte[] counter = Counter(i + 1);
                    // md is reused across iterations, so Reset is needed for each block to start
                    // from a fresh hash.
                    md.Reset();
                    md.BlockUpdate(Z, 0, Z.Length);
                    md.BlockUpdate(counter, 0, counter.Length);
                    if (SharedInfo != null)
                    {
                        md.BlockUpdate(SharedInfo, 0, SharedInfo.Length);
                    }
                    byte[] digest = new byte[md.GetDigestSize()];
                    md.DoFinal(digest, 0);
                    result = BinUtils.Concat(result, digest);
                }
                // trim the extra bytes
                result = BinUtils.EnsureSize(result, KeyLen, KeyLen);
                return result;
            }
        }
        // **************************************************************************
        // Security functions
        // **************************************************************************
        public static byte[] AES_GCM_Decrypt(byte[] keyValue, byte[] cipherText, byte[] additionalAuthenticationData)
        {
            Logger.Debug("Decrypting...");
            Logger.Debug("Cipher={0}", BinConvert.ToHex(cipherText));
            Logger.Debug("AAD={0}", BinConvert.ToHex(additionalAuthenticationData));

            // Uses a 16-byte all-zero nonce and a 128-bit tag, so the last 16 bytes of cipherText
            // are read as the tag. The AES variant follows the key length: the 32 bytes from the
            // KDF give AES-256.
            var cipher = new GcmBlockCipher(new AesEngine(), new BasicGcmMultiplier());

            KeyParameter key = ParameterUtilities.CreateKeyParameter("AES", keyValue);
            byte[] iv = new byte[16]; // 16 bytes of 0
            AeadParameters aeadParams = new AeadParameters(key, 128, iv, null);
            cipher.Init(false, aeadParams);

            // A null AAD skips this step; version 2 messages take this path.
            if (additionalAuthenticationData != null)
            {
                cipher.ProcessAadBytes(additionalAuthenticationData, 0, additionalAuthenticationData.Length);
            }

            // In decrypt mode GetOutputSize leaves out the 16-byte tag, so 48 cipher bytes give a
            // 32-byte buffer.
            byte[] plainText = new byte[cipher.GetOutputSize(cipherText.Length)];
            Logger.Debug("Expected length of plain={0}", plainText.Length);
            try
            {
                int retLen = cipher.ProcessBytes(cipherText, 0, cipherText.Length, plainText, 0);
                Logger.Debug("ProcessBytes rc={0}", retLen);
                // DoFinal checks the tag, and a mismatch throws into the catch below. A wrong key,
                // wrong AAD or altered data all come back as null.
                retLen = cipher.DoFinal(plainText, retLen);
            }
            catch (Exception e)
            {
                Logger.Debug("AES-{0}-GCM exception: {1}", keyValue.Length * 8, e.Message);
                Logger.Trace("AES-{0}-GCM failed; message is invalid", keyValue.Length * 8);
                return null;
            }
            Logger.Debug("Plain={0}", BinConvert.ToHex(plainText));
            return plainText;
        }

        /// <summary>
        /// A null buffer hashes the empty input. The result is the 32-byte digest either way.
        /// </summary>
        public static byte[] SHA256(byte[] buffer)
        {
            Sha256Digest digest = new Sha256Digest();
            if (buffer != null)
            {
                digest.BlockUpdate(buffer, 0, buffer.Length);
            }
            byte[] messageTruncated = new byte[digest.GetDigestSize()];
            int rc = digest.DoFinal(messageTruncated, 0);
            return messageTruncated;
        }
    }
}
