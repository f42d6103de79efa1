/*
 * Describes this service and carries out commands sent to it as JSON. The constructor fills the
 * public identity fields from the product version of this assembly's file and from the host
 * object. GetSystem and GetVersions return indented JSON with '/' path separators. Ui and Control
 * read a JSON command and pass it to the same host object, which must be non-null when the
 * constructor runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using Newtonsoft.Json;

using VeldaNix.LibCs;
using VeldaNix.LibCs.AppInfo;
using VeldaNix.LibCs.Windows;

using Newtonsoft.Json.Linq;

namespace CompanionService.Common
{
	internal class Service: JsonableObject
	{
		public string Name = "VeldaNix Companion Service";
		public string API = "1.0";
		public string Version;
		public string UniqueId;
		public string Platform;
		public string Mode;

		private ICompanionServiceBase serviceObject;

		public Service(ICompanionServiceBase serviceObject)
		{
			this.serviceObject = serviceObject;
			FileVersionInfo ver = FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(Service)).Location);
			Version = ver.ProductVersion;
			Platform = serviceObject.GetPlatform();
			Mode = serviceObject.GetMode();
			UniqueId = serviceObject.GetUniqueId();
		}

		public string GetSystem()
		{
			JObject js = new JObject();
			
			foreach(KeyValuePair<string, object> entry in SysInfo.GetObjects())
			{
				// Only string values have their separators rewritten; other values are wrapped in
				// a JValue as they are.
				if (entry.Value is string)
				{
					// Portable with Windows and Linux format : replace all DirectorySeparatorChar occurences we can find in a string
					var value = (string)entry.Value;
					// On Windows "C:\data" becomes "C:/data", while on Linux the separator is
					// already '/' so nothing changes.
					value = value.Replace(Path.DirectorySeparatorChar, '/');
					js[entry.Key] = new JValue(value);
				}
				else
				{
					js[entry.Key] = new JValue(entry.Value);
				}
			}

			return Newtonsoft.Json.JsonConvert.SerializeObject(js, Newtonsoft.Json.Formatting.Indented);
		}

		public string GetVersions()
		{
			JObject js = new JObject();

			SysInfo.GetObjects();
			foreach (AssemblyInfo a in AppInfo.GetAssembliesInfo(AssemblyInfoSelect.CallersDirectory))
			{
				js[a.Name] = new JObject(
					new JProperty("Version", a.Version),
					new JProperty("Filename", a.FileName.Replace(Path.DirectorySeparatorChar, '/')));
			}

			// The indexer assigns, so a referenced assembly with the same name as one found in the
			// caller's directory replaces that earlier entry.
			foreach (AssemblyInfo a in AppInfo.GetAssembliesInfo(AssemblyInfoSelect.ReferedAssemblies))
			{
				js[a.Name] = new JObject(
					new JProperty("Version", a.Version),
					new JProperty("Filename", a.FileName.Replace(Path.DirectorySeparatorChar, '/')));
			}

			return Newtonsoft.Json.JsonConvert.SerializeObject(js, Newtonsoft.Json.Formatting.Indented);
		}

		public bool Ui(string json)
		{
			var command = Newtonsoft.Json.JsonConvert.DeserializeObject<UiCommand>(json);
			// The JSON text "null" gives null here, and malformed JSON throws from
			// DeserializeObject instead of returning false.
			if (command == null)
				return false;

			// A missing or empty Text sends no notification but still returns true, and a missing
			// Time stays 0.
			if (!string.IsNullOrEmpty(command.Text))
			{
				serviceObject.NotifyUser(command.Time, command.Title, command.Text, command.Icon);
			}

			return true;
		}

		public bool Control(string json)
		{
			var command = Newtonsoft.Json.JsonConvert.DeserializeObject<ControlCommand>(json);
			if (command == null)
				return false;

			// The match ignores case, so "STOP" also stops; any other command is ignored and still
			// returns true.
			if (!string.IsNullOrEmpty(command.Command) && (command.Command.ToLower() == "stop"))
			{
				serviceObject.StopRequest();
			}

			return true;
		}

        #region JSON serializable classes

        class UiCommand
        {
            public int Time;
            public string Title;
            public string Text;
            public string Icon;
        }

        class ControlCommand
        {
            public string Command;
        }

        #endregion JSON serializable classes
    }
}
