using System;
using System.Reflection;
using Microsoft.Win32;

namespace VeldaNix.LibCs.Windows
{
    public static class AppUtils
    {
        private const string RunKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        private static bool OnWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        private static RegistryKey OpenRunKey(bool global, bool writable)
        {
            return (global ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(RunKeyName, writable);
        }

        /// <summary>Is the running program in the Run key of the machine (global) or of the user? Never off Windows.</summary>
        public static bool IsRegisteredForAutoStart(bool global)
        {
            if (!OnWindows)
                return false;
            using (RegistryKey key = OpenRunKey(global, false))
                return (key != null) && (key.GetValue(AppInfo.Name) != null);
        }

        /// <summary>Puts the running program in the Run key of the machine (global) or of the user (Windows only).</summary>
        public static void RegisterForAutoStart(bool global)
        {
            if (!OnWindows)
                return;
            using (RegistryKey key = OpenRunKey(global, true))
                key.SetValue(AppInfo.Name, "\"" + Assembly.GetEntryAssembly().Location + "\"");
        }

        public static void UnregisterForAutoStart(bool global)
        {
            if (!OnWindows)
                return;
            using (RegistryKey key = OpenRunKey(global, true))
                if (key != null)
                    key.DeleteValue(AppInfo.Name, false);
        }

        /// <summary>Is this a machine of the VeldaNix domain? Never off Windows.</summary>
        public static bool IsVeldaNixPrivate()
        {
            return OnWindows && string.Equals(Environment.UserDomainName, "VELDANIX", StringComparison.OrdinalIgnoreCase);
        }
    }
}
