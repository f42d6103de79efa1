using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// A text file of "key=value" lines (a line without '=' is a key with no value; '#' and ';' start a comment).
    /// A file opened read-write is written back on every change, and on Save().
    /// </summary>
    public class CfgFile
    {
        private readonly string fileName;
        private readonly bool writable;
        private readonly List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();

        private CfgFile(string fileName, bool writable)
        {
            this.fileName = fileName;
            this.writable = writable;
        }

        /// <summary>Opens the file for reading; a missing file reads as empty. Null when the file can't be read.</summary>
        public static CfgFile OpenReadOnly(string fileName)
        {
            return Open(fileName, false, false);
        }

        /// <summary>Opens the file for reading and writing; with create, a missing file is created at once. Null on failure.</summary>
        public static CfgFile OpenReadWrite(string fileName, bool create = false)
        {
            return Open(fileName, true, create);
        }

        private static CfgFile Open(string fileName, bool writable, bool create)
        {
            CfgFile result = new CfgFile(fileName, writable);
            try
            {
                if (File.Exists(fileName) || Directory.Exists(fileName))
                {
                    foreach (string rawLine in File.ReadAllLines(fileName))
                    {
                        string line = rawLine.Trim();
                        if ((line.Length == 0) || line.StartsWith("#") || line.StartsWith(";"))
                            continue;
                        int p = line.IndexOf('=');
                        if (p < 0)
                            result.Set(line, null);
                        else
                            result.Set(line.Substring(0, p).Trim(), line.Substring(p + 1).Trim());
                    }
                }
                else if (create)
                {
                    result.Save();
                }
            }
            catch (Exception e)
            {
                Logger.Debug("CfgFile: {0}: {1}", fileName, e.Message);
                return null;
            }
            return result;
        }

        private int IndexOf(string key)
        {
            return entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        private void Set(string key, string value)
        {
            int i = IndexOf(key);
            if (i < 0)
                entries.Add(new KeyValuePair<string, string>(key, value));
            else
                entries[i] = new KeyValuePair<string, string>(key, value);
        }

        /// <summary>The keys, in the order of the file (sorted if asked).</summary>
        public List<string> Read(bool sorted)
        {
            List<string> keys = entries.Select(e => e.Key).ToList();
            if (sorted)
                keys.Sort(StringComparer.OrdinalIgnoreCase);
            return keys;
        }

        public string ReadString(string key, string defaultValue)
        {
            int i = IndexOf(key);
            return (i < 0) ? defaultValue : (entries[i].Value ?? "");
        }

        public int ReadInteger(string key, int defaultValue)
        {
            int result;
            return int.TryParse(ReadString(key, null), out result) ? result : defaultValue;
        }

        public bool ReadBoolean(string key, bool defaultValue)
        {
            string value = ReadString(key, null);
            return string.IsNullOrEmpty(value) ? defaultValue : StrUtils.ReadBoolean(value);
        }

        public bool WriteString(string key, string value)
        {
            if (!writable)
                return false;
            Set(key, value);
            return Save();
        }

        public bool WriteInteger(string key, int value)
        {
            return WriteString(key, value.ToString());
        }

        public bool WriteBoolean(string key, bool value)
        {
            return WriteString(key, value ? "true" : "false");
        }

        /// <summary>Removes the key; true when it is gone.</summary>
        public bool Erase(string key)
        {
            if (!writable)
                return false;
            int i = IndexOf(key);
            if (i < 0)
                return true;
            entries.RemoveAt(i);
            return Save();
        }

        public bool Save()
        {
            if (!writable)
                return false;
            try
            {
                File.WriteAllLines(fileName, entries.Select(e => (e.Value == null) ? e.Key : e.Key + "=" + e.Value));
                return true;
            }
            catch (Exception e)
            {
                Logger.Warning("CfgFile: can't write {0}: {1}", fileName, e.Message);
                return false;
            }
        }
    }
}
