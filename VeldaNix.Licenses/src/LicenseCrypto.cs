/*
 * Provides the license code's cryptography, built on BouncyCastle and .NET: AES in counter mode
 * with an IV spread from a salt, ECDSA on secp256r1 with SHA-256, import of raw EC keys, random
 * bytes, a passphrase-derived AES key and a key check value. The methods keep no state except the
 * shared random generator. Imported or derived keys feed Sign and Verify.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.OpenSsl;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;

namespace VeldaNix.Licenses
{
	class LicenseCrypto
	{
		private const string AesAlgorithm = "AES";
		private const string AesCtrAlgorithm = "AES/CTR/NoPadding";
		private const string EccCurve = "secp256r1";
		private const string EccAlgorithm = "ECDSA";
		private const string EccSignatureAlgorithm = "SHA256withECDSA";

		/// <summary>
		/// Repeats the salt cyclically to fill 8 bytes, e.g. salt {a,b,c,d} gives
		/// {a,b,c,d,a,b,c,d}. An empty salt makes i % 0 throw DivideByZeroException.
		/// </summary>
		internal static byte[] CreateIV(byte[] salt)
		{
			byte[] iv = new byte[8];
			for (int i = 0; i < iv.Length; i++)
				iv[i] = salt[i % salt.Length];
			return iv;
		}

		/// <summary>
		/// CTR mode needs no padding, so the output is exactly as long as the plaintext.
		/// </summary>
		internal static byte[] AES_CTR_Encrypt(byte[] keyValue, byte[] plainText, byte[] iv)
		{
			IBufferedCipher c = CipherUtilities.GetCipher(AesCtrAlgorithm);

			c.Init(true, new ParametersWithIV(ParameterUtilities.CreateKeyParameter(AesAlgorithm, keyValue), iv));
			return c.DoFinal(plainText);
		}

		/// <summary>
		/// CTR XORs the same keystream in both directions, so decryption only works with the
		/// identical key and IV used to encrypt.
		/// </summary>
		internal static byte[] AES_CTR_Decrypt(byte[] keyValue, byte[] cipherText, byte[] iv)
		{
			IBufferedCipher c = CipherUtilities.GetCipher(AesCtrAlgorithm);

			c.Init(false, new ParametersWithIV(ParameterUtilities.CreateKeyParameter(AesAlgorithm, keyValue), iv));
			return c.DoFinal(cipherText);
		}

		/// <summary>
		/// With expand, the 0x02 compressed-point prefix is prepended, so a bare 32-byte x
		/// coordinate becomes a 33-byte encoding. Returns null only if the curve lookup fails, and
		/// DecodePoint throws on bytes that are not a valid point.
		/// </summary>
		internal static ECPublicKeyParameters ImportPublicKey(byte[] encoded, bool expand = false)
		{
			if (expand)
			{
				byte[] buffer = new byte[encoded.Length + 1];
				buffer[0] = 0x02;
				Array.Copy(encoded, 0, buffer, 1, encoded.Length);
				encoded = buffer;
			}

			X9ECParameters p = SecNamedCurves.GetByName(EccCurve);
			if (p == null)
				return null;
			ECDomainParameters dp = new ECDomainParameters(p.Curve, p.G, p.N, p.H, p.GetSeed());
			return new ECPublicKeyParameters(EccAlgorithm, p.Curve.DecodePoint(encoded), dp);
		}

		/// <summary>
		/// Builds the private scalar D from big-endian bytes on the same curve, with no check here
		/// that it lies below N.
		/// </summary>
		internal static ECPrivateKeyParameters ImportPrivateKey(byte[] encoded)
		{
			// Prefix a zero byte so that the key is read as a positive number
			encoded = LicenseUtils.Concat(0, encoded);

			X9ECParameters p = SecNamedCurves.GetByName(EccCurve);
			if (p == null)
				return null;
			ECDomainParameters dp = new ECDomainParameters(p.Curve, p.G, p.N, p.H, p.GetSeed());
			return new ECPrivateKeyParameters(EccAlgorithm, new BigInteger(encoded), dp);
		}

		/// <summary>
		/// Recomputes the public point as D times the generator, so the public key comes from the
		/// private key alone.
		/// </summary>
		internal static ECPublicKeyParameters ExtractPublicKey(ECPrivateKeyParameters key)
		{
			X9ECParameters p = SecNamedCurves.GetByName(EccCurve);
			ECDomainParameters dp = new ECDomainParameters(p.Curve, p.G, p.N, p.H, p.GetSeed());
			Org.BouncyCastle.Math.EC.ECPoint Q = p.G.Multiply(key.D);
			return new ECPublicKeyParameters(EccAlgorithm, Q, dp);
		}

		/// <summary>
		/// Compressed form, one 0x02 or 0x03 prefix byte followed by x, giving 33 bytes for this
		/// curve.
		/// </summary>
		internal static byte[] Encode(ECPublicKeyParameters key)
		{
			return key.Q.GetEncoded(true);
		}

		internal static byte[] Sign(ECPrivateKeyParameters key, byte[] message)
		{
			ISigner signer = SignerUtilities.GetSigner(EccSignatureAlgorithm);
			signer.Init(true, key);
			signer.BlockUpdate(message, 0, message.Length);
			return signer.GenerateSignature();
		}

		/// <summary>
		/// A mismatched signature gives false rather than an exception.
		/// </summary>
		internal static bool Verify(ECPublicKeyParameters key, byte[] message, byte[] signature)
		{
			ISigner signer = SignerUtilities.GetSigner(EccSignatureAlgorithm);
			signer.Init(false, key);
			signer.BlockUpdate(message, 0, message.Length);
			return signer.VerifySignature(signature);
		}

		/// <summary>
		/// One generator instance is shared by every call.
		/// </summary>
		private static RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider();
		internal static byte[] GetRandomBytes(int length)
		{
			byte[] buffer = new byte[length];
			provider.GetBytes(buffer);
			return buffer;
		}

		/// <summary>
		/// Hashes the prefixed passphrase with SHA-1 (20 bytes) and takes bytes 2 to 17 as a
		/// 16-byte AES-128 key.
		/// </summary>
		internal static byte[] PassphraseToAesKey(string passphrase)
		{
			byte[] passPhraseBytes = Encoding.UTF8.GetBytes("VeldaNix.PassPhrase:" + passphrase);
			SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
			byte[] passPhraseHash = sha1.ComputeHash(passPhraseBytes);
			byte[] passPhraseKey = new byte[16];
			Array.Copy(passPhraseHash, 2, passPhraseKey, 0, 16);
			return passPhraseKey;
		}

		/// <summary>
		/// Encrypts one all-zero block in ECB without padding and keeps the first length bytes. A
		/// length above 16 makes Array.Copy throw.
		/// </summary>
		internal static byte[] GetAesKcv(byte[] key, int length = 3)
		{
			AesCryptoServiceProvider aes = new AesCryptoServiceProvider();
			aes.BlockSize = 128;
			aes.Key = key;

			aes.IV = new byte[16];
			aes.Padding = PaddingMode.None;
			aes.Mode = CipherMode.ECB;

			ICryptoTransform x = aes.CreateEncryptor();

			byte[] buffer = new byte[16];
			byte[] encrypted = x.TransformFinalBlock(buffer, 0, 16);
			byte[] kcv = new byte[length];
			Array.Copy(encrypted, 0, kcv, 0, length);
			return kcv;
		}
	}
}
