/*
 * Publishes and reads the companion service's status: mode, version, identity, public key and the
 * local REST and WebSocket endpoints. The running service calls Write, which creates one
 * SharedStatus writer on first use and stores values under fixed keys. Read in the same process
 * reuses that writer. Other processes open a reader only if SharedStatus reports a running
 * instance. Off Windows, AlreadyRunning and Read also fall back to querying the service's REST
 * API.
 */
using VeldaNix.LibCs;
using VeldaNix.DrariLio.Direct;
using System;
using System.Net;
using Newtonsoft.Json.Linq;

using CompanionService.Common;
using CompanionService.Config;
using System.Web;

namespace CompanionService.Status
{
    public class CompanionServiceStatus : JsonableObject
    {
        /// <summary>
        /// Created on the first successful Write and never cleared; when it is set, Read and the
        /// parameterless Delete use it instead of opening a reader.
        /// </summary>
        static SharedStatus sharedStatusWriter = null;

        public string Mode { get; private set; }

        public string Version { get; private set; }

        public int ProcessId { get; private set; }

        public string ProcessUser { get; private set; }

        public string ProcessBinary { get; private set; }

        public string UniqueId { get; private set; }

        public string PublicKey { get; private set; }

        public int RestPort { get; private set; }

        public int WebSocketPort { get; private set; }

        public bool RestSecure { get; private set; }

        public bool WebSocketSecure { get; private set; }

        private static string MakeRestUri(bool secure, string server, int port)
        {
            string rest_uri = "";

            rest_uri += secure ? "https://" : "http://";
            rest_uri += "127.0.0.1";

            if (secure)
            {
                if (port != 443 && port != 0)
                    rest_uri += String.Format(":{0}", port);
            }
            else
            {
                if (port != 80 && port != 0)
                    rest_uri += String.Format(":{0}", port);
            }

            return rest_uri;
        }

        public string RestUri
        {
            get
            {
                return MakeRestUri(this.RestSecure, null, this.RestPort);
            }
        }

        private static string MakeWebSocketUri(bool secure, string server, int port)
        {
            string web_socket_uri = "";

            web_socket_uri += secure ? "wss://" : "ws://";
            web_socket_uri += "127.0.0.1";

            web_socket_uri += String.Format(":{0}", port);

            return web_socket_uri;
        }

        public string WebSocketUri
        {
            get
            {
                return MakeWebSocketUri(this.WebSocketSecure, null, this.WebSocketPort);
            }
        }

        /// <summary>
        /// A published shared status counts as running. Off Windows, a successful REST query also
        /// counts, which costs an HTTP attempt when nothing is listening.
        /// </summary>
        public static bool AlreadyRunning()
        {
            if (SharedStatus.AlreadyRunning())
                return true;
            return (SystemInfo.GetRuntimeSystem() != SystemInfo.RuntimeSystem.Windows) && (ReadRestApi() != null);
        }

        public static bool AllowedToRun()
        {
            return SharedStatus.AllowedToRun();
        }

        /// <summary>
        /// Deletes the given shared status; a null one is only logged.
        /// </summary>
        public static void Delete(SharedStatus sharedStatus)
        {
            if (sharedStatus == null)
            {
                Logger.Warning("Can't erase shared status");
                return;
            }

            sharedStatus.Delete();
        }

