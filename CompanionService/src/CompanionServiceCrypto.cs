using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;

namespace CompanionService
{
    public class CompanionServiceCrypto
    {
        /* -------------------------------------------------------------------------- */

        /// <summary>Public key (uncompressed point, 65 bytes) of a P-256 private key</summary>
        public static byte[] GetPublicKeyFromPrivateKey(byte[] privateKey)
        {
            X9ECParameters p = SecNamedCurves.GetByName("secp256r1");
            return p.G.Multiply(new BigInteger(1, privateKey)).Normalize().GetEncoded(false);
        }
    }
}
