using System;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Utilities.IO.Pem;

namespace VeldaNix.LibCs.Crypto
{
    /// <summary>Elliptic-curve keys in PEM files; curves by name ("P-256", "secp256r1", ...).</summary>
    public static class ECC
    {
        /// <summary>The private scalar of the key in the PEM file, as many bytes as the curve size. Empty if the file holds no key on that curve.</summary>
        public static byte[] GetPrivateKeyFromPemFile(string fileName, string curve)
        {
            object pem;
            using (StreamReader reader = File.OpenText(fileName))
                pem = new Org.BouncyCastle.OpenSsl.PemReader(reader).ReadObject();
            ECPrivateKeyParameters key = ((pem is AsymmetricCipherKeyPair) ? ((AsymmetricCipherKeyPair)pem).Private : pem) as ECPrivateKeyParameters;
            X9ECParameters p = ECNamedCurveTable.GetByName(curve);
            if ((key == null) || (p == null) || !key.Parameters.Curve.Equals(p.Curve))
                return new byte[0];
            return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray((p.Curve.FieldSize + 7) / 8, key.D);
        }

        /// <summary>The PEM text ("PUBLIC KEY") of a public point given in X9.62 encoding; the point is written compressed if asked.</summary>
        public static string PublicKeyPem(string curve, byte[] point, bool compressed)
        {
            X9ECParameters p = ECNamedCurveTable.GetByName(curve);
            if (p == null)
                return null;
            SubjectPublicKeyInfo info = new SubjectPublicKeyInfo(
                new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, ECNamedCurveTable.GetOid(curve)),
                p.Curve.DecodePoint(point).GetEncoded(compressed));
            using (StringWriter writer = new StringWriter())
            {
                new Org.BouncyCastle.OpenSsl.PemWriter(writer).WriteObject(new PemObject("PUBLIC KEY", info.GetDerEncoded()));
                return writer.ToString();
            }
        }
    }
}
