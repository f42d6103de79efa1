using System;
using System.Collections.Generic;
using System.Linq;

using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

using VeldaNix.LibCs;
using VeldaNix.PCSC;
using VeldaNix.DrariLio.Config;
using static VeldaNix.DrariLio.Config.Interactions;

namespace VeldaNix.DrariLio.MasterCardV2
{
	/// <summary>
	/// A configuration master card: a ConfigData signed with a keyset, kept on a card.
	/// The repository gives no byte layout of the card content; this one is the plainest that reads back:
	/// - public file: the TLVs BrandId and KeyId of the keyset, then the public TLVs of the config (ConfigData.PUBLIC_TAGS);
	/// - secure file: the other TLVs of the config, then a SignatureEcc256 TLV: r || s (32 bytes each), ECDSA P-256
	///   with SHA-256 over all the TLVs before it, the public ones first;
	/// - each file ends with an Empty TLV (00 00), so that older, longer content behind it is not read.
	/// Card keys: the read key is AuthKeyRead of the keyset; the write key of an application, and the card master key
	/// (AID 0), are AES-CMAC(AuthKeyWrite, 01 || UID || AID on 3 bytes, LSB first).
	/// </summary>
	public class MasterCardV2
	{
		public enum EccCurveE
		{
			/// <summary>
			/// NIST P-256 (secp256r1), the size of ConfigData's keysets (64-byte public key X || Y, 32-byte private key)
			/// </summary>
			Default
		}

		private static readonly X9ECParameters Curve = SecNamedCurves.GetByName("secp256r1");
		private static readonly ECDomainParameters Domain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);

		private CardInterface card;
		private ConfigData.ReaderKeys readerKeys;
		private ConfigData.WriterKeys writerKeys;
		private ConfigData config;
		private List<ConfigData.TLV> content = new List<ConfigData.TLV>();
		private List<byte[]> responses = new List<byte[]>();

		private static MasterCardV2 Create(SCardChannel cardChannel, ConfigData.ReaderKeys readerKeys, ConfigData.WriterKeys writerKeys, ConfigData config)
		{
			if (!DesfireEV1CardInterface.Recognize(cardChannel))
			{
				Logger.Debug("The card is not a Desfire EV1");
				return null;
			}

			MasterCardV2 result = new MasterCardV2() { readerKeys = readerKeys, writerKeys = writerKeys, config = config };
			result.card = new DesfireEV1CardInterface(cardChannel) { parentCard = result };
			return result;
		}

		public static MasterCardV2 CreateReader(SCardChannel cardChannel, ConfigData.ReaderKeys keys)
		{
			return Create(cardChannel, keys, null, null);
		}

		public static MasterCardV2 CreateEraser(SCardChannel cardChannel, ConfigData.WriterKeys keys)
		{
			return Create(cardChannel, keys, keys, null);
		}

		public static MasterCardV2 CreateWriter(SCardChannel cardChannel, ConfigData.WriterKeys keys, ConfigData config)
		{
			return Create(cardChannel, keys, keys, config);
		}

