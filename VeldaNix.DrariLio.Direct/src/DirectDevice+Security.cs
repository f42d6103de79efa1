using System;
using System.IO;

using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Crypto;
using VeldaNix.DrariLio.Config;

namespace VeldaNix.DrariLio.Direct
{
    public abstract partial class DirectDevice
    {
        #region Random, seal

        public static byte[] GetRandom(int length)
        {
            byte[] result = new byte[length];
            new SecureRandom().NextBytes(result);
            return result;
        }

        /// <summary>
        /// Check the seal against the public key of the maker. That key is not part of this build,
        /// so no seal can be checked and every seal reads as not valid.
        /// </summary>
        public static bool IsSealValid(byte[] subject, byte[] signature)
        {
            new Logger(typeof(DirectDevice).FullName, "IsSealValid").warning("The public key of the seal is not available, the seal can't be checked");
            return false;
        }

        /// <summary>
        /// Check the seal against the public key in a PEM file (EC or RSA, SHA-256)
        /// </summary>
        public static bool IsSealValid_PublicFile(string fileName, byte[] subject, byte[] signature)
        {
            try
            {
                return Verify((AsymmetricKeyParameter)ReadPem(fileName), subject, signature);
            }
            catch (Exception e)
            {
                new Logger(typeof(DirectDevice).FullName, "IsSealValid").error("Failed to check the seal with {0}: {1}", fileName, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Sign the subject with the private key in a PEM file (EC or RSA, SHA-256)
        /// </summary>
        public static byte[] CreateSeal_PrivateFile(string fileName, byte[] subject)
        {
            try
            {
                return Sign(PrivateKey(ReadPem(fileName)), subject);
            }
            catch (Exception e)
            {
                new Logger(typeof(DirectDevice).FullName, "CreateSeal").error("Failed to sign with {0}: {1}", fileName, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Check the signature code with a throw-away key (the key of the seal itself is not in this build)
        /// </summary>
        public static bool SealSelfTest()
        {
            var generator = GeneratorUtilities.GetKeyPairGenerator("EC");
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 256));
            var pair = generator.GenerateKeyPair();
            byte[] subject = GetRandom(32);
            byte[] signature = Sign(pair.Private, subject);
            return Verify(pair.Public, subject, signature) && !Verify(pair.Public, GetRandom(32), signature);
        }

        /// <summary>
        /// Check the key derivation (RFC 5869, test case 1) and the cipher used by the authentications
        /// </summary>
        public static bool FactorySelfTest()
        {
            byte[] okm = HKDF.Derive(BinConvert.HexToBytes("000102030405060708090A0B0C"), BinConvert.HexToBytes("0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B0B"),
                BinConvert.HexToBytes("F0F1F2F3F4F5F6F7F8F9"), 42);
            byte[] key = GetRandom(16);
            byte[] data = GetRandom(32);
            return BinUtils.Equals(okm, BinConvert.HexToBytes("3CB25F25FAACD57A90434F64D0362F2A2D2D0A90CF1A5A4C5DB02D56ECC4C5BF34007208D5B887185865"))
                && BinUtils.Equals(Aes(key, Aes(key, data, true), false), data);
        }

        private static object ReadPem(string fileName)
        {
            using (var reader = File.OpenText(fileName))
                return new PemReader(reader).ReadObject();
        }

        private static AsymmetricKeyParameter PrivateKey(object pem)
        {
            return (pem is AsymmetricCipherKeyPair) ? ((AsymmetricCipherKeyPair)pem).Private : (AsymmetricKeyParameter)pem;
        }

        private static ISigner Signer(AsymmetricKeyParameter key, bool forSigning)
        {
            ISigner signer = SignerUtilities.GetSigner((key is ECKeyParameters) ? "SHA-256withECDSA" : "SHA-256withRSA");
            signer.Init(forSigning, key);
            return signer;
        }

        private static byte[] Sign(AsymmetricKeyParameter key, byte[] data)
        {
            ISigner signer = Signer(key, true);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        private static bool Verify(AsymmetricKeyParameter key, byte[] data, byte[] signature)
        {
            ISigner signer = Signer(key, false);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        /// <summary>
        /// AES-CBC, zero IV, no padding
        /// </summary>
        private static byte[] Aes(byte[] key, byte[] data, bool encrypt)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher("AES/CBC/NoPadding");
            cipher.Init(encrypt, new ParametersWithIV(new KeyParameter(key), new byte[16]));
            return cipher.DoFinal(data);
        }

        #endregion

        #region Authentication

        /// <summary>
        /// Mutual authentication: we send [key] [RndA], the device answers E(K, RndB || RndA),
        /// we check RndA and send E(K, RndA || RndB)
        /// </summary>
        public bool AuthenticateAES(KeySelect keySelect, byte[] key)
        {
            byte[] rndA = GetRandom(16);
            byte[] response;
            if (!Control.Command(ControlI.INS.Authenticate, BinUtils.Concat((byte)keySelect, rndA), out response))
                return false;
            if (response == null || response.Length != 32)
            {
                SetLastDeviceError(DeviceError.Length);
                return false;
            }
            byte[] plain = Aes(key, response, false);
            if (!BinUtils.Equals(BinUtils.Copy(plain, 16, 16), rndA))
            {
                logger.warning("Authentication failed (wrong key?)");
                return false;
            }
            return Control.Command(ControlI.INS.AuthenticateContinue, Aes(key, BinUtils.Concat(rndA, BinUtils.Copy(plain, 0, 16)), true));
        }

        /// <summary>
        /// Exchange P-256 public keys (uncompressed points), derive the session key from the shared secret
        /// (HKDF-SHA-256, salt = our public key, info = key), then authenticate with it.
        /// When devicePublicKey is given, the device must present this key.
        /// </summary>
        public bool AuthenticateECDH(KeySelect keySelect, byte[] privateKey, byte[] devicePublicKey)
        {
            X9ECParameters curve = ECNamedCurveTable.GetByName("P-256");
            BigInteger d = new BigInteger(1, privateKey);
            byte[] hostPublicKey = curve.G.Multiply(d).Normalize().GetEncoded(false);
            byte[] response;
            if (!Control.Command(ControlI.INS.AuthenticateECDH, BinUtils.Concat((byte)keySelect, hostPublicKey), out response))
                return false;
            if (devicePublicKey != null && !BinUtils.Equals(response, devicePublicKey))
            {
                logger.warning("The device did not present the expected public key");
                return false;
            }
            byte[] shared = curve.Curve.DecodePoint(response).Multiply(d).Normalize().AffineXCoord.GetEncoded();
            return AuthenticateAES(keySelect, HKDF.Derive(hostPublicKey, shared, new byte[] { (byte)keySelect }, 16));
        }

        /// <summary>
        /// The device sends a challenge, we answer with its signature by the factory key (PEM file)
        /// </summary>
        public bool AuthenticateFactory(string keyFileName)
        {
            byte[] challenge, signature;
            if (!Control.Command(ControlI.INS.AuthenticateFactory, null, out challenge))
                return false;
            signature = CreateSeal_PrivateFile(keyFileName, challenge);
            if (signature == null)
                return false;
            return Control.Command(ControlI.INS.AuthenticateContinue, signature);
        }

        public bool ChangeKeyAES(KeySelect keySelect, byte[] key)
        {
            return Control.Command(ControlI.INS.ChangeKey, BinUtils.Concat((byte)keySelect, key));
        }

        public bool ResetAuthentication()
        {
            return Control.Command(ControlI.INS.ResetAuthentication);
        }

        #endregion

        #region Configuration

        /// <summary>
        /// The ConfigId of a configuration: register 0200 when the configuration sets it,
        /// else the MD5 of the other non-individual registers (address big endian, then value)
        /// </summary>
        public static byte[] ComputeConfigIdEx(ConfigData configData)
        {
            var registers = configData.GetRegisters2();
            if (registers.ContainsKey((ushort)Configuration.Registers.ConfigId))
                return registers[(ushort)Configuration.Registers.ConfigId];

            var md5 = new MD5Digest();
            bool any = false;
            foreach (var entry in registers)
            {
                if (Configuration.IndividualRegisters.Contains((Configuration.Registers)entry.Key))
                    continue;
                byte[] data = BinUtils.Concat(BinUtils.FromWord(entry.Key), entry.Value);
                md5.BlockUpdate(data, 0, data.Length);
                any = true;
            }
            if (!any)
                return null;

            byte[] result = new byte[16];
            md5.DoFinal(result, 0);
            return result;
        }

        /// <summary>
        /// Restore the factory configuration, then write the registers of the configuration and its ConfigId
        /// </summary>
        public bool PushConfiguration(ConfigData configData, bool preserveIndividuals, out bool needReset)
        {
            needReset = false;
            if (!Control.LoadFactoryConfig(preserveIndividuals))
                return false;

            foreach (var entry in configData.GetRegisters2())
            {
                if (entry.Key == (ushort)Configuration.Registers.ConfigId)
                    continue;
                if (preserveIndividuals && Configuration.IndividualRegisters.Contains((Configuration.Registers)entry.Key))
                    continue;
                if (!Control.WriteRegister(entry.Key, entry.Value))
                    return false;
                needReset = true;
            }

            byte[] configId = ComputeConfigIdEx(configData);
            if (configId != null)
            {
                if (!Control.WriteRegister((ushort)Configuration.Registers.ConfigId, configId))
                    return false;
                needReset = true;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// The secure element (ATECC) of the device, through the Control class
        /// </summary>
        public class AtCryptoI
        {
            public enum Chip : byte { ATECC = 0, AES = 1, ECC = 2 }

            private enum INS : byte { Init = 0x40, Blank = 0x41, SetEccPrivateKey = 0x42, GenerateEccPrivateKey = 0x43, GetEccPublicKey = 0x44, GetX509Csr = 0x45 }

            private readonly DirectDevice device;

            internal AtCryptoI(DirectDevice device)
            {
                this.device = device;
            }

            private bool Command(INS ins, byte[] data, out byte[] response)
            {
                return device.Control.Command((ControlI.INS)ins, data, out response);
            }

            private bool Command(INS ins, params byte[] data)
            {
                byte[] response;
                return Command(ins, data, out response);
            }

            public bool Init(Chip chip) { return Command(INS.Init, (byte)chip); }
            public bool Blank(Chip chip) { return Command(INS.Blank, (byte)chip); }
            public bool SetEccPrivateKey(byte index, byte[] key, bool allowOverwrite) { return Command(INS.SetEccPrivateKey, BinUtils.Concat(new byte[] { index, (byte)(allowOverwrite ? 1 : 0) }, key)); }
            public bool GenerateEccPrivateKey(byte index) { return Command(INS.GenerateEccPrivateKey, index); }
            public bool GetEccPublicKey(byte index, out byte[] publicKey) { return Command(INS.GetEccPublicKey, new byte[] { index }, out publicKey); }
            public bool GetX509Csr(byte index, byte mode, out byte[] csr) { return Command(INS.GetX509Csr, new byte[] { index, mode }, out csr); }
        }

        /// <summary>
        /// The SAM AV of the device, through the Control class
        /// </summary>
        public class SamAvI
        {
            private enum INS : byte
            {
                Open = 0x50, Close = 0x51, HostAuth = 0x52, FormatAv2 = 0x53, RestoreFactoryDefaults = 0x54, SetKeyEntry = 0x55,
                PkiSetPrivateKey = 0x56, PkiGenRsa = 0x57, PkiGenerateHash = 0x58, PkiGenerateSignature = 0x59, PkiVerifySignature = 0x5A,
                PkiGetPublicKey = 0x5B, PkiGetPrivateKey = 0x5C
            }

            private readonly DirectDevice device;

            internal SamAvI(DirectDevice device)
            {
                this.device = device;
            }

            private bool Command(INS ins, byte[] data, out byte[] response)
            {
                return device.Control.Command((ControlI.INS)ins, data, out response);
            }

            private bool Command(INS ins, params byte[] data)
            {
                byte[] response;
                return Command(ins, data, out response);
            }

            public bool Open() { return Command(INS.Open); }
            public bool Close() { return Command(INS.Close); }
            public bool HostAuth() { return Command(INS.HostAuth); }
            public bool FormatAv2() { return Command(INS.FormatAv2); }
            public bool RestoreFactoryDefaults() { return Command(INS.RestoreFactoryDefaults); }
            public bool SetKeyEntry(byte index, byte[] entry, bool allowOverwrite) { return Command(INS.SetKeyEntry, BinUtils.Concat(new byte[] { index, (byte)(allowOverwrite ? 1 : 0) }, entry)); }
            public bool PkiSetPrivateKey(byte index, byte[] key) { return Command(INS.PkiSetPrivateKey, BinUtils.Concat(index, key)); }
            public bool PkiSetPrivateKey(byte index, RSAPrivateKey key) { return PkiSetPrivateKey(index, key.Der); }
            public bool PkiGenRsa(byte index) { return Command(INS.PkiGenRsa, index); }
            public bool PkiGenerateHash(byte algorithm, byte[] input, out byte[] hash) { return Command(INS.PkiGenerateHash, BinUtils.Concat(algorithm, input), out hash); }
            public bool PkiGenerateSignature(byte index, byte algorithm, byte[] hash, out byte[] signature) { return Command(INS.PkiGenerateSignature, BinUtils.Concat(new byte[] { index, algorithm }, hash), out signature); }
            public bool PkiVerifySignature(byte index, byte algorithm, byte[] hash, byte[] signature) { return Command(INS.PkiVerifySignature, BinUtils.Concat(BinUtils.Concat(new byte[] { index, algorithm, (byte)hash.Length }, hash), signature)); }
            public bool PkiGetPublicKey(byte index, out byte[] publicKey) { return Command(INS.PkiGetPublicKey, new byte[] { index }, out publicKey); }
            public bool PkiGetPrivateKey(byte index, out byte[] privateKey) { return Command(INS.PkiGetPrivateKey, new byte[] { index }, out privateKey); }
        }

        /// <summary>
        /// Host card emulation: after an event, let the device send its outgoing PDU
        /// </summary>
        public class HceI
        {
            private const byte SendOutPduIns = 0x60;

            private readonly DirectDevice device;

            internal HceI(DirectDevice device)
            {
                this.device = device;
            }

            public bool SendOutPdu()
            {
                return device.Control.Command((ControlI.INS)SendOutPduIns);
            }
        }
    }
}
