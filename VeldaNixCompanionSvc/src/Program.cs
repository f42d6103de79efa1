/*
 * The background host of the Companion service, for the System install flavour (the only one off Windows).
 * --start runs the service core in this process until it is stopped (Ctrl+C, --stop, or /service/control),
 * --stop stops the running one, --status prints CompanionServiceBackgroundStatus as JSON.
 * There is no service manager here: --install and --uninstall are refused, and --elevate is accepted and ignored.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using VeldaNix.LibCs;

using CompanionService;
using CompanionService.Config;
using CompanionService.Library;
using CompanionService.Status;

namespace VeldaNixCompanionSvc
{
    internal class Program : ICompanionServiceBase
    {
        /// <summary>
        /// Set to stop the running host. Another process reaches it by name where the platform shares named events
        /// (Windows); elsewhere --stop goes through the service's own /service/control.
        /// </summary>
        const string StopEventName = @"Global\VeldaNixCompanionSvcStop";

        static CompanionServiceConfig config = new CompanionServiceBackgroundConfig();

        CompanionServiceCore serviceCore;
        EventWaitHandle stopEvent;
        bool restart;

        static int Main(string[] args)
        {
            Logger.ReadArgs(args);

            foreach (string arg in args)
            {
                switch (arg)
                {
                    case "--start":
                        return new Program().Run() ? 0 : 1;

                    case "--stop":
                        return Stop() ? 0 : 1;

                    case "--status":
                        Console.WriteLine(ReadStatus().ToString());
                        return 0;

                    case "--install":
                    case "--uninstall":
                        Logger.Error("No service manager on this platform: start the host with --start");
                        return 1;
                }
            }

            Console.WriteLine("Usage: VeldaNixCompanionSvc.exe --start|--stop|--status [--elevate] [--verbose[=level]]");
            return 1;
        }

        bool Run()
        {
            if (config.LogFileLevel > 0)
                Logger.OpenLogFile(Logger.IntToLevel(config.LogFileLevel),
                    System.IO.Path.Combine(config.LogDirectory, config.LogFileName),
                    config.LogFileDate,
                    config.LogFilePurge);

            using (stopEvent = new EventWaitHandle(false, EventResetMode.AutoReset, StopEventName))
            {
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopEvent.Set(); };
                do
                {
                    restart = false;
                    serviceCore = new CompanionServiceCore(config);
                    if (!serviceCore.Start(this))
                    {
                        Logger.Error("Unable to start the Companion Service");
                        return false;
                    }
                    Logger.Info("The Companion Service is running");
                    stopEvent.WaitOne();
                    serviceCore.Stop("StopEventFired");
                    serviceCore.Dispose();
                }
                while (restart);
            }
            return true;
        }

        static string RestUrl(string route)
        {
            return String.Format("http://127.0.0.1:{0}/{1}", config.RestPort, route);
        }

        static bool Stop()
        {
            EventWaitHandle runningStopEvent;
            if (EventWaitHandle.TryOpenExisting(StopEventName, out runningStopEvent))
            {
                runningStopEvent.Set();
                return true;
            }

            try
            {
                using (WebClient client = new WebClient())
                    client.UploadString(RestUrl("service/control"), "{\"Command\":\"stop\",\"Reason\":\"ServiceStop\"}");
                return true;
            }
            catch (WebException e)
            {
                Logger.Error("The Companion Service is not running ({0})", e.Message);
                return false;
            }
        }

        static CompanionServiceBackgroundStatus ReadStatus()
        {
            CompanionServiceBackgroundStatus status = new CompanionServiceBackgroundStatus();
            status.Installed = (config.InstallFlavour == CompanionServiceConfig.EInstallFlavour.System);
            status.Version = ModuleInfo.FullVersion;

            EventWaitHandle runningStopEvent;
            if (EventWaitHandle.TryOpenExisting(StopEventName, out runningStopEvent))
            {
                runningStopEvent.Close();
                status.Running = true;
            }
            else
            {
                try
                {
                    using (WebClient client = new WebClient())
                        status.Running = ((string)JObject.Parse(client.DownloadString(RestUrl("service")))["Mode"] == "service");
                }
                catch (WebException) { }
            }
            return status;
        }

        public string GetMode()
        {
            return "service";
        }

        public string GetUniqueId()
        {
            return serviceCore.UniqueId;
        }

        public string GetPublicKey()
        {
            return serviceCore.PublicKey;
        }

        /// <summary>
        /// The answer to /service/control leaves first: the stop event is set one second later.
        /// </summary>
        public void StopRequest(string reason, bool restart)
        {
            Logger.Info("Stop requested (reason: {0}, restart: {1})", reason, restart);
            this.restart = restart;
            Task.Delay(1000).ContinueWith(t => stopEvent.Set());
        }

        /// <summary>
        /// A background service has no desktop: the notification goes to the log.
        /// </summary>
        public void NotifyUser(int timeout, string title, string text, string icon)
        {
            Logger.Info("User notification (title={0}, text={1}, icon={2})", title, text, icon);
        }

        public void BroadcastEventMessage(string json_data)
        {
        }
    }
}
