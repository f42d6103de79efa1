using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using VeldaNix.LibCs;
using VeldaNix.Licenses;

namespace VeldaNix.DrariLio.Config
{
	/// <summary>
	/// A typed JSON file: configuration, key-set or multi-configuration, which may be protected by a password.
	/// A protected file keeps its "type" in clear and holds the rest of its content in "protected",
	/// armored with the password by LicenseTool.Armor.
	/// </summary>
	public class JSONConfig : ConfigFile
	{
		[Flags]
		public enum TypeE
		{
			None = 0,
			V2Config = 1,
			V2KeysetPublic = 2,
			V2KeysetPrivate = 4,
			V2Multi = 8
		}

		private const string strProtected = "protected";

		private string password;

		public JSONObject Content { get; private set; }

		public string TypeStr { get; private set; }

		public TypeE Type { get; private set; }

		public bool IsProtected { get; private set; }

		private JSONConfig()
		{
		}

		public static JSONConfig Create(ConfigData data)
		{
			return Create(JSONDecoder.Decode(data.ToJSON()));
		}

		public static JSONConfig CreateFromFile(string FileName)
		{
			JSONObject json;
			try
			{
				json = JSONDecoder.DecodeFromFile(FileName);
			}
			catch (Exception e)
			{
				Logger.Debug(e.Message);
				Interactions.NotificationInteraction.Show(ENotificationType.Error, T._("'{0}' is not a valid JSON file"), FileName);
				return null;
			}
			return Create(json, FileName);
		}

		/// <summary>
		/// Takes the content of a JSON file; a protected content is opened with the password that the interaction gives.
		/// Null when the password is not given or is wrong.
		/// </summary>
		public static JSONConfig Create(JSONObject json, string FileName = null)
		{
			JSONConfig result = new JSONConfig();
			result.TypeStr = json.GetString(ConfigData.strType) ?? "";

			string type = result.TypeStr.ToLower();
			if (type == "mastercardv2-keyset-public")
				result.Type = TypeE.V2KeysetPublic;
			else if ((type == "mastercardv2-keyset") || (type == "mastercardv2-keyset-private"))
				result.Type = TypeE.V2KeysetPublic | TypeE.V2KeysetPrivate;
			else if (type.StartsWith("multiconf") || type.StartsWith("mastercard"))
				result.Type = TypeE.V2Config;

			string armored = json.GetString(strProtected);
			if (armored != null)
			{
				byte[] plain = null;
				if (!result.AskPassword(T._("Enter password"), out result.password))
					return null;
				try
				{
					plain = LicenseTool.Unarmor(result.password, armored);
					if (plain != null)
						json = JSONDecoder.Decode(Encoding.UTF8.GetString(plain));
				}
				catch (Exception e)
				{
					Logger.Debug(e.Message);
					plain = null;
				}
				if (plain == null)
				{
					Interactions.NotificationInteraction.Show(ENotificationType.Error, T._("Wrong password, or '{0}' is damaged"), FileName ?? "");
					return null;
				}
				result.IsProtected = true;
			}

			result.Content = json;
			if ((json.Get("contents") != null) && (json.Get("contents").ArrayValue != null))
				result.Type |= TypeE.V2Multi;

			return result;
		}

		private bool AskPassword(string prompt, out string password)
		{
			IPasswordInteraction interaction = ((Type & (TypeE.V2KeysetPublic | TypeE.V2KeysetPrivate)) != 0)
				? Interactions.KeySetPasswordInteraction : Interactions.ConfigPasswordInteraction;
			interaction.SetTitle(TypeStr);
			interaction.SetPrompt(prompt);
			return interaction.ReadPassword(out password);
		}

		/// <summary>
		/// Turns the protection on (asking for the new password twice) or off. The file changes on SaveToFile.
		/// </summary>
		public bool SetProtect(bool protect)
		{
			if (!protect)
			{
				IsProtected = false;
				password = null;
				return true;
			}
			if (IsProtected)
				return true;
			if (Type == TypeE.None)
				return false;

			string first, second;
			if (!AskPassword(T._("Enter new password"), out first) || !AskPassword(T._("Confirm new password"), out second))
				return false;
			if (first != second)
			{
				Interactions.NotificationInteraction.Show(ENotificationType.Error, T._("Those passwords didn't match"));
				return false;
			}
			password = first;
			IsProtected = true;
			return true;
		}

		public override bool SaveToFile(string FileName)
		{
			try
			{
				string text = Content.ToString();
				if (IsProtected)
				{
					Dictionary<string, JSONObject> outer = new Dictionary<string, JSONObject>();
					if (!string.IsNullOrEmpty(TypeStr))
						outer.Add(ConfigData.strType, JSONObject.CreateString(TypeStr));
					outer.Add(strProtected, JSONObject.CreateString(LicenseTool.Armor(password, Encoding.UTF8.GetBytes(text))));
					text = JSONObject.CreateObject(outer).ToString();
				}
				File.WriteAllText(FileName, text);
				return true;
			}
			catch (Exception e)
			{
				Logger.Warning("Can't write {0}", FileName);
				Logger.Warning(e.Message);
				return false;
			}
		}
	}
}
