using VeldaNix.LibCs;
using VeldaNix.LibCs.Crypto;
using System;
using System.Collections.Generic;
using System.IO;

namespace VeldaNix.AppleVas
{
	public class AppleVasTerminalConfig
	{
		public const byte P2_URL_Only = 0;
		public const byte P2_Full_VAS = 1;
		public const byte CapabilitesSet1_DualMode = 0;
		public const byte CapabilitesSet1_SingleMode = 1;
		public const byte CapabilitesSet1_VASOnly = 2;

		public static readonly AppleVasTerminalConfig Default = new AppleVasTerminalConfig();
		public string Description { get; private set; }
		/// <summary>Define the Process Type
		/// See P2_URL_Only/P2_Full_VAS
		/// </summary>
		public byte P2 { get; private set; } = P2_Full_VAS;
		/// <summary>Define the capabilities of the terminal
		/// See CapabilitesSet1_DualMode/CapabilitesSet1_SingleMode/CapabilitesSet1_VASOnly
		/// </summary>
		public byte CapabilitiesSet1 { get; private set; } = CapabilitesSet1_VASOnly;		
		public List<AppleVasConfig> Merchants { get; private set; } = new List<AppleVasConfig>();
		/* Constructor
		 */
		public AppleVasTerminalConfig()
		{ }

		/// <summary>
		/// Check the terminal configuration
		/// - Check if at least one valid Merchant is available
		/// </summary>
		/// <returns>TRUE if the terminal configuration is valid, otherwise FALSE</returns>
		public bool IsValid()
		{
			//No merchant
			if(Merchants == null || Merchants.Count==0)
			{
				Logger.Error("No Merchant in terminal configuration");
				return false;
			}

			foreach (var merchant in Merchants)
			{
				// Invalid entry in merchant list
				if (merchant == null)
				{
					Logger.Error("Null Merchant in terminal configuration");
					return false;
				}
				// Merchant without an ID
				if (merchant.Id == null)
				{
					Logger.Error("Merchant without a MerchantId in terminal configuration");
					return false;
				}
				// Merchant without a Key
				if(merchant.privateKeys == null || merchant.privateKeys.Count == 0)
				{
					Logger.Error("Merchant without a PrivateKey in terminal configuration");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Load a Terminal Configuration from a JSON config
		/// </summary>
		public static AppleVasTerminalConfig LoadFromJson(JSONObject jsonData)
		{
			string p2_config = jsonData.GetString("P2");
			string capabilities_set1 = jsonData.GetString("Capabilities");
			var merchants = jsonData.Get("Merchants");

			AppleVasTerminalConfig terminalConfig = new AppleVasTerminalConfig();
			terminalConfig.Description = jsonData.GetString("Description");
			if (!string.IsNullOrEmpty(p2_config))
			{
				switch (p2_config.ToLower())
				{
					case "urlonly":
						terminalConfig.P2 = P2_URL_Only;
						break;
					case "fullvas":
						terminalConfig.P2 = P2_Full_VAS;
						break;
					default:
						throw new InvalidDataException("P2 shall be URLOnly or FullVAS");
				}
				Logger.Debug("P2={0}->{1:X02}", p2_config, terminalConfig.P2);
			}
			if (!string.IsNullOrEmpty(capabilities_set1))
			{
				switch (capabilities_set1.ToLower())
				{
					case "vasmode":
					case "vasonly":
						terminalConfig.CapabilitiesSet1 = CapabilitesSet1_VASOnly;
						break;
					case "dualmode":
						terminalConfig.CapabilitiesSet1 = CapabilitesSet1_DualMode;
						break;
					case "singlemode":
						terminalConfig.CapabilitiesSet1 = CapabilitesSet1_SingleMode;
						break;
					default:
						throw new InvalidDataException("Capabilites shall be VASOnly, DualMode or SingleMode");
				}
				Logger.Debug("Capabilites={0}->{1:X02}", capabilities_set1, terminalConfig.CapabilitiesSet1);
			}
			foreach (var jsonMerchantConfig in merchants.ArrayValue)
			{
				var config = AppleVasConfig.LoadFromJson(jsonMerchantConfig);
				Logger.Debug("Merchant config is OK");
				terminalConfig.Merchants.Add(config);
			}
			Logger.Debug("Terminal config is OK");
			Logger.Info(terminalConfig.Description);
			return terminalConfig;
		}

		/// <summary>
		/// Load a Terminal Configuration from a JSON string
		/// </summary>
		public static AppleVasTerminalConfig LoadFromJson(string jsonString)
		{
			return LoadFromJson(JSONDecoder.Decode(jsonString));
		}

		/// <summary>
		/// Try to load a Terminal Configuration from a JSON string
		/// </summary>
		public static bool TryLoadFromJson(string jsonString, out AppleVasTerminalConfig terminalConfig)
		{
			try
			{
				terminalConfig = LoadFromJson(jsonString);
			}
			catch (Exception jsonException)
			{
				Logger.Trace("Cant't load config from JSON ({0})", jsonException.Message);
				terminalConfig = null;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Load a Terminal Configuration from a JSON file
		/// </summary>
		public static AppleVasTerminalConfig LoadFromJsonFile(string fileName)
		{
			return LoadFromJson(File.ReadAllText(fileName));
		}

		/// <summary>
		/// Try to load a Terminal Configuration from a JSON file
		/// </summary>
		public static bool TryLoadFromJsonFile(string fileName, out AppleVasTerminalConfig terminalConfig)
		{
			try
			{
				terminalConfig = LoadFromJsonFile(fileName);
			}
			catch (Exception jsonException)
			{
				Logger.Trace("Cant't load config from file {0} ({1})", fileName, jsonException.Message);
				terminalConfig = null;
				return false;
			}
			return true;
		}
	}
}
