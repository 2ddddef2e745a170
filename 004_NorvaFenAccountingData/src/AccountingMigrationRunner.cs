using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Counts from one ApplyPending call. LatestMigrationId is the last embedded id in ordinal
    /// order, whether it was applied now or earlier. It stays null when no script is embedded.
    /// </summary>
    public sealed class AccountingMigrationResult
    {
        public int AppliedCount { get; set; }
        public int AlreadyAppliedCount { get; set; }
        public string LatestMigrationId { get; set; }
    }

    /// <summary>
    /// Applies the .sql scripts embedded under "NorvaFen.Accounting.Migrations." in ordinal id order,
    /// each in its own transaction, and records it in accounting_schema_migrations.
    /// </summary>
    public sealed class AccountingMigrationRunner
    {
        private const string ResourcePrefix = "NorvaFen.Accounting.Migrations.";
        private readonly IAccountingConnectionFactory _connections;

        public AccountingMigrationRunner(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        public AccountingMigrationResult ApplyPending(DateTime utcNow)
        {
            var assembly = typeof(AccountingMigrationRunner).Assembly;
            // Ordinal order on the full name means numeric ids need zero padding: "10_x.sql" sorts
            // before "9_x.sql".
            var names = assembly.GetManifestResourceNames()
                .Where(x => x.StartsWith(ResourcePrefix, StringComparison.Ordinal) && x.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();
            var result = new AccountingMigrationResult();
            using (var c = _connections.Open())
            {
                using (var cmd = c.CreateCommand())
                {
                    // The table is created outside any transaction, so the first run on an empty
                    // database has it before the first lookup.
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS accounting_schema_migrations(migration_id TEXT PRIMARY KEY,script_sha256 TEXT NOT NULL,applied_at_utc TEXT NOT NULL);";
                    cmd.ExecuteNonQuery();
                }
                foreach (var name in names)
                {
                    var id = name.Substring(ResourcePrefix.Length);
                    result.LatestMigrationId = id;
                    // The lookup, the script and its record share one transaction. A script that
                    // throws therefore leaves no record and is tried again on the next run.
                    // Migrations committed before it stay applied.
                    using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(c))
                    {
                        using (var q = c.CreateCommand())
                        {
                            q.Transaction = tx;
                            q.CommandText = "SELECT COUNT(*) FROM accounting_schema_migrations WHERE migration_id=@id;";
                            q.Parameters.AddWithValue("@id", id);
                            if (Convert.ToInt64(q.ExecuteScalar()) > 0)
                            {
                                result.AlreadyAppliedCount++;
                                // Leaving the using block disposes the transaction without a
                                // commit. Nothing was written in it.
                                continue;
                            }
                        }
                        byte[] bytes;
                        using (var stream = assembly.GetManifestResourceStream(name))
                        using (var memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            bytes = memory.ToArray();
                        }
                        string sha;
                        // The hash covers the raw resource bytes, including any byte order mark.
                        using (var hash = SHA256.Create())
                            sha = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                        using (var script = c.CreateCommand())
                        {
                            script.Transaction = tx;
                            // GetString keeps a leading byte order mark as the character U+FEFF,
                            // so it is trimmed before SQLite parses the text.
                            script.CommandText = new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
                            script.ExecuteNonQuery();
                        }
                        using (var record = c.CreateCommand())
                        {
                            record.Transaction = tx;
                            record.CommandText = "INSERT INTO accounting_schema_migrations(migration_id,script_sha256,applied_at_utc) VALUES(@id,@sha,@now);";
                            record.Parameters.AddWithValue("@id", id);
                            record.Parameters.AddWithValue("@sha", sha);
                            // A Utc value is written unchanged. A Local or Unspecified value is
                            // first treated as local time and converted.
                            record.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                            record.ExecuteNonQuery();
                        }
                        tx.Commit();
                        result.AppliedCount++;
                    }
                }
            }
            return result;
        }
    }
}
