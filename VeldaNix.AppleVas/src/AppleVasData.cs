/*
 * Decrypts and parses an Apple VAS payload from a mobile. Create checks the license, then Decrypt
 * reads a four-byte merchant key id, asks the config for the matching private key, and passes the
 * rest to DecryptCryptogram. That step splits the mobile's 32-byte public X coordinate from the
 * cryptogram, derives the shared secret in software or in a secure element, and runs the KDF and
 * AES-GCM, trying version 2 parameters first and version 1 second. Decode splits the plaintext
 * into a timestamp and a message, which the instance keeps for its properties and for
 * IsTimestampAllowed.
 */
using VeldaNix.LibCs;
using System;

namespace VeldaNix.AppleVas
{
    public class AppleVasData
    {
        /// <summary>
        /// Default window in seconds for IsTimestampAllowed. The overloads below repeat 100 as a
        /// literal, so the two values must change together.
        /// </summary>
        public const int DefaultTimestampDelta = 100;

        AppleVasConfig config;
        byte[] rawMessage;
        /// <summary>
        /// Both result fields keep their defaults until Decode succeeds, and Create only returns
        /// instances for which it did.
        /// </summary>
        DateTime responseToVasDataWhen;
        byte[] responseToVasDataMessage;

        /// <summary>
        /// Private, so instances come only from Create.
        /// </summary>
        private AppleVasData()
        {

        }

        /// <summary>
        /// Throws LicenseException when AppleVasLicense denies use. Otherwise it returns the
        /// decoded instance, or null with error naming the step that failed.
        /// </summary>
        public static AppleVasData Create(AppleVasConfig config, byte[] rawMessage, out AppleVasError error)
        {
            if (!AppleVasLicense.Allowed())
            {
                Logger.Error("Not allowed to execute");
                throw new Licenses.LicenseException("No active license");
            }

            AppleVasData vasData = new AppleVasData();
            vasData.config = config;
            vasData.rawMessage = rawMessage;

            if (!vasData.Decrypt(out error))
                return null;
            return vasData;
        }

        /// <summary>
        /// Version 1 uses the plain text label. Version 2 uses 0x0D (13, the length of the
        /// id-aes256-GCM label), then that label, the 27-byte VAS text and the merchant id; a
        /// 32-byte id gives 1+13+27+32 = 73 bytes. Any other version returns null, which the KDF
        /// treats as no SharedInfo.
        /// </summary>
        internal static byte[] CreateSharedInfo(int version, byte[] merchantId)
        {
            byte[] sharedInfo = null;
            if (version == 1)
            {
                sharedInfo = "ApplePay encrypted VAS data".ToBytes();
            }
            else if (version == 2)
            {
                var part1 = "id-aes256-GCM".ToBytes();
                Logger.Debug("Part1={0}", part1.ToHex());
                var part2 = "ApplePay encrypted VAS data".ToBytes();
                Logger.Debug("Part2={0}", part2.ToHex());
                Logger.Debug("MerchantID={0}", merchantId.ToHex());
                sharedInfo = new byte[1 + part1.Length + part2.Length + merchantId.Length];
                sharedInfo[0] = 0x0D;
                Array.Copy(part1, 0, sharedInfo, 1, part1.Length);
                Array.Copy(part2, 0, sharedInfo, 1 + part1.Length, part2.Length);
                Array.Copy(merchantId, 0, sharedInfo, 1 + part1.Length + part2.Length, merchantId.Length);
            }
            return sharedInfo;
        }

        /// <summary>
        /// Only version 1 authenticates the merchant id as GCM AAD. Version 2 binds it through
        /// SharedInfo instead and gets null here.
        /// </summary>
        internal static byte[] CreateAdditionalAuthenticationData(int version, byte[] merchantId)
        {
            byte[] additionalAuthenticationData = null;
            if (version == 1)
            {
                additionalAuthenticationData = merchantId;
            }
            return additionalAuthenticationData;
        }

