/*
 * Stores configuration in two CfgFile files: one under /etc for the Machine branch and one under
 * the user's HOME for the User branch. Sections have no existence of their own. A value in a
 * section is just a name of the form "Section/Name", so creating a section does nothing, erasing
 * one removes every name with that prefix, and listing takes the first path component after the
 * parent prefix. Each call opens the file afresh through OpenConfigFile, read-only for reads and
 * read-write for writes and erases.
 */
using System;
using System.IO;
using System.Linq;

using Newtonsoft.Json;

using VeldaNix.LibCs;

namespace CompanionService.Config
{
    public class ConfigUnix : ConfigBase
    {
        public const string MachineConfigFile = "/etc/veldanix/companion.cfg";

        /// <summary>
        /// Built from HOME when the object is created; if HOME is unset, the concatenation treats
        /// null as empty and the path starts at "/.local".
        /// </summary>
        public readonly string UserConfigFile = System.Environment.GetEnvironmentVariable("HOME") + "/.local/veldanix/companion.cfg";

        public ConfigUnix() : base()
        {
            // The machine directory is created only if permitted: an UnauthorizedAccessException,
            // as for a non-root process, is swallowed so construction still succeeds. A failure to
            // create the user directory is not caught.
            string dirName = Path.GetDirectoryName(MachineConfigFile);
            if (!Directory.Exists(dirName))
            {
                try
                {
                    Directory.CreateDirectory(dirName);
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            dirName = Path.GetDirectoryName(UserConfigFile);
            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }
        }

        /// <summary>
        /// Any branch other than User or Machine, such as Auto, yields null. Readers turn that into
        /// their default, and writers into false.
        /// </summary>
        protected CfgFile OpenConfigFile(ConfigBranch Branch, bool Writable)
        {
            CfgFile result = null;
            switch (Branch)
            {
                case ConfigBranch.User:
                    if (Writable)
                        result = CfgFile.OpenReadWrite(UserConfigFile, true);
                    else
                        result = CfgFile.OpenReadOnly(UserConfigFile);
                    break;

                case ConfigBranch.Machine:
                    if (Writable)
                        result = CfgFile.OpenReadWrite(MachineConfigFile, true);
                    else
                        result = CfgFile.OpenReadOnly(MachineConfigFile);
                    break;
            }

            return result;
        }

        /// <summary>
        /// A null file counts as nothing to erase; otherwise the method stops and returns false at
        /// the first name that cannot be erased.
        /// </summary>
        public override bool EraseAll(ConfigBranch Branch)
        {
            CfgFile cfg = OpenConfigFile(Branch, true);
            if (cfg == null)
                return true;

            foreach (var key in cfg.Read(false))
                if (! cfg.Erase(key))
                    return false;

            return true;
        }

        public override bool Erase(ConfigBranch Branch, string Name)
        {
            CfgFile cfg = OpenConfigFile(Branch, true);
            if (cfg == null)
                return false;

            return cfg.Erase(Name);
        }

        public override int ReadInteger(ConfigBranch Branch, string Name, int DefaultValue)
        {
            CfgFile cfg = OpenConfigFile(Branch, false);
            if (cfg == null)
                return DefaultValue;

            return cfg.ReadInteger(Name, DefaultValue);
        }

        public override string ReadString(ConfigBranch Branch, string Name, string DefaultValue)
        {
            CfgFile cfg = OpenConfigFile(Branch, false);
            if (cfg == null)
                return DefaultValue;

            return cfg.ReadString(Name, DefaultValue);
        }

        public override bool ReadBoolean(ConfigBranch Branch, string Name, bool DefaultValue)
        {
            CfgFile cfg = OpenConfigFile(Branch, false);
            if (cfg == null)
                return DefaultValue;

            return cfg.ReadBoolean(Name, DefaultValue);
        }

        public override bool WriteInteger(ConfigBranch Branch, string Name, int Value)
        {
            CfgFile cfg = OpenConfigFile(Branch, true);
            if (cfg == null)
                return false;

            return cfg.WriteInteger(Name, Value);
        }

        public override bool WriteString(ConfigBranch Branch, string Name, string Value)
        {
            CfgFile cfg = OpenConfigFile(Branch, true);
            if (cfg == null)
                return false;

            return cfg.WriteString(Name, Value);
        }

        public override bool WriteBoolean(ConfigBranch Branch, string Name, bool Value)
        {
            CfgFile cfg = OpenConfigFile(Branch, true);
            if (cfg == null)
                return false;

            return cfg.WriteBoolean(Name, Value);
        }

        // A section is the prefix "Section/" of the names in the file: there is nothing to create
        public override bool CreateSection(ConfigBranch Branch, string Section)
        {
            return true;
        }

        public override bool EraseSection(ConfigBranch Branch, string Section)
        {
            CfgFile cfg = OpenConfigFile(Branch, true);
            if (cfg == null)
                return false;

            // The prefix includes the trailing slash, so erasing "AB" leaves names under "ABC/"
            // alone. ToArray collects the matching names before the first Erase runs.
            foreach (var key in cfg.Read(false).Where(k => k.StartsWith(Section + "/")).ToArray())
                if (! cfg.Erase(key))
                    return false;

            return true;
        }

        public override string[] ListSections(ConfigBranch Branch, string ParentSection = null)
        {
            CfgFile cfg = OpenConfigFile(Branch, false);
            if (cfg == null)
                return new string[0];

            // Example with parent "Bindings" and prefix "Bindings/": for "Bindings/ABC/Name", the
            // next slash is at 12, past the prefix length of 9, so "ABC" is taken. "Bindings/Name"
            // has no further slash (-1) and is skipped, and "Bindings//x" is skipped as an empty
            // name. Distinct removes the repeats that come from several values in one section.
            string prefix = (ParentSection == null) ? "" : ParentSection + "/";
            return cfg.Read(false).Where(k => k.StartsWith(prefix) && k.IndexOf('/', prefix.Length) > prefix.Length)
                .Select(k => k.Substring(prefix.Length, k.IndexOf('/', prefix.Length) - prefix.Length)).Distinct().ToArray();
        }

        /// <summary>
        /// Path.Combine gives "Section/Name" here, the same form that ListSections and EraseSection
        /// split on.
        /// </summary>
        public override string ReadString(ConfigBranch Branch, string Section, string Name, string DefaultValue)
        {
            return ReadString(Branch, Path.Combine(Section, Name), DefaultValue);
        }

        public override bool WriteString(ConfigBranch Branch, string Section, string Name, string Value)
        {
            return WriteString(Branch, Path.Combine(Section, Name), Value);
        }
    }
}
