/*
 * Loads the public half of a reader key-set from either a legacy option file or a JSON file,
 * chosen by the file extension, and reports whether the result is complete. LoadFromFile routes to
 * one of two private static loaders. Each loader opens the file, creates an empty instance and
 * fills it through the protected virtual LoadFromJSON or LoadFromCfg. Those methods set each
 * property only when its hex string is present and non-empty, then return Valid. Failures come
 * back as a null result, and the virtual members let a subclass extend the same flow with more
 * fields.
 */
using VeldaNix.LibCs;
using System;
using System.IO;

namespace VeldaNix.SmartReader.Config
{

	/// <summary>
	/// Implements a class that represents the public part of a reader's key-set
	/// </summary>
	public class ReaderKeys
	{
		/// <summary>
		/// BrandId
		/// </summary>
		public byte[] BrandId { get; protected set; }

		/// <summary>
		/// KeyId
		/// </summary>
		public byte[] KeyId { get; protected set; }

		/// <summary>
		/// PublicKey
		/// </summary>
		public byte[] PublicKey { get; protected set; }

		/// <summary>
		/// Authentication KEY for anonymous READ access to the reader
		/// </summary>
		public byte[] AuthKeyRead { get; protected set; }

		/// <summary>
		/// Makes it impossible to *create* an instance outside this class
		/// </summary>
		protected ReaderKeys()
		{
		}

		/// <summary>
		/// Tells if the public keys contained in the object are valid
		/// </summary>
		public virtual bool Valid
		{
			// Checks the three fields a usable public key-set needs and logs the first one
			// missing. BrandId is not checked, so a set without it still counts as valid. Both
			// load methods end by returning Valid, so an override changes what every load accepts.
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
		/// This method read the reader public key-set from an open JSON file
		/// </summary>
		/// <param name="json">The open file</param>
		/// <returns>true if the key-set is valid; otherwise false</returns>
		protected virtual bool LoadFromJSON(JSONObject json, out Interaction interaction)
		{
			// Fields sit under a nested "keyset" object, the same layout ExportJSON writes. Each
			// field is optional here: a missing or empty string leaves the property as it was
			// (null on a fresh instance), and Valid then reports the gap.
			JSONObject jsonKeySet = json.Get("keyset");

			string s = jsonKeySet.GetString("BrandId");
			if (!string.IsNullOrEmpty(s))
			{
				BrandId = BinConvert.HexToBytes(s);
				Logger.Debug("BrandId=" + BinConvert.ToHex(BrandId));
			}

			s = jsonKeySet.GetString("KeyId");
			if (!string.IsNullOrEmpty(s))
			{
				KeyId = BinConvert.HexToBytes(s);
				Logger.Debug("KeyId=" + BinConvert.ToHex(KeyId));
			}

			s = jsonKeySet.GetString("PublicKey");
			if (!string.IsNullOrEmpty(s))
			{
				PublicKey = BinConvert.HexToBytes(s);
				Logger.Debug("PublicKey=" + BinConvert.ToHex(PublicKey));
			}

			s = jsonKeySet.GetString("AuthKeyRead");
			if (!string.IsNullOrEmpty(s))
			{
				AuthKeyRead = BinConvert.HexToBytes(s);
				// Only the secret authentication key is kept out of the log; the identifiers and
				// the public key are logged in hex.
				Logger.Debug("AuthKeyRead=(hidden)");
			}

			interaction = null;
			return Valid;
		}

		/// <summary>
		/// This method read the reader public key-set from an open legacy option file (typically, a CFG file)
		/// </summary>
		/// <param name="cfgFile">The open file</param>
		/// <returns>true if the key-set is valid; otherwise false</returns>
		protected virtual bool LoadFromCfg(CfgFile cfgFile, out Interaction interaction)
		{
			// The legacy file uses the short names brand, key, public and read for BrandId, KeyId,
			// PublicKey and AuthKeyRead. The empty default makes an absent entry behave like an
			// empty one, so it is skipped.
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
				Logger.Debug("AuthKeyRead=(hidden)");
			}

			interaction = null;
			return Valid;
		}

		/// <summary>
		/// This method read the reader public key-set from file
		/// If the filename ends in ".cfg", use the legacy option-file format
		/// If the filename ends in ".json", use the JSON format
		/// </summary>
		/// <param name="FileName">The file to read keys from</param>
		/// <returns>The key-set if it was read without errors; otherwise null, with the error in interaction</returns>
		public static ReaderKeys LoadFromFile(string FileName, out Interaction interaction)
		{
			if (string.IsNullOrEmpty(FileName))
			{
				interaction = new Interaction(InteractionType.KO, Translation.T("The name of the key-set file can't be empty"));
				return null;
			}

			// The extension is lowered before matching, so "Keys.CFG" yields ".cfg" and takes the
			// legacy path. A name with no extension gives an empty string and falls through to the
			// unsupported-extension error.
			string ext = Path.GetExtension(FileName);
			ext = ext.ToLower();

			switch (ext)
			{
				case ".cfg":
					return LoadFromFileCfg(FileName, out interaction);
				case ".json":
					return LoadFromFileJSON(FileName, out interaction);
				default:
					interaction = new Interaction(InteractionType.KO, Translation.T("The extension '{0}' is not supported for a key-set file"), ext);
					return null;
			}
		}


		private static ReaderKeys LoadFromFileJSON(string FileName, out Interaction interaction)
		{
			Logger.Debug("Reading public keyset from " + FileName);

			// Open configuration file
			JSONConfig jsonReader = JSONConfig.CreateFromFile(FileName, out interaction);
			if (jsonReader == null)
				return null;

			// A public load accepts the public, private and combined key-set types, since each one
			// carries the public fields. Any private fields in such files are not read by this
			// class.
			if (jsonReader.Type != "mastercardv2-keyset-public" && jsonReader.Type != "mastercardv2-keyset-private" && jsonReader.Type != "mastercardv2-keyset")
			{
				interaction = new Interaction(InteractionType.KO, Translation.T("'{0}' is not a valid MasterCardV2 public key file"), FileName);
				return null;
			}

			ReaderKeys ret = new ReaderKeys();

			// An incomplete key-set yields null rather than a partly filled object.
			if (!ret.LoadFromJSON(jsonReader.Content, out interaction))
			{
				if (interaction == null)
					interaction = new Interaction(InteractionType.KO, Translation.T("The key-set in file '{0}' is incomplete"), FileName);
				return null;
			}

			return ret;
		}

		private static ReaderKeys LoadFromFileCfg(string FileName, out Interaction interaction)
		{
			// Open for read
			CfgFile cfgFile = CfgFile.OpenReadOnly(FileName);
			if (cfgFile == null)
			{
				interaction = new Interaction(InteractionType.KO, Translation.T("Failed to open and read file '{0}'"), FileName);
				return null;
			}

			Logger.Debug("Reading public keyset from " + FileName);

			// The instance is built through the protected constructor, which is why loading goes
			// through these static methods and not through public construction.
			ReaderKeys ret = new ReaderKeys();

			if (!ret.LoadFromCfg(cfgFile, out interaction))
			{
				if (interaction == null)
					interaction = new Interaction(InteractionType.KO, Translation.T("The key-set in file '{0}' is incomplete"), FileName);
				return null;
			}

			return ret;
		}

	}
}