        /// <summary>
        /// Expands the mobile X to a point, derives the ECDH secret with the software key or the
        /// secure-element key, turns it into an AES key using sharedInfo1, then opens the
        /// cryptogram with sharedInfo2 as AAD. Each step that fails maps to its own AppleVasError.
        /// </summary>
        static byte[] DecryptCryptogram(PrivateKey merchantPrivateKey, byte[] mobilePublicKey, byte[] mobileCryptogram, byte[] sharedInfo1, byte[] sharedInfo2, out AppleVasError error)
        {
            if (merchantPrivateKey == null) Logger.Fatal("Merchant's PrivatKey is null");

            var mobilePublicKeyValue = AppleVasCrypto.ECC.ImportPublicKey(mobilePublicKey, expand: true);
            if (mobilePublicKeyValue == null)
            {
                Logger.Error("PublicKey received from mobile is invalid");
                error = AppleVasError.NoMobilePublicKey;
                return null;
            }

            byte[] sharedSecret, keyValue, cipherText, plainText;

            // Only these two PrivateKey subtypes are handled; any other subtype returns
            // WrongParameter.
            if (merchantPrivateKey is PrivateKeySoftware)
            {
                // standard software library
                var privateKeyIn = merchantPrivateKey as PrivateKeySoftware; // typecast into the good type
                if (!(merchantPrivateKey as PrivateKeySoftware).IsInitialized())
                {
                    Logger.Fatal("Private key (soft) not initialized");
                }
                Logger.Debug("Using software library to derive");
                sharedSecret = AppleVasCrypto.ECC.Derive(privateKeyIn.PrivatePart, mobilePublicKeyValue);
                if (sharedSecret == null)
                {
                    error = AppleVasError.KeyDerivationFailed;
                    return null;
                }
                Logger.Debug("Key derivation OK");
            }
            else if (merchantPrivateKey is PrivateKeySecureElement)
            {
                // VeldaNix's Key embeded in the Secure element
                var privateKeyIn = merchantPrivateKey as PrivateKeySecureElement; // typecast into the good type
                if (!privateKeyIn.IsInitialized())
                {
                    Logger.Fatal("Private key (SE) not initialized");
                }
                Logger.Debug("Using secure element to derive");
                sharedSecret = AppleVasCrypto.ECC.Derive(privateKeyIn.KeyIndex, privateKeyIn.CardChannel, mobilePublicKeyValue);
                if (sharedSecret == null)
                {
                    error = AppleVasError.KeyDerivationFailed;
                    return null;
                }
                Logger.Debug("Key derivation OK");
            }
            else
            {
                Logger.Error("Error, wrong, merchantPrivateKey type");
                error = AppleVasError.WrongParameter;
                return null;
            }

            // Asking for 32 bytes makes AES_GCM_Decrypt run AES-256.
            keyValue = AppleVasCrypto.KDF.ANSI_X963_SHA256(sharedSecret, sharedInfo1, 32);
            if (keyValue == null)
            {
                error = AppleVasError.KeyDerivationFailed;
                return null;
            }

            cipherText = mobileCryptogram;
            plainText = AppleVasCrypto.AES_GCM_Decrypt(keyValue, cipherText, sharedInfo2);
            if (plainText == null)
            {
                error = AppleVasError.MessageDecipherFailed;
                return null;
            }

            error = AppleVasError.Success;
            return plainText;
        }

        /// <summary>
        /// Builds the SharedInfo and AAD for this version and delegates. On failure, error keeps
        /// the value set by the inner call.
        /// </summary>
        static byte[] DecryptCryptogram(int version, byte[] merchantId, PrivateKey merchantPrivateKey, byte[] mobilePublicKey, byte[] mobileCryptogram, out AppleVasError error)
        {
            Logger.Debug("DecryptCryptogram using version={0}", version);
            var sharedInfo = CreateSharedInfo(version, merchantId);
            Logger.Debug("\tSharedInfo={0}", sharedInfo.ToHex());
            var additionalAuthenticationData = CreateAdditionalAuthenticationData(version, merchantId);
            Logger.Debug("\tAdditionalAuthenticationData={0}", additionalAuthenticationData.ToHex());

            var plainMessage = DecryptCryptogram(merchantPrivateKey, mobilePublicKey, mobileCryptogram, sharedInfo, additionalAuthenticationData, out error);

            if (plainMessage != null)
            {
                error = AppleVasError.Success;
                Logger.Debug("Success!");
                Logger.Debug("PlainMessage={0}", plainMessage.ToHex());
            }

            return plainMessage;
        }

