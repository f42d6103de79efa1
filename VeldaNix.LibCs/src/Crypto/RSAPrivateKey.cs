using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;

namespace VeldaNix.LibCs.Crypto
{
    /// <summary>An RSA private key read from a PEM file.</summary>
    public class RSAPrivateKey
    {
        /// <summary>The key as a PKCS#1 RSAPrivateKey DER structure.</summary>
        public byte[] Der { get; private set; }

        /// <summary>Reads an "RSA PRIVATE KEY" or "PRIVATE KEY" PEM file; null when it holds no RSA private key.</summary>
        public static RSAPrivateKey LoadFromPem(string fileName)
        {
            try
            {
                object pem;
                using (StreamReader reader = File.OpenText(fileName))
                    pem = new Org.BouncyCastle.OpenSsl.PemReader(reader).ReadObject();
                AsymmetricKeyParameter key = (pem is AsymmetricCipherKeyPair) ? ((AsymmetricCipherKeyPair)pem).Private : pem as AsymmetricKeyParameter;
                if (!(key is Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters))
                    return null;
                return new RSAPrivateKey { Der = PrivateKeyInfoFactory.CreatePrivateKeyInfo(key).ParsePrivateKey().GetDerEncoded() };
            }
            catch (Exception e)
            {
                Logger.Debug("RSAPrivateKey: {0}: {1}", fileName, e.Message);
                return null;
            }
        }
    }
}
