/*
 * Extends the public key-set with a private key and a write authentication key, loaded from the
 * same two file formats and checked by a stricter Valid. It reuses the base flow: its static
 * LoadFromFile routes by extension to loaders that build a WriterKeys and call the overridden
 * LoadFromJSON or LoadFromCfg. Each override reads the two private fields and delegates the public
 * ones to the base class. ExportJSON writes all six fields in the JSON layout the loaders read
 * back, and Create builds an instance from arrays already in memory.
 */
using VeldaNix.LibCs;
using System;
using System.Collections.Generic;
using System.IO;

namespace VeldaNix.SmartReader.Config
{
	/// <summary>
	/// Implements a class that represents both parts (public and private) of a reader's key-set
	/// </summary>
	public class WriterKeys: ReaderKeys
	{
		/// <summary>
		/// PrivateKey
		/// </summary>
		public byte[] PrivateKey { get; protected set; }

		/// <summary>
		/// Authentication KEY for WRITE access to the reader
		/// </summary>
		public byte[] AuthKeyWrite { get; protected set; }

		/// <summary>
		/// Makes it impossible to create an instance outside this class
		/// </summary>
		protected WriterKeys()
		{
		}

		/// <summary>
		/// Tells if the public and private keys contained in the object are valid
		/// </summary>
		public override bool Valid
		{
			// Requires everything the base check does plus both private fields. Because Valid is
			// virtual, the base load methods also evaluate this stricter version when called on a
			// WriterKeys.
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
		/// Builds a document with a "type" string and a "keyset" object holding hex strings, the
		/// layout LoadFromJSON expects. The type written is one that both the public and the
		/// private loaders accept, so an exported file can be reloaded either way. Neither loader
		/// reads the Title entry back.
		/// </summary>
		public JSONObject ExportJSON(string title)
		{
			Dictionary<string, JSONObject> dict;

			dict = new Dictionary<string, JSONObject>();
			dict.Add("Title", JSONObject.CreateString(title));
			dict.Add("BrandId", JSONObject.CreateString(BinConvert.ToHex(BrandId)));
			dict.Add("KeyId", JSONObject.CreateString(BinConvert.ToHex(KeyId)));
			dict.Add("PublicKey", JSONObject.CreateString(BinConvert.ToHex(PublicKey)));
			dict.Add("PrivateKey", JSONObject.CreateString(BinConvert.ToHex(PrivateKey)));
			dict.Add("AuthKeyRead", JSONObject.CreateString(BinConvert.ToHex(AuthKeyRead)));
			dict.Add("AuthKeyWrite", JSONObject.CreateString(BinConvert.ToHex(AuthKeyWrite)));

			Dictionary<string, JSONObject> json;

			json = new Dictionary<string, JSONObject>();
			json.Add("type", JSONObject.CreateString("mastercardv2-keyset"));
			json.Add("keyset", JSONObject.CreateObject(dict));

			return JSONObject.CreateObject(json);
		}

		/// <summary>
		/// This method read the reader key-set from an open JSON file
		/// </summary>
		/// <param name="json">The open file</param>
		/// <returns>true if the key-set is valid; otherwise false</returns>
		protected override bool LoadFromJSON(JSONObject json, out Interaction interaction)
		{
			// Reads the two private fields first, then lets the base class fill the public ones.
			// The base result is ignored because the final Valid call here covers all six fields.
			JSONObject jsonKeySet = json.Get("keyset");

			string s = jsonKeySet.GetString("PrivateKey");
			if (!string.IsNullOrEmpty(s))
			{
				PrivateKey = BinConvert.HexToBytes(s);
				Logger.Debug("PrivateKey=(hidden)");
			}

			s = jsonKeySet.GetString("AuthKeyWrite");
			if (!string.IsNullOrEmpty(s))
			{
				AuthKeyWrite = BinConvert.HexToBytes(s);
				Logger.Debug("AuthKeyWrite=(hidden)");
			}

			base.LoadFromJSON(json, out interaction);

			return Valid;
		}

		/// <summary>
		/// This method read the reader key-set from an open legacy option file (typically, a CFG file)
		/// </summary>
		/// <param name="cfgFile">The open file</param>
		/// <returns>true if the key-set is valid; otherwise false</returns>
		protected override bool LoadFromCfg(CfgFile cfgFile, out Interaction interaction)
		{
			// The legacy names private and write map to PrivateKey and AuthKeyWrite. As in the
			// base class, an absent or empty entry leaves the property null.
			string str = cfgFile.ReadString("private", "");
			if (!string.IsNullOrEmpty(str))
			{
				PrivateKey = BinConvert.HexToBytes(str);
				Logger.Debug("PrivateKey=(hidden)");
			}

			str = cfgFile.ReadString("write", "");
			if (!string.IsNullOrEmpty(str))
			{
				AuthKeyWrite = BinConvert.HexToBytes(str);
				Logger.Debug("AuthKeyWrite=(hidden)");
			}

			base.LoadFromCfg(cfgFile, out interaction);

			return Valid;
		}

		/// <summary>
		/// This method read the reader key-set from file
		/// If the filename ends in ".cfg", use the legacy option-file format
		/// If the filename ends in ".json", use the JSON format
		/// </summary>
		/// <param name="FileName">The file to read keys from</param>
		/// <returns>The key-set if it was read without errors; otherwise null, with the error in interaction</returns>
		public static WriterKeys LoadFromFile(string FileName, out Interaction interaction)
		{
			if (string.IsNullOrEmpty(FileName))
			{
				interaction = new Interaction(InteractionType.KO, Translation.T("The name of the key-set file can't be empty"));
				return null;
			}

			string ext = Path.GetExtension(FileName);
			ext = ext.ToLower();

			// Same routing as the base loader, but it returns WriterKeys. Static methods cannot be
			// overridden, so this one hides the base LoadFromFile, and callers pick the loader by
			// the type they name.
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


		private static WriterKeys LoadFromFileJSON(string FileName, out Interaction interaction)
		{
			Logger.Debug("Reading private keyset from " + FileName);

			// Open configuration file
			JSONConfig jsonReader = JSONConfig.CreateFromFile(FileName, out interaction);
			if (jsonReader == null)
				return null;

			// Only the private and combined types are accepted. A public-only file cannot supply
			// the private fields, so it is refused before any field is read.
			if (jsonReader.Type != "mastercardv2-keyset-private" && jsonReader.Type != "mastercardv2-keyset")
			{
				interaction = new Interaction(InteractionType.KO, Translation.T("'{0}' is not a valid MasterCardV2 private key file"), FileName);
				return null;
			}

			WriterKeys ret = new WriterKeys();

			if (!ret.LoadFromJSON(jsonReader.Content, out interaction))
			{
				if (interaction == null)
					interaction = new Interaction(InteractionType.KO, Translation.T("The key-set in file '{0}' is incomplete"), FileName);
				return null;
			}

			return ret;
		}

		private static WriterKeys LoadFromFileCfg(string FileName, out Interaction interaction)
		{
			// Open for read
			CfgFile cfgFile = CfgFile.OpenReadOnly(FileName);
			if (cfgFile == null)
			{
				interaction = new Interaction(InteractionType.KO, Translation.T("Failed to open and read file '{0}'"), FileName);
				return null;
			}

			Logger.Debug("Reading private keyset from " + FileName);

			WriterKeys ret = new WriterKeys();

			if (!ret.LoadFromCfg(cfgFile, out interaction))
			{
				if (interaction == null)
					interaction = new Interaction(InteractionType.KO, Translation.T("The key-set in file '{0}' is incomplete"), FileName);
				return null;
			}

			return ret;
		}

		/// <summary>
		/// Stores the given array references as they are, without checking them. Callers can test
		/// Valid afterwards; null arguments simply produce an incomplete set.
		/// </summary>
		public static WriterKeys Create(byte[] BrandId, byte[] KeyId, byte[] PublicKey, byte[] PrivateKey, byte[] AuthKeyRead, byte[] AuthKeyWrite)
		{
			WriterKeys writerKeys = new WriterKeys();
			writerKeys.BrandId = BrandId;
			writerKeys.KeyId = KeyId;
			writerKeys.PublicKey = PublicKey;
			writerKeys.PrivateKey = PrivateKey;
			writerKeys.AuthKeyRead = AuthKeyRead;
			writerKeys.AuthKeyWrite = AuthKeyWrite;
			return writerKeys;
		}
	}
}
