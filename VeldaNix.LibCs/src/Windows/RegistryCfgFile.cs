using System;
using Microsoft.Win32;

namespace VeldaNix.LibCs.Windows
{
    /// <summary>
    /// The CfgFile API over the values of one registry key: integers and booleans are DWORD values, texts are strings.
    /// </summary>
    public class RegistryCfgFile
    {
        private RegistryKey key;
        private bool writable;

        private RegistryCfgFile(RegistryKey key, bool writable)
        {
            this.key = key;
            this.writable = writable;
        }

        public static RegistryCfgFile OpenReadOnly(RegistryKey key)
        {
            return (key == null) ? null : new RegistryCfgFile(key, false);
        }

        public static RegistryCfgFile OpenReadWrite(RegistryKey key)
        {
            return (key == null) ? null : new RegistryCfgFile(key, true);
        }

        public void Close()
        {
            key.Close();
        }

        public string ReadString(string name, string defaultValue)
        {
            object value = key.GetValue(name);
            return (value == null) ? defaultValue : value.ToString();
        }

        public int ReadInteger(string name, int defaultValue)
        {
            object value = key.GetValue(name);
            int result;
            if (value is int)
                return (int) value;
            if ((value != null) && int.TryParse(value.ToString(), out result))
                return result;
            return defaultValue;
        }

        public bool ReadBoolean(string name, bool defaultValue)
        {
            object value = key.GetValue(name);
            bool result;
            if (value is int)
                return (int) value != 0;
            if ((value != null) && bool.TryParse(value.ToString(), out result))
                return result;
            return defaultValue;
        }

        public bool WriteString(string name, string value)
        {
            return Write(name, value ?? "", RegistryValueKind.String);
        }

        public bool WriteInteger(string name, int value)
        {
            return Write(name, value, RegistryValueKind.DWord);
        }

        public bool WriteUnsigned(string name, uint value)
        {
            return Write(name, unchecked((int) value), RegistryValueKind.DWord);
        }

        public bool WriteBoolean(string name, bool value)
        {
            return Write(name, value ? 1 : 0, RegistryValueKind.DWord);
        }

        private bool Write(string name, object value, RegistryValueKind kind)
        {
            if (!writable)
                return false;
            try
            {
                key.SetValue(name, value, kind);
                return true;
            }
            catch (Exception e)
            {
                Logger.Debug("Failed to write {0} ({1})", name, e.Message);
                return false;
            }
        }
    }
}
