/*
 * Loads several ConfigData entries from one JSON file and exposes them by index. LoadFromFile
 * checks the name and extension, then passes the file to LoadFromFileJSON, which parses it, checks
 * its type flags and loads each element of the "contents" array. Errors are reported through
 * Interactions.NotificationInteraction and returned as null.
 */
using System;
using System.Collections.Generic;
using System.IO;

using VeldaNix.LibCs;


namespace VeldaNix.DrariLio.Config
{
	public class ConfigDataMulti
	{
		private List<ConfigData> list = new List<ConfigData>();

		/// <summary>
		/// LoadFromFileJSON starts from an empty instance and adds the entries itself.
		/// </summary>
		private ConfigDataMulti()
		{
		}

		public ConfigDataMulti(ConfigData content)
		{
			list.Add(content);
		}

		public int Length
		{
			get
			{
				return list.Count;
			}
		}

		public ConfigData this[int index]
		{
			get
			{
				return list[index];
			}
		}


		public static ConfigDataMulti LoadFromFile(string FileName)
		{
			string ext;

			if (string.IsNullOrEmpty(FileName))
			{
				Interactions.NotificationInteraction.Show(ENotificationType.Error, T._("The name of the (multi)configuration file can't be empty"));
				return null;
			}

			// Lowercasing lets ".JSON" match as well.
			ext = Path.GetExtension(FileName).ToLower();
			
			if (ext == ".json")
				return LoadFromFileJSON(FileName);

			Interactions.NotificationInteraction.Show(ENotificationType.Error, T._("The extension '{0}' is not supported for a (multi)configuration file"), ext);
			return null;
		}

		public static ConfigDataMulti LoadFromFileJSON(string FileName)
		{
			JSONConfig jsonConfig;
			ConfigDataMulti multi;
			int i;

			Logger.Debug("Reading content from " + FileName);

			jsonConfig = JSONConfig.CreateFromFile(FileName);
			if (jsonConfig == null)
				return null;

			// Only the V2Multi bit of Type is tested; other bits are ignored.
			if ((jsonConfig.Type & JSONConfig.TypeE.V2Multi) == 0)
			{
				Interactions.NotificationInteraction.Show(ENotificationType.Error, string.Format(T._("'{0}' is not a valid MultiConfV2 or MasterCardV2 multi-definition file", FileName)));
				return null;
			}

			multi = new ConfigDataMulti();

			i = 0;
			foreach (JSONObject content in jsonConfig.Content.Get("contents").ArrayValue)
			{
				// Each entry is named after the file and its array position, e.g. "site.json"
				// element 2 gives "site#2"; i grows even when an entry fails, so names keep their
				// position.
				ConfigData item = ConfigData.LoadFromJSON(content, Path.GetFileNameWithoutExtension(FileName) + "#" + i.ToString());
				if (item != null)
				{
					multi.list.Add(item);
				}
				i++;
			}

			// Reached when the array is empty or every entry failed to load.
			if (multi.list.Count == 0)
			{				
				Interactions.NotificationInteraction.Show(ENotificationType.Error, string.Format(T._("File '{0}' is empty", FileName)));
				return null;
			}

			return multi;
		}
	}
}
