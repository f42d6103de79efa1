using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Facts about the running application (its entry assembly) and the assemblies it uses.
    /// </summary>
    public static class AppInfo
    {
        public class AssemblyInfo
        {
            public string Name { get; set; }
            public string Version { get; set; }
            public string FileName { get; set; }
        }

        [Flags]
        public enum AssemblyInfoSelect
        {
            /// <summary>The assemblies that ship with the application (in its directory).</summary>
            PrivateAssemblies = 1,
            /// <summary>The framework assemblies that the private ones use directly.</summary>
            ImportantPublicAssemblies = 2,
            /// <summary>Private assemblies, sorted by name.</summary>
            SORT_BY_NAME = 4
        }

        /// <summary>How the other version stands against the current one: above EQUAL it is newer.</summary>
        public enum VersionDelta
        {
            INVALID,
            OLDER_MAJOR,
            OLDER_MINOR,
            OLDER_BUILD,
            OLDER_REVISION,
            EQUAL,
            NEWER_REVISION,
            NEWER_BUILD,
            NEWER_MINOR,
            NEWER_MAJOR
        }

        internal static Assembly EntryAssembly
        {
            get { return Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly; }
        }

        public static string Name
        {
            get { return EntryAssembly.GetName().Name; }
        }

        public static string Version
        {
            get { return EntryAssembly.GetName().Version.ToString(3); }
        }

        public static string FullVersion
        {
            get { return new AppModuleInfo(EntryAssembly).FullVersion; }
        }

        public static string Copyright
        {
            get
            {
                AssemblyCopyrightAttribute a = EntryAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>();
                return a != null ? a.Copyright : "";
            }
        }

        public static string ExecutableName
        {
            get { return Path.GetFileName(EntryAssembly.Location); }
        }

        public static string ExecutionDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static List<AssemblyInfo> GetAssembliesInfo(AssemblyInfoSelect select = AssemblyInfoSelect.PrivateAssemblies)
        {
            List<Assembly> privates = PrivateAssemblies();
            IEnumerable<Assembly> list = privates;
            if ((select & AssemblyInfoSelect.ImportantPublicAssemblies) != 0)
            {
                list = privates.SelectMany(a => a.GetReferencedAssemblies()).Select(n => n.FullName).Distinct()
                    .Select(TryLoad).Where(a => a != null && !privates.Contains(a));
            }
            List<AssemblyInfo> result = list.Select(a => new AssemblyInfo
            {
                Name = a.GetName().Name,
                Version = new AppModuleInfo(a).FullVersion,
                FileName = a.Location
            }).ToList();
            if ((select & AssemblyInfoSelect.SORT_BY_NAME) != 0)
                result.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>Compares the numbers (major.minor.build.revision) found in two version texts.</summary>
        public static VersionDelta CompareVersions(string current, string other)
        {
            int[] a = ParseVersion(current);
            int[] b = ParseVersion(other);
            if (a == null || b == null)
                return VersionDelta.INVALID;
            for (int i = 0; i < 4; i++)
            {
                if (b[i] > a[i])
                    return VersionDelta.NEWER_MAJOR - i;
                if (b[i] < a[i])
                    return VersionDelta.OLDER_MAJOR + i;
            }
            return VersionDelta.EQUAL;
        }

        private static int[] ParseVersion(string text)
        {
            Match m = Regex.Match(text ?? "", @"\d+(\.\d+){0,3}");
            if (!m.Success)
                return null;
            int[] result = new int[4];
            string[] parts = m.Value.Split('.');
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], out result[i]))
                    return null;
            return result;
        }

        /// <summary>The entry assembly and every assembly of the application directory that it uses, directly or not.</summary>
        internal static List<Assembly> PrivateAssemblies()
        {
            List<Assembly> result = new List<Assembly>();
            Queue<Assembly> todo = new Queue<Assembly>();
            todo.Enqueue(EntryAssembly);
            while (todo.Count > 0)
            {
                Assembly a = todo.Dequeue();
                if (result.Contains(a) || !IsPrivate(a))
                    continue;
                result.Add(a);
                foreach (AssemblyName n in a.GetReferencedAssemblies())
                {
                    Assembly r = TryLoad(n.FullName);
                    if (r != null)
                        todo.Enqueue(r);
                }
            }
            return result;
        }

        internal static bool IsPrivate(Assembly a)
        {
            return !a.IsDynamic && !a.GlobalAssemblyCache && !string.IsNullOrEmpty(a.Location)
                && string.Equals(Path.GetFullPath(Path.GetDirectoryName(a.Location)).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(ExecutionDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        internal static Assembly TryLoad(string fullName)
        {
            try
            {
                return Assembly.Load(fullName);
            }
            catch (Exception e) when (e is IOException || e is BadImageFormatException)
            {
                Logger.Debug("Assembly {0} not loaded ({1})", fullName, e.Message);
                return null;
            }
        }
    }

    /// <summary>Version facts of one assembly.</summary>
    public class AppModuleInfo
    {
        private readonly Assembly assembly;

        public AppModuleInfo(Assembly assembly)
        {
            this.assembly = assembly;
        }

        /// <summary>The file version (the assembly version when the file has none).</summary>
        public string FullVersion
        {
            get
            {
                string v = null;
                if (!string.IsNullOrEmpty(assembly.Location))
                    v = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
                return string.IsNullOrEmpty(v) ? assembly.GetName().Version.ToString() : v;
            }
        }
    }

    public static class AppCheck
    {
        /// <summary>True when every assembly that the application's own assemblies reference can be loaded.</summary>
        public static bool VerifyAssemblies()
        {
            bool ok = true;
            foreach (Assembly a in AppInfo.PrivateAssemblies())
                foreach (AssemblyName n in a.GetReferencedAssemblies())
                    if (AppInfo.TryLoad(n.FullName) == null)
                    {
                        Logger.Error("Missing assembly {0}, needed by {1}", n.FullName, a.GetName().Name);
                        ok = false;
                    }
            return ok;
        }
    }
}
