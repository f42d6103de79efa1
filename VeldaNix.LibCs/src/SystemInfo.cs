using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace VeldaNix.LibCs
{
    public static class SystemInfo
    {
        public enum RuntimeSystem
        {
            Unknown,
            Windows,
            Linux,
            MacOSX,
            MACOS = MacOSX,
            RS_MacOs = MacOSX
        }

        public static RuntimeSystem GetRuntimeSystem()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32Windows:
                    return RuntimeSystem.Windows;
                case PlatformID.MacOSX:
                    return RuntimeSystem.MacOSX;
                case PlatformID.Unix:
                    // Mono reports macOS as Unix too.
                    return Directory.Exists("/System/Library/CoreServices") ? RuntimeSystem.MacOSX : RuntimeSystem.Linux;
                default:
                    return RuntimeSystem.Unknown;
            }
        }
    }

    public static class SysInfo
    {
        /// <summary>Facts about the system and the runtime, by name (strings, numbers and booleans).</summary>
        public static IDictionary<string, object> GetObjects()
        {
            Type mono = Type.GetType("Mono.Runtime");
            return new Dictionary<string, object>
            {
                { "System", SystemInfo.GetRuntimeSystem().ToString() },
                { "OSDescription", RuntimeInformation.OSDescription },
                { "OSVersion", Environment.OSVersion.VersionString },
                { "OSArchitecture", RuntimeInformation.OSArchitecture.ToString() },
                { "ProcessArchitecture", RuntimeInformation.ProcessArchitecture.ToString() },
                { "Framework", RuntimeInformation.FrameworkDescription },
                { "CLRVersion", Environment.Version.ToString() },
                { "Mono", mono != null },
                { "ExecutionDirectory", AppInfo.ExecutionDirectory }
            };
        }
    }
}
