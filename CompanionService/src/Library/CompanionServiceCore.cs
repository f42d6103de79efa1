using System;

using VeldaNix.LibCs;
using Grapevine.Server;

using CompanionService.Common;
using CompanionService.Config;
using CompanionService.Rest;
using CompanionService.Status;
using CompanionService.Watchers;
using CompanionService.WebSocket;

namespace CompanionService.Library
{
    /// <summary>
    /// Starts the Companion service inside its host (the tray or the background service): the device and
    /// PC/SC lists, the REST and WebSocket servers, the watchers, then publishes the status.
    /// </summary>
    public class CompanionServiceCore : IDisposable
    {
        private CompanionServiceConfig config;
        private Logger logger;
        private bool started;

        public string UniqueId { get; private set; }
        public string PublicKey { get; private set; }

        public CompanionServiceCore(CompanionServiceConfig config)
        {
            logger = new Logger(this);
            this.config = config;
            UniqueId = config.UniqueId;
            byte[] publicKey = config.PublicKey;
            if (publicKey != null)
                PublicKey = BinConvert.ToHex(publicKey);
        }

        public bool Start(ICompanionServiceBase host)
        {
            if (!config.IsValid())
            {
                logger.error("The configuration is not valid");
                return false;
            }

            if (!CompanionServiceStatus.AllowedToRun())
            {
                logger.error("Another instance is already running");
                return false;
            }

            started = true;
            try
            {
                Globals.Init(host, config);

                if (config.RestApiEnabled)
                {
                    logger.info("Starting the REST server on port {0}", config.RestPort);
                    Globals.RestApiServer = new RestServer(config.RestApiOpen ? "+" : "127.0.0.1", config.RestPort);
                    Globals.RestApiServer.Logger = new CompanionRestLogger();
                    Globals.RestApiServer.Register(typeof(CompanionRestController));
                    Globals.RestApiServer.Start();
                }

                if (config.WebSocketEnabled)
                {
                    logger.info("Starting the WebSocket server on port {0}", config.WebSocketPort);
                    Globals.WebSocketServer = new CompanionWebSocketServer(config.WebSocketPort, config.WebSocketOpen);
                    if (!Globals.WebSocketServer.Start())
                        throw new Exception("The WebSocket server did not start");
                }

                Globals.DeviceWatcherInstance = new DeviceWatcher(1000, 1000);
                Globals.DeviceWatcherInstance.Start();

                if (config.Settings.PcscEnabled)
                {
                    Globals.PcscWatcherInstance = new PcscWatcher();
                    Globals.PcscWatcherInstance.Start();
                }

                CompanionServiceStatus.Write(host);
                return true;
            }
            catch (Exception e)
            {
                logger.error("Failed to start the service ({0})", e.Message);
                Stop("StartFailed");
                return false;
            }
        }

        public void Stop(string reason)
        {
            lock (this)
            {
                if (!started)
                    return;
                started = false;
            }

            logger.info("Stopping the service ({0})", reason);

            if (Globals.PcscWatcherInstance != null)
                Globals.PcscWatcherInstance.Stop();
            Globals.PcscWatcherInstance = null;

            if (Globals.DeviceWatcherInstance != null)
                Globals.DeviceWatcherInstance.Stop();
            Globals.DeviceWatcherInstance = null;

            if (Globals.WebSocketServer != null)
                Globals.WebSocketServer.Stop();
            Globals.WebSocketServer = null;

            if (Globals.RestApiServer != null)
                Globals.RestApiServer.Dispose();
            Globals.RestApiServer = null;

            Globals.Cleanup();
            CompanionServiceStatus.Delete();
        }

        public void Dispose()
        {
            Stop("Dispose");
        }
    }
}
