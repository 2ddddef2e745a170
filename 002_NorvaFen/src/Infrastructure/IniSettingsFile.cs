/*
 * Reads and writes the data folder's key=value text files and maps settings objects onto them.
 * Read and Write handle plain files, and Get and GetBool look values up in the dictionary Read
 * returns. ReadObject and WriteObject pass a class's public simple-typed properties through
 * FromValues and ToValues, so each property name is its key. ReadProtected and WriteProtected keep
 * the same pairs, with URI-escaped values, in one blob encrypted by Windows DPAPI for the current
 * user. Both writers write a temporary file beside the target and then swap it in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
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
            // Keys match case-insensitively, so "theme" and "Theme" are one entry, and the later
            // line in the file wins.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing file, or one over 1 MiB, yields an empty dictionary without being
                // read.
                if (!File.Exists(path) || new FileInfo(path).Length > 1048576) return values;
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string line = (raw ?? string.Empty).Trim();
                    int separator = line.IndexOf('=');
                    // Skips blank lines, comments, lines with no '=' and lines whose '=' comes
                    // first (an empty key). Only a leading '#' marks a comment: "Theme = Dark # x"
                    // gives key "Theme" and value "Dark # x".
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || separator <= 0) continue;
                    // Splits at the first '=', so values may contain '='. Both sides are trimmed.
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
            // The GUID keeps concurrent writers from sharing a temporary file, and keeping it in
            // the target's folder lets Replace or Move work within one folder.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Line breaks in values become spaces because Read takes one entry per line. The
                // leading '#' header is skipped on read.
                var lines = new[] { "# NorvaFen settings" }.Concat(values.Select(x => x.Key + "=" + (x.Value ?? string.Empty).Replace("\r", " ").Replace("\n", " ")));
                File.WriteAllLines(temporary, lines, new UTF8Encoding(false));
                // File.Replace swaps an existing file with no backup. A first write moves the
                // temporary file to the name instead.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally
            {
                // After a successful swap the temporary file is gone, so this only removes one
                // left by a failed write.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        internal static string Get(this Dictionary<string, string> values, string key, string fallback = "")
        {
            return values.TryGetValue(key, out string value) ? value : fallback;
        }

        internal static bool GetBool(this Dictionary<string, string> values, string key, bool fallback)
        {
            // bool.TryParse accepts only "true" or "false" in any case. "1", "yes" or a missing
            // key give the fallback.
            return values.TryGetValue(key, out string value) && bool.TryParse(value, out bool parsed) ? parsed : fallback;
        }
    
        /// <summary>A settings object from its file: each public property of a simple type is one key.</summary>
        internal static T ReadObject<T>(string path) where T : new()
        {
            return FromValues<T>(Read(path));
        }

        internal static void WriteObject(string path, object value)
        {
            Write(path, ToValues(value));
        }

        /// <summary>Secrets: the same key=value text, encrypted for the current Windows user.</summary>
        internal static T ReadProtected<T>(string path) where T : new()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(path))
                {
                    // Decryption needs the same Windows user and the same Entropy bytes that
                    // WriteProtected used. Otherwise it throws CryptographicException and the
                    // object keeps its defaults.
                    byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                    foreach (string line in Encoding.UTF8.GetString(plain).Split('\n'))
                    {
                        int separator = line.IndexOf('=');
                        // Values were URI-escaped on write, so '=' and newlines inside them
                        // survive. The key is everything before the first '='.
                        if (separator > 0) values[line.Substring(0, separator)] = Uri.UnescapeDataString(line.Substring(separator + 1));
                    }
                    Array.Clear(plain, 0, plain.Length);
                }
            }
            catch (CryptographicException)
            {
                values.Clear();
            }
            return FromValues<T>(values);
        }

        internal static void WriteProtected(string path, object value)
        {
            // Example: a property Token holding "a=b" becomes the line "Token=a%3Db". Lines are
            // joined with a bare "\n", matching the split in ReadProtected.
            string text = string.Join("\n", ToValues(value).Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value ?? string.Empty)));
            byte[] plain = Encoding.UTF8.GetBytes(text);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorvaFen.Settings.Secrets");

        private static IEnumerable<PropertyInfo> SimpleProperties(Type type)
        {
            // Only readable and writable public instance properties of string, primitive, enum or
            // decimal type take part, and no indexers. Any other property is neither written nor
            // read.
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(x => x.CanRead && x.CanWrite && x.GetIndexParameters().Length == 0
                && (x.PropertyType == typeof(string) || x.PropertyType.IsPrimitive || x.PropertyType.IsEnum || x.PropertyType == typeof(decimal)));
        }

        private static T FromValues<T>(Dictionary<string, string> values) where T : new()
        {
            // Properties with no key in the file keep what the parameterless constructor set.
            var result = new T();
            foreach (PropertyInfo property in SimpleProperties(typeof(T)))
            {
                if (!values.TryGetValue(property.Name, out string text)) continue;
                try
                {
                    // Enums parse by name ignoring case and strings are taken as they are. Numbers
                    // and bools go through Convert.ChangeType with the invariant culture, so "1.5"
                    // means one and a half on every locale.
                    object parsed = property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, text, true)
                        : property.PropertyType == typeof(string) ? text
                        : Convert.ChangeType(text, property.PropertyType, CultureInfo.InvariantCulture);
                    property.SetValue(result, parsed, null);
                }
                catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException)
                {
                    // A hand-broken value keeps the property's default.
                }
            }
            return result;
        }

        private static List<KeyValuePair<string, string>> ToValues(object value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // Uses the invariant culture to match FromValues. A bool is written as "True" or
            // "False", which parses back, and a null string becomes an empty value.
            return SimpleProperties(value.GetType())
                .Select(x => new KeyValuePair<string, string>(x.Name, Convert.ToString(x.GetValue(value, null), CultureInfo.InvariantCulture)))
                .ToList();
        }
    }
}
