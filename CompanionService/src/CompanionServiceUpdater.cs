using System;
using System.IO;
using Newtonsoft.Json.Linq;
using VeldaNix.LibCs;
using CompanionService.Config;

namespace CompanionService
{
    /// <summary>
    /// Asks the update server (ServerUrl/update/latest.json: {"Version","Url"}) for the latest version and runs its setup,
    /// or copies an update from a local folder once the launcher has exited.
    /// </summary>
    public class CompanionServiceUpdater
    {
        public const string SetupFileName = "VeldaNixCompanionSetup.exe";

        Logger logger;
        string serverUrl;

        public CompanionServiceUpdater()
        {
            logger = new Logger(this);
            serverUrl = new CompanionServiceConfig().ServerUrl.TrimEnd('/');
        }

        /* -------------------------------------------------------------------------- */

        public bool Check(out string latestVersion, out string downloadUrl)
        {
            latestVersion = null;
            downloadUrl = null;
            string file = Path.GetTempFileName();
            try
            {
                if (!new RestClient().DownloadTextFile(serverUrl + "/update/latest.json", file))
                {
                    logger.info("No update information from {0}", serverUrl);
                    return false;
                }
                JObject latest = JObject.Parse(File.ReadAllText(file));
                latestVersion = (string)latest["Version"];
                downloadUrl = (string)latest["Url"];
                return !string.IsNullOrEmpty(latestVersion);
            }
            catch (Exception e)
            {
                logger.warning("Update check failed: {0}", e.Message);
                return false;
            }
            finally
            {
                File.Delete(file);
            }
        }

        public string GetDownloadUrl(string version)
        {
            return string.Format("{0}/update/{1}/{2}", serverUrl, version, SetupFileName);
        }

        /* -------------------------------------------------------------------------- */

        /// <summary>Downloads the setup into the data directory and starts it</summary>
        public bool RunSetup(CompanionServiceConfig config, string url, string arguments = null)
        {
            string file = Path.Combine(config.DataDirectory, SetupFileName);
            if (!new RestClient().DownloadBinaryFile(url, file))
            {
                logger.error("Failed to download {0}", url);
                return false;
            }
            try
            {
                CompanionServiceUtils.ExecDetached(file, arguments);
                return true;
            }
            catch (Exception e)
            {
                logger.error("Failed to run the setup: {0}", e.Message);
                return false;
            }
        }

        /// <summary>Copies sourceDirectory, a folder inside the data directory, over the installed files once this process has exited, then opens the launcher again</summary>
        public void RunCopy(CompanionServiceConfig config, string sourceDirectory)
        {
            string target = config.ServiceDirectory;
            if (string.IsNullOrEmpty(target))
                target = AppInfo.ExecutionDirectory;
            string launcher = Path.Combine(target, CompanionServiceConfig.LauncherFileName);

            string dataDirectory = Path.GetFullPath(config.DataDirectory);
            if (!string.IsNullOrEmpty(sourceDirectory))
                sourceDirectory = Path.GetFullPath(Path.Combine(dataDirectory, sourceDirectory));
            if (string.IsNullOrEmpty(sourceDirectory) || !sourceDirectory.StartsWith(dataDirectory + Path.DirectorySeparatorChar) || !Directory.Exists(sourceDirectory))
            {
                logger.error("Nothing to copy: the source folder '{0}' does not exist in the data folder {1}", sourceDirectory, dataDirectory);
                return;
            }

            if (SystemInfo.GetRuntimeSystem() == SystemInfo.RuntimeSystem.Windows)
                CompanionServiceUtils.ExecDetached("cmd.exe", string.Format("/c timeout /t 2 >nul & xcopy /e /y /q \"{0}\" \"{1}\\\" & start \"\" \"{2}\" open", sourceDirectory, target, launcher));
            else
                CompanionServiceUtils.ExecDetached("/bin/sh", string.Format("-c \"sleep 2; cp -rf '{0}'/. '{1}'/ && mono '{2}' open\"", sourceDirectory, target, launcher));
        }
    }
}
