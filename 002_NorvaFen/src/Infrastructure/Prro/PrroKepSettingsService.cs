/*
 * Stores PRRO KEP profile settings as a JSON file in the app data directory. Loading returns an
 * empty document when the file is missing, unreadable, unparsable or fails normalization. Saving
 * normalizes first, writes a temp file and then moves it over the real one. Normalize trims
 * fields, sets schema version 1 and rejects empty keys and keys that differ only in case, so load
 * and save enforce the same rules. FindProfile reloads the file on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroKepSettingsService
    {
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public PrroKepProfilesDocument LoadProfiles()
        {
            if (!File.Exists(AppPaths.PrroKepProfilesPath)) return new PrroKepProfilesDocument();

            try
            {
                string text = File.ReadAllText(AppPaths.PrroKepProfilesPath, Encoding.UTF8);
                // A JSON literal null deserializes to null, which is replaced with an empty
                // document.
                PrroKepProfilesDocument doc = _json.Deserialize<PrroKepProfilesDocument>(text) ?? new PrroKepProfilesDocument();
                // Normalize can throw on empty or duplicate keys. The catch below turns that into
                // an empty document, so a file with a bad key loads as if it had no profiles.
                Normalize(doc);
                return doc;
            }
            catch
            {
                return new PrroKepProfilesDocument();
            }
        }

        public void SaveProfiles(PrroKepProfilesDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            // Validation runs before any disk write, so an invalid document throws and leaves the
            // existing file untouched.
            Normalize(document);

            Directory.CreateDirectory(AppPaths.DataDirectory);
            // Writing to a side file first means the destination is replaced only after the new
            // content has been written in full.
            string temp = AppPaths.PrroKepProfilesPath + ".tmp";
            File.WriteAllText(temp, _json.Serialize(document), Encoding.UTF8);
            ReplaceFile(temp, AppPaths.PrroKepProfilesPath);
        }

        public PrroKepProfileSettings FindProfile(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            PrroKepProfilesDocument doc = LoadProfiles();
            // The lookup key is trimmed and compared ignoring case, which matches the duplicate
            // rule in Normalize, so at most one profile can match.
            return doc.Profiles.FirstOrDefault(x => string.Equals(x.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static void Normalize(PrroKepProfilesDocument document)
        {
            if (document.Profiles == null) document.Profiles = new System.Collections.Generic.List<PrroKepProfileSettings>();
            document.SchemaVersion = 1;
            foreach (PrroKepProfileSettings profile in document.Profiles)
            {
                profile.Key = (profile.Key ?? string.Empty).Trim();
                profile.DisplayName = (profile.DisplayName ?? string.Empty).Trim();
                // A missing adapter type becomes "Unconfigured". Other null fields become empty
                // strings.
                profile.AdapterType = (profile.AdapterType ?? "Unconfigured").Trim();
                profile.PublicKeyId = (profile.PublicKeyId ?? string.Empty).Trim();
                profile.CertificateSerial = (profile.CertificateSerial ?? string.Empty).Trim();
            }

            bool hasEmptyKey = document.Profiles.Any(x => string.IsNullOrWhiteSpace(x.Key));
            if (hasEmptyKey) throw new InvalidOperationException("Every PRRO KEP profile must have a non-empty key.");

            // Keys are already trimmed at this point, so "abc" and " ABC " count as duplicates.
            bool hasDuplicate = document.Profiles.GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1);
            if (hasDuplicate) throw new InvalidOperationException("Duplicate PRRO KEP profile key.");
        }

        private static void ReplaceFile(string temp, string destination)
        {
            // File.Replace needs an existing destination, so a first save falls back to a move.
            // The null backup argument means no backup copy is kept.
            if (File.Exists(destination)) File.Replace(temp, destination, null);
            else File.Move(temp, destination);
        }

    }
}
