/*
 * Checks backdating of an organization mapping on a throwaway database. It seeds an organization,
 * a source connection, one mapping and three NeedsReview inbox rows. It then asks the mapping
 * editor for the earliest date to cover, previews the impact, applies the backdate, and verifies
 * the saved date, the audit entry and that the inbox was left as it was. Finally it expects
 * previews to be refused for the day the mapping already starts on and for a day that would
 * overlap another mapping of the same key, and ends with an SQLite integrity check.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV405SelfTest
    {
        public static void Run()
        {
            var path = Path.Combine(
                Path.GetTempPath(),
                "NorvaFen-Accounting-V405SelfTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            try
            {
                var now = new DateTime(2026, 9, 26, 12, 0, 0, DateTimeKind.Utc);
                var runtime = AccountingRuntimeComposition.Create(Path.Combine(path, "Accounting.db"));
                runtime.Migrations.ApplyPending(now);

                long organizationId;
                long connectionId;
                long mappingId;
                // All seed rows share one transaction, so either the whole fixture is committed or
                // none of it is.
                using (var connection = runtime.Connections.Open())
                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = @"INSERT INTO organizations(
 stable_uid,display_name,default_currency_code,is_active,created_at_utc,updated_at_utc)
VALUES(@uid,'Backdate self-test','UAH',1,@now,@now);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D"));
                        command.Parameters.AddWithValue("@now", now.ToString("o"));
                        organizationId = Convert.ToInt64(command.ExecuteScalar());
                    }
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = @"INSERT INTO integration_connections(
 stable_uid,connection_type,display_name,is_enabled,last_probe_state,
 sync_cursor_outbox_id,source_outbox_max_id,created_at_utc,updated_at_utc)
VALUES(@uid,'NorvaFen','Backdate source',1,'Ready',0,0,@now,@now);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D"));
                        command.Parameters.AddWithValue("@now", now.ToString("o"));
                        connectionId = Convert.ToInt64(command.ExecuteScalar());
                    }
                    // The mapping and every seeded inbox row use this same source organization
                    // key, so all three rows belong to this mapping.
                    const string key = "44A7DD0C-ED2A-8ABE-A6AE-5A1BC9B1C9A3";
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // The mapping starts two days after the earliest organization-error row
                        // below, so that row and the one a day later both fall before its start.
                        command.CommandText = @"INSERT INTO integration_organization_map(
 connection_id,source_organization_key,organization_id,effective_from,is_active,created_at_utc)
VALUES(@connection,@key,@organization,'2026-09-08',1,@now);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@connection", connectionId);
                        command.Parameters.AddWithValue("@key", key);
                        command.Parameters.AddWithValue("@organization", organizationId);
                        command.Parameters.AddWithValue("@now", now.ToString("o"));
                        mappingId = Convert.ToInt64(command.ExecuteScalar());
                    }
                    // The first two rows fail on the missing organization mapping; the third,
                    // dated earliest of all, fails only on classification, so it must not drive
                    // the suggested date.
                    InsertInbox(connection, transaction, connectionId, key,
                        "SALE_POSTED", "Sale", "1", "2026-09-06T10:00:00.0000000", true, now);
                    InsertInbox(connection, transaction, connectionId, key,
                        "CASH_MOVEMENT_POSTED", "CashMovement", "2", "2026-09-07T10:00:00.0000000", true, now);
                    InsertInbox(connection, transaction, connectionId, key,
                        "SALE_POSTED", "Sale", "3", "2026-09-05T10:00:00.0000000", false, now);
                    transaction.Commit();
                }

                // The expected suggestion is the sale row's day, the earliest among the rows with
                // the organization error, not the earlier classification-error row.
                var suggested = runtime.IntegrationMappingEditor.FindEarliestNeedsReviewOrganizationDate(mappingId);
                if (suggested == null || suggested.Value.Date != new DateTime(2026, 9, 6))
                    throw new InvalidOperationException("Historical mapping date suggestion is incorrect.");
                var preview = runtime.IntegrationMappingEditor.PreviewOrganizationMappingBackdate(
                    mappingId,
                    suggested.Value);
                // Both organization-error rows fall on or after the suggested date, so two rows
                // are affected: one SALE_POSTED entry and one CASH_MOVEMENT_POSTED entry.
                if (preview.AffectedNeedsReviewCount != 2 || preview.Impact.Count != 2 ||
                    !preview.Impact.Any(x => x.EventType == "SALE_POSTED" && x.Count == 1) ||
                    !preview.Impact.Any(x => x.EventType == "CASH_MOVEMENT_POSTED" && x.Count == 1))
                    throw new InvalidOperationException("Historical mapping impact preview is incorrect.");
                // Preview must be read-only; the stored effective_from is still the original
                // start.
                if (ReadMappingDate(runtime, mappingId) != "2026-09-08")
                    throw new InvalidOperationException("Preview changed the mapping date.");

                var operation = runtime.IntegrationMappingEditor.BackdateOrganizationMapping(
                    mappingId,
                    suggested.Value,
                    "Self-test historical NorvaFen packets",
                    null,
                    now.AddSeconds(1));
                // The backdate must report the same two rows as the preview and store the
                // suggested day as the new effective_from text.
                if (operation.AffectedNeedsReviewCount != 2 ||
                    ReadMappingDate(runtime, mappingId) != "2026-09-06")
                    throw new InvalidOperationException("Organization mapping backdate was not saved.");
                using (var connection = runtime.Connections.Open())
                using (var command = connection.CreateCommand())
                {
                    // The doubled quotes in the verbatim string become plain quotes, so the LIKE
                    // matches a details_json containing "affectedNeedsReview":2, and exactly one
                    // such audit row must exist for this mapping.
                    command.CommandText = @"SELECT COUNT(*) FROM accounting_audit_log
WHERE action_code='INTEGRATION_ORG_MAP_BACKDATE'
  AND entity_type='IntegrationOrganizationMap'
  AND entity_id=@id
  AND details_json LIKE '%""affectedNeedsReview"":2%';";
                    command.Parameters.AddWithValue("@id", mappingId.ToString());
                    if (Convert.ToInt64(command.ExecuteScalar()) != 1)
                        throw new InvalidOperationException("Organization mapping backdate audit is missing.");
                    // Parameters are cleared because this statement takes none; all three seeded
                    // rows must still be NeedsReview after the backdate.
                    command.CommandText = "SELECT COUNT(*) FROM integration_inbox WHERE state='NeedsReview';";
                    command.Parameters.Clear();
                    if (Convert.ToInt64(command.ExecuteScalar()) != 3)
                        throw new InvalidOperationException("Backdate must not requeue or apply inbox events automatically.");
                }

                // The mapping now already starts on this day, so a preview to it must be refused
                // with InvalidOperationException.
                ExpectFailure(() =>
                    runtime.IntegrationMappingEditor.PreviewOrganizationMappingBackdate(
                        mappingId,
                        new DateTime(2026, 9, 6)));
                using (var connection = runtime.Connections.Open())
                using (var command = connection.CreateCommand())
                {
                    // A second mapping for the same key and organization ends on the day the next
                    // preview targets, so backdating to that day would overlap it.
                    command.CommandText = @"INSERT INTO integration_organization_map(
 connection_id,source_organization_key,organization_id,effective_from,effective_to,is_active,created_at_utc)
VALUES(@connection,@key,@organization,'2026-09-01','2026-09-05',1,@now);";
                    command.Parameters.AddWithValue("@connection", connectionId);
                    command.Parameters.AddWithValue("@key", "44A7DD0C-ED2A-8ABE-A6AE-5A1BC9B1C9A3");
                    command.Parameters.AddWithValue("@organization", organizationId);
                    command.Parameters.AddWithValue("@now", now.ToString("o"));
                    command.ExecuteNonQuery();
                }
                ExpectFailure(() =>
                    runtime.IntegrationMappingEditor.PreviewOrganizationMappingBackdate(
                        mappingId,
                        new DateTime(2026, 9, 5)));
                // The refused preview must leave the backdated start unchanged.
                if (ReadMappingDate(runtime, mappingId) != "2026-09-06")
                    throw new InvalidOperationException("Overlap failure changed the mapping date.");
                using (var connection = runtime.Connections.Open())
                using (var command = connection.CreateCommand())
                {
                    // integrity_check returns the single text "ok" for a sound database, so any
                    // other first value fails the test.
                    command.CommandText = "PRAGMA integrity_check;";
                    if (!string.Equals(Convert.ToString(command.ExecuteScalar()), "ok",
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Backdate self-test database integrity failed.");
                }
            }
            finally
            {
                // Clearing the connection pools releases the database file so the temporary folder
                // can be deleted; cleanup failures are swallowed.
                try { SqliteConnection.ClearAllPools(); } catch { }
                try { Directory.Delete(path, recursive: true); } catch { }
            }
        }

        /// <summary>
        /// Inserts one NeedsReview inbox row inside the caller's transaction; organizationError
        /// picks which last_error text is stored, and the rows otherwise differ only by type,
        /// entity and local time.
        /// </summary>
        private static void InsertInbox(
            SqliteConnection connection,
            SqliteTransaction tx,
            long connectionId,
            string organizationKey,
            string eventType,
            string entityType,
            string entityId,
            string localTime,
            bool organizationError,
            DateTime now)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"INSERT INTO integration_inbox(
 connection_id,event_id,event_type,schema_version,source_installation_id,
 source_entity_type,source_entity_id,source_entity_version,organization_external_key,
 occurred_at_utc,document_local_time,payload_json,payload_sha256,state,received_at_utc,last_error)
VALUES(@connection,@event,@type,1,@installation,@entityType,@entityId,1,@organization,
 @occurred,@local,'{}',@sha,'NeedsReview',@now,@error);";
                command.Parameters.AddWithValue("@connection", connectionId);
                command.Parameters.AddWithValue("@event", Guid.NewGuid().ToString("D"));
                command.Parameters.AddWithValue("@type", eventType);
                command.Parameters.AddWithValue("@installation", Guid.NewGuid().ToString("D"));
                command.Parameters.AddWithValue("@entityType", entityType);
                command.Parameters.AddWithValue("@entityId", entityId);
                command.Parameters.AddWithValue("@organization", organizationKey);
                command.Parameters.AddWithValue("@occurred", now.ToString("o"));
                // localTime is stored exactly as given, already in the seven-digit fractional text
                // format.
                command.Parameters.AddWithValue("@local", localTime);
                // The hash is 64 copies of the entity id's first character, a 64-character value
                // that differs for each seeded entity; an empty entityId would throw here.
                command.Parameters.AddWithValue("@sha", new string(entityId[0], 64));
                command.Parameters.AddWithValue("@now", now.ToString("o"));
                command.Parameters.AddWithValue(
                    "@error",
                    organizationError
                        ? "No active Accounting organization mapping for NorvaFen key '" + organizationKey + "'."
                        : "Manual CashMovement requires explicit accounting classification before posting.");
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns effective_from as stored text, so callers compare against date strings rather
        /// than DateTime values.
        /// </summary>
        private static string ReadMappingDate(AccountingRuntimeComposition runtime, long mappingId)
        {
            using (var connection = runtime.Connections.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT effective_from FROM integration_organization_map WHERE id=@id;";
                command.Parameters.AddWithValue("@id", mappingId);
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Passes only when the action throws InvalidOperationException; the sentinel message marks
        /// the case where nothing was thrown and is rethrown, and any other exception type
        /// propagates and fails the test.
        /// </summary>
        private static void ExpectFailure(Action action)
        {
            try
            {
                action();
                throw new InvalidOperationException("Expected mapping backdate failure was not raised.");
            }
            catch (InvalidOperationException exception)
            {
                if (exception.Message == "Expected mapping backdate failure was not raised.")
                    throw;
            }
        }
    }
}
