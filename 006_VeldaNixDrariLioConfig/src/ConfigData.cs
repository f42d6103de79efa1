/*
 * Builds, parses and prints reader configuration data as a flat list of top-level tag-length-value
 * records, and loads the key sets used with it. The loaders turn a cfg/ini/MultiConf or JSON file
 * into a list of container TLVs, each holding child TLVs keyed by a one-byte entry tag. That list
 * is held in Value, where Serialize, Dump and the Get* accessors work on it. TLV does all
 * byte-level encoding and decoding with a BER-style length prefix. ReaderKeys and WriterKeys are
 * separate: they only load, check and export key material from cfg or JSON files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VeldaNix.LibCs;
using VeldaNix.DrariLio.Interactions;

namespace VeldaNix.DrariLio.Config
{
	public class ConfigData
	{
		/// <summary>
		/// One-byte tags for the top-level records; the byte value is what Serialize writes as the
		/// first byte of each record. ConfigurationGroup1..15 are consecutive, so code computes
		/// them as 0x40 + group and reverses that with Tag - 0x40.
		/// </summary>
		public enum TAG : byte
		{
			Empty = 0x00,

			CardId = 0x01,

			BrandId = 0x10,
			KeyId = 0x11,
			VendorIdProductId = 0x12,
			OperatingMode = 0x13,
			SerialNumber = 0x14,

			CommandList = 0x20,

			ConfigurationList = 0x40,
			ConfigurationGroup1 = 0x41,
			ConfigurationGroup2 = 0x42,
			ConfigurationGroup3 = 0x43,
			ConfigurationGroup4 = 0x44,
			ConfigurationGroup5 = 0x45,
			ConfigurationGroup6 = 0x46,
			ConfigurationGroup7 = 0x47,
			ConfigurationGroup8 = 0x48,
			ConfigurationGroup9 = 0x49,
			ConfigurationGroup10 = 0x4A,
			ConfigurationGroup11 = 0x4B,
			ConfigurationGroup12 = 0x4C,
			ConfigurationGroup13 = 0x4D,
			ConfigurationGroup14 = 0x4E,
			ConfigurationGroup15 = 0x4F,

			GenericSEEntryList = 0x50,

			SamAvEntryList = 0x51,
			SamAvRsaEntryList = 0x52,
			SamAvEccEntryList = 0x53,

			AtAesEntryList = 0x5A,
			AtEccEntryList = 0x5E,

			PkiCertificatesEntryList = 0x60,

			SignatureEcc128 = 0x71,
			SignatureEcc256 = 0x72,
		}

		/// <summary>
		/// Tags of the identification records: Empty, CardId, BrandId, KeyId, VendorIdProductId,
		/// OperatingMode and SerialNumber.
		/// </summary>
		public static readonly List<TAG> PUBLIC_TAGS = new List<TAG>(new TAG[]
		{
			TAG.Empty,
			TAG.CardId,
			TAG.BrandId,
			TAG.KeyId,
			TAG.VendorIdProductId,
			TAG.OperatingMode,
			TAG.SerialNumber
		});

		/// <summary>
		/// Container tags whose value is itself a concatenation of child TLVs. Dump only expands
		/// the children of records whose tag is in this list; other values are printed as plain
		/// hex.
		/// </summary>
		public static readonly List<TAG> ENUMERATED_TAGS = new List<TAG>(new TAG[]
		{
			TAG.CommandList,

			TAG.ConfigurationList,
			TAG.ConfigurationGroup1,
			TAG.ConfigurationGroup2,
			TAG.ConfigurationGroup3,
			TAG.ConfigurationGroup4,
			TAG.ConfigurationGroup5,
			TAG.ConfigurationGroup6,
			TAG.ConfigurationGroup7,
			TAG.ConfigurationGroup8,
			TAG.ConfigurationGroup9,
			TAG.ConfigurationGroup10,
			TAG.ConfigurationGroup11,
			TAG.ConfigurationGroup12,
			TAG.ConfigurationGroup13,
			TAG.ConfigurationGroup14,
			TAG.ConfigurationGroup15,

			TAG.GenericSEEntryList,

			TAG.SamAvEntryList,
			TAG.SamAvRsaEntryList,
			TAG.SamAvEccEntryList,

			TAG.AtAesEntryList,
			TAG.AtEccEntryList,

			TAG.PkiCertificatesEntryList
		});

		/// <summary>
		/// The container tags plus VendorIdProductId, OperatingMode and SerialNumber. It leaves out
		/// Empty, CardId, BrandId, KeyId and both signature tags.
		/// </summary>
		public static readonly List<TAG> CLONABLE_TAGS = new List<TAG>(new TAG[]
		{
			TAG.VendorIdProductId,
			TAG.OperatingMode,
			TAG.SerialNumber,

			TAG.CommandList,

			TAG.ConfigurationList,
			TAG.ConfigurationGroup1,
			TAG.ConfigurationGroup2,
			TAG.ConfigurationGroup3,
			TAG.ConfigurationGroup4,
			TAG.ConfigurationGroup5,
			TAG.ConfigurationGroup6,
			TAG.ConfigurationGroup7,
			TAG.ConfigurationGroup8,
			TAG.ConfigurationGroup9,
			TAG.ConfigurationGroup10,
			TAG.ConfigurationGroup11,
			TAG.ConfigurationGroup12,
			TAG.ConfigurationGroup13,
			TAG.ConfigurationGroup14,
			TAG.ConfigurationGroup15,

			TAG.GenericSEEntryList,

			TAG.SamAvEntryList,
			TAG.SamAvRsaEntryList,
			TAG.SamAvEccEntryList,

			TAG.AtAesEntryList,
			TAG.AtEccEntryList,

			TAG.PkiCertificatesEntryList
		});

		/// <summary>
		/// Read-side key set. The constructor is protected, so outside code gets instances only
		/// from LoadFromFile, which picks a cfg or JSON parser by file extension and returns null
		/// unless the set is Valid.
		/// </summary>
		public class ReaderKeys
		{
			public byte[] BrandId
			{
				get;
				protected set;
			}

			public byte[] KeyId
			{
				get;
				protected set;
			}

			public byte[] PublicKey
			{
				get;
				protected set;
			}

			public byte[] AuthKeyRead
			{
				get;
				protected set;
			}

			protected ReaderKeys()
			{
			}

			/// <summary>
			/// BrandId is not checked, so a set without it can still be valid. Each missing item is
			/// logged at debug level and stops the check at the first gap. WriterKeys overrides
			/// this, and because the loaders return Valid, a WriterKeys instance is checked against
			/// the stricter override even when the base loader runs.
			/// </summary>
			public virtual bool Valid
			{
				get
				{
					if (KeyId == null)
					{
						Logger.Debug("The key-set has no KeyId");
						return false;
					}

					if (PublicKey == null)
					{
						Logger.Debug("The key-set has no PublicKey");
						return false;
					}

					if (AuthKeyRead == null)
					{
						Logger.Debug("The key-set has no AuthKeyRead");
						return false;
					}

					return true;
				}
			}

			/// <summary>
			/// Reads hex strings from the "keyset" object of the JSON content. A field that is
			/// absent or empty leaves its property unchanged, so it stays null on a new instance.
			/// Key values for authentication are not written to the debug log; only their presence
			/// is.
			/// </summary>
			protected virtual bool LoadFromJSON(JSONObject json)
			{
				JSONObject keyset = json.Get("keyset");

				string str = keyset.GetString("BrandId");
				if (!string.IsNullOrEmpty(str))
				{
					BrandId = BinConvert.HexToBytes(str);
					Logger.Debug("BrandId=" + BinConvert.ToHex(BrandId));
				}

				str = keyset.GetString("KeyId");
				if (!string.IsNullOrEmpty(str))
				{
					KeyId = BinConvert.HexToBytes(str);
					Logger.Debug("KeyId=" + BinConvert.ToHex(KeyId));
				}

				str = keyset.GetString("PublicKey");
				if (!string.IsNullOrEmpty(str))
				{
					PublicKey = BinConvert.HexToBytes(str);
					Logger.Debug("PublicKey=" + BinConvert.ToHex(PublicKey));
				}

				str = keyset.GetString("AuthKeyRead");
				if (!string.IsNullOrEmpty(str))
				{
					AuthKeyRead = BinConvert.HexToBytes(str);
					Logger.Debug("AuthKeyRead loaded");
				}

				return Valid;
			}

			/// <summary>
			/// Same as LoadFromJSON but from flat cfg keys with shorter names: brand, key, public
			/// and read. An empty default string is used so that missing keys are skipped instead
			/// of parsed.
			/// </summary>
			protected virtual bool LoadFromCfg(CfgFile cfgFile)
			{
				string str = cfgFile.ReadString("brand", "");
				if (!string.IsNullOrEmpty(str))
				{
					BrandId = BinConvert.HexToBytes(str);
					Logger.Debug("BrandId=" + BinConvert.ToHex(BrandId));
				}

				str = cfgFile.ReadString("key", "");
				if (!string.IsNullOrEmpty(str))
				{
					KeyId = BinConvert.HexToBytes(str);
					Logger.Debug("KeyId=" + BinConvert.ToHex(KeyId));
				}

				str = cfgFile.ReadString("public", "");
				if (!string.IsNullOrEmpty(str))
				{
					PublicKey = BinConvert.HexToBytes(str);
					Logger.Debug("PublicKey=" + BinConvert.ToHex(PublicKey));
				}

				str = cfgFile.ReadString("read", "");
				if (!string.IsNullOrEmpty(str))
				{
					AuthKeyRead = BinConvert.HexToBytes(str);
					Logger.Debug("AuthKeyRead loaded");
				}

				return Valid;
			}

			/// <summary>
			/// Fails with a user notification on an empty name or an unsupported extension. The
			/// extension check ignores case, so "KEYS.JSON" goes to the JSON parser.
			/// </summary>
			public static ReaderKeys LoadFromFile(string FileName)
			{
				if (string.IsNullOrEmpty(FileName))
				{
					NotificationInteraction.Show(ENotificationType.Error, T._("The name of the key-set file can't be empty"));
					return null;
				}

				switch (Path.GetExtension(FileName).ToLower())
				{
					case ".cfg":
						return LoadFromFileCfg(FileName);

					case ".json":
						return LoadFromFileJSON(FileName);

					default:
						NotificationInteraction.Show(ENotificationType.Error, T._("The extension '{0}' is not supported for a key-set file"), Path.GetExtension(FileName).ToLower());
						return null;
				}
			}

			/// <summary>
			/// The file type is a flag set: the file is accepted when the V2KeysetPublic bit is
			/// present, whatever other bits are set. A null from CreateFromFile returns null with
			/// no notification here.
			/// </summary>
			static ReaderKeys LoadFromFileJSON(string FileName)
			{
				Logger.Debug("Reading public keyset from " + FileName);

				JSONConfig json = JSONConfig.CreateFromFile(FileName);
				if (json == null)
					return null;

				if ((json.Type & JSONConfig.TypeE.V2KeysetPublic) == 0)
				{
					NotificationInteraction.Show(ENotificationType.Error, T._("'{0}' is not a valid MultiConfV2 or MasterCardV2 public key file"), FileName);
					return null;
				}

				// Returns null, not a partial set, when any required item is missing.
				ReaderKeys keyset = new ReaderKeys();
				if (!keyset.LoadFromJSON(json.Content))
					return null;

				return keyset;
			}

			/// <summary>
			/// Unlike the JSON path, a file that cannot be opened is reported to the user before
			/// returning null.
			/// </summary>
			static ReaderKeys LoadFromFileCfg(string FileName)
			{
				CfgFile cfgFile = CfgFile.OpenReadOnly(FileName);
				if (cfgFile == null)
				{
					NotificationInteraction.Show(ENotificationType.Error, T._("Failed to open and read file '{0}'"), FileName);
					return null;
				}

				Logger.Debug("Reading public keyset from " + FileName);

				ReaderKeys ks = new ReaderKeys();
				if (!ks.LoadFromCfg(cfgFile))
					return null;

				return ks;
			}
		}

		/// <summary>
		/// Write-side key set: the read-side fields plus PrivateKey and AuthKeyWrite. It can be
		/// loaded from a file or built in memory with Create, and it can be exported to JSON.
		/// </summary>
		public class WriterKeys : ReaderKeys
		{
			public byte[] PrivateKey
			{
				get;
				protected set;
			}

			public byte[] AuthKeyWrite
			{
				get;
				protected set;
			}

			protected WriterKeys() : base()
			{
			}

			/// <summary>
			/// Runs the base checks first, so a write set also needs KeyId, PublicKey and
			/// AuthKeyRead before its own two items are checked.
			/// </summary>
			public override bool Valid
			{
				get
				{
					if (!base.Valid)
						return false;

					if (PrivateKey == null)
					{
						Logger.Debug("The key-set has no PrivateKey");
						return false;
					}

					if (AuthKeyWrite == null)
					{
						Logger.Debug("The key-set has no AuthKeyWrite");
						return false;
					}

					return true;
				}
			}

			/// <summary>
			/// Writes every field, including the private key and both authentication keys, as hex
			/// under "keyset", and tags the outer object with type "mastercardv2-keyset". The field
			/// names match those read by LoadFromJSON, so the export can be read back by
			/// WriterKeys.LoadFromFile with a .json name, provided the file type detection accepts
			/// it.
			/// </summary>
			public JSONObject ExportJSON(string title)
			{
				Dictionary<string, JSONObject> dict = new Dictionary<string, JSONObject> {
					{ "Title", JSONObject.CreateString(title) },
					{ "BrandId", JSONObject.CreateString(BinConvert.ToHex(BrandId)) },
					{ "KeyId", JSONObject.CreateString(BinConvert.ToHex(KeyId)) },
					{ "PublicKey", JSONObject.CreateString(BinConvert.ToHex(PublicKey)) },
					{ "PrivateKey", JSONObject.CreateString(BinConvert.ToHex(PrivateKey)) },
					{ "AuthKeyRead", JSONObject.CreateString(BinConvert.ToHex(AuthKeyRead)) },
					{ "AuthKeyWrite", JSONObject.CreateString(BinConvert.ToHex(AuthKeyWrite)) }
				};
				return JSONObject.CreateObject(new Dictionary<string, JSONObject> {
					{ "type", JSONObject.CreateString("mastercardv2-keyset") },
					{ "keyset", JSONObject.CreateObject(dict) }
				});
			}

			/// <summary>
			/// Reads the two private fields first and then lets the base read the shared ones from
			/// the same "keyset" object. The result comes from the final Valid check, which covers
			/// all six items.
			/// </summary>
			protected override bool LoadFromJSON(JSONObject json)
			{
				JSONObject keyset = json.Get("keyset");

				string str = keyset.GetString("PrivateKey");
				if (!string.IsNullOrEmpty(str))
				{
					PrivateKey = BinConvert.HexToBytes(str);
					Logger.Debug("PrivateKey loaded");
				}

				str = keyset.GetString("AuthKeyWrite");
				if (!string.IsNullOrEmpty(str))
				{
					AuthKeyWrite = BinConvert.HexToBytes(str);
					Logger.Debug("AuthKeyWrite loaded");
				}

				// The base return value is not needed here because Valid is evaluated again on the
				// next line with the full write-side rules.
				base.LoadFromJSON(json);

				return Valid;
			}

			/// <summary>
			/// Cfg keys "private" and "write" hold the write-side items. The base call returns the
			/// virtual Valid, which already checks all six items, so the second Valid call repeats
			/// that check.
			/// </summary>
			protected override bool LoadFromCfg(CfgFile cfgFile)
			{
				string str = cfgFile.ReadString("private", "");
				if (!string.IsNullOrEmpty(str))
				{
					PrivateKey = BinConvert.HexToBytes(str);
					Logger.Debug("PrivateKey loaded");
				}

				str = cfgFile.ReadString("write", "");
				if (!string.IsNullOrEmpty(str))
				{
					AuthKeyWrite = BinConvert.HexToBytes(str);
					Logger.Debug("AuthKeyWrite loaded");
				}

				if (!base.LoadFromCfg(cfgFile))
					return false;

				return Valid;
			}

			/// <summary>
			/// Mirrors ReaderKeys.LoadFromFile. It is declared separately so the result is typed as
			/// WriterKeys and the private-key parsers are used.
			/// </summary>
			public static WriterKeys LoadFromFile(string FileName)
			{
				if (string.IsNullOrEmpty(FileName))
				{
					NotificationInteraction.Show(ENotificationType.Error, T._("The name of the key-set file can't be empty"));
					return null;
				}


				switch (Path.GetExtension(FileName).ToLower())
				{
					case ".cfg":
						return LoadFromFileCfg(FileName);

					case ".json":
						return LoadFromFileJSON(FileName);

					default:
						NotificationInteraction.Show(ENotificationType.Error, T._("The extension '{0}' is not supported for a key-set file"), Path.GetExtension(FileName).ToLower());
						return null;
				}
			}

			static WriterKeys LoadFromFileJSON(string FileName)
			{
				Logger.Debug("Reading private keyset from " + FileName);

				JSONConfig json = JSONConfig.CreateFromFile(FileName);
				if (json == null)
					return null;

				// Requires the V2KeysetPrivate flag, so a public-only key file is rejected here
				// even though ReaderKeys would accept it.
				if ((json.Type & JSONConfig.TypeE.V2KeysetPrivate) == 0)
				{
					NotificationInteraction.Show(ENotificationType.Error, T._("'{0}' is not a valid MultiConfV2 or MasterCardV2 private key file"), FileName);
					return null;
				}

				WriterKeys keyset = new WriterKeys();
				if (!keyset.LoadFromJSON(json.Content))
					return null;
				return keyset;
			}

			static WriterKeys LoadFromFileCfg(string FileName)
			{
				CfgFile cfgFile = CfgFile.OpenReadOnly(FileName);
				if (cfgFile == null)
				{
					NotificationInteraction.Show(ENotificationType.Error, T._("Failed to open and read file '{0}'"), FileName);
					return null;
				}

				Logger.Debug("Reading private keyset from " + FileName);

				WriterKeys ks = new WriterKeys();
				if (!ks.LoadFromCfg(cfgFile))
					return null;

				return ks;
			}

			/// <summary>
			/// Builds a set in memory without running Valid, so the caller must check Valid before
			/// relying on it. The arrays are stored as given, not copied.
			/// </summary>
			public static WriterKeys Create(byte[] BrandId, byte[] KeyId, byte[] PublicKey, byte[] PrivateKey, byte[] AuthKeyRead, byte[] AuthKeyWrite)
			{
				WriterKeys result = new WriterKeys();
				result.BrandId = BrandId;
				result.KeyId = KeyId;
				result.PublicKey = PublicKey;
				result.PrivateKey = PrivateKey;
				result.AuthKeyRead = AuthKeyRead;
				result.AuthKeyWrite = AuthKeyWrite;
				return result;
			}
		}

		/// <summary>
		/// One tag-length-value record. The length is not stored; it is always derived from Value,
		/// and a null Value counts as length zero.
		/// </summary>
		public class TLV
		{
			public TAG Tag;
			public byte[] Value;

			public int Length
			{
				get
				{
					if (Value == null)
						return 0;

					return Value.Length;
				}
			}

			/// <summary>
			/// Encodes the record as tag byte, length field, then value. Lengths up to 0x7F take
			/// one byte. Longer lengths take a marker 0x81..0x84 followed by 1 to 4 big-endian
			/// length bytes. For example, a 300-byte value (0x12C) gives 304 bytes: Tag, 82, 01,
			/// 2C, then the value at offset 4. An empty or null value gives just Tag, 00.
			/// </summary>
			public byte[] Serialize()
			{
				int len = Length;
				int size = 2 + len;
				int offset = 0;

				// Adds the extra length bytes beyond the single one already counted in the 2: one
				// for 0x80..0xFF, up to four for lengths above 0xFFFFFF.
				if (len > 0xffffff)
					size += 4;
				else if (len > 0xffff)
					size += 3;
				else if (len > 0xff)
					size += 2;
				else if (len > 0x7f)
					size++;

				byte[] result = new byte[size];
				result[0] = (byte)Tag;

				if (len > 0xffffff)
				{
					result[1] = 0x84;
					result[2] = (byte)((len >> 24) & 0xff);
					result[3] = (byte)((len >> 16) & 0xff);
					result[4] = (byte)((len >> 8) & 0xff);
					result[5] = (byte)((len >> 0) & 0xff);
					offset = 6;
				}
				else if (len > 0xffff)
				{
					result[1] = 0x83;
					result[2] = (byte)((len >> 16) & 0xff);
					result[3] = (byte)((len >> 8) & 0xff);
					result[4] = (byte)((len >> 0) & 0xff);
					offset = 5;
				}
				else if (len > 0xff)
				{
					result[1] = 0x82;
					result[2] = (byte)((len >> 8) & 0xff);
					result[3] = (byte)((len >> 0) & 0xff);
					offset = 4;
				}
				else if (len > 0x7f)
				{
					result[1] = 0x81;
					result[2] = (byte)((len >> 0) & 0xff);
					offset = 3;
				}
				else if (len > 0)
				{
					result[1] = (byte)len;
					offset = 2;
				}
				else
				{
					result[1] = 0;
					offset = 2;
				}

				if (len > 0)
					Array.Copy(Value, 0, result, offset, len);

				return result;
			}

			/// <summary>
			/// Replaces Value with a new array holding the old value followed by Bytes. Length is
			/// read before Value is reassigned, so the second copy lands right after the old
			/// content. A null Bytes still replaces Value with a same-length copy.
			/// </summary>
			public void Append(byte[] Bytes)
			{
				int len = Length;
				if (Bytes != null)
					len += Bytes.Length;

				byte[] concat = new byte[len];

				if (Value != null)
					Array.Copy(Value, 0, concat, 0, Length);

				if (Bytes != null)
					Array.Copy(Bytes, 0, concat, Length, Bytes.Length);

				Value = concat;
			}

			/// <summary>
			/// Appends the child in encoded form, which is how containers are built up from child
			/// records one at a time.
			/// </summary>
			public void Append(TLV tlv)
			{
				Append(tlv.Serialize());
			}

			/// <summary>
			/// Used only by Deserialize, which sets Tag and Value directly after creating the
			/// instance.
			/// </summary>
			private TLV()
			{

			}

			public TLV(byte Tag)
			{
				this.Tag = (TAG) Tag;
			}

			public TLV(TAG Tag)
			{
				this.Tag = Tag;
			}

			public TLV(byte Tag, byte[] Value)
			{
				this.Tag = (TAG)Tag;
				this.Value = Value;
			}

			public TLV(TAG Tag, byte[] Value)
			{
				this.Tag = Tag;
				this.Value = Value;
			}

			/// <summary>
			/// Wraps a single child: Value becomes the child's full encoding, tag and length
			/// included.
			/// </summary>
			public TLV(byte Tag, TLV Value)
			{
				this.Tag = (TAG) Tag;
				this.Value = Value.Serialize();
			}

			public TLV(TAG Tag, TLV Value)
			{
				this.Tag = Tag;
				this.Value = Value.Serialize();
			}

			/// <summary>
			/// Value becomes the encodings of all children concatenated in array order. An empty
			/// array leaves Value null, so the container serializes as tag followed by a zero
			/// length.
			/// </summary>
			public TLV(byte Tag, TLV[] Value)
			{
				this.Tag = (TAG)Tag;

				foreach (TLV tlv in Value)
					Append(tlv);
			}

			public TLV(TAG Tag, TLV[] Value)
			{
				this.Tag = Tag;

				foreach (TLV tlv in Value)
					Append(tlv);
			}

			/// <summary>
			/// Decodes Value as a list of children and indexes their values by entry tag. When two
			/// children share a tag, the later one wins.
			/// </summary>
			public Dictionary<byte, byte[]> GetChildrenRaw()
			{
				List<TLV> children = TLV.DeserializeList(Value);
				Dictionary<byte, byte[]> result = new Dictionary<byte, byte[]>();

				foreach (TLV tlv in children)
				{
					result[(byte)tlv.Tag] = tlv.Value;
				}

				return result;
			}

			/// <summary>
			/// Prints to the console. In explain mode the record's own line shows hex tag, enum
			/// name and section name when one is known, followed by its value in hex on an indented
			/// line. Children of container tags are then printed one line each as tag=value, two
			/// tab levels deeper. Children are called with root false, so only one level is ever
			/// expanded.
			/// </summary>
			public void Dump(int depth = 0, bool explain = true, bool root = true)
			{
				string prefix = "";
				for (int i=0; i<depth; i++)
					prefix += "\t";

				if (explain)
				{

					if (TAG_SECTION_NAMES.ContainsKey(Tag))
					{
						Console.WriteLine("{0}{1:X02} {2} \"{3}\"", prefix, (byte)Tag, Tag.ToString(), TAG_SECTION_NAMES[Tag]);
					}
					else
					{
						Console.WriteLine("{0}{1:X02} {2}", prefix, (byte)Tag, Tag.ToString());
					}
						
					Console.WriteLine("{0}\t{1}", prefix, BinConvert.ToHex(Value));

					// Makes children indent below the value line as well as below the tag line.
					depth++;
				}
				else
				{
					Console.WriteLine("{0}{1:X02}={2}", prefix, (byte)Tag, BinConvert.ToHex(Value));
				}


				if (root && ENUMERATED_TAGS.Contains(this.Tag))
				{
					Logger.Debug("Deserializing child TLV: {0}", BinConvert.ToHex(Value));

					List<TLV> children = TLV.DeserializeList(Value);
					foreach (TLV tlv in children)
					{
						tlv.Dump(depth + 1, false, false);
					}
				}
			}

			/// <summary>
			/// Decodes one record from the start of buffer. Any bytes after it are returned in
			/// remaining, which is null when the record ends exactly at the end of the buffer. A
			/// zero length leaves Value null, matching how Serialize writes a null value.
			/// </summary>
			public static TLV Deserialize(byte[] buffer, out byte[] remaining)
			{
				remaining = null;

				if (buffer == null)
					throw new ArgumentNullException();
				if (buffer.Length < 2)
					throw new ArgumentException("TLV:Buffer is too short");

				TLV result = new TLV();
				result.Tag = (TAG) buffer[0];

				int len = buffer[1];
				int offset = 2;
				// A first length byte of 0x80 or more is a marker giving how many length bytes
				// follow. Only 0x81..0x84 are accepted; 0x80 and 0x85..0xFF are rejected.
				if (len >= 0x80)
				{
					switch (len)
					{
						case 0x81:
							if (buffer.Length < 3)
								throw new FormatException("TLV:Buffer is malformed");

							len = buffer[2];
							offset = 3;
							break;

						case 0x82:
							if (buffer.Length < 4)
								throw new FormatException("TLV:Buffer is malformed");

							// Builds the length big-endian: bytes 01 2C give (0x01 << 8) | 0x2C =
							// 300, with the value starting at offset 4.
							len = buffer[2];
							len <<= 8;
							len |= buffer[3];
							offset = 4;
							break;

						case 0x83:
							if (buffer.Length < 5)
								throw new FormatException("TLV:Buffer is malformed");

							len = buffer[2];
							len <<= 8;
							len |= buffer[3];
							len <<= 8;
							len |= buffer[4];
							offset = 5;
							break;

						case 0x84:
							if (buffer.Length < 6)
								throw new FormatException("TLV:Buffer is malformed");

							len = buffer[2];
							len <<= 8;
							len |= buffer[3];
							len <<= 8;
							len |= buffer[4];
							len <<= 8;
							len |= buffer[5];
							offset = 6;
							break;

						default:
							throw new FormatException("TLV:1st length byte is invalid");
					}
				}

				// Rejects a record whose declared length runs past the buffer. Without this check
				// the following copy would fail with a less descriptive error.
				if (buffer.Length < len + offset)
					throw new ArgumentException("TLV:Buffer must have been truncated");

				if (len > 0)
				{
					result.Value = new byte[len];
					Array.Copy(buffer, offset, result.Value, 0, len);
					offset += len;
				}

				if (buffer.Length > offset)
				{
					remaining = new byte[buffer.Length - offset];
					Array.Copy(buffer, offset, remaining, 0, buffer.Length - offset);
				}

				return result;
			}

			public static TLV Deserialize(byte[] buffer)
			{
				byte[] remaining;
				return Deserialize(buffer, out remaining);
			}

			/// <summary>
			/// Decodes records back to back until the buffer is consumed. For example, bytes 01 01
			/// AA 10 00 give CardId with value AA and then BrandId with no value. Trailing bytes
			/// that do not form a complete record throw from Deserialize instead of being dropped.
			/// </summary>
			public static List<TLV> DeserializeList(byte[] buffer)
			{
				List<TLV> result = new List<TLV>();

				while (true)
				{
					byte[] remaining;

					TLV childTLV = Deserialize(buffer, out remaining);
					// Deserialize returns a record or throws, so the loop in practice ends when
					// remaining comes back null.
					if (childTLV == null)
						break;

					result.Add(childTLV);
					if (remaining == null)
						break;
					buffer = remaining;
				}

				return result;
			}

			/// <summary>
			/// Concatenates the encodings in list order. An empty list gives an empty array, not
			/// null.
			/// </summary>
			public static byte[] SerializeList(List<TLV> tlvList)
			{
				byte[] buffer = new byte[0];

				foreach (TLV tlv in tlvList)
				{
					byte[] item = tlv.Serialize();
					byte[] concat = new byte[buffer.Length + item.Length];
					Array.Copy(buffer, 0, concat, 0, buffer.Length);
					Array.Copy(item, 0, concat, buffer.Length, item.Length);
					buffer = concat;
				}

				return buffer;
			}

			/// <summary>
			/// Same concatenation, but records come out in ascending tag order because the
			/// dictionary is sorted by tag. Each value is wrapped in a new TLV first.
			/// </summary>
			public static byte[] SerializeList(SortedDictionary<TAG, byte[]> tlvList)
			{
				byte[] buffer = new byte[0];

				foreach (KeyValuePair<TAG, byte[]> kvp in tlvList)
				{
					TLV tlv = new TLV(kvp.Key, kvp.Value);
					byte[] item = tlv.Serialize();
					byte[] concat = new byte[buffer.Length + item.Length];
					Array.Copy(buffer, 0, concat, 0, buffer.Length);
					Array.Copy(item, 0, concat, buffer.Length, item.Length);
					buffer = concat;
				}

				return buffer;
			}
		}

		/// <summary>
		/// Top-level records in the order they were added or parsed. Several records may carry the
		/// same tag; lookups through GetEntries see only the first one.
		/// </summary>
		public List<TLV> Value
		{
			get;
			protected set;
		}

		public ConfigData()
		{
			Value = new List<TLV>();
		}

		/// <summary>
		/// Returns the children of the first ConfigurationList record as a flat register list. It
		/// returns null when Value is null or no such record exists.
		/// </summary>
		public List<TLV> ToMasterCardV1()
		{
			if (Value == null)
				return null;

			foreach (TLV tlv in Value)
			{
				Logger.Error(string.Format("Found tag {0:X}", tlv.Tag));
				if (tlv.Tag == TAG.ConfigurationList)
				{
					Logger.Error("Found registers: " + BinConvert.ToHex(tlv.Value));
					return TLV.DeserializeList(tlv.Value);
				}
			}

			return null;
		}

		public string Title
		{
			get;
			private set;
		}

		public string KeyID
		{
			get;
			private set;
		}

		public string Product
		{
			get;
			private set;
		}

		public string Mode
		{
			get;
			private set;
		}

		/// <summary>
		/// Encodes every top-level record in list order. This is the inverse of FromBuffer.
		/// </summary>
		public byte[] Serialize()
		{
			return TLV.SerializeList(Value);
		}

		/// <summary>
		/// Adds one entry to the first container with the given tag, appending its encoding to that
		/// container's value. If no such container exists, a new one holding just this entry is
		/// added. For example, calling twice with ConfigurationList and entries 0x10 then 0x11
		/// gives one container holding both.
		/// </summary>
		private void AddValue(TAG tag, byte entry, byte[] value)
		{
			TLV childTlv = new TLV(entry, value);

			foreach (TLV tlv in Value)
			{
				if (tlv.Tag == tag)
				{
					tlv.Append(childTlv);
					return;
				}
			}

			Value.Add(new TLV(tag, childTlv));
		}

		/// <summary>
		/// Each Set* call adds a new container even if one with the same tag already exists. The
		/// matching Get* method returns only the first such container, so a second call is not
		/// visible through it.
		/// </summary>
		public void SetConfigurationRegisters(List<TLV> registers)
		{
			Value.Add(new TLV(TAG.ConfigurationList, registers.ToArray()));
		}

		/// <summary>
		/// Groups 1..15 map to tags 0x41..0x4F; group 3 gives 0x43, ConfigurationGroup3.
		/// </summary>
		public void SetConfigurationRegisters(int group, List<TLV> registers)
		{
			if ((group < 1) || (group > 15))
				throw new ArgumentOutOfRangeException("group must be between 1 and 15");
			Value.Add(new TLV((byte) (0x40 + group), registers.ToArray()));
		}

		public void SetSamAvEntries(List<TLV> entries)
		{
			Value.Add(new TLV(TAG.SamAvEntryList, entries.ToArray()));
		}

		public Dictionary<byte, byte[]> GetSamAvEntries()
		{
			return GetEntries(TAG.SamAvEntryList);
		}

		internal void SetSamAvRsaEntries(List<TLV> entries)
		{
			Value.Add(new TLV(TAG.SamAvRsaEntryList, entries.ToArray()));
		}

		public Dictionary<byte, byte[]> GetSamAvRsaEntries()
		{
			return GetEntries(TAG.SamAvRsaEntryList);
		}

		internal void SetSamAvEccEntries(List<TLV> entries)
		{
			Value.Add(new TLV(TAG.SamAvEccEntryList, entries.ToArray()));
		}

		public Dictionary<byte, byte[]> GetSamAvEccEntries()
		{
			return GetEntries(TAG.SamAvEccEntryList);
		}

		internal void SetAtAesEntries(List<TLV> entries)
		{
			Value.Add(new TLV(TAG.AtAesEntryList, entries.ToArray()));
		}

		public Dictionary<byte, byte[]> GetAtAesEntries()
		{
			return GetEntries(TAG.AtAesEntryList);
		}

		internal void SetAtEccEntries(List<TLV> entries)
		{
			Value.Add(new TLV(TAG.AtEccEntryList, entries.ToArray()));
		}

		public Dictionary<byte, byte[]> GetAtEccEntries()
		{
			return GetEntries(TAG.AtEccEntryList);
		}

		internal void SetPkiCertificatesEntries(List<TLV> entries)
		{
			Value.Add(new TLV(TAG.PkiCertificatesEntryList, entries.ToArray()));
		}

		public Dictionary<byte, byte[]> GetPkiCertificatesEntries()
		{
			return GetEntries(TAG.PkiCertificatesEntryList);
		}

		/// <summary>
		/// Returns the children of the first record with this tag. If there is none, it returns an
		/// empty dictionary rather than null, so callers can iterate without a check.
		/// </summary>
		private Dictionary<byte, byte[]> GetEntries(TAG Tag)
		{
			foreach (TLV tlv in Value)
			{
				if (tlv.Tag == Tag)
				{
					return tlv.GetChildrenRaw();
				}
			}

			return new Dictionary<byte, byte[]>();
		}

		public Dictionary<byte, byte[]> GetRegisters1()
		{
			return GetEntries(TAG.ConfigurationList);
		}

		/// <summary>
		/// Merges all group containers into one map keyed by a 16-bit address: group number in the
		/// high byte, entry tag in the low byte. For example, entry 0x10 in ConfigurationGroup3
		/// (0x43) becomes 0x0310. If a group appears in more than one record, later records
		/// overwrite earlier ones at the same address.
		/// </summary>
		public Dictionary<ushort, byte[]> GetRegisters2()
		{
			Dictionary<ushort, byte[]> result = new Dictionary<ushort, byte[]>();

			foreach (TLV tlv in Value)
			{
				if ((tlv.Tag >= TAG.ConfigurationGroup1) && (tlv.Tag <= TAG.ConfigurationGroup15))
				{
					ushort high = (ushort) ((byte) (tlv.Tag - 0x40) << 8);

					foreach (KeyValuePair<byte, byte[]> kvp in tlv.GetChildrenRaw())
					{
						ushort addr = (ushort) (high | kvp.Key);
						result[addr] = kvp.Value;
					}
				}
			}

			return result;
		}

		public void Dump(int depth = 0)
		{
			foreach (TLV tlv in Value)
			{
				tlv.Dump(depth);
			}
		}

		/// <summary>
		/// Parses a serialized buffer back into records. A malformed or truncated buffer throws
		/// from TLV.Deserialize rather than returning null.
		/// </summary>
		public static ConfigData FromBuffer(byte[] buffer)
		{
			ConfigData result = new ConfigData();
			result.Value = ConfigData.TLV.DeserializeList(buffer);
			if (result.Value == null)
				return null;
			return result;
		}

		public static ConfigData LoadFromFile(string FileName)
		{
			return LoadFromFile(FileName, null);
		}

		/// <summary>
		/// Chooses the parser from type or, when type is empty, from the extension: .cfg, .ini and
		/// .multiconf read as cfg, .json reads as JSON. The type is resolved before the existence
		/// check, so an unsupported extension is reported even for a missing file. An explicit type
		/// is matched without regard to case.
		/// </summary>
		public static ConfigData LoadFromFile(string FileName, string type)
		{
			if (string.IsNullOrEmpty(FileName))
			{
				NotificationInteraction.Show(ENotificationType.Error, T._("The name of the configuration file can't be empty"));
				return null;
			}

			if (string.IsNullOrEmpty(type))
			{
				type = Path.GetExtension(FileName).ToLower();
				switch (type)
				{
					case ".cfg":
					case ".ini":
					case ".multiconf":
						type = "cfg";
						break;

					case ".json":
						type = "json";
						break;

					default:
						NotificationInteraction.Show(ENotificationType.Error, T._("The extension '{0}' is not supported for a configuration file", type));
						return null;
				}
			}

			if (!File.Exists(FileName))
			{
				NotificationInteraction.Show(ENotificationType.Error, T._("File {0} does not exist"), FileName);
				return null;
			}

			switch (type.ToLower())
			{
				case "cfg":
				case "multiconf":
					return LoadFromFileCFG(FileName);

				case "json":
					return LoadFromFileJSON(FileName);

				default:
					NotificationInteraction.Show(ENotificationType.Error, T._("The type '{0}' is not supported for a configuration file"), type);
					return null;
			}
		}

		/// <summary>
		/// Adds one container for a JSON field, built from its entries. An array holds hex strings
		/// whose first byte is the entry tag; for example "10AABB" gives entry 0x10 with value AA
		/// BB. An object uses hex entry tags as keys, with an optional suffix after a dot choosing
		/// how the value is decoded. Entries that fail to decode are logged at trace level and
		/// skipped. Nothing is added when the field is missing, scalar, or yields no valid entries.
		/// </summary>
		private void AddJSONContent(JSONObject json, string fieldName, TAG fieldTag)
		{
			List<TLV> subtlvs = new List<TLV>();

			JSONObject field = json.Get(fieldName);
			if (field != null)
			{
				Logger.Debug("Found {0}...", fieldName);

				if (field.ArrayValue != null)
				{
					Logger.Debug("{0} is an array", fieldName);

					foreach (JSONObject child in field.ArrayValue)
					{
						try
						{
							byte[] splitted = BinConvert.HexToBytes(child.StringValue);
							byte subtag = splitted[0];
							byte[] subvalue = BinUtils.Copy(splitted, 1, splitted.Length - 1);
							subtlvs.Add(new TLV(subtag, subvalue));
						}
						catch (Exception ex)
						{
							Logger.Trace("{0}={1} is invalid", child);
							Logger.Trace(ex.Message);
						}
					}
				}
				else if (field.ObjectValue != null)
				{

					Logger.Debug("{0} is an object", fieldName);

					foreach (KeyValuePair<string, JSONObject> kvp in field.ObjectValue)
					{
						byte[] subvalue = null;

						try
						{
							// Key "10.i" splits into "10" and "i", giving entry 0x10 with the
							// integer as 4 little-endian bytes. A key without a dot, or with more
							// than one dot, is decoded as hex.
							string[] splitted = kvp.Key.Split(new char[] { '.' });
							byte subtag = BinConvert.HexToByte(splitted[0]);

							if (splitted.Length == 2)
							{
								switch (splitted[1].ToLower())
								{
									case "s":
									case "str":
									case "string":
										subvalue = StrUtils.ToBytes(kvp.Value.StringValue, false);
										break;
									case "i":
									case "int":
									case "integer":
										subvalue = BinUtils.FromDword(kvp.Value.UIntValue, BinUtils.Endianness.LE);
										break;
									case "b":
									case "bool":
									case "boolean":
										subvalue = new byte[] { (byte)(kvp.Value.BooleanValue ? 1 : 0) };
										break;
									case "base64":
									case "b64":
									case "64":
										subvalue = StrUtils.Base64UrlDecode(kvp.Value.StringValue);
										break;
									case "base32":
									case "b32":
									case "32":
										subvalue = StrUtils.Base32Decode(kvp.Value.StringValue);
										break;
									default:
										subvalue = BinConvert.HexToBytes(kvp.Value.StringValue);
										break;
								}
							}
							else
							{
								subvalue = BinConvert.HexToBytes(kvp.Value.StringValue);
							}

							subtlvs.Add(new TLV(subtag, subvalue));
						}
						catch (Exception ex)
						{
							Logger.Trace("{0}={1} is invalid", kvp.Key, kvp.Value);
							Logger.Trace(ex.Message);
						}
					}
				}
				else
				{
					Logger.Debug("{0} is a scalar (unsupported)", fieldName);
				}

				if (subtlvs.Count > 0)
				{
					Logger.Debug("Found {0} entrie(s)", subtlvs.Count);
					Value.Add(new TLV(fieldTag, subtlvs.ToArray()));
				}
				else
				{
					Logger.Debug("No content added for {0}", fieldName);
				}

			}
			else
			{
				Logger.Debug("Field {0} is absent", fieldName);
			}
		}

		/// <summary>
		/// Reads title, product and mode, then one container per known field. Missing product and
		/// mode become empty strings, not null. Group fields "group1".."group15" are read before
		/// the named sections. If a JSON file has both "group1" and "constants", both produce a
		/// 0x41 container.
		/// </summary>
		public static ConfigData LoadFromJSON(JSONObject json, string defaultTitle)
		{
			Logger.Debug("Loading JSON data");

			ConfigData result = new ConfigData();
			
			result.Title = json.GetString("title");
			if (string.IsNullOrEmpty(result.Title))
				result.Title = defaultTitle;
			Logger.Debug("Title set to " + result.Title);

			result.Product = json.GetString("product");
			if (string.IsNullOrEmpty(result.Product))
				result.Product = "";
			Logger.Debug("Product set to " + result.Product);

			result.Mode = json.GetString("mode");
			if (string.IsNullOrEmpty(result.Mode))
				result.Mode = "";
			Logger.Debug("Mode set to " + result.Mode);

			for (byte group=1; group<=15; group++)
			{
				string fieldName = string.Format("group{0}", group);
				// The group number is added to 0x40, so "group5" fills ConfigurationGroup5 (0x45).
				result.AddJSONContent(json, fieldName, (TAG) (0x40+group));
			}

			foreach (KeyValuePair<TAG, string> kvp in TAG_SECTION_NAMES)
			{
				result.AddJSONContent(json, kvp.Value, kvp.Key);
			}

			return result;
		}

		/// <summary>
		/// Any type other than Invalid is accepted. The file name without its extension is the
		/// default title when the JSON has none.
		/// </summary>
		public static ConfigData LoadFromFileJSON(string FileName)
		{
			Logger.Debug("Reading content from " + FileName);

			JSONConfig json = JSONConfig.CreateFromFile(FileName);
			if (json == null)
			{
				NotificationInteraction.Show(ENotificationType.Error, T._("File '{0}' does not exist or is not readable"), FileName);
				return null;
			}
			if (json.Type == JSONConfig.TypeE.Invalid)
			{
				Logger.Error("{0} is not a valid MultiConfV2 definition file", FileName);
				Logger.Error("(type={0})", json.TypeStr);
				NotificationInteraction.Show(ENotificationType.Error, T._("'{0}' is not a valid MultiConfV2 definition file"), FileName);
				return null;
			}
			Logger.Debug("type={0} ({1})", json.Type, json.TypeStr);

			return LoadFromJSON(json.Content, Path.GetFileNameWithoutExtension(FileName));
		}

		/// <summary>
		/// Names of the JSON fields and INI sections for each container tag, also shown by
		/// TLV.Dump. Groups 1 to 3 can be reached both by these names and by "groupN".
		/// </summary>
		public static readonly Dictionary<TAG, string> TAG_SECTION_NAMES = new Dictionary<TAG, string>
		{
			{ TAG.CommandList, "commands" },
			{ TAG.ConfigurationList, "registers" },
			{ TAG.ConfigurationGroup1, "constants" },
			{ TAG.ConfigurationGroup2, "config" },
			{ TAG.ConfigurationGroup3, "templates" },
			{ TAG.GenericSEEntryList, "security" },
			{ TAG.SamAvEntryList, "samav" },
			{ TAG.SamAvRsaEntryList, "samav-rsa" },
			{ TAG.SamAvEccEntryList, "samav-ecc" },
			{ TAG.AtAesEntryList, "ataes" },
			{ TAG.AtEccEntryList, "atecc" },
			{ TAG.PkiCertificatesEntryList, "certificates" }
		};
		
		/// <summary>
		/// Reads one INI section into one container. Each key is a hex entry tag and each value a
		/// hex string. A missing section adds nothing, and so does a section with no keys.
		/// </summary>
		private void AddMultiConfContent(IniFile iniFile, string sectionName, TAG sectionTag)
		{
			string[] keys = iniFile.ReadSection(sectionName, false);

			if (keys != null)
			{
				List<TLV> subtlvs = new List<TLV>();

				foreach (string key in keys)
				{
					byte subtag = BinConvert.HexToByte(key);
					byte[] subvalue = BinConvert.HexToBytes(iniFile.ReadString(sectionName, key, ""));
					subtlvs.Add(new TLV(subtag, subvalue));
				}

				if (subtlvs.Count > 0)
				{
					Value.Add(new TLV(sectionTag, subtlvs.ToArray()));
				}
			}
		}

		/// <summary>
		/// Handles two layouts. A file with no INI sections is read as a flat list of address=value
		/// lines. Otherwise a [registers] or [raw] section holds those lines, and the group and
		/// named sections add further containers. The result is null when the file cannot be
		/// opened, has a bad address, or produces no records.
		/// </summary>
		public static ConfigData LoadFromFileCFG(string FileName)
		{
			IniFile ini = IniFile.OpenReadOnly(FileName);
			if (ini == null)
			{
				NotificationInteraction.Show(ENotificationType.Error, T._("Failed to open and read file '{0}'"), FileName);
				return null;
			}

			ConfigData result = new ConfigData();
			result.Value = new List<TLV>();

			Logger.Debug("Reading content from " + FileName);

			List<string> sections = ini.GetSections();
			// With no sections, the same file is opened again as a flat cfg file so its top-level
			// keys can be listed.
			if (sections.Count == 0)
			{
				CfgFile cfg = CfgFile.OpenReadOnly(FileName);

				Dictionary<int, byte[]> biniv1 = new Dictionary<int, byte[]>();

				Logger.Debug("Reading MultiConf entries");

				foreach (string key in cfg.Read(false))
				{
					// "clear" is stored as an empty entry at address 0xFF. A later explicit "FF"
					// key overwrites it, since both use the same dictionary slot.
					if (key.Equals("clear"))
					{
						biniv1[0xff] = null;
						continue;
					}
						
					// Two hex digits give a register address 0x00..0xFF; four give a group address
					// such as 0310. Any other key length leaves -1 and aborts the whole load.
					int iKey = -1;
					if (key.Length == 2)
						iKey = BinConvert.HexToByte(key);
					else if (key.Length == 4)
						iKey = BinConvert.HexToWord(key);

					if (iKey < 0)
					{
						NotificationInteraction.Show(ENotificationType.Error, T._("Invalid address '{0}'"), key);
						return null;
					}

					string str = cfg.ReadString(key, "");
					byte[] value = null;
					// An empty value, "!keep" or "!default" stores a null value, which is written
					// as a zero-length entry.
					if (!string.IsNullOrEmpty(str) && !str.ToLower().Equals("!keep") && !str.ToLower().Equals("!default"))
						value = BinConvert.HexToBytes(str);

					biniv1[iKey] = value;
				}

				foreach (KeyValuePair<int, byte[]> kvp in biniv1)
				{
					if ((kvp.Key >= 0) && (kvp.Key <= 0xff))
					{
						result.AddValue(TAG.ConfigurationList, (byte) kvp.Key, kvp.Value);
					}
					// The high byte selects the group: address 0x0310 becomes entry 0x10 in tag
					// 0x43. Addresses from 0x1000 upward match neither range and are not added.
					if ((kvp.Key >= 0x100) && (kvp.Key <= 0xfff))
					{
						TAG tag = (TAG) ((byte) 0x40 + (kvp.Key >> 8));
						result.AddValue(tag, (byte) (kvp.Key & 0xff), kvp.Value);
					}
				}
			}
			else
			{
				string sectionName = null;
				// [registers] takes precedence when both it and [raw] are present; only one of the
				// two is read.
				if (sections.Contains("registers")) sectionName = "registers";
				else if (sections.Contains("raw")) sectionName = "raw";

				if (sectionName != null)
				{
					Dictionary<int, byte[]> biniv2 = new Dictionary<int, byte[]>();

					Logger.Debug("Reading MultiConf section [{0}]", sectionName);

					// Same address rules as the flat layout: "clear" maps to 0xFF, two- or
					// four-digit hex keys are accepted, and any other length aborts.
					foreach (string key in ini.ReadSection(sectionName, false))
					{
						if (key.Equals("clear"))
						{
							biniv2[0xff] = null;
							continue;
						}

						int iKey = -1;
						if (key.Length == 2)
							iKey = BinConvert.HexToByte(key);
						else if (key.Length == 4)
							iKey = BinConvert.HexToWord(key);

						if (iKey < 0)
						{
							NotificationInteraction.Show(ENotificationType.Error, T._("Invalid address '{0}'"), key);
							return null;
						}

						string str = ini.ReadString(sectionName, key, "");
						byte[] value = null;
						if (!string.IsNullOrEmpty(str) && !str.ToLower().Equals("!keep") && !str.ToLower().Equals("!default"))
							value = BinConvert.HexToBytes(str);

						biniv2[iKey] = value;
					}

					foreach (KeyValuePair<int, byte[]> kvp in biniv2)
					{
						if ((kvp.Key >= 0) && (kvp.Key <= 0xff))
						{
							result.AddValue(TAG.ConfigurationList, (byte)kvp.Key, kvp.Value);
						}
						if ((kvp.Key >= 0x100) && (kvp.Key <= 0xfff))
						{
							TAG tag = (TAG)((byte)0x40 + (kvp.Key >> 8));
							result.AddValue(tag, (byte)(kvp.Key & 0xff), kvp.Value);
						}
					}
				}

				// Only sections that exist are read here. The named sections are read without a
				// check, because AddMultiConfContent already skips missing ones.
				for (byte group = 1; group <= 15; group++)
				{
					string fieldName = string.Format("group{0}", group);
					if (sections.Contains(fieldName))
						result.AddMultiConfContent(ini, fieldName, (TAG)(0x40 + group));
				}

				foreach (KeyValuePair<TAG, string> kvp in TAG_SECTION_NAMES)
				{
					result.AddMultiConfContent(ini, kvp.Value, kvp.Key);
				}
			}

			// A file that parses but yields no records is rejected, so callers never receive an
			// empty configuration from this loader.
			if (result.Value.Count == 0)
			{
				Logger.Debug("No content in file");
				NotificationInteraction.Show(ENotificationType.Error, T._("File '{0}' contains no data"), FileName);
				return null;
			}

			return result;
		}
		
	}
}
