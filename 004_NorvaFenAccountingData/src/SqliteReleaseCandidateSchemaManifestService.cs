/*
 * Fingerprints the database schema from sqlite_master. Read lists each object whose name does not
 * match sqlite_% by type and name, together with a SHA-256 of type|name|sql. Fingerprint hashes
 * the newline-terminated type|name|row-hash lines into one value, which the freshness check
 * compares with a baseline's schema hash.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteReleaseCandidateSchemaManifestService
    {
        private readonly IAccountingConnectionFactory _c;

        public SqliteReleaseCandidateSchemaManifestService(IAccountingConnectionFactory c)
        {
            _c = c ?? throw new ArgumentNullException(nameof(c));
        }

        public IList<Tuple<string, string, string>> Read()
        {
            var rows = new List<Tuple<string, string, string>>();

            using (var c = _c.Open())
            using (var cmd = c.CreateCommand())
            {
                // COALESCE turns missing SQL text into an empty string so every object still
                // hashes. Ordering by type and then name keeps the fingerprint independent of
                // creation order.
                cmd.CommandText =
@"SELECT type,name,COALESCE(sql,'')
FROM sqlite_master
WHERE name NOT LIKE 'sqlite_%'
ORDER BY type,name;";

                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        rows.Add(Tuple.Create(
                            r.GetString(0),
                            r.GetString(1),
                            Sha(r.GetString(0) + "|" + r.GetString(1) + "|" + r.GetString(2))));
                    }
                }
            }

            return rows;
        }

        public string Fingerprint()
        {
            var b = new StringBuilder();

            foreach (var row in Read())
            {
                b.Append(row.Item1).Append('|')
                 .Append(row.Item2).Append('|')
                 .Append(row.Item3).Append('\n');
            }

            return Sha(b.ToString());
        }

        /// <summary>
        /// Used for both the per-row hashes and the whole-schema hash; it returns 64 lower-case hex
        /// characters.
        /// </summary>
        private static string Sha(string s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s)))
                    .Replace("-", "")
                    .ToLowerInvariant();
            }
        }
    }
}
