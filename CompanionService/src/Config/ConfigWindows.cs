/*
 * Stores configuration in the Windows registry under one application key: in HKEY_CURRENT_USER for
 * the User branch and in HKEY_LOCAL_MACHINE for the Machine branch. Plain values are registry
 * values of that key: strings as REG_SZ, integers and booleans as DWORD. Sections are subkeys that
 * hold further values. Each call opens the key through OpenKey rather than keeping it open. Writes
 * and section calls reject the Auto branch, log the change at debug level, and catch registry
 * errors with a warning and a false result. Reads catch errors and return the default, while
 * EraseAll, KeyExists and ToString catch nothing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using VeldaNix.LibCs;

namespace CompanionService.Config
{
    public class ConfigWindows : ConfigBase
    {
        public const string ApplicationRegistrySubKey = @"SOFTWARE\VeldaNix\Companion Service";

        /// <summary>
        /// Writable opens create the application key if it does not exist. Read-only opens return
        /// null when it is missing, and Auto or any other branch returns null. The caller owns the
        /// returned key and closes it.
        /// </summary>
        protected RegistryKey OpenKey(ConfigBranch Branch, bool Writable)
        {
            RegistryKey key = null;

            switch (Branch)
            {
                case ConfigBranch.User:
                    if (Writable)
                        key = Registry.CurrentUser.CreateSubKey(ApplicationRegistrySubKey, writable: Writable);
                    else
                        key = Registry.CurrentUser.OpenSubKey(ApplicationRegistrySubKey);
                    break;

                case ConfigBranch.Machine:
                    if (Writable)
                        key = Registry.LocalMachine.CreateSubKey(ApplicationRegistrySubKey, writable: Writable);
                    else
                        key = Registry.LocalMachine.OpenSubKey(ApplicationRegistrySubKey);
                    break;
            }

            return key;
        }

        /// <summary>
        /// Checks for the application key without creating it. Erase uses this so that deleting a
        /// value from an absent key does not create the key.
        /// </summary>
        protected bool KeyExists(ConfigBranch Branch)
        {
            switch (Branch)
            {
                case ConfigBranch.User:
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ApplicationRegistrySubKey))
                    {
                        if (key != null)
                            return true;
                    }
                    break;

                case ConfigBranch.Machine:
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ApplicationRegistrySubKey))
                    {
                        if (key != null)
                            return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Formats a value for ToString, showing a missing value as "(null)".
        /// </summary>
        private string GetValueString(RegistryKey key, string name)
        {
            var value = key.GetValue(name);
            if (value == null)
                return "(null)";
            else
                return value.ToString();
        }

        /// <summary>
        /// Lists machine values first, then user values, each block headed HKLM: or HKCU: and added
        /// only when the key has values. Only the key's own values appear, not those inside
        /// sections. With nothing at all, the result is "(Empty)".
        /// </summary>
        public override string ToString()
        {
            List<string> lines = new List<string>();

            RegistryKey key = OpenKey(ConfigBranch.Machine, false);
            if (key != null)
            {
                string[] names = key.GetValueNames();
                if ((names != null) && (names.Length != 0))
                {
                    lines.Add("HKLM:");
                    foreach (string name in names)
                    {
                        string value = GetValueString(key, name);
                        lines.Add(string.Format("\t{0}={1}", name, value));
                    }
                }
                key.Close();
            }

            key = OpenKey(ConfigBranch.User, false);
            if (key != null)
            {
                string[] names = key.GetValueNames();
                if ((names != null) && (names.Length != 0))
                {
                    lines.Add("HKCU:");
                    foreach (string name in names)
                    {
                        string value = GetValueString(key, name);
                        lines.Add(string.Format("\t{0}={1}", name, value));
                    }
                }
                key.Close();
            }

            if (lines.Count == 0)
                lines.Add("(Empty)");

            return string.Join("\n", lines);
        }

        /// <summary>
        /// With false, DeleteSubKeyTree does not throw when the key is absent. The method reports
        /// true for every branch, including Auto, which deletes nothing, and catches no exception.
        /// </summary>
        public override bool EraseAll(ConfigBranch Branch)
        {
            switch (Branch)
            {
                case ConfigBranch.User:
                    Registry.CurrentUser.DeleteSubKeyTree(ApplicationRegistrySubKey, false);
                    break;

                case ConfigBranch.Machine:
                    Registry.LocalMachine.DeleteSubKeyTree(ApplicationRegistrySubKey, false);
                    break;
            }

            return true;
        }

        public override bool Erase(ConfigBranch Branch, string Name)
        {
            if (Branch == ConfigBranch.Auto)
                return false;

            // There is nothing to delete when the application key does not exist. Returning here
            // also keeps the writable OpenKey from creating the key.
            if (!KeyExists(Branch))
                return true;

            try
            {
                logger.debug("{0}:{1}<-(Delete)", Branch, Name);
                RegistryKey key = OpenKey(Branch, true);
                // The one-argument DeleteValue throws for an absent name, so the value is checked
                // first, and a missing name still counts as success.
                if (key.GetValue(Name) != null)
                    key.DeleteValue(Name);
                key.Close();

                return true;
            }
            catch (Exception ex)
            {
                logger.warning(ex.Message);
            }

            return false;
        }

        public override bool WriteString(ConfigBranch Branch, string Name, string Value)
        {
            if (Branch == ConfigBranch.Auto)
                return false;

            // A null string is stored as empty, since RegistryKey.SetValue rejects a null value.
            if (Value == null)
                Value = "";

            try
            {
                logger.debug("{0}:{1}<-{2}", Branch, Name, Value);
                RegistryKey key = OpenKey(Branch, true);
                key.SetValue(Name, Value, RegistryValueKind.String);
                key.Close();

                return true;
            }
            catch (Exception ex)
            {
                logger.warning(ex.Message);

                return false;
            }
        }

        public override string ReadString(ConfigBranch Branch, string Name, string DefaultValue)
        {
            try
            {
                using (RegistryKey key = OpenKey(Branch, false))
                {
                    if (key == null)
                        return DefaultValue;

                    // The cast throws if the stored value is not a string, for example a DWORD
                    // written by WriteInteger. The catch turns that, like a missing key or the
                    // Auto branch, into DefaultValue.
                    return (string)key.GetValue(Name, DefaultValue);
                }
            }
            catch
            {
                return DefaultValue;
            }
        }

        public override bool WriteInteger(ConfigBranch Branch, string Name, int Value)
        {
            if (Branch == ConfigBranch.Auto)
                return false;

            try
            {
                logger.debug("{0}:{1}<-{2}", Branch, Name, Value);
                RegistryKey key = OpenKey(Branch, true);
                key.SetValue(Name, Value, RegistryValueKind.DWord);
                key.Close();

                return true;
            }
            catch (Exception ex)
            {
                logger.warning(ex.Message);

                return false;
            }
        }

        public override int ReadInteger(ConfigBranch Branch, string Name, int DefaultValue)
        {
            try
            {
                using (RegistryKey key = OpenKey(Branch, false))
                {
                    if (key == null)
                        return DefaultValue;

                    // Likewise, a string or other non-int value fails the cast and gives
                    // DefaultValue.
                    return (int)key.GetValue(Name, DefaultValue);
                }
            }
            catch
            {
                return DefaultValue;
            }
        }

        /// <summary>
        /// Booleans are stored as DWORD 1 or 0.
        /// </summary>
        public override bool WriteBoolean(ConfigBranch Branch, string Name, bool Value)
        {
            return WriteInteger(Branch, Name, Value ? 1 : 0);
        }

        public override bool ReadBoolean(ConfigBranch Branch, string Name, bool DefaultValue)
        {
            // The default is passed as 1 or 0, and any stored value above 0 reads as true: 1 or 5
            // give true, 0 or -1 give false.
            return (ReadInteger(Branch, Name, DefaultValue ? 1 : 0) > 0);
        }

        public override bool CreateSection(ConfigBranch Branch, string Section)
        {
            if (Branch == ConfigBranch.Auto)
                return false;

            if (string.IsNullOrEmpty(Section))
                return false;
            
            try
            {
                logger.debug("{0}:Create section {1}", Branch, Section);
                RegistryKey key = OpenKey(Branch, true);
                // Section may contain backslashes, as produced by Path.Combine on Windows.
                // CreateSubKey then creates each missing level, so Bindings\id creates both keys.
                key.CreateSubKey(Section, true);
                key.Close();

                return true;
            }
            catch (Exception ex)
            {
                logger.warning(ex.Message);

                return false;
            }
        }

        public override bool EraseSection(ConfigBranch Branch, string Section)
        {
            if (Branch == ConfigBranch.Auto)
                return false;

            if (string.IsNullOrEmpty(Section))
                return false;

            try
            {
                logger.debug("{0}:Erase section {1}", Branch, Section);
                RegistryKey key = OpenKey(Branch, true);
                // With false, an absent section counts as success rather than an error.
                key.DeleteSubKeyTree(Section, false);
                key.Close();

                return true;
            }
            catch (Exception ex)
            {
                logger.warning(ex.Message);

                return false;
            }
        }

        public override string[] ListSections(ConfigBranch Branch, string ParentSection = null)
        {
            string[] result = new string[0];

            if (Branch == ConfigBranch.Auto)
                return result;
            
            try
            {
                if (ParentSection == null)
                {
                    logger.debug("{0}:List sections", Branch);

                    // If the application key does not exist, key is null here. The exception this
                    // causes ends in the catch, which returns the empty array.
                    RegistryKey key = OpenKey(Branch, false);
                    result = key.GetSubKeyNames();
                    key.Close();
                }
                else
                {
                    logger.debug("{0}:List sections under {1}", Branch, ParentSection);

                    RegistryKey key = OpenKey(Branch, false);
                    // An absent parent section leaves the result empty rather than counting as an
                    // error.
                    RegistryKey subKey = key.OpenSubKey(ParentSection, false);
                    if (subKey != null)
                    {
                        result = subKey.GetSubKeyNames();
                        subKey.Close();
                    }
                    key.Close();
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.warning(ex.Message);

                return result;
            }
        }

        public override string ReadString(ConfigBranch Branch, string Section, string Name, string DefaultValue)
        {
            try
            {
                using (RegistryKey key = OpenKey(Branch, false))
                {
                    if (key == null)
                        return DefaultValue;

                    // The value is read from the Section subkey; a missing application key or
                    // section gives DefaultValue.
                    using (RegistryKey subKey = key.OpenSubKey(Section, false))
                    {
                        if (subKey == null)
                            return DefaultValue;

                        return (string)subKey.GetValue(Name, DefaultValue);
                    }
                }
            }
            catch
            {
                return DefaultValue;
            }
        }

        public override bool WriteString(ConfigBranch Branch, string Section, string Name, string Value)
        {
            if (Branch == ConfigBranch.Auto)
                return false;

            if (Value == null)
                Value = "";

            try
            {
                logger.debug("{0}:{1}/{2}<-{3}", Branch, Section, Name, Value);
                RegistryKey key = OpenKey(Branch, true);
                // CreateSubKey opens the section or creates it, so writing into a section never
                // made with CreateSection still succeeds.
                RegistryKey subKey = key.CreateSubKey(Section, true);
                subKey.SetValue(Name, Value, RegistryValueKind.String);
                subKey.Close();
                key.Close();

                return true;
            }
            catch (Exception ex)
            {
                logger.warning(ex.Message);

                return false;
            }
        }
    }
}
