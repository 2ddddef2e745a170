/*
 * Keeps a durable SQLite inbox of incoming integration events and moves each row through a small
 * state machine. A row starts as Received, goes to Processing, then ends as Applied, Rejected or
 * NeedsReview, and NeedsReview can be requeued to Received. Receive checks the payload hash, turns
 * away EventId and source entity/version collisions, and inserts a new Received row, all in one
 * transaction. Each later transition is an UPDATE guarded by the expected current state, so a row
 * count other than one means the row was missing or not in that state. Collisions, terminal
 * transitions and requeues also append a row to integration_failures in the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Each public method opens its own connection from the factory and disposes it before
    /// returning, so no connection or transaction is held between calls.
    /// </summary>
    public sealed class SqliteIntegrationInboxRepository
    {
        private readonly IAccountingConnectionFactory _connections;

        public SqliteIntegrationInboxRepository(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        /// <summary>
        /// Returns Inserted=true with the new row id, or Inserted=false and DuplicateSameEvent=true
        /// for an exact replay. Any collision throws after logging a failure against the existing
        /// row. The lookups and the insert run in the same transaction opened by BeginImmediate.
        /// </summary>
        public IntegrationReceiveResult Receive(long connectionId, IntegrationEventEnvelope envelope, DateTime utcNow)
        {
            // Zero or negative ids are rejected before any database work.
            if (connectionId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(connectionId));
            }

            // This runs before a connection is opened, so anything it raises leaves no inbox row
            // and no failure record behind.
            IntegrationEventHashPolicy.DemandExactPayloadIntegrity(envelope);

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // The lookup is scoped to connectionId, so the same EventId under another
                // connection is treated as a new event here.
                IntegrationInboxSnapshot existingByEvent = FindByEventId(connection, tx, connectionId, envelope.EventId);
                if (existingByEvent != null)
                {
                    // Identity covers the normalized envelope fields and the payload SHA only. The
                    // payload text, OccurredAtUtc and the organization key are not compared, so a
                    // replay that differs only in those counts as an exact duplicate.
                    if (SameDurableIdentity(existingByEvent, envelope))
                    {
                        // Nothing was written. The commit only ends the transaction before the
                        // stored row's id and state are returned.
                        tx.Commit();
                        return new IntegrationReceiveResult
                        {
                            InboxId = existingByEvent.Id,
                            Inserted = false,
                            DuplicateSameEvent = true,
                            State = existingByEvent.State,
                            Message = "Exact duplicate integration event ignored idempotently."
                        };
                    }

                    // The failure row is committed before the throw. Throwing first would dispose
                    // the uncommitted transaction and roll the record back; this way the collision
                    // stays logged and the existing inbox row is untouched.
                    RecordFailure(connection, tx, existingByEvent.Id, "EVENT_ID_COLLISION", "Same EventId arrived with different source identity/version/payload SHA.", utcNow);
                    tx.Commit();
                    throw new InvalidOperationException("Integration EventId collision detected. Existing event was not modified.");
                }

                // This is reached only for a new EventId. A match means a different EventId claims
                // an entity version that was already received, for example entity type "Invoice",
                // id "7", version 3 arriving under a second EventId.
                IntegrationInboxSnapshot existingVersion = FindByEntityVersion(
                    connection,
                    tx,
                    connectionId,
                    envelope.SourceEntityType,
                    envelope.SourceEntityId,
                    envelope.SourceEntityVersion);
                if (existingVersion != null)
                {
                    // Same order as the EventId collision: log against the earlier row, commit,
                    // then throw.
                    RecordFailure(connection, tx, existingVersion.Id, "SOURCE_VERSION_COLLISION", "Same source entity/version arrived with a different EventId.", utcNow);
                    tx.Commit();
                    throw new InvalidOperationException("Integration source entity/version collision detected.");
                }

                long id;
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Values are normalized so later lookups match them: GUIDs as upper-case "D"
                    // strings, trimmed text, a lower-case SHA and round-trip "o" UTC timestamps.
                    // The state literal starts the lifecycle. last_insert_rowid() in the same
                    // command returns the new id.
                    command.CommandText = @"INSERT INTO integration_inbox(
connection_id,event_id,event_type,schema_version,source_system,
source_installation_id,source_entity_type,source_entity_id,source_entity_version,
organization_external_key,occurred_at_utc,document_local_time,
payload_json,payload_sha256,state,received_at_utc)
VALUES(
@connection,@event,@eventType,@schema,@sourceSystem,
@installation,@entityType,@entityId,@entityVersion,
@organization,@occurred,@documentLocal,@payload,@sha,'Received',
@received);
SELECT last_insert_rowid();";
                    command.Parameters.AddWithValue("@connection", connectionId);
                    // FindByEventId and GetSourceLinkedDocumentState format GUIDs the same way. A
                    // different case or format here would make those lookups miss this row.
                    command.Parameters.AddWithValue("@event", envelope.EventId.ToString("D").ToUpperInvariant());
                    command.Parameters.AddWithValue("@eventType", envelope.EventType.Trim());
                    command.Parameters.AddWithValue("@schema", envelope.SchemaVersion);
                    // A null source system defaults to "NorvaFen". SameDurableIdentity applies the
                    // same default, so a replay with a null source system still counts as an exact
                    // duplicate.
                    command.Parameters.AddWithValue("@sourceSystem", (envelope.SourceSystem ?? "NorvaFen").Trim());
                    // The installation GUID uses the same upper-case "D" form that
                    // GetSourceLinkedDocumentState sends when it matches links.
                    command.Parameters.AddWithValue("@installation", envelope.SourceInstallationId.ToString("D").ToUpperInvariant());
                    command.Parameters.AddWithValue("@entityType", envelope.SourceEntityType.Trim());
                    command.Parameters.AddWithValue("@entityId", envelope.SourceEntityId.Trim());
                    command.Parameters.AddWithValue("@entityVersion", envelope.SourceEntityVersion);
                    // A blank or whitespace-only key is stored as NULL, which Get reads back as
                    // null.
                    command.Parameters.AddWithValue("@organization", string.IsNullOrWhiteSpace(envelope.OrganizationExternalKey) ? (object)DBNull.Value : envelope.OrganizationExternalKey.Trim());
                    // ToUniversalTime converts a Local or Unspecified value from local time and
                    // leaves a Utc value unchanged.
                    command.Parameters.AddWithValue("@occurred", envelope.OccurredAtUtc.ToUniversalTime().ToString("o"));
                    // The local time is stored as wall-clock text with milliseconds and no offset.
                    // NormalizeLocal throws for a Utc-kind value, which abandons the whole receive
                    // with nothing inserted.
                    command.Parameters.AddWithValue("@documentLocal", envelope.DocumentLocalTime.HasValue ? (object)NormalizeLocal(envelope.DocumentLocalTime.Value) : DBNull.Value);
                    command.Parameters.AddWithValue("@payload", envelope.PayloadJson);
                    // The SHA is stored lower-cased; SameDurableIdentity compares it ignoring
                    // case, so an upper-case replay still matches.
                    command.Parameters.AddWithValue("@sha", envelope.PayloadSha256.Trim().ToLowerInvariant());
                    command.Parameters.AddWithValue("@received", utcNow.ToUniversalTime().ToString("o"));
                    // last_insert_rowid() comes back as a boxed integer, and Convert turns it into
                    // the long row id.
                    id = Convert.ToInt64(command.ExecuteScalar());
                }

                // The commit happens before the result is built, so a returned Inserted=true
                // always refers to a persisted row.
                tx.Commit();
                return new IntegrationReceiveResult
                {
                    InboxId = id,
                    Inserted = true,
                    DuplicateSameEvent = false,
                    State = "Received",
                    Message = "Integration event stored durably."
                };
            }
        }

        /// <summary>
        /// This read uses no transaction and returns null when no row has that id.
        /// </summary>
        public IntegrationInboxSnapshot Get(long inboxId)
        {
            using (SqliteConnection connection = _connections.Open())
            {
                return Get(connection, null, inboxId);
            }
        }

        /// <summary>
        /// Claims a Received row for processing. The state guard lets only one caller win, and the
        /// snapshot is read in the same transaction, so it already shows Processing.
        /// </summary>
        public IntegrationInboxSnapshot BeginProcessing(long inboxId)
        {
            if (inboxId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(inboxId));
            }

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"UPDATE integration_inbox
SET state='Processing',
    last_error=NULL
WHERE id=@id
  AND state='Received';";
                    command.Parameters.AddWithValue("@id", inboxId);
                    // Zero rows means the id is missing or the row is no longer Received. The
                    // exception disposes the transaction uncommitted, so nothing changes.
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException("IntegrationInbox Received -> Processing compare-and-set failed.");
                    }
                }

                IntegrationInboxSnapshot result = Get(connection, tx, inboxId);
                tx.Commit();
                return result;
            }
        }

        /// <summary>
        /// There is no id range check here. A non-positive id simply finds no row and throws
        /// not-found.
        /// </summary>
        public void MarkApplied(long inboxId, DateTime utcNow)
        {
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                IntegrationInboxSnapshot row = Get(connection, tx, inboxId)
                    ?? throw new InvalidOperationException("IntegrationInbox row not found.");

                // No link (null) or any status other than Posted or Reversed blocks the
                // transition. Two or more linked documents throw inside the helper.
                string documentState = GetSourceLinkedDocumentState(connection, tx, row);
                if (documentState != "Posted" && documentState != "Reversed")
                {
                    throw new InvalidOperationException("Integration event cannot become Applied without a durable Posted/Reversed source-linked accounting document.");
                }

                // The document check and this guarded update share one transaction, so the state
                // that was checked is the one the row is marked Applied against.
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"UPDATE integration_inbox
SET state='Applied',
    applied_at_utc=@now,
    last_error=NULL
WHERE id=@id
  AND state='Processing';";
                    command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    command.Parameters.AddWithValue("@id", inboxId);
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException("IntegrationInbox Processing -> Applied compare-and-set failed.");
                    }
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Permitted from Received or Processing; see MarkTerminal.
        /// </summary>
        public void MarkRejected(long inboxId, string error, DateTime utcNow)
        {
            MarkTerminal(inboxId, "Rejected", error, utcNow);
        }

        /// <summary>
        /// Same transition rules as MarkRejected, with a different target state and failure code.
        /// </summary>
        public void MarkNeedsReview(long inboxId, string error, DateTime utcNow)
        {
            MarkTerminal(inboxId, "NeedsReview", error, utcNow);
        }

        /// <summary>
        /// Moves a NeedsReview row back to Received and clears last_error. The operator's reason is
        /// kept in integration_failures under REQUEUED, so the review history survives the reset.
        /// </summary>
        public void RequeueNeedsReview(long inboxId, string reason, DateTime utcNow)
        {
            if (inboxId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(inboxId));
            }

            // This check runs before any connection is opened, so a missing reason never touches
            // the row.
            if (string.IsNullOrWhiteSpace(reason))
            {
                throw new InvalidOperationException("Integration requeue reason is required.");
            }

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"UPDATE integration_inbox
SET state='Received',
    last_error=NULL
WHERE id=@id
  AND state='NeedsReview';";
                    command.Parameters.AddWithValue("@id", inboxId);
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException("IntegrationInbox NeedsReview -> Received compare-and-set failed.");
                    }
                }

                // The log row is written only after the guarded update succeeded, so a failed
                // requeue leaves no REQUEUED entry.
                RecordFailure(connection, tx, inboxId, "REQUEUED", "Operator/system requeued after review: " + Sanitize(reason), utcNow);
                tx.Commit();
            }
        }

        /// <summary>
        /// Resolves every Processing row of one connection from its linked accounting document. No
        /// link returns it to Received, a Posted or Reversed document marks it Applied, and any
        /// other status sends it to NeedsReview. Everything runs in one transaction, so a failure
        /// on any row rolls back all of them. On success ProcessingRows equals ReturnedToReceived +
        /// MarkedApplied + MarkedNeedsReview.
        /// </summary>
        public IntegrationRecoveryReport RecoverInterruptedProcessing(long connectionId, DateTime utcNow)
        {
            if (connectionId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(connectionId));
            }

            var report = new IntegrationRecoveryReport { ConnectionId = connectionId };

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // The ids are collected and the reader closed before any update is issued on the
                // same connection.
                List<long> rows = new List<long>();
                using (SqliteCommand select = connection.CreateCommand())
                {
                    select.Transaction = tx;
                    select.CommandText = @"SELECT id
FROM integration_inbox
WHERE connection_id=@connection
  AND state='Processing'
ORDER BY id;";
                    select.Parameters.AddWithValue("@connection", connectionId);
                    using (SqliteDataReader reader = select.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(reader.GetInt64(0));
                        }
                    }
                }

                report.ProcessingRows = rows.Count;

                foreach (long id in rows)
                {
                    IntegrationInboxSnapshot row = Get(connection, tx, id);
                    string documentState = GetSourceLinkedDocumentState(connection, tx, row);

                    // No link means the event left no accounting effect, so it can be claimed
                    // again through BeginProcessing.
                    if (documentState == null)
                    {
                        UpdateRecoveryState(connection, tx, id, "Received", "Interrupted before durable source-linked accounting effect; returned to Received.");
                        report.ReturnedToReceived++;
                        continue;
                    }

                    // This repeats MarkApplied's update inline, because the surrounding
                    // transaction is already open here.
                    if (documentState == "Posted" || documentState == "Reversed")
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"UPDATE integration_inbox
SET state='Applied',
    applied_at_utc=@now,
    last_error=NULL
WHERE id=@id
  AND state='Processing';";
                            command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                            command.Parameters.AddWithValue("@id", id);
                            if (command.ExecuteNonQuery() != 1)
                            {
                                throw new InvalidOperationException("Interrupted Processing -> Applied recovery CAS failed.");
                            }
                        }

                        report.MarkedApplied++;
                        continue;
                    }

                    // Any other status, whatever its value, is quoted into last_error so a
                    // reviewer sees why the row was parked.
                    UpdateRecoveryState(connection, tx, id, "NeedsReview", "Source link exists but accounting document state is '" + documentState + "'. Automatic replay is unsafe.");
                    report.MarkedNeedsReview++;
                }

                tx.Commit();
            }

            // The message is set only after a successful commit; a throw leaves the report
            // unreturned.
            report.Message = "Integration startup recovery completed without network calls.";
            return report;
        }

        /// <summary>
        /// Rows already in Applied, Rejected or NeedsReview cannot be moved again here. The guard
        /// makes the update touch zero rows, and the call throws.
        /// </summary>
        private void MarkTerminal(long inboxId, string state, string error, DateTime utcNow)
        {
            if (string.IsNullOrWhiteSpace(error))
            {
                throw new InvalidOperationException("Integration error/review reason is required.");
            }

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // last_error holds the sanitized reason on the row itself, while RecordFailure
                    // keeps a separate history entry.
                    command.CommandText = @"UPDATE integration_inbox
SET state=@state,
    last_error=@error
WHERE id=@id
  AND state IN ('Received','Processing');";
                    command.Parameters.AddWithValue("@state", state);
                    command.Parameters.AddWithValue("@error", Sanitize(error));
                    command.Parameters.AddWithValue("@id", inboxId);
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException("IntegrationInbox terminal transition compare-and-set failed.");
                    }
                }

                // The raw error is passed here, and RecordFailure sanitizes it itself.
                RecordFailure(connection, tx, inboxId, state == "Rejected" ? "REJECTED" : "NEEDS_REVIEW", error, utcNow);
                tx.Commit();
            }
        }

        /// <summary>
        /// Shared by the recovery branches. Its guard on Processing means a row another caller has
        /// already moved makes the whole recovery throw and roll back.
        /// </summary>
        private static void UpdateRecoveryState(
            SqliteConnection connection,
            SqliteTransaction tx,
            long id,
            string state,
            string message)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"UPDATE integration_inbox
SET state=@state,
    last_error=@message
WHERE id=@id
  AND state='Processing';";
                command.Parameters.AddWithValue("@state", state);
                command.Parameters.AddWithValue("@message", Sanitize(message));
                command.Parameters.AddWithValue("@id", id);
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException("Integration recovery compare-and-set failed.");
                }
            }
        }

        /// <summary>
        /// Returns the status of the single accounting document linked to the row's source system,
        /// installation and event, or null when none is linked. LIMIT 2 is enough to tell one link
        /// from several without reading them all.
        /// </summary>
        private static string GetSourceLinkedDocumentState(
            SqliteConnection connection,
            SqliteTransaction tx,
            IntegrationInboxSnapshot row)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT d.status
FROM source_document_links s
JOIN accounting_documents d
  ON d.id=s.accounting_document_id
WHERE s.source_system=@system
  AND s.source_installation_id=@installation
  AND s.source_event_id=@event
LIMIT 2;";
                // row.SourceSystem is the trimmed, defaulted value stored at receive time. The
                // link table must hold that same text and the same upper-case GUID format to
                // match.
                command.Parameters.AddWithValue("@system", row.SourceSystem);
                command.Parameters.AddWithValue("@installation", row.SourceInstallationId.ToString("D").ToUpperInvariant());
                command.Parameters.AddWithValue("@event", row.EventId.ToString("D").ToUpperInvariant());

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    string first = reader.GetString(0);
                    if (reader.Read())
                    {
                        throw new InvalidOperationException("Multiple source-linked accounting documents detected for one event.");
                    }

                    return first;
                }
            }
        }

        /// <summary>
        /// Looks up only the id, then loads the full snapshot through Get inside the same
        /// transaction.
        /// </summary>
        private static IntegrationInboxSnapshot FindByEventId(
            SqliteConnection connection,
            SqliteTransaction tx,
            long connectionId,
            Guid eventId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT id
FROM integration_inbox
WHERE connection_id=@connection
  AND event_id=@event
LIMIT 1;";
                command.Parameters.AddWithValue("@connection", connectionId);
                command.Parameters.AddWithValue("@event", eventId.ToString("D").ToUpperInvariant());
                object value = command.ExecuteScalar();
                return value == null ? null : Get(connection, tx, Convert.ToInt64(value));
            }
        }

        /// <summary>
        /// The entity fields are trimmed the same way Receive stores them, so padded input still
        /// matches.
        /// </summary>
        private static IntegrationInboxSnapshot FindByEntityVersion(
            SqliteConnection connection,
            SqliteTransaction tx,
            long connectionId,
            string entityType,
            string entityId,
            int entityVersion)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT id
FROM integration_inbox
WHERE connection_id=@connection
  AND source_entity_type=@type
  AND source_entity_id=@entity
  AND source_entity_version=@version
LIMIT 1;";
                command.Parameters.AddWithValue("@connection", connectionId);
                command.Parameters.AddWithValue("@type", entityType.Trim());
                command.Parameters.AddWithValue("@entity", entityId.Trim());
                command.Parameters.AddWithValue("@version", entityVersion);
                object value = command.ExecuteScalar();
                return value == null ? null : Get(connection, tx, Convert.ToInt64(value));
            }
        }

        /// <summary>
        /// Column positions follow the SELECT list, so reordering it breaks every reader index
        /// below. Only the columns that can be NULL are checked with IsDBNull. Timestamps are
        /// parsed with RoundtripKind and then converted to UTC.
        /// </summary>
        private static IntegrationInboxSnapshot Get(SqliteConnection connection, SqliteTransaction tx, long id)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT
id,connection_id,event_id,event_type,schema_version,source_system,
source_installation_id,source_entity_type,source_entity_id,source_entity_version,
organization_external_key,occurred_at_utc,document_local_time,
payload_json,payload_sha256,state,received_at_utc,applied_at_utc,last_error
FROM integration_inbox
WHERE id=@id
LIMIT 1;";
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    return new IntegrationInboxSnapshot
                    {
                        Id = reader.GetInt64(0),
                        ConnectionId = reader.GetInt64(1),
                        EventId = Guid.Parse(reader.GetString(2)),
                        EventType = reader.GetString(3),
                        SchemaVersion = reader.GetInt32(4),
                        SourceSystem = reader.GetString(5),
                        SourceInstallationId = Guid.Parse(reader.GetString(6)),
                        SourceEntityType = reader.GetString(7),
                        SourceEntityId = reader.GetString(8),
                        SourceEntityVersion = reader.GetInt32(9),
                        OrganizationExternalKey = reader.IsDBNull(10) ? null : reader.GetString(10),
                        OccurredAtUtc = DateTime.Parse(reader.GetString(11), null, DateTimeStyles.RoundtripKind).ToUniversalTime(),
                        DocumentLocalTime = reader.IsDBNull(12) ? (DateTime?)null : ParseLocal(reader.GetString(12)),
                        PayloadJson = reader.GetString(13),
                        PayloadSha256 = reader.GetString(14),
                        State = reader.GetString(15),
                        ReceivedAtUtc = DateTime.Parse(reader.GetString(16), null, DateTimeStyles.RoundtripKind).ToUniversalTime(),
                        AppliedAtUtc = reader.IsDBNull(17) ? (DateTime?)null : DateTime.Parse(reader.GetString(17), null, DateTimeStyles.RoundtripKind).ToUniversalTime(),
                        LastError = reader.IsDBNull(18) ? null : reader.GetString(18)
                    };
                }
            }
        }

        /// <summary>
        /// All strings compare ordinally after trimming the incoming side, and the null source
        /// system gets the same default used at insert.
        /// </summary>
        private static bool SameDurableIdentity(IntegrationInboxSnapshot existing, IntegrationEventEnvelope incoming)
        {
            return existing.EventId == incoming.EventId
                && string.Equals(existing.EventType, incoming.EventType.Trim(), StringComparison.Ordinal)
                && existing.SchemaVersion == incoming.SchemaVersion
                && string.Equals(existing.SourceSystem, (incoming.SourceSystem ?? "NorvaFen").Trim(), StringComparison.Ordinal)
                && existing.SourceInstallationId == incoming.SourceInstallationId
                && string.Equals(existing.SourceEntityType, incoming.SourceEntityType.Trim(), StringComparison.Ordinal)
                && string.Equals(existing.SourceEntityId, incoming.SourceEntityId.Trim(), StringComparison.Ordinal)
                && existing.SourceEntityVersion == incoming.SourceEntityVersion
                && SameLocalTime(existing.DocumentLocalTime, incoming.DocumentLocalTime)
                && string.Equals(existing.PayloadSha256, incoming.PayloadSha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Append-only log entry. It joins the caller's transaction, so it commits or rolls back
        /// with the state change it describes.
        /// </summary>
        private static void RecordFailure(
            SqliteConnection connection,
            SqliteTransaction tx,
            long inboxId,
            string code,
            string message,
            DateTime utcNow)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"INSERT INTO integration_failures(
integration_inbox_id,error_code,error_message,created_at_utc)
VALUES(@inbox,@code,@message,@now);";
                command.Parameters.AddWithValue("@inbox", inboxId);
                command.Parameters.AddWithValue("@code", code);
                command.Parameters.AddWithValue("@message", Sanitize(message));
                command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Both null counts as equal; exactly one null does not.
        /// </summary>
        private static bool SameLocalTime(DateTime? existing, DateTime? incoming)
        {
            if (existing == null && incoming == null)
            {
                return true;
            }

            if (existing == null || incoming == null)
            {
                return false;
            }

            // Compared at the millisecond precision the row stores, so a replay with sub-millisecond
            // ticks matches its stored row. The Kind is ignored, so a Local value and a stored
            // Unspecified value at the same wall time are equal.
            return existing.Value.Ticks / TimeSpan.TicksPerMillisecond
                == incoming.Value.Ticks / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Local and Unspecified values are accepted, and their Kind is dropped. The "fff" format
        /// truncates sub-millisecond ticks, so 12:00:00.1239 is stored as 12:00:00.123.
        /// </summary>
        private static string NormalizeLocal(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
            {
                throw new InvalidOperationException("Integration document local time cannot be UTC.");
            }

            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Requires exactly the format NormalizeLocal writes, so any other text in the column makes
        /// Get throw.
        /// </summary>
        private static DateTime ParseLocal(string value)
        {
            return DateTime.SpecifyKind(DateTime.ParseExact(value, "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Null becomes empty. CR and LF become spaces so the message stays on one line, then the
        /// text is trimmed and cut to 1000 characters; for example a 1500-character message keeps
        /// its first 1000.
        /// </summary>
        private static string Sanitize(string value)
        {
            string sanitized = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return sanitized.Length <= 1000 ? sanitized : sanitized.Substring(0, 1000);
        }
    }
}
