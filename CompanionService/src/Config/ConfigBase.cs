/*
 * Abstract storage contract that CompanionConfig chooses an implementation of. Every call names
 * the ConfigBranch to act on, reads take a caller-supplied default, writes report success as a
 * bool, and the Section overloads address values inside a named sub-area instead of at the top
 * level.
 */
using VeldaNix.LibCs;

namespace CompanionService.Config
{
    public abstract class ConfigBase
    {
        protected Logger logger;

        public abstract bool EraseAll(ConfigBranch Branch);

        public abstract bool Erase(ConfigBranch Branch, string Name);

        public abstract string ReadString(ConfigBranch Branch, string Name, string DefaultValue);

        public abstract bool WriteString(ConfigBranch Branch, string Name, string Value);

        public abstract int ReadInteger(ConfigBranch Branch, string Name, int DefaultValue);

        public abstract bool WriteInteger(ConfigBranch Branch, string Name, int Value);

        public abstract bool ReadBoolean(ConfigBranch Branch, string Name, bool DefaultValue);

        public abstract bool WriteBoolean(ConfigBranch Branch, string Name, bool Value);

        public abstract bool CreateSection(ConfigBranch Branch, string Section);

        public abstract bool EraseSection(ConfigBranch Branch, string Section);

        /// <summary>
        /// With ParentSection null the top-level sections are listed; otherwise only the sections
        /// directly under ParentSection are listed.
        /// </summary>
        public abstract string[] ListSections(ConfigBranch Branch, string ParentSection = null);

        public abstract string ReadString(ConfigBranch Branch, string Section, string Name, string DefaultValue);

        public abstract bool WriteString(ConfigBranch Branch, string Section, string Name, string Value);

        protected ConfigBase()
        {
            logger = new Logger(this);
        }
    }

}
