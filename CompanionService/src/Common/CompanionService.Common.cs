/*
 * Holds the service's process-wide state in static fields and exposes the service description and
 * remote commands that REST or WebSocket clients can request. Globals.Init must run before
 * anything reads these fields. It stores the configuration before constructing ServiceObject,
 * whose constructor reads Globals.ServiceConfig, then enumerates devices and, when enabled, PC/SC
 * readers. ReInit and Cleanup rebuild or drop only the device and reader lists, leaving the
 * service object, configuration and event queue in place. ServiceObject and the JSON-RPC types
 * serialize themselves through JsonableObject, which turns their public members into JSON text.
 */
using CompanionService.DeviceObjects;
using CompanionService.LookupSetup;
using CompanionService.Pcsc;
using CompanionService.Watchers;
using CompanionService.WebSocket;
using Grapevine.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Linq;
using VeldaNix.LibCs.Windows;
using VeldaNix.DrariLio.Direct;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace CompanionService.Common
{
	/// <summary>
	/// Every field is a plain static set by Init or ReInit and read from elsewhere; nothing in this
	/// class guards them against concurrent access.
	/// </summary>
	static class Globals
	{
        public static ServiceObject Service;
        public static DeviceListObject Devices;
        public static PcscReaderListObject PcscReaders;
        public static LookupSetupBase LookupSetupInstance;
        /// <summary>
        /// Created when the type is initialized, so unlike Devices it exists before Init and is
        /// untouched by ReInit and Cleanup.
        /// </summary>
        public static FoundDeviceListObject FoundDevices = new FoundDeviceListObject();
        public static Object LookupSetupLock = new Object();

        public static RestServer RestApiServer;
        public static CompanionWebSocketServer WebSocketServer;
        /// <summary>
        /// Each Init call creates a new queue; ReInit does not replace it, so events already queued
        /// survive a re-enumeration.
        /// </summary>
        public static BlockingCollection<DirectDevice.IncomingEvent> eventQueue;

        public static DeviceWatcher DeviceWatcherInstance;
        public static PcscWatcher PcscWatcherInstance;

        public static Config.CompanionServiceConfig ServiceConfig;


        /// <summary>
        /// ServiceConfig must be assigned before new ServiceObject, because that constructor reads
        /// Globals.ServiceConfig for the install flavour, API version and WebSocket port; reversing
        /// the two steps would dereference null.
        /// </summary>
        public static void Init(ICompanionServiceBase serviceObject, Config.CompanionServiceConfig serviceConfig)
		{
            eventQueue = new BlockingCollection<DirectDevice.IncomingEvent>();

            Logger.Info("Creating the Companion Service object");
			ServiceConfig = serviceConfig;
            Service = new ServiceObject(serviceObject);

			Logger.Info("Enumerating the devices");
			Devices = new DeviceListObject();

            // When PC/SC is disabled PcscReaders stays null, so callers must check it before use.
            if (ServiceConfig.Settings.PcscEnabled)
            {
                Logger.Info("Enumerating the PC/SC readers");
                PcscReaders = new PcscReaderListObject();
            }

			Logger.Info("Enumeration done");
		}

        /// <summary>
        /// The current lists get their Cleanup call before being replaced. Init must have run
        /// first, since this reads ServiceConfig.Settings.
        /// </summary>
        public static void ReInit()
        {
            Cleanup();

            Logger.Info("Re-enumerating the devices");
            Devices = new DeviceListObject();

            if (ServiceConfig.Settings.PcscEnabled)
            {
                Logger.Info("Re-enumerating the PC/SC readers");
                PcscReaders = new PcscReaderListObject();
            }

            Logger.Info("Enumeration done");
        }

        /// <summary>
        /// Each list is cleaned and then nulled, so a second call, or a call before Init, does
        /// nothing.
        /// </summary>
        public static void Cleanup()
        {
            if (Devices != null)
            {
                Devices.Cleanup();
                Devices = null;
            }

            if (PcscReaders != null)
            {
                PcscReaders.Cleanup();
                PcscReaders = null;
            }
        }
	}


    #region Classes requestable over REST or WebSocket
    /// <summary>
    /// The description is captured once at construction. When serialized through JsonableObject,
    /// the public properties with private setters appear in the JSON and the private serviceObject
    /// field does not.
    /// </summary>
    class ServiceObject : JsonableObject
    {
        public string Name { get; private set; } = "VeldaNix Companion Service";
        public string Version { get; private set; }
        public string API { get; private set; }

        public string UniqueId { get; private set; }
        public string PublicKey { get; private set; }

        public string Platform { get; private set; }
        public string Mode { get; private set; }
        public string Install { get; private set; }
        public int Timeout { get; private set; }
        public int WebSocketPort { get; private set; }

        private ICompanionServiceBase serviceObject;

        public ServiceObject(ICompanionServiceBase serviceObject)
        {
            this.serviceObject = serviceObject;

            // Version is the ProductVersion string from the file version resource of the assembly
            // that contains this class.
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(ServiceObject)).Location);
            Version = fvi.ProductVersion;

            Platform = SystemInfo.GetRuntimeSystem().ToString().ToLower();
            Mode = serviceObject.GetMode();
            // EInstallFlavour has alias members, whose names ToString() may give: take the first name declared for the value
            Install = Array.Find(typeof(Config.CompanionServiceConfig.EInstallFlavour).GetFields(BindingFlags.Public | BindingFlags.Static), f => f.GetValue(null).Equals(Globals.ServiceConfig.InstallFlavour)).Name.ToLower();

            API = Globals.ServiceConfig.Settings.ApiVersion.GetEnumDescriptionOrName();

            // A disabled WebSocket server is reported as port 0 rather than the configured port.
            WebSocketPort = Globals.ServiceConfig.WebSocketEnabled ? Globals.ServiceConfig.WebSocketPort : 0;

            UniqueId = serviceObject.GetUniqueId();
            PublicKey = serviceObject.GetPublicKey();

            // Fixed at 10 here, not read from the configuration.
            Timeout = 10;

        }

        /// <summary>
        /// The event is turned into compact JSON by JsonableObject.ToString and the text is handed
        /// to the host for broadcasting.
        /// </summary>
        public void BroadcastEventMessage(JsonRpcEvent json_message)
        {
            serviceObject.BroadcastEventMessage(json_message.ToString());
        }

        public string GetSystem()
        {
            JObject root = new JObject();

            var sys_nfo = SysInfo.GetObjects();
            foreach (var prop in sys_nfo)
            {
                // On Windows, string values have the directory separator replaced by '/', so
                // C:\Windows becomes C:/Windows; where the separator is already '/', they pass
                // unchanged.
                if (prop.Value is string)
                {
                    string v = ((string)prop.Value);
                    v = v.Replace(Path.DirectorySeparatorChar, '/');
                    root[prop.Key] = new JValue(v);
                }
                else
                    root[prop.Key] = new JValue(prop.Value);
            }

            return JsonConvert.SerializeObject(root, Formatting.Indented);
        }

        public string GetVersions()
        {
            JObject root = new JObject();

            var sys_nfo = SysInfo.GetObjects(); // Force .NET and framework version retrieval

            // CompanionService
            foreach (AppInfo.AssemblyInfo asm in AppInfo.GetAssembliesInfo(AppInfo.AssemblyInfoSelect.PrivateAssemblies))
            {
                root[asm.Name] = new JObject()
                {
                    new JProperty("Version", asm.Version),
                    new JProperty("Filename", asm.FileName.Replace(Path.DirectorySeparatorChar, '/')),
                };
            }

            // .NET assemblies of interest
            foreach (AppInfo.AssemblyInfo asm in AppInfo.GetAssembliesInfo(AppInfo.AssemblyInfoSelect.ImportantPublicAssemblies))
            {
                // An assembly name present in both lists is assigned twice, and the second
                // assignment replaces the first, so the public-assembly entry wins.
                root[asm.Name] = new JObject()
                {
                    new JProperty("Version", asm.Version),
                    new JProperty("Filename", asm.FileName.Replace(Path.DirectorySeparatorChar, '/')),
                };
            }

            return JsonConvert.SerializeObject(root, Formatting.Indented);
        }

        public string GetSettings()
        {
            return Globals.ServiceConfig.Settings.ToString();
        }

        /// <summary>
        /// Returns false only when the JSON cannot be parsed or parses to null. A command without
        /// Text still returns true but shows nothing. Missing fields keep their defaults (Time 0,
        /// strings null).
        /// </summary>
        public bool Ui(String json)
        {
            UiCommand my_cmd = null;

            try
            {
                my_cmd = JsonConvert.DeserializeObject<UiCommand>(json);
            }
            catch (Exception e)
            {
                Logger.Trace("Failed to deserialize JSON");
                Logger.Trace(e.Message);
                return false;
            }

            if (my_cmd == null)
                return false;

            if (!string.IsNullOrEmpty(my_cmd.Text))
            {
                serviceObject.NotifyUser(my_cmd.Time, my_cmd.Title, my_cmd.Text, my_cmd.Icon);
            }

            return true;
        }

        /// <summary>
        /// The command is lowercased before matching, so STOP and Stop act like stop. Stop and
        /// reset both call StopRequest, differing only in the second argument, false or true.
        /// Empty, unknown or unparsable commands return false without calling the host.
        /// </summary>
        public bool Control(String json)
        {
            ControlCommand my_cmd = null;

            try
            {
                my_cmd = JsonConvert.DeserializeObject<ControlCommand>(json);
            }
            catch (Exception e)
            {
                Logger.Trace("Failed to deserialize JSON");
                Logger.Trace(e.Message);
                return false;
            }

            if (my_cmd == null)
                return false;

            if (string.IsNullOrEmpty(my_cmd.Command))
                return false;

            // An empty reason is replaced, so StopRequest always receives a non-empty reason.
            if (string.IsNullOrEmpty(my_cmd.Reason))
                my_cmd.Reason = "RemoteCommand";

            switch (my_cmd.Command.ToLower())
            {
                case ("stop"):
                    serviceObject.StopRequest(my_cmd.Reason, false);
                    break;

                case ("reset"):
                    serviceObject.StopRequest(my_cmd.Reason, true);
                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Deserialization target for Ui. Newtonsoft matches JSON property names to these fields
        /// case-insensitively, so {"text":"hi"} fills Text.
        /// </summary>
        private class UiCommand
        {
            public int Time;
            public String Title;
            public String Text;
            public String Icon;
        }

        private class ControlCommand
        {
            public String Command;
            public String Reason;
        }
    }
    #endregion

    #region Classes to support JSON RPC

    // Classes to support JSON RPC

    public class JsonableObject
    {
        /// <summary>
        /// Serializes the runtime type's public members, so derived classes such as ServiceObject
        /// and the JsonRpc subclasses get their own members in the output without overriding this.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        /// <summary>
        /// Round-trips through the JSON text on every call; the cast holds because these objects
        /// serialize to a JSON object.
        /// </summary>
        public JObject ToJObject()
        {
            return (JObject)JsonConvert.DeserializeObject(this.ToString());
        }
    }

    /// <summary>
    /// Id and Version are emitted under the JSON-RPC names "id" and "jsonrpc", and every instance
    /// starts with the protocol string 2.0.
    /// </summary>
    public abstract class JsonRpc : JsonableObject
    {
        [JsonProperty(PropertyName = "id")]
        public String Id;

        [JsonProperty(PropertyName = "jsonrpc")]
        public String Version = "2.0";
    }

    #endregion
}