        internal static byte[] DecryptCryptogram(byte[] merchantId, PrivateKey merchantPrivateKey, byte[] mobileMessageCrypted, out AppleVasError error)
        {
            Logger.Debug("DecryptCryptogram");
            Logger.Debug("\tMerchantID={0}", merchantId.ToHex());
            // Fewer than 32 bytes cannot hold the mobile's X coordinate. Exactly 32 bytes leaves
            // an empty cryptogram, which then fails in GCM as MessageDecipherFailed.
            if ((mobileMessageCrypted == null) || (mobileMessageCrypted.Length < 32))
            {
                Logger.Error("Crypted message is too short to hold the mobile's PublicKey");
                error = AppleVasError.NoMobilePublicKey;
                return null;
            }
            Logger.Debug("\tCryptedMessage={0}", mobileMessageCrypted.ToHex());
            byte[] mobilePublicKey = mobileMessageCrypted.Copy(0, 32);
            Logger.Debug("\tMobilePublicKey={0}", mobilePublicKey.ToHex());
            byte[] mobileCryptogram = mobileMessageCrypted.Copy(32, mobileMessageCrypted.Length - 32);
            Logger.Debug("\tMobileCryptogram={0}", mobileCryptogram.ToHex());

            // Version 2 is tried first and, if it fails, the same inputs go through version 1.
            // When both fail, error comes from the version 1 attempt: a tag mismatch in both
            // reports MessageDecipherFailed.
            var plainMessage = DecryptCryptogram(2, merchantId, merchantPrivateKey, mobilePublicKey, mobileCryptogram, out error);
            if (plainMessage == null)
            {
                plainMessage = DecryptCryptogram(1, merchantId, merchantPrivateKey, mobilePublicKey, mobileCryptogram, out error);
            }
            return plainMessage;
        }

        bool Decrypt(out AppleVasError error)
        {
            Logger.Debug("Decrypting Apple VAS message");
            // Four bytes is the minimum needed for the merchant key id, which BytesToUInt32 reads
            // from the leading bytes in the format ComputeKeyId produces.
            if ((rawMessage == null) || (rawMessage.Length < 4))
            {
                Logger.Error("Message is too short to hold the merchant's PublicKeyId");
                error = AppleVasError.WrongParameter;
                return false;
            }
            Logger.Debug("\tMessage=" + BinConvert.ToHex(rawMessage));
            uint merchantKeyId = BinUtils.BytesToUInt32(rawMessage);
            Logger.Debug("\tMerchantPublicKeyId=" + BinConvert.ToHex(merchantKeyId));

            // An id that the config does not map to a key returns UnknownMerchantPublicKeyId.
            PrivateKey merchantPrivateKey = config.GetPrivateKey(merchantKeyId);
            if (merchantPrivateKey == null)
            {
                Logger.Debug("The merchant does not know this PublicKeyId");
                error = AppleVasError.UnknownMerchantPublicKeyId;
                return false;
            }

            byte[] mobileMessageCrypted = BinUtils.Copy(rawMessage, 4, 0);
            // mobileMessageCrypted = mobilePublicKey (32 bytes) + mobileCryptogram (n * 16 bytes)
            Logger.Debug("MobileCrytogram=" + BinConvert.ToHex(mobileMessageCrypted));
            // config.Id is the merchant id placed in SharedInfo for version 2 and in the AAD for
            // version 1. A wrong Id makes both versions fail GCM.
            byte[] mobileMessagePlain = DecryptCryptogram(config.Id, merchantPrivateKey, mobileMessageCrypted, out error);
            if (mobileMessagePlain == null)
            {
                return false;
            }
            Logger.Debug("AppleVAS:MobileVasData:Plain={0}", mobileMessagePlain.ToHex());

            // Decode fills the two result fields that Timestamp and the byte and text properties
            // read.
            if (!Decode(mobileMessagePlain, out responseToVasDataWhen, out responseToVasDataMessage))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counted from 2001-01-01 00:00. The DateTime has Kind Unspecified, and comparisons ignore
        /// Kind, so any reference compared with it should be UTC.
        /// </summary>
        public DateTime Timestamp
        {
            get
            {
                return responseToVasDataWhen;
            }
        }

        /// <summary>
        /// Checks against the current UTC clock.
        /// </summary>
        public bool IsTimestampAllowed(int delta = 100)
        {
            return IsTimestampAllowed(responseToVasDataWhen, DateTime.UtcNow, delta);
        }

        public bool IsTimestampAllowed(DateTime reference, int delta = 100)
        {
            return IsTimestampAllowed(responseToVasDataWhen, reference, delta);
        }

        /// <summary>
        /// Bytes, HexBytes, Base64Bytes and Text all read the payload that follows the timestamp.
        /// Text decodes it as UTF-8, and Base64Bytes uses the URL-safe alphabet.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                return responseToVasDataMessage;
            }
        }

