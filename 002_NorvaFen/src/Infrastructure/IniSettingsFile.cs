using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// key=value settings files of the data folder (the format QuickProductsSettingsService reads):
    /// '#' starts a comment, a broken or missing file reads as empty, writes go through a temporary
    /// file so a crash never leaves half a file.
    /// </summary>
    internal static class IniSettingsFile
    {
        internal static Dictionary<string, string> Read(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(path) || new FileInfo(path).Length > 1048576) return values;
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string line = (raw ?? string.Empty).Trim();
                    int separator = line.IndexOf('=');
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || separator <= 0) continue;
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            catch (Exception)
            {
                // An unreadable file counts as missing: the program starts on defaults.
                values.Clear();
            }
            return values;
        }

        internal static void Write(string path, IEnumerable<KeyValuePair<string, string>> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var lines = new[] { "# NorvaFen settings" }.Concat(values.Select(x => x.Key + "=" + (x.Value ?? string.Empty).Replace("\r", " ").Replace("\n", " ")));
                File.WriteAllLines(temporary, lines, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        internal static string Get(this Dictionary<string, string> values, string key, string fallback = "")
        {
            return values.TryGetValue(key, out string value) ? value : fallback;
        }

        internal static bool GetBool(this Dictionary<string, string> values, string key, bool fallback)
        {
            return values.TryGetValue(key, out string value) && bool.TryParse(value, out bool parsed) ? parsed : fallback;
        }
    }
}