		/// <summary>
		/// New keyset: ECC key pair, random AES read and write keys; KeyId = the first 4 bytes of SHA-256 over the public key
		/// </summary>
		public static ConfigData.WriterKeys GenerateNewKeys(byte[] brandId, EccCurveE curve)
		{
			ECKeyPairGenerator generator = new ECKeyPairGenerator();
			generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
			AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();

			byte[] publicKey = BinUtils.Copy(((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false), 1);
			byte[] privateKey = BigIntegers.AsUnsignedByteArray(32, ((ECPrivateKeyParameters)pair.Private).D);
			byte[] keyId = BinUtils.Copy(SHA256.Hash(publicKey), 0, 4);

			return ConfigData.WriterKeys.Create(brandId, keyId, publicKey, privateKey, PRNG.Generate(16), PRNG.Generate(16));
		}

		public uint DesfireAid
		{
			get { return DesfireEV1CardInterface.DefaultAID; }
		}

		public byte[] UID
		{
			get { return card.UID; }
		}

		public byte[] GetSecretKeyRead()
		{
			return (readerKeys == null) ? null : readerKeys.AuthKeyRead;
		}

		/// <summary>
		/// Write key of the application aid (0 = card master key), diversified for this card; null without
		/// a writer keyset or before the UID is known
		/// </summary>
		public byte[] GetSecretKeyWrite(uint aid, byte[] uid)
		{
			if ((writerKeys == null) || (uid == null))
				return null;

			CMac cmac = new CMac(new AesEngine());
			cmac.Init(new KeyParameter(writerKeys.AuthKeyWrite));
			byte[] input = BinUtils.Concat(BinUtils.Concat((byte)0x01, uid), BitConverter.GetBytes(aid).Take(3).ToArray());
			cmac.BlockUpdate(input, 0, input.Length);
			byte[] key = new byte[16];
			cmac.DoFinal(key, 0);
			return key;
		}

		private List<ConfigData.TLV> PublicTlvs
		{
			get
			{
				List<ConfigData.TLV> result = new List<ConfigData.TLV>() { new ConfigData.TLV(ConfigData.TAG.BrandId, writerKeys.BrandId), new ConfigData.TLV(ConfigData.TAG.KeyId, writerKeys.KeyId) };
				result.AddRange(config.Value.Where(tlv => ConfigData.PUBLIC_TAGS.Contains(tlv.Tag) && (tlv.Tag != ConfigData.TAG.Empty)));
				return result;
			}
		}

		private static byte[] Terminated(byte[] tlvs)
		{
			return BinUtils.Concat(tlvs, new ConfigData.TLV(ConfigData.TAG.Empty).Serialize());
		}

		public byte[] PublicContent
		{
			get { return Terminated(ConfigData.TLV.SerializeList(PublicTlvs)); }
		}

		public byte[] SecureContent { get; private set; }

		/// <summary>
		/// The secure content, signed; null when the private key of the keyset can't sign (as the zero keys of a stripped keyset)
		/// </summary>
		private byte[] SignedSecureContent()
		{
			byte[] secure = ConfigData.TLV.SerializeList(config.Value.Where(tlv => !ConfigData.PUBLIC_TAGS.Contains(tlv.Tag)).ToList());
			try
			{
				ECDsaSigner signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
				signer.Init(true, new ECPrivateKeyParameters(new BigInteger(1, writerKeys.PrivateKey), Domain));
				BigInteger[] rs = signer.GenerateSignature(SHA256.Hash(BinUtils.Concat(ConfigData.TLV.SerializeList(PublicTlvs), secure)));
				byte[] signature = BinUtils.Concat(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
				return Terminated(BinUtils.Concat(secure, new ConfigData.TLV(ConfigData.TAG.SignatureEcc256, signature).Serialize()));
			}
			catch (ArgumentException e)
			{
				Logger.Debug("Signature failed: {0}", e.Message);
				return null;
			}
		}

		/// <summary>
		/// The TLVs of a file that was read, up to its Empty TLV
		/// </summary>
		public void AddContent(byte[] data, int len)
		{
			byte[] buffer = BinUtils.Copy(data, 0, len);
			try
			{
				while ((buffer != null) && (buffer.Length >= 2) && (buffer[0] != (byte)ConfigData.TAG.Empty))
					content.Add(ConfigData.TLV.Deserialize(buffer, out buffer));
			}
			catch (Exception e)
			{
				Logger.Debug("Invalid card content: {0}", e.Message);
			}
		}

		public void AddResponse(byte[] rec)
		{
			responses.Add(rec);
		}

		/// <summary>
		/// The signature read verifies, with the public key of the keyset, over the content read before it
		/// </summary>
		public bool VerifySignature()
		{
			int index = content.FindIndex(tlv => tlv.Tag == ConfigData.TAG.SignatureEcc256);
			if ((index < 0) || (content[index].Length != 64))
			{
				Logger.Debug("No signature in the card content");
				return false;
			}

			try
			{
				ECDsaSigner verifier = new ECDsaSigner();
				verifier.Init(false, new ECPublicKeyParameters(Curve.Curve.DecodePoint(BinUtils.Concat((byte)0x04, readerKeys.PublicKey)), Domain));
				byte[] signature = content[index].Value;
				return verifier.VerifySignature(SHA256.Hash(ConfigData.TLV.SerializeList(content.GetRange(0, index))), new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
			}
			catch (Exception e)
			{
				Logger.Debug("Signature not verified: {0}", e.Message);
				return false;
			}
		}

		public void Dump(string indent)
		{
			foreach (ConfigData.TLV tlv in content)
				tlv.Dump(indent.Length);
			foreach (byte[] response in responses)
				Console.WriteLine("{0}Response: {1}", indent, BinConvert.ToHex(response));
		}

		public string GetDescription()
		{
			return card.GetDescription();
		}

		public bool IsEmpty(bool MustBe)
		{
			return card.IsEmpty(MustBe);
		}

		public bool IsFormatted(bool MustBe)
		{
			return card.IsFormatted(MustBe);
		}

		public bool IsFormatted(bool MustBe, out uint capacity)
		{
			capacity = card.TotalCapacity;
			return card.IsFormatted(MustBe);
		}

		public bool IsFormattable(out uint capacity)
		{
			capacity = card.TotalCapacity;
			return card.IsFormattable();
		}

		public bool Format()
		{
			return card.Format();
		}

		public bool IsWritable()
		{
			return card.IsWritable();
		}

		public bool Write()
		{
			SecureContent = SignedSecureContent();
			if (SecureContent == null)
			{
				NotificationInteraction.Show(ENotificationType.Error, T._("The keyset can't sign the content"));
				return false;
			}
			return card.Write();
		}

		public bool Read()
		{
			content.Clear();
			responses.Clear();
			return card.Read();
		}

		public bool IsErasable()
		{
			return card.IsErasable();
		}

		public bool Erase()
		{
			return card.Erase();
		}
	}
}
