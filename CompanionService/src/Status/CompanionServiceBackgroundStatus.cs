/*
 * Reports whether the background service is installed and running, and its version, by running
 * VeldaNixCompanionSvc.exe with --status and parsing its JSON output.
 */
using Newtonsoft.Json;
using System;
using CompanionService.Common;
using VeldaNix.LibCs;

namespace CompanionService.Status
{
    public class CompanionServiceBackgroundStatus : JsonableObject
    {
        public bool Running;
        public bool Installed;
        public string Version;

        public static CompanionServiceBackgroundStatus Read()
        {
            try
            {
                var str = CompanionServiceUtils.ExecToString("VeldaNixCompanionSvc.exe", "--status");

                return JsonConvert.DeserializeObject<CompanionServiceBackgroundStatus>(str);
            }
            catch
            {
                // Any failure to launch the program or parse its output yields a default status:
                // not running, not installed, no version.
                return new CompanionServiceBackgroundStatus();
            }
        }
    }
}
