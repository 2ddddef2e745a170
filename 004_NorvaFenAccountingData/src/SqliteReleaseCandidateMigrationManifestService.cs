/*
 * Lists applied migrations and fingerprints them. Read returns each migration id with its script
 * hash in migration_id order. Fingerprint joins these pairs as newline-terminated id|hash lines
 * and hashes the result with SHA-256.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteReleaseCandidateMigrationManifestService
    {
        private readonly IAccountingConnectionFactory _c;

        public SqliteReleaseCandidateMigrationManifestService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
        }

        public IList<Tuple<string, string>> Read()
        {
            var rows = new List<Tuple<string, string>>();

            using (var c = _c.Open())
            using (var cmd = c.CreateCommand())
            {
                // Ordering by migration_id keeps the fingerprint independent of how rows are
                // stored; a NULL in either column makes GetString throw.
                cmd.CommandText =
                    "SELECT migration_id,script_sha256 FROM accounting_schema_migrations ORDER BY migration_id;";

                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        rows.Add(Tuple.Create(
                            r.GetString(0),
                            r.GetString(1)));
                    }
                }
            }

            return rows;
        }

        public string Fingerprint()
        {
            // With no migrations the text is empty and the fingerprint is the hash of empty input;
            // adding, removing or editing any row changes the fingerprint.
            var b = new StringBuilder();

            foreach (var row in Read())
            {
                b.Append(row.Item1).Append('|')
                 .Append(row.Item2).Append('\n');
            }

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(b.ToString())))
                    .Replace("-", "")
                    .ToLowerInvariant();
            }
        }
    }
}
