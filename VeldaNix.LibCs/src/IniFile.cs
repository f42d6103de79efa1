using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// A read-only INI file: "[section]" headers, then "key=value" lines ('#' and ';' start a comment).
    /// Section and key names are not case sensitive.
    /// </summary>
    public class IniFile
    {
        private readonly List<string> sections = new List<string>();
        private readonly Dictionary<string, List<KeyValuePair<string, string>>> content =
            new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);

        private IniFile()
        {
        }

        /// <summary>Reads the file; null when it can't be read.</summary>
        public static IniFile OpenReadOnly(string fileName)
        {
            IniFile result = new IniFile();
            try
            {
                List<KeyValuePair<string, string>> current = null;
                foreach (string rawLine in File.ReadAllLines(fileName))
                {
                    string line = rawLine.Trim();
                    if ((line.Length == 0) || line.StartsWith("#") || line.StartsWith(";"))
                        continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        string name = line.Substring(1, line.Length - 2).Trim();
                        if (!result.content.TryGetValue(name, out current))
                        {
                            current = new List<KeyValuePair<string, string>>();
                            result.content[name] = current;
                            result.sections.Add(name);
                        }
                        continue;
                    }
                    if (current == null)
                        continue;
                    int p = line.IndexOf('=');
                    if (p < 0)
                        current.Add(new KeyValuePair<string, string>(line, ""));
                    else
                        current.Add(new KeyValuePair<string, string>(line.Substring(0, p).Trim(), line.Substring(p + 1).Trim()));
                }
            }
            catch (Exception e)
            {
                Logger.Debug("IniFile: {0}: {1}", fileName, e.Message);
                return null;
            }
            return result;
        }

        /// <summary>The section names, in the order of the file.</summary>
        public List<string> GetSections()
        {
            return new List<string>(sections);
        }

        /// <summary>The keys of the section, in the order of the file (sorted if asked); null when there is no such section.</summary>
        public string[] ReadSection(string section, bool sorted)
        {
            List<KeyValuePair<string, string>> entries;
            if (!content.TryGetValue(section, out entries))
                return null;
            IEnumerable<string> keys = entries.Select(e => e.Key);
            return (sorted ? keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase) : keys).ToArray();
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            List<KeyValuePair<string, string>> entries;
            if (!content.TryGetValue(section, out entries))
                return defaultValue;
            int i = entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            return (i < 0) ? defaultValue : entries[i].Value;
        }

        public bool ReadBoolean(string section, string key, bool defaultValue)
        {
            string value = ReadString(section, key, null);
            return string.IsNullOrEmpty(value) ? defaultValue : StrUtils.ReadBoolean(value);
        }
    }
}
