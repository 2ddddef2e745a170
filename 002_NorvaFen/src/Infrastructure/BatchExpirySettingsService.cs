/*
 * Keeps one user's BatchFilter as a small JSON file in the application data directory. Load falls
 * back to a default filter when the file is missing, too large, unreadable or out of range, and it
 * never brings back the search text. Save refuses thresholds outside 1–365 days and swaps the new
 * content in through a temporary file.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>App-local UI preference. Inventory facts never live here.</summary>
    public sealed class BatchExpirySettingsService
    {
        /// <summary>
        /// Each user id gets its own file, e.g. user 7 maps to "batch-expiry-user-7.json" inside
        /// the data directory.
        /// </summary>
        string PathFor(long user)
        {
            return System.IO.Path.Combine(AppPaths.DataDirectory,
                "batch-expiry-user-" + user.ToString() + ".json");
        }
        public BatchFilter Load(long user)
        {
            try
            {
                string path = PathFor(user);
                // A file larger than 64 KiB is treated as missing, so it is never read into
                // memory.
                if (!File.Exists(path) || new System.IO.FileInfo(path).Length > 64L * 1024L)
                {
                    return new BatchFilter();
                }
                // A null deserialization result, such as the JSON text "null", becomes a default
                // filter.
                BatchFilter value = new JavaScriptSerializer().Deserialize<BatchFilter>(
                    File.ReadAllText(path, Encoding.UTF8)) ?? new BatchFilter();
                // A threshold or active state out of range discards the whole file instead of
                // clamping the one field.
                if (value.SoonDays < 1 || value.SoonDays > 365 ||
                    value.ActiveState < 0 || value.ActiveState > 2)
                {
                    return new BatchFilter();
                }
                string[] states = { "All", "Expired", "Soon", "Unknown", "Reconcile" };
                // An unknown state name only resets the state to "All" and keeps the other stored
                // fields.
                if (Array.IndexOf(states, value.State) < 0)
                {
                    value.State = "All";
                }
                // Search text is cleared on every load, so it never carries over between sessions.
                value.Search = "";
                return value;
            }
            catch
            {
                // Any I/O or parse failure gives the caller defaults instead of an exception.
                return new BatchFilter();
            }
        }
        public void Save(long user, BatchFilter value)
        {
            if (value.SoonDays < 1 || value.SoonDays > 365)
            {
                throw new InvalidOperationException("Поріг терміну: 1–365 днів.");
            }
            System.IO.Directory.CreateDirectory(AppPaths.DataDirectory);
            string path = PathFor(user);
            // The write goes to a uniquely named sibling file, so a failed write leaves the
            // previous settings file intact.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(value),
                    new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    // File.Replace needs an existing destination, which is why a first save uses
                    // Move instead.
                    File.Replace(temporary, path, null);
                }
                else
                {
                    File.Move(temporary, path);
                }
            }
            finally
            {
                // After a successful Replace or Move the temporary name is gone, so this delete
                // only runs on a failed save.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
    }
}
