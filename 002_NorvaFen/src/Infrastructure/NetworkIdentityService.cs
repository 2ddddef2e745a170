/*
 * Builds a picture of this till's exchange identity and sync queue state, and can dump it to a
 * text file. GetSnapshot first reads the device id and name from the device INI file, replacing a
 * missing or invalid id with a new GUID. Then, if the database file exists, it fills in the names,
 * global ids, schema version and outbox and inbox counts, using one scalar query each.
 * EnsureDeviceIdentity and WriteFoundationReport both call GetSnapshot with saving on, so either
 * call stores a freshly made device id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// A plain holder filled by GetSnapshot. ProtocolVersion and PayloadContract default to the
    /// SyncProtocol constants. Every value keeps its default when the database file is absent.
    /// </summary>
    public sealed class NetworkIdentitySnapshot
    {
        public long CompanyLocalId { get; set; } = 1;
        public string CompanyName { get; set; } = string.Empty;
        public string CompanyGlobalId { get; set; } = string.Empty;
        public long StoreLocalId { get; set; } = 1;
        public string StoreName { get; set; } = string.Empty;
        public string StoreGlobalId { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string SchemaVersion { get; set; } = string.Empty;
        public int ProtocolVersion { get; set; } = SyncProtocol.ProtocolVersion;
        public string PayloadContract { get; set; } = SyncProtocol.ContractName;
        public bool OutboxCaptureEnabled { get; set; }
        public bool SyncEnabled { get; set; }
        public string SyncMode { get; set; } = "Disabled";
        public long IdentityCount { get; set; }
        public long OutboxTotalCount { get; set; }
        public long PendingOutboxCount { get; set; }
        public long RetryOutboxCount { get; set; }
        public long FailedOutboxCount { get; set; }
        public long InboxCount { get; set; }
        public DateTime? LastPushAtUtc { get; set; }
        public string LastError { get; set; } = string.Empty;
    }

    /// <summary>
    /// The till's identity for exchange: the company and store global ids (created with the
    /// database) and this computer's device id, kept in network-device.ini.
    /// </summary>
    public sealed class NetworkIdentityService
    {
        public void EnsureDeviceIdentity()
        {
            // Called only for its side effect: a till with no valid device id gets one written to
            // the INI file. The returned snapshot is discarded.
            GetSnapshot(true);
        }

        /// <summary>
        /// With save false, a new id is still generated when the stored one is invalid, but it is
        /// not written. Each such call therefore returns a different id.
        /// </summary>
        public NetworkIdentitySnapshot GetSnapshot(bool save = true)
        {
            var values = IniSettingsFile.Read(AppPaths.NetworkDeviceIdentityPath);
            var snapshot = new NetworkIdentitySnapshot
            {
                DeviceId = values.Get("DeviceId"),
                DeviceName = values.Get("DeviceName", Environment.MachineName)
            };
            // TryParse rejects a missing or malformed value, and the comparison rejects the empty
            // GUID. Both cases get a fresh id in "D" format.
            if (!Guid.TryParse(snapshot.DeviceId, out Guid device) || device == Guid.Empty)
            {
                snapshot.DeviceId = Guid.NewGuid().ToString("D");
                // The name is written together with the new id, so the machine-name fallback gets
                // stored too. An existing valid id is left as it is.
                if (save)
                    IniSettingsFile.Write(AppPaths.NetworkDeviceIdentityPath, new[]
                    {
                        new KeyValuePair<string, string>("DeviceId", snapshot.DeviceId),
                        new KeyValuePair<string, string>("DeviceName", snapshot.DeviceName)
                    });
            }
            // Without a database file, only the device fields are filled, and no connection is
            // opened.
            if (!File.Exists(Database.EffectiveDatabasePath)) return snapshot;
            using (var connection = Database.OpenConnection())
            {
                // Only the company and store rows with id 1 are read.
                snapshot.CompanyName = Text(connection, "SELECT name FROM companies WHERE id=1;");
                snapshot.StoreName = Text(connection, "SELECT name FROM stores WHERE id=1;");
                snapshot.CompanyGlobalId = Text(connection, "SELECT global_id FROM sync_entity_identity WHERE entity_type='Company' AND local_id=1;");
                snapshot.StoreGlobalId = Text(connection, "SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' AND local_id=1;");
                snapshot.SchemaVersion = Text(connection, "SELECT value FROM app_meta WHERE key='schema_version';");
                snapshot.IdentityCount = Count(connection, "SELECT COUNT(*) FROM sync_entity_identity WHERE deleted_at IS NULL;");
                snapshot.OutboxTotalCount = Count(connection, "SELECT COUNT(*) FROM sync_outbox;");
                snapshot.PendingOutboxCount = Count(connection, "SELECT COUNT(*) FROM sync_outbox WHERE status='Pending';");
                snapshot.RetryOutboxCount = Count(connection, "SELECT COUNT(*) FROM sync_outbox WHERE status='Retry';");
                snapshot.FailedOutboxCount = Count(connection, "SELECT COUNT(*) FROM sync_outbox WHERE status='Failed';");
                snapshot.InboxCount = Count(connection, "SELECT COUNT(*) FROM sync_inbox;");
                // Capture counts as on when at least one matching trigger exists. In LIKE, the
                // underscore matches any single character, so this is a loose prefix test.
                snapshot.OutboxCaptureEnabled = Count(connection, "SELECT COUNT(*) FROM sqlite_master WHERE type='trigger' AND name LIKE 'sync_identity_%';") > 0;
                // The table is looked up in sqlite_master first. A database without it leaves
                // LastPushAtUtc null and LastError empty instead of failing the query.
                if (Count(connection, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='cloud_day_sync';") > 0)
                {
                    string last = Text(connection, "SELECT MAX(last_success_at) FROM cloud_day_sync;");
                    // With RoundtripKind, a value ending in Z stays UTC and one with an offset is
                    // converted. A value with neither is treated as local time by ToUniversalTime.
                    // An empty MAX result, which happens when there are no rows, fails to parse
                    // and leaves LastPushAtUtc null.
                    if (DateTime.TryParse(last, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime at)) snapshot.LastPushAtUtc = at.ToUniversalTime();
                    // Takes the error of the latest business date that has a non-empty error, so
                    // an older failure still shows when later days recorded none.
                    snapshot.LastError = Text(connection, "SELECT last_error FROM cloud_day_sync WHERE last_error IS NOT NULL AND last_error<>'' ORDER BY business_date DESC LIMIT 1;");
                }
            }
            return snapshot;
        }

        /// <summary>Writes the identity and queue counts to a text file under Exports and returns its path.</summary>
        public string WriteFoundationReport()
        {
            NetworkIdentitySnapshot snapshot = GetSnapshot();
            var text = new StringBuilder();
            // Each public property becomes a Name=value line, so a new snapshot property shows up
            // in the report without other changes. A null LastPushAtUtc prints as an empty value.
            foreach (var property in typeof(NetworkIdentitySnapshot).GetProperties())
                text.AppendLine(property.Name + "=" + property.GetValue(snapshot, null));
            // The file is named by local time to the second, for example
            // network-foundation-20240131-142501.txt.
            string path = Path.Combine(AppPaths.ExportDirectory, "network-foundation-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            return path;
        }

        private static string Text(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // Convert.ToString turns both a null result (no row) and DBNull (NULL column) into
                // an empty string, so callers never get null.
                return Convert.ToString(command.ExecuteScalar()) ?? string.Empty;
            }
        }

        private static long Count(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // Used only with COUNT(*), which always yields exactly one integer row.
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }
    }
}