        /// <summary>
        /// Each successful call writes mode, version, identity and key. REST and WebSocket entries
        /// are written only for endpoints enabled in the service config.
        /// </summary>
        public static void Write(ICompanionServiceBase serviceObject)
        {
            if (sharedStatusWriter == null)
                sharedStatusWriter = SharedStatus.CreateWriter();

            if (sharedStatusWriter == null)
            {
                Logger.Warning("Can't publish shared status");
                return;
            }

            sharedStatusWriter.WriteString("Mode", Globals.Service.Mode);
            sharedStatusWriter.WriteString("Version", Globals.Service.Version);
            sharedStatusWriter.WriteString("UniqueId", Globals.Service.UniqueId);
            sharedStatusWriter.WriteString("PublicKey", Globals.Service.PublicKey);

            if (Globals.ServiceConfig.RestApiEnabled)
            {
                sharedStatusWriter.WriteBoolean("RestSecure", Globals.ServiceConfig.RestApiSecure);
                sharedStatusWriter.WriteInteger("RestPort", Globals.ServiceConfig.RestPort);
                sharedStatusWriter.WriteString("RestUri", MakeRestUri(Globals.ServiceConfig.RestApiSecure, null, Globals.ServiceConfig.RestPort));

            }

            if (Globals.ServiceConfig.WebSocketEnabled)
            {
                sharedStatusWriter.WriteBoolean("WebSocketSecure", Globals.ServiceConfig.WebSocketSecure);
                sharedStatusWriter.WriteInteger("WebSocketPort", Globals.ServiceConfig.WebSocketPort);
                sharedStatusWriter.WriteString("WebSocketUri", MakeWebSocketUri(Globals.ServiceConfig.WebSocketSecure, null, Globals.ServiceConfig.WebSocketPort));

            }
        }

        /// <summary>
        /// Removes only a status this process published through Write; does nothing if no writer
        /// was ever created.
        /// </summary>
        public static void Delete()
        {
            if (sharedStatusWriter != null)
                sharedStatusWriter.Delete();
        }

        /// <summary>
        /// Returns null when no instance is found or the shared status can't be opened. The process
        /// binary, id and user come from the SharedStatus object itself; the other fields come from
        /// the keys stored by Write.
        /// </summary>
        public static CompanionServiceStatus Read()
        {
            SharedStatus sharedStatus;
            if (sharedStatusWriter != null)
                sharedStatus = sharedStatusWriter;
            else
            {
                if (!SharedStatus.AlreadyRunning())
                {
                    if (SystemInfo.GetRuntimeSystem() != SystemInfo.RuntimeSystem.Windows)
                        return ReadRestApi();
                    Logger.Debug("Not running");
                    return null;
                }
                sharedStatus = SharedStatus.CreateReader();
            }
            if (sharedStatus == null)
            {
                Logger.Warning("Can't read shared status");
                return null;
            }

            CompanionServiceStatus ret = new CompanionServiceStatus();
            ret.Mode = sharedStatus.ReadString("Mode");
            ret.Version = sharedStatus.ReadString("Version");
            ret.ProcessBinary = sharedStatus.ProcessBinary;
            ret.ProcessId = sharedStatus.ProcessId;
            ret.ProcessUser = sharedStatus.ProcessUser;
            ret.UniqueId = sharedStatus.ReadString("UniqueId");
            ret.PublicKey = sharedStatus.ReadString("PublicKey");
            ret.RestPort = sharedStatus.ReadInteger("RestPort");
            ret.RestSecure = sharedStatus.ReadBoolean("RestSecure");
            ret.WebSocketPort = sharedStatus.ReadInteger("WebSocketPort");
            ret.WebSocketSecure = sharedStatus.ReadBoolean("WebSocketSecure");

            return ret;
        }

        /// <summary>
        /// Off Windows, the shared status of a service running in another process can't be seen: ask its REST API
        /// </summary>
        private static CompanionServiceStatus ReadRestApi()
        {
            CompanionServiceConfig config = new CompanionServiceConfig();
            try
            {
                JObject service;
                using (WebClient client = new WebClient())
                    service = JObject.Parse(client.DownloadString(MakeRestUri(config.RestApiSecure, null, config.RestPort) + "/service"));

                CompanionServiceStatus ret = new CompanionServiceStatus();
                ret.Mode = (string)service["Mode"];
                ret.Version = (string)service["Version"];
                ret.UniqueId = (string)service["UniqueId"];
                ret.PublicKey = (string)service["PublicKey"];
                // WebSocketPort is cast to int, so a missing or non-numeric value ends in the
                // catch below; the process id, user and binary stay at their defaults.
                ret.WebSocketPort = (int)service["WebSocketPort"];
                ret.RestPort = config.RestPort;
                ret.RestSecure = config.RestApiSecure;
                return ret;
            }
            catch (Exception e)
            {
                // Connection, HTTP and parse failures all count as "not running" and yield null.
                Logger.Debug("Not running ({0})", e.Message);
                return null;
            }
        }
    }
}
