/*
 * Entry point of a launcher that turns one command (a "com.veldanix.companion:" URI or a bare word
 * such as "open") into starting or stopping companion executables. Main first sets up the console
 * and logger from the raw arguments, then extracts a command line and splits it with
 * ParseActionAndQuery into an action and optional query flags. The action picks Open, Close,
 * Status, Update or UpdateLocal, and each of these spawns executables from
 * AppInfo.ExecutionDirectory through Execute. Open and Close choose the tray or the service
 * executable from the configured install flavour, and both updates call Close before handing over
 * to the updater.
 */
using CompanionService;
using CompanionService.Config;
using CompanionService.Library;
using CompanionService.Status;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace VeldaNixCompanion
{
    internal static class CompanionServiceMain
    {
        /// <summary>
        /// Open another app
        /// </summary>
        static void Execute(string FileName, string Arguments=null)
        {
            // Starts the program and returns at once without waiting for it; disposing the Process
            // object only releases this side's handle, so the started program keeps running.
            var process = new Process
            {
                StartInfo =
                {
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    FileName = FileName,
                    Arguments = Arguments,
                }
            };
            process.Start();
            process.Dispose();
        }

        /// <summary>
        /// Splits "action?k=v&amp;k2" into a lowercase action and a key/value map. Example:
        /// "Update-Local/?source=D:\pkg&amp;debug" gives action "update-local" and query {source:
        /// "D:\pkg", debug: null}. Only the text between the first and second '?' is read as the
        /// query.
        /// </summary>
        static void ParseActionAndQuery(string uri, out string action, out Dictionary<string, string> query)
        {
            // uri : "action?debug=true&source=aaaa"

            string[] split = uri.Split('?');
            // Every '/' is removed, not only trailing ones, so "a/b" becomes "ab"; lowercasing is
            // what makes the case-sensitive switch in Main accept "OPEN".
            action = split[0].ToLower().Replace("/", "");

            // query stays null when there is no '?', and callers test for null, not for an empty
            // map.
            query = null;
            if (split.Length > 1)
            {
                query = new Dictionary<string, string>();
                string[] kv_pairs = split[1].Split('&');
                foreach (string kv_pair in kv_pairs)
                {
                    // For "k=v=w" only "v" is kept, so a value containing '=' is cut short. A
                    // repeated key keeps its last value, and keys keep their original case.
                    string[] kv = kv_pair.Split('=');
                    if (kv.Length == 1)
                    {
                        // case "action?debug"
                        query[kv[0]] = null;
                    }
                    else if (kv.Length > 1)
                    {
                        // case "action?debug=true"
                        query[kv[0]] = kv[1];
                    }
                    // else default best effort : forget the query
                }
            }
        }

        static void Main(string[] args)
        {
            // Also gates the final "Press <Enter>" wait; only a debug flag that reads as false
            // clears it.
            bool console_never_opened = true;
            SystemConsole.ReadArgs(args);
            Logger.ReadArgs(args);

            Logger.Info(AppInfo.FullVersion);
            Logger.Info(CompanionService.Library.ModuleInfo.FullVersion);

            if (!AppCheck.VerifyAssemblies())
            {
                Logger.Fatal("Some assemblies are missing!");
            }

            // System URI starts with "com.veldanix.companion"
            // it can be "com.veldanix.companion://open" or "com.veldanix.companion:open"
            string CommandLine = null;
            foreach (string arg in args)
            {
                // The prefix test is case-sensitive, and the first matching argument wins because
                // of the break below.
                if (arg.StartsWith("com.veldanix.companion:"))
                {
                    Logger.Trace("URI: {0}", arg);
                    CommandLine = arg.Remove(0, "com.veldanix.companion".Length + 1);
                    while (CommandLine.StartsWith("/"))
                    {
                        CommandLine = CommandLine.Remove(0, 1);
                    }
                    while (CommandLine.EndsWith("/"))
                    {
                        CommandLine = CommandLine.Remove(CommandLine.Length - 1, 1);
                    }
                    Logger.Trace("Command line: {0}", CommandLine);
                    break;
                }
            }

            // Fallback used only when no URI was found: the first argument not starting with '-'
            // or '/' becomes the command, which skips switch-style options.
            if (CommandLine == null)
            {
                // command line "open"
                foreach (string arg in args)
                {
                    if (!arg.StartsWith("-") && !arg.StartsWith("/"))
                    {
                        CommandLine = arg;
                        Logger.Trace("Command line: {0}", CommandLine);
                        break;
                    }
                }
            }

            CompanionServiceConfig serviceConfig = new CompanionServiceConfig();

            // With a command line the query is applied before the action, so the console and trace
            // level are already set while the action runs.
            if (CommandLine != null)
            {
                string cmd;
                Dictionary<string, string> query;
                ParseActionAndQuery(CommandLine, out cmd, out query);

                string source = null;

                if (query != null)
                {
                    foreach (KeyValuePair<string, string> entry in query)
                    {
                        switch (entry.Key)
                        {
                            case "debug":
                                // A bare "debug" with no '=' counts as true; any other value goes
                                // through StrUtils.ReadBoolean.
                                if (entry.Value == null)
                                {
                                    console_never_opened = true;
                                }
                                else
                                {
                                    console_never_opened = StrUtils.ReadBoolean(entry.Value);
                                }
                                if (console_never_opened)
                                {
                                    SystemConsole.Show();
                                    Logger.ConsoleLevel = Logger.Level.TRACE;
                                    // The earlier command-line trace was written before the
                                    // console level was raised, so it is logged again here.
                                    Logger.Trace("Command line: {0}", CommandLine);
                                }
                                break;
                            case "source":
                                // Kept only for the "update-local" action; it stays null when
                                // absent and is passed on unchanged.
                                source = entry.Value;
                                break;
                            default:
                                if (entry.Value != null)
                                {
                                    Logger.Trace("Unsupported query {0}={1}", entry.Key, entry.Value);
                                }
                                else
                                {
                                    Logger.Trace("Unsupported query {0}", entry.Key);
                                }
                                break;
                        }
                    }
                }

                Logger.Trace("Action={0}", cmd);
                // Matches only the exact lowercase names below; an unknown action just logs a
                // warning, and nothing is launched.
                switch (cmd)
                {
                    case "open":
                        Logger.Info("Open!");
                        Open(serviceConfig);
                        break;

                    case "close":
                        Logger.Info("Close!");
                        Close(serviceConfig);
                        break;

                    case "status":
                        Logger.Info("Status!");
                        Status(serviceConfig);
                        break;

                    case "update":
                        Logger.Info("Update!");
                        Update(serviceConfig);
                        break;

                    case "update-local":
                        Logger.Info("Update!");
                        UpdateLocal(serviceConfig, source);
                        break;

                    default:
                        Logger.Warning("Unsupported action");
                        break;
                }
            }
            else
            {
                // implicit command line (default = "open")
                Logger.Trace("Open (implicit)");
                // Reached when no argument qualified as a command, including when there are no
                // arguments at all.
                Open(serviceConfig);
            }

            // Before exiting the app, wait for a key pressed
            //
            // In most case, the launcher is a browser, which doesn't
            // like spawned applications linked to it.
            //
            // When the applications exit at the same time as the launcher,
            // it really perturbate it.
            //
            // In order to allow accessing the log for a while before exit, the
            // console waits for a key to be pressed by the user before closing.
            if (console_never_opened)
            {
                // Blocks until a line is read from standard input, keeping the process (and its
                // log window) alive after the action has run.
                Console.WriteLine("Press <Enter> to close.");
                Console.ReadLine();
            }

            Logger.Info("Done!");
        }

        static void Open(CompanionServiceConfig serviceConfig)
        {
            // Nothing is launched when AlreadyRunning reports true, so repeated "open" requests
            // don't start duplicates.
            if (CompanionServiceStatus.AlreadyRunning())
            {
                Logger.Trace("The service is already running");
                return;
            }

            Logger.Trace("Install flavour={0}", serviceConfig.InstallFlavour);

            // The three tray flavours start the tray executable with no arguments; only
            // WithService starts the service executable, with "--start --elevate". A flavour value
            // not listed here launches nothing.
            switch (serviceConfig.InstallFlavour)
            {
                case CompanionServiceConfig.EInstallFlavour.WithServiceWithTray:
                case CompanionServiceConfig.EInstallFlavour.WithServiceWithTrayAutoRun:
                case CompanionServiceConfig.EInstallFlavour.WithoutServiceWithTray:
                    Logger.Trace("Launching the Tray");
                    Execute(Path.Combine(
                        AppInfo.ExecutionDirectory, 
                        "VeldaNixCompanionTray.exe"));
                    break;

                case CompanionServiceConfig.EInstallFlavour.WithService:
                    Logger.Trace("Starting the Service");
                    Execute(Path.Combine(
                        AppInfo.ExecutionDirectory, 
                        "VeldaNixCompanionSvc.exe"),
                        "--start --elevate");
                    break;
            }
        }

        static void Close(CompanionServiceConfig serviceConfig)
        {
            // Mirror of Open: no stop command is sent when nothing is reported as running.
            if (!CompanionServiceStatus.AlreadyRunning())
            {
                Logger.Trace("The service is already closed");
                return;
            }

            Logger.Trace("Install flavour={0}", serviceConfig.InstallFlavour);

            // Sends "--stop" to the tray for the tray flavours and "--stop --elevate" to the
            // service executable for WithService; other flavour values do nothing.
            switch (serviceConfig.InstallFlavour)
            {
                case CompanionServiceConfig.EInstallFlavour.WithServiceWithTray:
                case CompanionServiceConfig.EInstallFlavour.WithServiceWithTrayAutoRun:
                case CompanionServiceConfig.EInstallFlavour.WithoutServiceWithTray:
                    Logger.Trace("Closing the Tray");
                    Execute(Path.Combine(
                        AppInfo.ExecutionDirectory,
                        "VeldaNixCompanionTray.exe"),
                        "--stop");
                    break;

                case CompanionServiceConfig.EInstallFlavour.WithService:
                    Logger.Trace("Stopping the Service");
                    Execute(Path.Combine(
                        AppInfo.ExecutionDirectory,
                        "VeldaNixCompanionSvc.exe"),
                        "--stop --elevate");
                    break;
            }
        }

        static void Status(CompanionServiceConfig serviceConfig)
        {
            // Launches PridaFen.exe from the execution directory with "--window" whatever the
            // install flavour or running state; the path is joined by hand with the platform
            // separator.
            Execute(
                String.Format("{0}{1}{2}",
                AppInfo.ExecutionDirectory,
                System.IO.Path.DirectorySeparatorChar,
                "PridaFen.exe"),
                "--window");
        }

        static void Update(CompanionServiceConfig serviceConfig)
        {
            var updater = new CompanionServiceUpdater();

            string latestVersion;
            string downloadUrl;
            // Everything below runs only when Check returns true; otherwise the method returns
            // without closing anything.
            if (updater.Check(out latestVersion, out downloadUrl))
            {

                string currentVersion = ModuleInfo.FullVersion;
                Logger.Trace("Running version={0}", currentVersion);
                Logger.Trace("Online version={0}", latestVersion);
                // The version delta is computed and logged only; it does not decide whether the
                // update goes ahead.
                AppInfo.VersionDelta versionDelta = AppInfo.CompareVersions(currentVersion, latestVersion);
                Logger.Trace("Version delta={0}", versionDelta);

                Logger.Info("Closing application(s)...");
                // Running applications are stopped before the setup starts, since the setup runs
                // right after this call.
                Close(serviceConfig);

                Logger.Info("Running updater (setup)...");

                // When Check supplied no URL, one is built from the reported latest version.
                if (String.IsNullOrEmpty(downloadUrl))
                {
                    downloadUrl = updater.GetDownloadUrl(latestVersion);
                }
                Logger.Trace("Download URL={0}", downloadUrl);

                updater.RunSetup(serviceConfig, downloadUrl, null);
                Logger.Trace("Updater is running");
            }
        }

        static void UpdateLocal(CompanionServiceConfig serviceConfig, string sourceDirectory)
        {
            // Unlike Update there is no version check: closing and copying always happen, and
            // sourceDirectory may be null when no "source" query was given.
            var updater = new CompanionServiceUpdater();

            Logger.Info("Closing application(s)...");
            Close(serviceConfig);

            Logger.Info("Running updater (copy)...");
            Logger.Trace("Source directory={0}", sourceDirectory);
            updater.RunCopy(serviceConfig, sourceDirectory);
            Logger.Trace("Updater is running");
        }
    }
}
