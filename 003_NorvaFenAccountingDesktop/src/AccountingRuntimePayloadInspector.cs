/*
 * Checks a fixed list of seven runtime files in one directory and records, for each file, whether
 * it exists, its size and a lowercase hex SHA-256 of its contents. It then hashes a
 * one-line-per-item summary into a single aggregate fingerprint. Inspect builds the items in list
 * order, so the aggregate depends on that order. A report passes only when every item exists, is
 * non-empty and has a well-formed hash, and the aggregate is well-formed too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingRuntimePayloadItem
    {
        public string Name { get; set; }
        public bool Exists { get; set; }
        public long SizeBytes { get; set; }
        public string Sha256 { get; set; }
        public bool Passed
        {
            // A missing file leaves Sha256 null and SizeBytes 0, so it fails here on both counts.
            get { return Exists && SizeBytes > 0L && AccountingRuntimePayloadInspector.IsSha256(Sha256); }
        }
    }

    public sealed class AccountingRuntimePayloadReport
    {
        public List<AccountingRuntimePayloadItem> Items { get; private set; }
        public string AggregateSha256 { get; set; }
        public bool Passed
        {
            get
            {
                // An empty item list fails, so a report built without inspecting anything never
                // passes.
                if (Items.Count == 0 || !AccountingRuntimePayloadInspector.IsSha256(AggregateSha256)) { return false; }
                foreach (AccountingRuntimePayloadItem item in Items) { if (item == null || !item.Passed) { return false; } }
                return true;
            }
        }
        public AccountingRuntimePayloadReport()
        {
            Items = new List<AccountingRuntimePayloadItem>();
        }
    }

    public static class AccountingRuntimePayloadInspector
    {
        /// <summary>
        /// Inspect walks these names in order and AggregateFingerprint hashes the items in
        /// sequence, so reordering the names changes the aggregate even when the files are
        /// identical.
        /// </summary>
        private static readonly string[] RequiredNames = new string[] {
            "NorvaFen.Accounting.exe", "NorvaFen.Accounting.Core.dll", "NorvaFen.Accounting.Data.dll",
            "NorvaFen.Accounting.Integration.dll", "Microsoft.Data.Sqlite.dll", "SQLitePCLRaw.batteries_v2.dll", "e_sqlite3.dll"
        };

        public static AccountingRuntimePayloadReport Inspect(string baseDirectory)
        {
            AccountingRuntimePayloadReport report = new AccountingRuntimePayloadReport();
            // A null directory becomes an empty string, and Path.GetFullPath throws
            // ArgumentException for an empty path, so null or empty input throws instead of giving
            // a report.
            string directory = Path.GetFullPath(baseDirectory ?? String.Empty);
            foreach (string name in RequiredNames)
            {
                string path = Path.Combine(directory, name);
                AccountingRuntimePayloadItem item = new AccountingRuntimePayloadItem { Name = name, Exists = File.Exists(path) };
                // Missing files are still added, so the report always lists all seven names.
                if (item.Exists)
                {
                    FileInfo info = new FileInfo(path);
                    item.SizeBytes = info.Length;
                    item.Sha256 = Sha256File(path);
                }
                report.Items.Add(item);
            }
            report.AggregateSha256 = AggregateFingerprint(report.Items);
            return report;
        }

        public static bool IsSha256(string value)
        {
            // Only exactly 64 lowercase hex characters pass, and uppercase digits are rejected;
            // this matches the "x2" output of Hex.
            if (String.IsNullOrWhiteSpace(value) || value.Length != 64) { return false; }
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!hex) { return false; }
            }
            return true;
        }

        public static string AggregateFingerprint(IEnumerable<AccountingRuntimePayloadItem> items)
        {
            StringBuilder sb = new StringBuilder();
            foreach (AccountingRuntimePayloadItem item in items ?? new AccountingRuntimePayloadItem[0])
            {
                // Each item becomes "name|1|size|hash\n"; for example, a missing file yields
                // "name|0|0|\n". Null items are skipped, and a null collection hashes the empty
                // string.
                if (item != null) { sb.Append(item.Name ?? String.Empty).Append('|').Append(item.Exists ? "1" : "0").Append('|').Append(item.SizeBytes.ToString(CultureInfo.InvariantCulture)).Append('|').Append(item.Sha256 ?? String.Empty).Append('\n'); }
            }
            return Sha256Text(sb.ToString());
        }

        private static string Sha256File(string path)
        {
            // Sharing ReadWrite and Delete lets the hash be read while another process still has
            // the file open for writing or deletion.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (SHA256 sha = SHA256.Create()) { return Hex(sha.ComputeHash(stream)); }
        }

        private static string Sha256Text(string value)
        {
            using (SHA256 sha = SHA256.Create()) { return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? String.Empty))); }
        }

        private static string Hex(byte[] hash)
        {
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            // Each byte becomes two lowercase hex digits, so the 32-byte SHA-256 digest gives the
            // 64 characters that IsSha256 expects.
            foreach (byte b in hash) { sb.Append(b.ToString("x2", CultureInfo.InvariantCulture)); }
            return sb.ToString();
        }
    }
}
