using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Obrotro.DesktopViewer.Utilities
{
    /// <summary>
    /// A connection file: INI text of [Section] and Key=Value lines. Blank lines and lines starting
    /// with ';' are skipped. Section and key names match ignoring case.
    /// </summary>
    public class IniFile
    {
        private const string APPLICATION_SERVERS_SECTION = "ApplicationServers";
        private readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IniFile(string content)
        {
            Dictionary<string, string> section = null;
            string sectionName = null;
            foreach (string line in content.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith(";", StringComparison.Ordinal)) continue;
                if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
                {
                    sectionName = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    if (!sections.TryGetValue(sectionName, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections[sectionName] = section;
                    }
                    continue;
                }
                int separator = line.IndexOf('=');
                if (section == null || separator < 0) continue;
                // The key is trimmed; the value is the rest of the line as it stands.
                string key = line.Substring(0, separator).Trim();
                section[key] = line.Substring(separator + 1);
                if (ServerSection == null && string.Equals(sectionName, APPLICATION_SERVERS_SECTION, StringComparison.OrdinalIgnoreCase))
                {
                    ServerSection = key;
                }
            }
        }

        public static IniFile LoadICAFile(string path)
        {
            return new IniFile(File.ReadAllText(path));
        }

        /// <summary>
        /// The connection's own section: the first entry named under [ApplicationServers].
        /// </summary>
        public string ServerSection { get; private set; }

        /// <summary>
        /// Reads ServerSection when section is null. Null when the section or key is absent.
        /// </summary>
        public string GetValue(string section, string key)
        {
            Dictionary<string, string> values;
            string value;
            if (section == null) section = ServerSection;
            if (section == null || !sections.TryGetValue(section, out values) || !values.TryGetValue(key, out value)) return null;
            return value;
        }

        /// <summary>
        /// On, True, Yes or 1 give true; Off, False, No or 0 give false. Absent or other text gives null.
        /// </summary>
        public bool? GetBoolValueIfPresent(string section, string key)
        {
            string value = GetValue(section, key);
            switch (value == null ? null : value.Trim().ToLowerInvariant())
            {
                case "on": case "true": case "yes": case "1":
                    return true;
                case "off": case "false": case "no": case "0":
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Null when absent or not an unsigned number.
        /// </summary>
        public uint? GetUIntValueIfPresent(string section, string key)
        {
            uint number;
            string value = GetValue(section, key);
            if (value == null || !uint.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number)) return null;
            return number;
        }
    }
}