        public string HexBytes
        {
            get
            {
                return responseToVasDataMessage.ToHex();
            }
        }

        public string Base64Bytes
        {
            get
            {
                return responseToVasDataMessage.Base64UrlEncode();
            }
        }

        public string Text
        {
            get
            {
                return responseToVasDataMessage.ToStr_UTF8();
            }
        }

        /// <summary>
        /// Accepts when within [now - delta, now + delta] seconds, both ends included. With now at
        /// 12:00:00 and delta 100, times from 11:58:20 through 12:01:40 pass. A negative delta puts
        /// notBefore after notAfter, so nothing passes.
        /// </summary>
        public static bool IsTimestampAllowed(DateTime when, DateTime now, int delta = 100)
        {
            DateTime notBefore = now.AddSeconds(-delta);
            DateTime notAfter = now.AddSeconds(delta);
            bool result = (when >= notBefore) && (when <= notAfter);
            Logger.Debug("AppleVAS:Is {0} between {1} and {2}? {3}", when, notBefore, notAfter, result ? "yes" : "no");
            return result;
        }

        /// <summary>
        /// Plaintext layout is four big-endian bytes of seconds since 2001-01-01 00:00, then the
        /// message. Input shorter than 4 bytes returns false, with when left at that epoch and
        /// message empty.
        /// </summary>
        internal static bool Decode(byte[] decrypted, out DateTime when, out byte[] message)
        {
            when = new DateTime(2001, 1, 1); // reset to an abnormal reference time
            message = new byte[0];
            if ((decrypted == null) || (decrypted.Length < 4))
            {
                return false;
            }
            // buffer = TimestampUTC + message
            uint secondsSince2001 = 0;
            // Big-endian fold: 00 00 01 2C gives 300, which is 2001-01-01 00:05:00.
            for (int i = 0; i < 4; i++)
            {
                secondsSince2001 <<= 8;
                secondsSince2001 |= decrypted[i];
            }
            when = when.AddSeconds(secondsSince2001);
            // Exactly four bytes still succeed, with an empty message.
            message = BinUtils.Copy(decrypted, 4, decrypted.Length - 4);
            Logger.Debug("Apple VAS message is OK");
            Logger.Debug("\tTimeStamp={0}", when);
            Logger.Debug("\tMessage(hex)={0}", message.ToHex());
            Logger.Debug("\tMessage(string)={0}", message.ToStr_UTF8());
            return true;
        }
    }
}
