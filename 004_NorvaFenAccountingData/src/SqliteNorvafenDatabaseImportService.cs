/*
 * Moves accounting events from a NorvaFen store database into the accounting inbox. It also
 * processes received inbox rows and sends NeedsReview rows back for another pass. A registered
 * connection selects one of three transports: a local SQLite file opened read-only, a remote
 * gateway, or an internet relay. On every path the source identity is checked and outbox rows
 * after the stored cursor are read. Each row becomes an IntegrationEventEnvelope, either taken
 * from a native accounting-event row or rebuilt from the document tables, and is passed to the
 * inbox. The cursor is saved only if it still equals the value loaded at the start; otherwise the
 * failure is recorded on the connection row and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Instance methods share one connection factory and the repositories built from it in the
    /// constructor. The static ReadSourceBatch and ReadSourceCounterparties read only the NorvaFen
    /// file and never touch the accounting database, so they need no registration row.
    /// </summary>
    public sealed class SqliteNorvafenDatabaseImportService
    {
        private readonly IAccountingConnectionFactory _connections;
        private readonly SqliteIntegrationInboxRepository _inbox;
        private readonly SqliteNorvafenAccountingEventCoordinator _coordinator;
        private readonly SqliteAccountingReviewCenterService _review;
        /// <summary>
        /// Used only by the instance paths. The static readers create their own probe service
        /// because they have no instance.
        /// </summary>
        private readonly NorvafenDatabaseProbeService _probe = new NorvafenDatabaseProbeService();
        private readonly NorvafenRemoteGatewayClient _remote = new NorvafenRemoteGatewayClient();
        private readonly NorvafenAccountingInternetRelayClient _internet = new NorvafenAccountingInternetRelayClient();

        /// <summary>
        /// Both arguments are required. The inbox, the event coordinator and the review service are
        /// all built on the same connection factory, so every write in this class goes to one
        /// accounting database.
        /// </summary>
        public SqliteNorvafenDatabaseImportService(
            IAccountingConnectionFactory connections, IPostingRuleHandlerRegistry handlers)
        {
            _connections = connections ?? throw new ArgumentNullException("connections");
            _inbox = new SqliteIntegrationInboxRepository(connections);
            _coordinator = new SqliteNorvafenAccountingEventCoordinator(
                connections, handlers ?? throw new ArgumentNullException("handlers"));
            _review = new SqliteAccountingReviewCenterService(connections);
        }

        /// <summary>
        /// Reads at most batchSize outbox rows with an id greater than cursor and returns them as
        /// envelopes, writing nothing anywhere. CursorAfter starts equal to cursor, so an empty
        /// read leaves it unchanged. For example, cursor 100, batchSize 3 and rows 101, 102 and 105
        /// give ReadCount 3 and CursorAfter 105.
        /// </summary>
        public static NorvafenSourceBatch ReadSourceBatch(string databasePath, long cursor, int batchSize)
        {
            if (cursor < 0) throw new InvalidOperationException("Курсор джерела не може бути від’ємним.");
            // This 1–5000 bound is the same one ImportNextBatch enforces.
            if (batchSize < 1 || batchSize > 5000)
                throw new InvalidOperationException("Розмір пакета NorvaFen має бути від 1 до 5000 подій.");
            NorvafenDatabaseProbeResult probe = new NorvafenDatabaseProbeService().Probe(databasePath);
            if (!probe.IsReady) throw new InvalidOperationException(probe.Message ?? "База NorvaFen не пройшла перевірку.");
            NorvafenSourceBatch result = new NorvafenSourceBatch
            {
                ProtocolVersion = "1",
                SourceInstallationId = probe.SourceInstallationId,
                StoreGlobalId = probe.StoreGlobalId,
                CursorBefore = cursor, CursorAfter = cursor,
                SourceOutboxMaxId = probe.OutboxMaxId
            };
            // The probe and this read use separate opens of the file. DemandSourceIdentity
            // therefore checks the store and installation ids again on the connection that
            // actually reads the rows, so a file swapped after probing is rejected.
            using (SqliteConnection source = NorvafenDatabaseProbeService.OpenReadOnly(probe.DatabasePath))
            {
                DemandSourceIdentity(source, probe.SourceInstallationId, probe.StoreGlobalId);
                foreach (SourceOutboxRow row in ReadOutboxBatch(source, cursor, batchSize))
                {
                    result.ReadCount++;
                    // The cursor moves past skipped rows as well. A row that cannot become an
                    // envelope is therefore not offered again on the next call.
                    result.CursorAfter = row.OutboxId;
                    IntegrationEventEnvelope envelope;
                    string skipReason;
                    if (!TryBuildEnvelope(source, probe.SourceInstallationId, probe.StoreGlobalId, row,
                        out envelope, out skipReason))
                    {
                        result.SkippedCount++;
                        // Only the first ten non-blank skip reasons are kept; later ones are
                        // counted in SkippedCount but dropped.
                        if (!String.IsNullOrWhiteSpace(skipReason) && result.Warnings.Count < 10) result.Warnings.Add(skipReason);
                        continue;
                    }
                    result.Events.Add(envelope);
                }
            }
            // The outbox can grow between the probe and the read. Taking the maximum keeps
            // SourceOutboxMaxId from ending up below the cursor that was actually reached.
            result.SourceOutboxMaxId = Math.Max(result.SourceOutboxMaxId, result.CursorAfter);
            // The end counts as reached when the read came back short or the cursor caught up with
            // the known maximum. For example, batchSize 3 with only 2 rows read gives true.
            // Reading 3 rows to CursorAfter 105 with max 110 gives false.
            result.ReachedEnd = result.ReadCount < batchSize || result.CursorAfter >= result.SourceOutboxMaxId;
            return result;
        }

        /// <summary>
        /// Lists suppliers and customers from the source as one list. A deleted customer is always
        /// reported inactive whatever its is_active value. Sorting by column position orders rows
        /// by type, then name, then id.
        /// </summary>
        public static IList<NorvafenSourceCounterpartyRow> ReadSourceCounterparties(string databasePath)
        {
            NorvafenDatabaseProbeResult probe = new NorvafenDatabaseProbeService().Probe(databasePath);
            if (!probe.IsReady) throw new InvalidOperationException(probe.Message ?? "База NorvaFen не пройшла перевірку.");
            List<NorvafenSourceCounterpartyRow> result = new List<NorvafenSourceCounterpartyRow>();
            using (SqliteConnection source = NorvafenDatabaseProbeService.OpenReadOnly(probe.DatabasePath))
            using (SqliteCommand command = source.CreateCommand())
            {
                DemandSourceIdentity(source, probe.SourceInstallationId, probe.StoreGlobalId);
                command.CommandText =
                    @"SELECT 'Supplier',id,name,tax_id,is_active FROM suppliers
UNION ALL
SELECT 'Customer',id,name,NULL,CASE WHEN is_deleted=0 THEN is_active ELSE 0 END FROM customers
ORDER BY 1,3,2;";
                // Customers have no tax id column in this query, so TaxId is always null for them.
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read()) result.Add(new NorvafenSourceCounterpartyRow
                {
                    SourceEntityType = reader.GetString(0), SourceEntityId = reader.GetInt64(1),
                    DisplayName = reader.GetString(2), TaxId = Text(reader, 3), IsActive = reader.GetInt32(4) != 0
                });
            }
            return result;
        }

        /// <summary>
        /// Imports one batch for a registered connection. Internet relay and remote gateway
        /// connections are handed off before any local file work. The relay path ignores batchSize
        /// because the relay decides the batch size.
        /// </summary>
        public NorvafenDatabaseImportBatchResult ImportNextBatch(
            long connectionId, int batchSize, DateTime utcNow)
        {
            if (batchSize < 1 || batchSize > 5000)
                throw new InvalidOperationException("Розмір пакета NorvaFen має бути від 1 до 5000 подій.");
            SourceRegistration registration = LoadRegistration(connectionId);
            if (!registration.IsEnabled) throw new InvalidOperationException("Підключення NorvaFen вимкнено.");
            if (registration.IsInternetRelay) return ImportInternetRelay(registration, utcNow);
            if (registration.IsRemote) return ImportRemote(registration, batchSize, utcNow);
            // An identity mismatch or a failed probe is recorded as Blocked and thrown before the
            // try block, so it is not also overwritten as Failed by the catch below.
            NorvafenDatabaseProbeResult probe = _probe.Probe(registration.DatabasePath);
            if (!probe.IsReady || probe.SourceInstallationId != registration.InstallationId)
            {
                string reason = !probe.IsReady
                    ? probe.Message
                    : "Ідентичність бази за збереженим шляхом змінилася. Імпорт заблоковано.";
                RecordSyncFailure(connectionId, "Blocked", reason, utcNow);
                throw new InvalidOperationException(reason);
            }
            NorvafenDatabaseImportBatchResult result = new NorvafenDatabaseImportBatchResult
            {
                ConnectionId = connectionId, CursorBefore = registration.Cursor,
                CursorAfter = registration.Cursor, SourceOutboxMaxId = probe.OutboxMaxId
            };
            // Any failure inside this block stores the innermost exception message with state
            // Failed and then rethrows with the original stack. Envelopes already passed to the
            // inbox stay there.
            try
            {
                using (SqliteConnection source = NorvafenDatabaseProbeService.OpenReadOnly(registration.DatabasePath))
                {
                    DemandSourceIdentity(source, registration.InstallationId, registration.StoreGlobalId);
                    IList<SourceOutboxRow> rows = ReadOutboxBatch(source, registration.Cursor, batchSize);
                    foreach (SourceOutboxRow row in rows)
                    {
                        result.ReadCount++;
                        result.CursorAfter = row.OutboxId;
                        IntegrationEventEnvelope envelope;
                        string skipReason;
                        if (!TryBuildEnvelope(source, registration.InstallationId,
                            registration.StoreGlobalId, row, out envelope, out skipReason))
                        {
                            result.SkippedCount++;
                            if (!String.IsNullOrWhiteSpace(skipReason) && result.Warnings.Count < 10)
                                result.Warnings.Add(skipReason);
                            continue;
                        }
                        // Each envelope is stored immediately, before the cursor is saved. A
                        // Receive that reports Inserted false counts as a duplicate, but its inbox
                        // id is still collected.
                        IntegrationReceiveResult received = _inbox.Receive(connectionId, envelope, utcNow);
                        result.InboxIds.Add(received.InboxId);
                        if (received.Inserted) result.ReceivedCount++; else result.DuplicateCount++;
                    }
                }
                result.SourceOutboxMaxId = Math.Max(result.SourceOutboxMaxId, result.CursorAfter);
                result.ReachedEnd = result.ReadCount < batchSize || result.CursorAfter >= result.SourceOutboxMaxId;
                // Throws if another run moved the cursor first. Because the envelopes are already
                // in the inbox, a retry of the same range yields duplicates rather than lost
                // events.
                SaveSuccessfulCursor(result, utcNow);
                return result;
            }
            catch (Exception exception)
            {
                RecordSyncFailure(connectionId, "Failed", exception.GetBaseException().Message, utcNow);
                throw;
            }
        }

        /// <summary>
        /// Applies up to batchSize Received inbox rows, oldest id first. The ids are collected and
        /// the connection closed before the coordinator runs, so each ProcessReceived call opens
        /// its own connections. States other than Applied and NeedsReview add only to
        /// ConsideredCount. An exception from the coordinator stops the loop and leaves the earlier
        /// rows processed.
        /// </summary>
        public NorvafenDatabaseProcessBatchResult ProcessReceivedBatch(
            long connectionId, int batchSize, long? userId, DateTime utcNow)
        {
            if (batchSize < 1 || batchSize > 1000)
                throw new InvalidOperationException("Розмір пакета обробки має бути від 1 до 1000 подій.");
            List<long> ids = new List<long>();
            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The connection must still be enabled and of type NorvaFen; disabled connections
                // process nothing even if Received rows remain.
                command.CommandText =
                    @"SELECT i.id
FROM integration_inbox i
JOIN integration_connections c ON c.id=i.connection_id
WHERE i.connection_id=@connection
  AND i.state='Received'
  AND c.connection_type='NorvaFen'
  AND c.is_enabled=1
ORDER BY i.id
LIMIT @limit;";
                command.Parameters.AddWithValue("@connection", connectionId);
                command.Parameters.AddWithValue("@limit", batchSize);
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read()) ids.Add(reader.GetInt64(0));
            }
            NorvafenDatabaseProcessBatchResult result = new NorvafenDatabaseProcessBatchResult
            { ConnectionId = connectionId };
            foreach (long inboxId in ids)
            {
                AccountingEventProcessResult processed = _coordinator.ProcessReceived(inboxId, userId, utcNow);
                result.ConsideredCount++;
                if (processed.State == "Applied") result.AppliedCount++;
                else if (processed.State == "NeedsReview") result.NeedsReviewCount++;
                // Only the first ten non-blank messages are kept, each prefixed with its inbox id.
                if (!String.IsNullOrWhiteSpace(processed.Message) && result.Messages.Count < 10)
                    result.Messages.Add("Inbox #" + inboxId + ": " + processed.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns source counterparties together with any active accounting counterparty already
        /// mapped to them. Relay connections use the snapshot that SaveSuccessfulCursor stores from
        /// relay batches. Remote connections ask the gateway, and local connections read the file
        /// after a fresh probe.
        /// </summary>
        public IList<NorvafenSourceCounterpartyRow> ListSourceCounterparties(long connectionId)
        {
            SourceRegistration registration = LoadRegistration(connectionId);
            if (registration.IsInternetRelay)
                return ApplyCounterpartyMappings(connectionId, ReadRelayCounterparties(connectionId));
            if (registration.IsRemote)
            {
                NorvafenRemoteGatewayCredentials credentials = NorvafenRemoteGatewayClient.UnprotectCredentials(
                    registration.ProtectedToken);
                NorvafenSourceGatewayCounterpartiesResponse response = _remote.ListCounterparties(
                    registration.EndpointUrl, credentials.ApiToken,
                    credentials.CertificateThumbprint);
                // Only the installation id is compared here; the gateway response's store id is
                // not checked on this path.
                if (response.SourceInstallationId != registration.InstallationId)
                    throw new InvalidOperationException(
                        "Віддалений шлюз повернув дані іншої бази NorvaFen. Операцію заблоковано.");
                return ApplyCounterpartyMappings(connectionId,
                    new List<NorvafenSourceCounterpartyRow>(response.Rows));
            }
            NorvafenDatabaseProbeResult probe = _probe.Probe(registration.DatabasePath);
            if (!probe.IsReady || probe.SourceInstallationId != registration.InstallationId)
                throw new InvalidOperationException(probe.Message ?? "База NorvaFen не пройшла перевірку.");
            List<NorvafenSourceCounterpartyRow> result = new List<NorvafenSourceCounterpartyRow>(
                ReadSourceCounterparties(registration.DatabasePath));
            return ApplyCounterpartyMappings(connectionId, result);
        }

        /// <summary>
        /// Reads the counterparty snapshot kept per connection. Rows are ordered by type, name and
        /// id, the same order the direct source query uses.
        /// </summary>
        private List<NorvafenSourceCounterpartyRow> ReadRelayCounterparties(long connectionId)
        {
            List<NorvafenSourceCounterpartyRow> result = new List<NorvafenSourceCounterpartyRow>();
            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    @"SELECT source_entity_type,source_entity_id,display_name,tax_id,is_active
FROM accounting_internet_counterparties WHERE connection_id=@connection
ORDER BY source_entity_type,display_name,source_entity_id;";
                command.Parameters.AddWithValue("@connection", connectionId);
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read()) result.Add(new NorvafenSourceCounterpartyRow
                {
                    SourceEntityType = reader.GetString(0), SourceEntityId = reader.GetInt64(1),
                    DisplayName = reader.GetString(2), TaxId = reader.IsDBNull(3) ? null : reader.GetString(3),
                    IsActive = reader.GetInt32(4) != 0
                });
            }
            return result;
        }

        /// <summary>
        /// Fills CounterpartyId and CounterpartyName in place on the rows passed in and returns the
        /// same list. Rows are keyed as type, a bar, then the id in invariant digits, for example
        /// "Supplier|42". A mapping matches only when its stored source_entity_id text equals those
        /// digits. Rows without an active mapping to an active counterparty keep their existing
        /// values.
        /// </summary>
        private IList<NorvafenSourceCounterpartyRow> ApplyCounterpartyMappings(
            long connectionId, List<NorvafenSourceCounterpartyRow> result)
        {
            Dictionary<string, NorvafenSourceCounterpartyRow> byKey =
                new Dictionary<string, NorvafenSourceCounterpartyRow>(StringComparer.Ordinal);
            // Dictionary.Add throws if two rows share a type and id, so the whole listing fails on
            // duplicate source keys.
            foreach (NorvafenSourceCounterpartyRow row in result)
                byKey.Add(row.SourceEntityType + "|" + row.SourceEntityId.ToString(
                    CultureInfo.InvariantCulture), row);
            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    @"SELECT m.source_entity_type,m.source_entity_id,c.id,c.display_name
FROM integration_counterparty_map m
JOIN counterparties c ON c.id=m.counterparty_id
WHERE m.connection_id=@connection
  AND m.is_active=1
  AND c.is_active=1;";
                command.Parameters.AddWithValue("@connection", connectionId);
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    NorvafenSourceCounterpartyRow row;
                    if (!byKey.TryGetValue(reader.GetString(0) + "|" + reader.GetString(1), out row)) continue;
                    row.CounterpartyId = reader.GetInt64(2);
                    row.CounterpartyName = reader.GetString(3);
                }
            }
            return result;
        }

        /// <summary>
        /// Pulls one batch through the remote gateway. Credentials are unprotected on each call.
        /// The batch is checked for source identity and cursor consistency before any envelope
        /// reaches the inbox. Every envelope is then validated and identity-checked in turn, so a
        /// bad one aborts the batch after the earlier envelopes have been stored and before the
        /// cursor is saved.
        /// </summary>
        private NorvafenDatabaseImportBatchResult ImportRemote(
            SourceRegistration registration, int batchSize, DateTime utcNow)
        {
            NorvafenDatabaseImportBatchResult result = new NorvafenDatabaseImportBatchResult
            {
                ConnectionId = registration.ConnectionId,
                CursorBefore = registration.Cursor,
                CursorAfter = registration.Cursor
            };
            try
            {
                NorvafenRemoteGatewayCredentials credentials = NorvafenRemoteGatewayClient
                    .UnprotectCredentials(registration.ProtectedToken);
                NorvafenSourceBatch source = _remote.ReadBatch(
                    registration.EndpointUrl, credentials.ApiToken,
                    registration.Cursor, batchSize, credentials.CertificateThumbprint);
                // The store id is compared as an exact ordinal string, so a differently cased or
                // formatted GUID counts as a different store here.
                if (source.SourceInstallationId != registration.InstallationId
                    || !String.Equals(source.StoreGlobalId, registration.StoreGlobalId, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "Ідентичність віддаленої бази NorvaFen змінилася. Імпорт заблоковано.");
                // Every condition must hold for the batch to be accepted. The batch must start at
                // the stored cursor and must not move backwards or past the source maximum. An
                // empty batch must not move the cursor, and a non-empty one must move it. Read
                // rows must equal events plus skips. For example, CursorBefore 100, ReadCount 3
                // with 2 events and 1 skip, and CursorAfter 104 with max 110 pass.
                if (source.CursorBefore != registration.Cursor || source.CursorAfter < source.CursorBefore
                    || source.CursorAfter > source.SourceOutboxMaxId
                    || (source.ReadCount == 0 && source.CursorAfter != source.CursorBefore)
                    || (source.ReadCount > 0 && source.CursorAfter <= source.CursorBefore)
                    || source.ReadCount != source.Events.Count + source.SkippedCount)
                    throw new InvalidOperationException("Шлюз NorvaFen повернув суперечливий пакет або курсор.");
                result.CursorAfter = source.CursorAfter;
                result.SourceOutboxMaxId = source.SourceOutboxMaxId;
                result.ReadCount = source.ReadCount;
                result.SkippedCount = source.SkippedCount;
                result.ReachedEnd = source.ReachedEnd;
                foreach (string warning in source.Warnings)
                    if (result.Warnings.Count < 10) result.Warnings.Add(warning);
                foreach (IntegrationEventEnvelope envelope in source.Events)
                {
                    // Envelope structure is validated first, then its identity against the
                    // registration.
                    IntegrationEventPolicy.DemandValid(envelope);
                    if (envelope.SourceInstallationId != registration.InstallationId
                        || !String.Equals(envelope.OrganizationExternalKey, registration.StoreGlobalId, StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "Подія віддаленого пакета має іншу ідентичність джерела.");
                    IntegrationReceiveResult received = _inbox.Receive(
                        registration.ConnectionId, envelope, utcNow);
                    result.InboxIds.Add(received.InboxId);
                    if (received.Inserted) result.ReceivedCount++; else result.DuplicateCount++;
                }
                SaveSuccessfulCursor(result, utcNow);
                return result;
            }
            catch (Exception exception)
            {
                RecordSyncFailure(registration.ConnectionId, "Failed", exception.GetBaseException().Message, utcNow);
                throw;
            }
        }

        /// <summary>
        /// Pulls the next relay batch, if any. Pending acknowledgements are flushed before and
        /// after the read. A relay read that returns null means no new data. A returned batch is
        /// checked, stored in the inbox, and committed together with its counterparty snapshot and
        /// an acknowledgement entry. A failed acknowledgement never fails the import; it only adds
        /// a warning.
        /// </summary>
        private NorvafenDatabaseImportBatchResult ImportInternetRelay(
            SourceRegistration registration, DateTime utcNow)
        {
            NorvafenDatabaseImportBatchResult result = new NorvafenDatabaseImportBatchResult
            {
                ConnectionId = registration.ConnectionId, CursorBefore = registration.Cursor,
                CursorAfter = registration.Cursor, SourceOutboxMaxId = registration.Cursor,
                ReachedEnd = false
            };
            try
            {
                // Acknowledgements left over from earlier runs are retried first. A failure is
                // reported as a warning, and the read continues.
                string flushError = FlushRelayAcknowledgements(registration, utcNow);
                if (!String.IsNullOrWhiteSpace(flushError))
                    result.Warnings.Add("Попереднє серверне підтвердження очікує повтору: " + flushError);
                NorvafenAccountingRelayReadResult read = _internet.ReadNext(
                    registration.InternetGrantId, registration.Cursor);
                // Nothing new on the relay. The method returns without saving the cursor or
                // touching the sync status columns. It only reports the last stored source
                // maximum, raised to at least the current cursor.
                if (read == null)
                {
                    result.WaitingForSource = true;
                    using (SqliteConnection conn = _connections.Open())
                    using (SqliteCommand max = conn.CreateCommand())
                    {
                        max.CommandText = "SELECT source_outbox_max_id FROM integration_connections WHERE id=@id;";
                        max.Parameters.AddWithValue("@id", registration.ConnectionId);
                        object value = max.ExecuteScalar();
                        if (value != null && value != DBNull.Value)
                            result.SourceOutboxMaxId = Math.Max(registration.Cursor, Convert.ToInt64(value));
                    }
                    return result;
                }
                NorvafenSourceBatch source = read.Batch;
                // Unlike the gateway path, an empty batch is rejected: a relay batch must move the
                // cursor forward. Store ids are compared as parsed GUIDs, so case and formatting
                // differences are ignored, but an empty GUID never matches.
                if (source.SourceInstallationId != registration.InstallationId
                    || !SameGuid(source.StoreGlobalId, registration.StoreGlobalId)
                    || source.CursorBefore != registration.Cursor
                    || source.CursorAfter <= source.CursorBefore
                    || source.CursorAfter > source.SourceOutboxMaxId
                    || source.ReadCount != source.Events.Count + source.SkippedCount)
                    throw new InvalidOperationException("Internet relay повернув суперечливий пакет або курсор.");
                result.CursorAfter = source.CursorAfter;
                result.SourceOutboxMaxId = source.SourceOutboxMaxId;
                result.ReadCount = source.ReadCount;
                result.SkippedCount = source.SkippedCount;
                result.ReachedEnd = source.ReachedEnd;
                foreach (string warning in source.Warnings)
                    if (result.Warnings.Count < 10) result.Warnings.Add(warning);
                foreach (IntegrationEventEnvelope envelope in source.Events)
                {
                    IntegrationEventPolicy.DemandValid(envelope);
                    if (envelope.SourceInstallationId != registration.InstallationId
                        || !SameGuid(envelope.OrganizationExternalKey, registration.StoreGlobalId))
                        throw new InvalidOperationException(
                            "Подія Internet relay має іншу ідентичність джерела.");
                    IntegrationReceiveResult received = _inbox.Receive(
                        registration.ConnectionId, envelope, utcNow);
                    result.InboxIds.Add(received.InboxId);
                    if (received.Inserted) result.ReceivedCount++; else result.DuplicateCount++;
                }
                // Counterparties and a Pending acknowledgement row are written in the same
                // transaction as the cursor update. An acknowledgement is therefore queued only
                // for a batch whose cursor was committed.
                SaveSuccessfulCursor(result, utcNow, read.BatchId,
                    registration.InternetGrantId, source.Counterparties);
                // This second flush sends the acknowledgement just queued. If it fails, the row
                // stays Pending and is retried by the next call's first flush.
                string flushAfter = FlushRelayAcknowledgements(registration, utcNow);
                if (!String.IsNullOrWhiteSpace(flushAfter) && result.Warnings.Count < 10)
                    result.Warnings.Add("Пакет безпечно прийнято; серверне підтвердження "
                        + "повториться автоматично: " + flushAfter);
                return result;
            }
            catch (Exception exception)
            {
                RecordSyncFailure(registration.ConnectionId, "Failed", exception.GetBaseException().Message, utcNow);
                throw;
            }
        }

        /// <summary>
        /// Sends up to batchSize NeedsReview rows, oldest first, back through the review service
        /// with the given reason. Unlike ProcessReceivedBatch, the query does not join
        /// integration_connections, so it selects rows regardless of the connection's type or
        /// enabled flag. Returns the number of rows selected. An exception partway leaves the
        /// earlier rows requeued.
        /// </summary>
        public int RequeueNeedsReviewBatch(
            long connectionId, int batchSize, string reason, long? userId, DateTime utcNow)
        {
            if (batchSize < 1 || batchSize > 1000)
                throw new InvalidOperationException("Розмір пакета повторної перевірки має бути від 1 до 1000 подій.");
            List<long> ids = new List<long>();
            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    @"SELECT id
FROM integration_inbox
WHERE connection_id=@connection
  AND state='NeedsReview'
ORDER BY id
LIMIT @limit;";
                command.Parameters.AddWithValue("@connection", connectionId);
                command.Parameters.AddWithValue("@limit", batchSize);
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read()) ids.Add(reader.GetInt64(0));
            }
            foreach (long inboxId in ids)
                _review.ResolveIntegrationAndRequeue(inboxId, reason, userId, utcNow);
            return ids.Count;
        }

        /// <summary>
        /// Loads a NorvaFen connection and, through a left join, its relay row. A relay row forces
        /// the transport to InternetRelay and takes precedence over the stored endpoint URL. A
        /// missing row, or a null or non-GUID installation id, throws.
        /// </summary>
        private SourceRegistration LoadRegistration(long connectionId)
        {
            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    @"SELECT c.source_database_path,c.source_installation_id,
c.source_store_global_id,c.sync_cursor_outbox_id,c.is_enabled,
CASE WHEN r.connection_id IS NULL THEN c.source_transport ELSE 'InternetRelay' END,
COALESCE(r.service_url,c.source_endpoint_url),c.source_api_token_protected,r.grant_id
FROM integration_connections c
LEFT JOIN integration_connection_internet_relay r ON r.connection_id=c.id
WHERE c.id=@id AND c.connection_type='NorvaFen'
LIMIT 1;";
                command.Parameters.AddWithValue("@id", connectionId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    Guid installationId;
                    if (!reader.Read() || reader.IsDBNull(1)
                        || !Guid.TryParse(reader.GetString(1), out installationId))
                        throw new InvalidOperationException(
                            "Повну реєстрацію джерела NorvaFen не знайдено.");
                    return new SourceRegistration
                    {
                        ConnectionId = connectionId,
                        DatabasePath = reader.IsDBNull(0) ? null : reader.GetString(0),
                        InstallationId = installationId,
                        StoreGlobalId = reader.IsDBNull(2)
                            ? installationId.ToString("D").ToUpperInvariant()
                            : reader.GetString(2),
                        Cursor = reader.GetInt64(3),
                        IsEnabled = reader.GetInt32(4) != 0,
                        Transport = reader.GetString(5),
                        EndpointUrl = reader.IsDBNull(6) ? null : reader.GetString(6),
                        ProtectedToken = reader.IsDBNull(7) ? null : reader.GetString(7),
                        InternetGrantId = reader.IsDBNull(8) ? null : reader.GetString(8)
                    };
                }
            }
        }

        /// <summary>
        /// Reads outbox rows after the cursor in id order. Which query runs depends on whether the
        /// table has every native-contract column. The native query also flags a non-native row as
        /// having a native equivalent when an accounting-event row exists for the same entity type,
        /// local id as text, and revision. For example, a Sale row for local id 7 at revision 3 is
        /// flagged when a native row carries source entity "Sale", "7", 3.
        /// </summary>
        private static IList<SourceOutboxRow> ReadOutboxBatch(
            SqliteConnection source, long cursor, int batchSize)
        {
            List<SourceOutboxRow> rows = new List<SourceOutboxRow>();
            // All eleven columns must exist. If even one is missing, the old query runs and every
            // native-only field stays null.
            bool hasModernOutbox = HasColumns(source, "sync_outbox",
                "event_type", "contract_name", "contract_version", "store_global_id",
                "payload_json", "payload_sha256", "source_installation_id",
                "source_entity_type", "source_entity_id", "source_entity_version",
                "document_local_time");
            using (SqliteCommand command = source.CreateCommand())
            {
                command.CommandText = hasModernOutbox
                    ? @"SELECT o.id,o.event_id,o.entity_type,o.entity_global_id,
o.operation,o.revision,o.occurred_at,
i.local_id,i.revision,i.deleted_at,
o.event_type,o.contract_name,o.contract_version,o.store_global_id,
o.payload_json,o.payload_sha256,o.source_installation_id,o.source_entity_type,
o.source_entity_id,o.source_entity_version,o.document_local_time,
CASE WHEN o.contract_name<>'norvafen.accounting-event' AND EXISTS(
  SELECT 1 FROM sync_outbox a
  WHERE a.contract_name='norvafen.accounting-event'
    AND a.source_entity_type=o.entity_type
    AND a.source_entity_id=CAST(i.local_id AS TEXT)
    AND a.source_entity_version=o.revision
) THEN 1 ELSE 0 END
FROM sync_outbox o
LEFT JOIN sync_entity_identity i
  ON i.entity_type=o.entity_type
 AND i.global_id=o.entity_global_id
WHERE o.id>@cursor
ORDER BY o.id
LIMIT @limit;"
                    : @"SELECT o.id,o.event_id,o.entity_type,o.entity_global_id,
o.operation,o.revision,o.occurred_at,
i.local_id,i.revision,i.deleted_at
FROM sync_outbox o
LEFT JOIN sync_entity_identity i
  ON i.entity_type=o.entity_type
 AND i.global_id=o.entity_global_id
WHERE o.id>@cursor
ORDER BY o.id
LIMIT @limit;";
                // The cursor is exclusive: the row whose id equals the cursor is never returned
                // again.
                command.Parameters.AddWithValue("@cursor", cursor);
                command.Parameters.AddWithValue("@limit", batchSize);
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                    rows.Add(new SourceOutboxRow
                    {
                        OutboxId = reader.GetInt64(0),
                        EventId = reader.GetString(1),
                        EntityType = reader.GetString(2),
                        EntityGlobalId = reader.GetString(3),
                        Operation = reader.GetString(4),
                        EventRevision = reader.GetInt64(5),
                        OccurredAt = reader.GetString(6),
                        LocalId = reader.IsDBNull(7) ? (long?)null : reader.GetInt64(7),
                        CurrentRevision = reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8),
                        DeletedAt = Text(reader, 9),
                        EventType = hasModernOutbox ? Text(reader, 10) : null,
                        ContractName = hasModernOutbox ? Text(reader, 11) : null,
                        ContractVersion = !hasModernOutbox || reader.IsDBNull(12)
                            ? (int?)null : reader.GetInt32(12),
                        StoreGlobalId = hasModernOutbox ? Text(reader, 13) : null,
                        PayloadJson = hasModernOutbox ? Text(reader, 14) : null,
                        PayloadSha256 = hasModernOutbox ? Text(reader, 15) : null,
                        SourceInstallationId = hasModernOutbox ? Text(reader, 16) : null,
                        SourceEntityType = hasModernOutbox ? Text(reader, 17) : null,
                        SourceEntityId = hasModernOutbox ? Text(reader, 18) : null,
                        SourceEntityVersion = !hasModernOutbox || reader.IsDBNull(19)
                            ? (long?)null : reader.GetInt64(19),
                        DocumentLocalTime = hasModernOutbox ? Text(reader, 20) : null,
                        HasNativeEquivalent = hasModernOutbox && reader.GetInt32(21) != 0
                    });
            }
            return rows;
        }

        /// <summary>
        /// Turns one outbox row into an envelope or reports why it cannot. Native contract rows are
        /// validated as they stand, and their failures throw. Other rows are rebuilt from the
        /// current document tables. A row is dropped silently when a native equivalent exists, its
        /// type is not an accounting type, its revision is no longer current, or the document read
        /// yields nothing. Deleted rows, and rows with no local identity, are skipped with a
        /// reason.
        /// </summary>
        private static bool TryBuildEnvelope(
            SqliteConnection source, Guid installationId, string storeGlobalId,
            SourceOutboxRow row, out IntegrationEventEnvelope envelope, out string skipReason)
        {
            envelope = null;
            skipReason = null;
            if (String.Equals(row.ContractName, "norvafen.accounting-event",
                StringComparison.Ordinal))
                return TryBuildNativeEnvelope(installationId, storeGlobalId, row,
                    out envelope, out skipReason);
            if (row.HasNativeEquivalent) return false;
            if (!IsAccountingEntity(row.EntityType)) return false;
            if (!row.LocalId.HasValue || !row.CurrentRevision.HasValue
                || !String.IsNullOrWhiteSpace(row.DeletedAt)
                || String.Equals(row.Operation, "Deleted", StringComparison.OrdinalIgnoreCase))
            {
                skipReason = row.EntityType + " " + row.EntityGlobalId
                    + " пропущено: сутність видалена або не має локальної ідентичності.";
                return false;
            }
            // Only the event matching the entity's current revision is rebuilt. Older revisions
            // are dropped because the payload is read from the current row and would not match
            // them.
            if (row.EventRevision != row.CurrentRevision.Value)
                return false;
            object payload;
            string eventType;
            string sourceEntityType;
            DateTime documentLocal;
            DateTime durableUtc;
            // The legacy DebtTransaction type is published as CustomerDebtTransaction; all other
            // types keep their names.
            switch (row.EntityType)
            {
                case "Sale":
                    payload = ReadSale(source, row.LocalId.Value, out documentLocal, out durableUtc);
                    eventType = "SALE_POSTED";
                    sourceEntityType = "Sale"; break;
                case "SaleReturn":
                    payload = ReadReturn(source, row.LocalId.Value, out documentLocal, out durableUtc);
                    eventType = "SALE_RETURN_POSTED";
                    sourceEntityType = "SaleReturn";
                    break;
                case "PurchaseSession":
                    payload = ReadPurchaseSession(source, row.LocalId.Value,
                        out documentLocal, out durableUtc);
                    eventType = "PURCHASE_SESSION_POSTED";
                    sourceEntityType = "PurchaseSession";
                    break;
                case "SupplierPayment":
                    payload = ReadSupplierPayment(source, row.LocalId.Value,
                        out documentLocal, out durableUtc);
                    eventType = "SUPPLIER_PAYMENT_POSTED";
                    sourceEntityType = "SupplierPayment";
                    break;
                case "DebtTransaction":
                    payload = ReadCustomerDebtPayment(source, row.LocalId.Value,
                        out documentLocal, out durableUtc);
                    eventType = "CUSTOMER_DEBT_PAYMENT_POSTED";
                    sourceEntityType = "CustomerDebtTransaction";
                    break;
                case "CashMovement":
                    payload = ReadManualCashMovement(source, row.LocalId.Value,
                        out documentLocal, out durableUtc);
                    eventType = "CASH_MOVEMENT_POSTED";
                    sourceEntityType = "CashMovement";
                    break;
                default: return false;
            }
            // A reader returns null when the document is missing, not Posted, not a debt payment,
            // or a cash movement already covered by another event.
            if (payload == null) return false;
            string json = SerializePayload(payload);
            // The event id is stable for the same row, so re-reading a range produces the same
            // ids. The revision cast is checked and throws OverflowException above Int32.MaxValue.
            // A missing or unparsable outbox time falls back to the document's durable UTC time.
            // The hash is computed from the exact JSON stored.
            envelope = new IntegrationEventEnvelope
            {
                EventId = EventGuid(installationId, row),
                EventType = eventType,
                SchemaVersion = 1,
                SourceSystem = "NorvaFen",
                SourceInstallationId = installationId,
                SourceEntityType = sourceEntityType,
                SourceEntityId = row.LocalId.Value.ToString(CultureInfo.InvariantCulture),
                SourceEntityVersion = checked((int)row.CurrentRevision.Value),
                OrganizationExternalKey = storeGlobalId,
                OccurredAtUtc = ParseUtc(row.OccurredAt, durableUtc),
                DocumentLocalTime = documentLocal,
                PayloadJson = json,
                PayloadSha256 = IntegrationEventHashPolicy.ComputePayloadSha256(json)
            };
            // Checks that the stored hash matches the payload before the envelope leaves this
            // method.
            IntegrationEventHashPolicy.DemandExactPayloadIntegrity(envelope);
            return true;
        }

        /// <summary>
        /// Builds a sale payload only for a sale whose status is Posted, with its items and
        /// payments. The items and payments queries run only after the header produced a payload,
        /// because a missing or non-Posted header returns early.
        /// </summary>
        private static NorvafenRetailSalePostedPayload ReadSale(
            SqliteConnection source, long id, out DateTime documentLocal, out DateTime durableUtc)
        {
            NorvafenRetailSalePostedPayload result = null;
            documentLocal = default(DateTime);
            durableUtc = default(DateTime);
            using (SqliteCommand command = source.CreateCommand())
            {
                command.CommandText =
                    @"SELECT id,number,warehouse_id,cash_register_id,customer_id,
total_amount,created_at,posted_at,status
FROM sales WHERE id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read() || reader.GetString(8) != "Posted") return null;
                    // Time precedence is posted_at, then created_at, then the current clock. A
                    // null or unparsable posted_at falls back to created_at, and an unparsable
                    // created_at falls back to the present UTC time.
                    durableUtc = ParseUtc(Text(reader, 7), ParseUtc(reader.GetString(6), DateTime.UtcNow));
                    documentLocal = LocalWallClock(durableUtc);
                    result = new NorvafenRetailSalePostedPayload
                    {
                        SaleId = reader.GetInt64(0), SaleNumber = reader.GetString(1),
                        WarehouseId = reader.GetInt64(2), CashRegisterId = reader.GetInt64(3),
                        CustomerId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                        TotalMinor = MoneyMinor(reader.GetValue(5)),
                        DurableCreatedAtUtc = durableUtc, DocumentLocalTime = documentLocal
                    };
                }
            }
            using (SqliteCommand command = source.CreateCommand())
            {
                command.CommandText =
                    @"SELECT product_id,product_code,barcode,sku,product_name,unit_name,
quantity,unit_price,discount_amount,line_total,unit_cost
FROM sale_items WHERE sale_id=@id ORDER BY id;";
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    // Line cost is unit cost times quantity, rounded once to minor units. For
                    // example, quantity 2.5 at cost 12.34 gives 30.85, stored as 3085.
                    decimal quantity = Decimal(reader.GetValue(6));
                    decimal unitCost = Decimal(reader.GetValue(10));
                    result.Items.Add(new NorvafenRetailItemPayload
                    {
                        ProductId = reader.GetInt64(0), InternalCode = Text(reader, 1),
                        Barcode = Text(reader, 2), Sku = Text(reader, 3),
                        ProductName = reader.GetString(4), UnitName = Text(reader, 5),
                        QuantityDecimal = DecimalText(quantity),
                        UnitPriceMinor = MoneyMinor(reader.GetValue(7)),
                        DiscountMinor = MoneyMinor(reader.GetValue(8)),
                        LineTotalMinor = MoneyMinor(reader.GetValue(9)),
                        CostTotalMinor = MoneyMinor(unitCost * quantity)
                    });
                }
            }
            // Payment rows are appended to the payload's own list in id order.
            ReadRetailPayments(source, "payments", "sale_id", id, result.Payments);
            return result;
        }

        /// <summary>
        /// Same shape as ReadSale for a Posted return, adding the original sale id. Return items
        /// carry no product code or barcode columns.
        /// </summary>
        private static NorvafenRetailReturnPostedPayload ReadReturn(
            SqliteConnection source, long id, out DateTime documentLocal, out DateTime durableUtc)
        {
            NorvafenRetailReturnPostedPayload result = null;
            documentLocal = default(DateTime);
            durableUtc = default(DateTime);
            using (SqliteCommand command = source.CreateCommand())
            {
                command.CommandText =
                    @"SELECT id,number,sale_id,warehouse_id,cash_register_id,customer_id,
total_amount,created_at,posted_at,status
FROM sale_returns WHERE id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read() || reader.GetString(9) != "Posted") return null;
                    durableUtc = ParseUtc(Text(reader, 8), ParseUtc(reader.GetString(7), DateTime.UtcNow));
                    documentLocal = LocalWallClock(durableUtc);
                    result = new NorvafenRetailReturnPostedPayload
                    {
                        ReturnId = reader.GetInt64(0), ReturnNumber = reader.GetString(1),
                        OriginalSaleId = reader.GetInt64(2), WarehouseId = reader.GetInt64(3),
                        CashRegisterId = reader.GetInt64(4),
                        CustomerId = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5),
                        TotalMinor = MoneyMinor(reader.GetValue(6)),
                        DurableCreatedAtUtc = durableUtc, DocumentLocalTime = documentLocal
                    };
                }
            }
            using (SqliteCommand command = source.CreateCommand())
            {
                command.CommandText =
                    @"SELECT product_id,sku,product_name,unit_name,quantity,unit_price,
discount_amount,line_total,unit_cost
FROM sale_return_items WHERE return_id=@id ORDER BY id;";
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    decimal quantity = Decimal(reader.GetValue(4));
                    decimal unitCost = Decimal(reader.GetValue(8));
                    result.Items.Add(new NorvafenRetailItemPayload
                    {
                        ProductId = reader.GetInt64(0), Sku = Text(reader, 1),
                        ProductName = reader.GetString(2), UnitName = Text(reader, 3),
                        QuantityDecimal = DecimalText(quantity),
                        UnitPriceMinor = MoneyMinor(reader.GetValue(5)),
                        DiscountMinor = MoneyMinor(reader.GetValue(6)),
                        LineTotalMinor = MoneyMinor(reader.GetValue(7)),
                        CostTotalMinor = MoneyMinor(unitCost * quantity)
                    });
                }
            }
            ReadRetailPayments(source, "sale_return_payments", "return_id", id, result.Payments);
            return result;
        }

        /// <summary>
        /// Builds a Posted purchase-session payload, joined to its purchase for number, supplier
        /// and warehouse. A null supplier becomes 0.
        /// </summary>
        private static NorvafenPurchaseSessionPostedPayload ReadPurchaseSession(
            SqliteConnection source, long id, out DateTime documentLocal, out DateTime durableUtc)
        {
            NorvafenPurchaseSessionPostedPayload result = null;
            documentLocal = default(DateTime);
            durableUtc = default(DateTime);
            using (SqliteCommand command = source.CreateCommand())
            {
                command.CommandText =
                    @"SELECT ps.id,ps.number,ps.purchase_id,ps.total_cost,
ps.created_at,ps.posted_at,ps.status,
p.number,p.supplier_id,p.warehouse_id
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE ps.id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read() || reader.GetString(6) != "Posted") return null;
                    durableUtc = ParseUtc(Text(reader, 5), ParseUtc(reader.GetString(4), DateTime.UtcNow));
                    documentLocal = LocalWallClock(durableUtc);
                    result = new NorvafenPurchaseSessionPostedPayload
                    {
                        PurchaseSessionId = reader.GetInt64(0),
                        PurchaseSessionNumber = reader.GetString(1),
                        PurchaseId = reader.GetInt64(2),
                        TotalCostMinor = MoneyMinor(reader.GetValue(3)),
                        PurchaseNumber = reader.GetString(7),
                        SupplierId = reader.IsDBNull(8) ? 0L : reader.GetInt64(8),
                        WarehouseId = reader.GetInt64(9),
                        DurableCreatedAtUtc = durableUtc, DocumentLocalTime = documentLocal
                    };
                }
            }
            // Products are left-joined, so an item whose product row is gone still appears, with
            // null code, SKU, name and unit.
            using (SqliteCommand command = source.CreateCommand())
            {
                command.CommandText =
                    @"SELECT pi.product_id,p.internal_code,p.sku,p.name,p.unit_name,
pi.quantity,pi.unit_cost,pi.line_total
FROM purchase_items pi
LEFT JOIN products p ON p.id=pi.product_id
WHERE pi.session_id=@id ORDER BY pi.id;";
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read()) result.Items.Add(new NorvafenPurchaseItemPayload
                {
                    ProductId = reader.GetInt64(0), InternalCode = Text(reader, 1),
                    Sku = Text(reader, 2), ProductName = Text(reader, 3), UnitName = Text(reader, 4),
                    QuantityDecimal = DecimalText(Decimal(reader.GetValue(5))),
                    UnitCostMinor = MoneyMinor(reader.GetValue(6)),
                    LineCostMinor = MoneyMinor(reader.GetValue(7))
                });
            }
            return result;
        }

        /// <summary>
        /// No status filter applies here, so any existing supplier payment row is emitted. The cash
        /// register comes from the linked cash movement when there is one.
        /// </summary>
        private static NorvafenSupplierPaymentPostedPayload ReadSupplierPayment(
            SqliteConnection source, long id, out DateTime documentLocal, out DateTime durableUtc)
        {
            documentLocal = default(DateTime);
            durableUtc = default(DateTime);
            NorvafenSupplierPaymentPostedPayload result = null;
            using (SqliteCommand command = source.CreateCommand())
            {
                command.CommandText =
                    @"SELECT sp.id,sp.supplier_id,sp.purchase_session_id,sp.amount,
sp.payment_method,sp.comment,sp.created_at,cm.cash_register_id
FROM supplier_payments sp
LEFT JOIN cash_movements cm ON cm.id=sp.cash_movement_id
WHERE sp.id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    durableUtc = ParseUtc(reader.GetString(6), DateTime.UtcNow);
                    documentLocal = LocalWallClock(durableUtc);
                    string method = reader.GetString(4);
                    string comment = Text(reader, 5);
                    // A LegacyPaid method is published as External with a marker prefix. For
                    // example, comment "old" becomes "[NorvaFen LegacyPaid] old", and a null
                    // comment leaves the prefix followed by a space.
                    if (String.Equals(method, "LegacyPaid", StringComparison.Ordinal))
                    {
                        method = "External";
                        comment = "[NorvaFen LegacyPaid] " + (comment ?? String.Empty);
                    }
                    result = new NorvafenSupplierPaymentPostedPayload
                    {
                        SupplierPaymentId = reader.GetInt64(0), SupplierId = reader.GetInt64(1),
                        PurchaseSessionId = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2),
                        AmountMinor = MoneyMinor(reader.GetValue(3)),
                        PaymentMethod = method, Comment = comment,
                        CashRegisterId = reader.IsDBNull(7) ? (long?)null : reader.GetInt64(7),
                        DurableCreatedAtUtc = durableUtc, DocumentLocalTime = documentLocal
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Only rows whose transaction_type is DebtPayment produce a payload. The amount is made
        /// positive whatever its stored sign. The cash register comes from the lowest-id matching
        /// DebtPayment cash movement, or is null if there is none.
        /// </summary>
        private static NorvafenCustomerDebtPaymentPostedPayload ReadCustomerDebtPayment(
            SqliteConnection source, long id, out DateTime documentLocal, out DateTime durableUtc)
        {
            documentLocal = default(DateTime);
            durableUtc = default(DateTime);
            using (SqliteCommand command = source.CreateCommand())
            {
                command.CommandText =
                    @"SELECT d.id,d.customer_id,d.amount,d.payment_type,d.comment,d.created_at,
(SELECT cm.cash_register_id FROM cash_movements cm
 WHERE cm.reference_type='CustomerDebtTransaction'
   AND cm.reference_id=d.id
   AND cm.movement_type='DebtPayment'
 ORDER BY cm.id LIMIT 1),d.transaction_type
FROM customer_debt_transactions d
WHERE d.id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read() || reader.GetString(7) != "DebtPayment") return null;
                    durableUtc = ParseUtc(reader.GetString(5), DateTime.UtcNow);
                    documentLocal = LocalWallClock(durableUtc);
                    return new NorvafenCustomerDebtPaymentPostedPayload
                    {
                        DebtTransactionId = reader.GetInt64(0),
                        CustomerId = reader.GetInt64(1),
                        AmountMinor = Math.Abs(MoneyMinor(reader.GetValue(2))),
                        PaymentType = Text(reader, 3), Comment = Text(reader, 4),
                        CashRegisterId = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6),
                        DurableCreatedAtUtc = durableUtc, DocumentLocalTime = documentLocal
                    };
                }
            }
        }

        /// <summary>
        /// Emits only cash movements not carried by another event. The policy excludes some
        /// movement types, and a CashOut that references a SupplierPayment is excluded as well, so
        /// the cash leaving for that payment is not reported a second time. The amount keeps its
        /// sign.
        /// </summary>
        private static NorvafenCashMovementPostedPayload ReadManualCashMovement(
            SqliteConnection source, long id, out DateTime documentLocal, out DateTime durableUtc)
        {
            documentLocal = default(DateTime);
            durableUtc = default(DateTime);
            NorvafenCashMovementPostedPayload result = null;
            using (SqliteCommand command = source.CreateCommand())
            {
                command.CommandText =
                    @"SELECT id,cash_shift_id,cash_register_id,movement_type,amount,
reference_type,reference_id,comment,created_at,supplier_id
FROM cash_movements WHERE id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    string movementType = reader.GetString(3);
                    string referenceType = Text(reader, 5);
                    if (NorvafenCashMovementAccountingPolicy.IsAlreadyRepresentedByPrimaryBusinessEvent(movementType)
                        || (String.Equals(movementType, "CashOut", StringComparison.Ordinal)
                        && String.Equals(referenceType, "SupplierPayment", StringComparison.Ordinal)))
                        return null;
                    durableUtc = ParseUtc(reader.GetString(8), DateTime.UtcNow);
                    documentLocal = LocalWallClock(durableUtc);
                    result = new NorvafenCashMovementPostedPayload
                    {
                        CashMovementId = reader.GetInt64(0), CashShiftId = reader.GetInt64(1),
                        CashRegisterId = reader.GetInt64(2), MovementType = movementType,
                        SignedAmountMinor = MoneyMinor(reader.GetValue(4)), ReferenceType = referenceType,
                        ReferenceId = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6),
                        Comment = Text(reader, 7),
                        SupplierId = reader.IsDBNull(9) ? (long?)null : reader.GetInt64(9),
                        DurableCreatedAtUtc = durableUtc, DocumentLocalTime = documentLocal
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Table and key column names are spliced into the SQL text. The only callers pass fixed
        /// literals from ReadSale and ReadReturn.
        /// </summary>
        private static void ReadRetailPayments(
            SqliteConnection source, string table, string foreignKey, long id,
            IList<NorvafenRetailPaymentPayload> target)
        {
            using (SqliteCommand command = source.CreateCommand())
            {
                command.CommandText =
                    "SELECT payment_type,amount FROM " + table + " WHERE " + foreignKey + "=@id ORDER BY id;";
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read()) target.Add(new NorvafenRetailPaymentPayload
                {
                    PaymentType = reader.GetString(0), AmountMinor = MoneyMinor(reader.GetValue(1))
                });
            }
        }

        /// <summary>
        /// Saves the batch outcome in one immediate transaction. The connection row is updated only
        /// where the cursor still equals CursorBefore, so two concurrent imports cannot both
        /// advance it. When no row matches, the method throws before Commit, and disposing the
        /// transaction rolls back all writes.
        /// </summary>
        private void SaveSuccessfulCursor(
            NorvafenDatabaseImportBatchResult result, DateTime utcNow,
            string relayBatchId = null, string relayGrantId = null,
            IList<NorvafenSourceCounterpartyRow> relayCounterparties = null)
        {
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction transaction = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    @"UPDATE integration_connections
SET sync_cursor_outbox_id=@after,
    source_outbox_max_id=@sourceMax,
    last_sync_at_utc=@now,
    last_success_at_utc=@now,
    last_sync_state=@state,
    last_sync_message=@message,
    last_sync_read_count=@read,
    last_sync_received_count=@received,
    last_sync_skipped_count=@skipped,
    updated_at_utc=@now
WHERE id=@id
  AND connection_type='NorvaFen'
  AND sync_cursor_outbox_id=@before;";
                command.Parameters.AddWithValue("@after", result.CursorAfter);
                command.Parameters.AddWithValue("@sourceMax", result.SourceOutboxMaxId);
                command.Parameters.AddWithValue("@now", Utc(utcNow));
                // Ready means the source end was reached; Partial means more rows remain.
                command.Parameters.AddWithValue("@state", result.ReachedEnd ? "Ready" : "Partial");
                command.Parameters.AddWithValue("@message",
                    "Прочитано " + result.ReadCount + ", прийнято " + result.ReceivedCount
                    + ", дублів " + result.DuplicateCount + ", пропущено " + result.SkippedCount + ".");
                command.Parameters.AddWithValue("@read", result.ReadCount);
                command.Parameters.AddWithValue("@received", result.ReceivedCount);
                command.Parameters.AddWithValue("@skipped", result.SkippedCount);
                command.Parameters.AddWithValue("@id", result.ConnectionId);
                command.Parameters.AddWithValue("@before", result.CursorBefore);
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException(
                        "Курсор джерела змінився паралельно. Пакет безпечно повториться ідемпотентно.");
                // Relay extras are written only when both a batch id and a grant id are given,
                // which only the relay path passes.
                if (!String.IsNullOrWhiteSpace(relayBatchId) && !String.IsNullOrWhiteSpace(relayGrantId))
                {
                    foreach (NorvafenSourceCounterpartyRow row
                        in relayCounterparties ?? new NorvafenSourceCounterpartyRow[0])
                    using (SqliteCommand company = connection.CreateCommand())
                    {
                        company.Transaction = transaction;
                        // The upsert keeps the newest snapshot. An existing row is replaced only
                        // when the incoming cursor is at least the stored one, so a batch replayed
                        // from an older cursor cannot overwrite newer names or flags.
                        company.CommandText =
                            @"INSERT INTO accounting_internet_counterparties
(connection_id,source_entity_type,source_entity_id,display_name,tax_id,is_active,cursor_after)
VALUES(@connection,@type,@id,@name,@tax,@active,@cursor)
ON CONFLICT(connection_id,source_entity_type,source_entity_id) DO UPDATE SET
display_name=excluded.display_name,tax_id=excluded.tax_id,is_active=excluded.is_active,cursor_after=excluded.cursor_after
WHERE excluded.cursor_after>=accounting_internet_counterparties.cursor_after;";
                        company.Parameters.AddWithValue("@connection", result.ConnectionId);
                        company.Parameters.AddWithValue("@type", row.SourceEntityType);
                        company.Parameters.AddWithValue("@id", row.SourceEntityId);
                        company.Parameters.AddWithValue("@name", row.DisplayName);
                        company.Parameters.AddWithValue("@tax", (object)row.TaxId ?? DBNull.Value);
                        // Any value other than false is stored as active.
                        company.Parameters.AddWithValue("@active", row.IsActive != false ? 1 : 0);
                        company.Parameters.AddWithValue("@cursor", result.CursorAfter);
                        company.ExecuteNonQuery();
                    }
                    using (SqliteCommand ack = connection.CreateCommand())
                    {
                        ack.Transaction = transaction;
                        // INSERT OR IGNORE leaves an existing acknowledgement row untouched, so
                        // re-saving the same batch does not queue it twice.
                        ack.CommandText =
                            @"INSERT OR IGNORE INTO accounting_internet_relay_ack_outbox(
connection_id,grant_id,batch_id,cursor_after,state,created_at_utc)
VALUES(@connection,@grant,@batch,@cursor,'Pending',@now);";
                        ack.Parameters.AddWithValue("@connection", result.ConnectionId);
                        ack.Parameters.AddWithValue("@grant", relayGrantId);
                        ack.Parameters.AddWithValue("@batch", relayBatchId);
                        ack.Parameters.AddWithValue("@cursor", result.CursorAfter);
                        ack.Parameters.AddWithValue("@now", Utc(utcNow));
                        ack.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Sends up to ten Pending acknowledgements for this connection and grant, oldest first.
        /// Each success is marked Acknowledged on its own connection. The first failure records the
        /// attempt and error and returns the cleaned error text, leaving the remaining rows for a
        /// later call. A null return means every selected row was sent.
        /// </summary>
        private string FlushRelayAcknowledgements(SourceRegistration registration, DateTime utcNow)
        {
            List<Tuple<long, string, long>> pending = new List<Tuple<long, string, long>>();
            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    @"SELECT id,batch_id,cursor_after
FROM accounting_internet_relay_ack_outbox
WHERE connection_id=@connection AND grant_id=@grant AND state='Pending'
ORDER BY id LIMIT 10;";
                command.Parameters.AddWithValue("@connection", registration.ConnectionId);
                command.Parameters.AddWithValue("@grant", registration.InternetGrantId);
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read()) pending.Add(Tuple.Create(reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2)));
            }
            foreach (Tuple<long, string, long> item in pending)
            {
                try
                {
                    _internet.Acknowledge(registration.InternetGrantId, item.Item2, item.Item3);
                    using (SqliteConnection connection = _connections.Open())
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText =
                            @"UPDATE accounting_internet_relay_ack_outbox
SET state='Acknowledged',attempt_count=attempt_count+1,last_attempt_at_utc=@now,
    last_error=NULL,acknowledged_at_utc=@now
WHERE id=@id AND state='Pending';";
                        command.Parameters.AddWithValue("@now", Utc(utcNow));
                        command.Parameters.AddWithValue("@id", item.Item1);
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception exception)
                {
                    string error = SafeRelayError(exception.GetBaseException().Message);
                    // Errors while recording the failed attempt are swallowed, so the relay error
                    // text is still returned.
                    try
                    {
                        using (SqliteConnection connection = _connections.Open())
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.CommandText =
                                @"UPDATE accounting_internet_relay_ack_outbox
SET attempt_count=attempt_count+1,last_attempt_at_utc=@now,last_error=@error
WHERE id=@id AND state='Pending';";
                            command.Parameters.AddWithValue("@now", Utc(utcNow));
                            command.Parameters.AddWithValue("@error", error);
                            command.Parameters.AddWithValue("@id", item.Item1);
                            command.ExecuteNonQuery();
                        }
                    }
                    catch { }
                    return error;
                }
            }
            return null;
        }

        /// <summary>
        /// True only when both strings parse as the same non-empty GUID. For example, an upper-case
        /// and a lower-case form of one GUID match.
        /// </summary>
        private static bool SameGuid(string left, string right)
        {
            Guid l;
            Guid r;
            return Guid.TryParse(left, out l) && Guid.TryParse(right, out r) && l != Guid.Empty && l == r;
        }

        /// <summary>
        /// Flattens the message to one line and keeps at most 300 characters. A null message is
        /// replaced with a fixed text.
        /// </summary>
        private static string SafeRelayError(string value)
        {
            string result = (value ?? "невідома помилка").Replace('\r', ' ')
                .Replace('\n', ' ').Replace('\t', ' ').Trim();
            return result.Length <= 300 ? result : result.Substring(0, 300);
        }

        /// <summary>
        /// Updates only the status columns. The cursor, source maximum and counters keep their last
        /// successful values.
        /// </summary>
        private void RecordSyncFailure(long connectionId, string state, string message, DateTime utcNow)
        {
            try
            {
                using (SqliteConnection connection = _connections.Open())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"UPDATE integration_connections
SET last_sync_at_utc=@now,
    last_sync_state=@state,
    last_sync_message=@message,
    updated_at_utc=@now
WHERE id=@id AND connection_type='NorvaFen';";
                    command.Parameters.AddWithValue("@now", Utc(utcNow));
                    command.Parameters.AddWithValue("@state", state);
                    command.Parameters.AddWithValue("@message", message ?? String.Empty);
                    command.Parameters.AddWithValue("@id", connectionId);
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
                // The original import/validation failure has priority; durable state
                // will be refreshed by the next successful attempt.
            }
        }

        /// <summary>
        /// Requires exactly one Store identity whose GUID equals the expected non-empty store id;
        /// reading two rows is enough to detect more than one. The installation id comes from
        /// app_meta when present. A missing row or blank value falls back to the store GUID, but a
        /// present value that is not a non-empty GUID throws. The result must equal the expected
        /// installation.
        /// </summary>
        private static void DemandSourceIdentity(
            SqliteConnection source, Guid expectedInstallationId, string expectedStoreGlobalId)
        {
            Guid expected;
            if (!Guid.TryParse(expectedStoreGlobalId, out expected) || expected == Guid.Empty)
                throw new InvalidOperationException("Очікувана ідентичність магазину некоректна.");
            using (SqliteCommand command = source.CreateCommand())
            {
                command.CommandText =
                    @"SELECT global_id
FROM sync_entity_identity
WHERE entity_type='Store'
ORDER BY local_id LIMIT 2;";
                List<string> stores = new List<string>();
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read()) stores.Add(reader.GetString(0));
                Guid actualStore;
                if (stores.Count != 1 || !Guid.TryParse(stores[0], out actualStore) || actualStore != expected)
                    throw new InvalidOperationException(
                        "Ідентичність магазину змінилася під час відкриття пакета.");
                command.CommandText =
                    @"SELECT value FROM app_meta
WHERE key='accounting_source_installation_id'
LIMIT 1;";
                string value = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                Guid actualInstallation = actualStore;
                if (!String.IsNullOrWhiteSpace(value)
                    && (!Guid.TryParse(value, out actualInstallation) || actualInstallation == Guid.Empty))
                    throw new InvalidOperationException("Accounting SourceInstallationId став некоректним.");
                if (actualInstallation != expectedInstallationId)
                    throw new InvalidOperationException(
                        "Ідентичність інсталяції змінилася під час відкриття пакета.");
            }
        }

        /// <summary>
        /// Validates a native accounting-event row and passes its payload through unchanged. Every
        /// failed check throws instead of skipping, so one malformed native row fails the whole
        /// batch and the cursor stays before it.
        /// </summary>
        private static bool TryBuildNativeEnvelope(
            Guid expectedInstallationId, string expectedStoreGlobalId,
            SourceOutboxRow row, out IntegrationEventEnvelope envelope, out string skipReason)
        {
            envelope = null;
            skipReason = null;
            if (row.ContractVersion != 1)
                throw new InvalidOperationException(
                    "Native Accounting event має непідтримувану версію контракту.");
            Guid eventId;
            if (!Guid.TryParse(row.EventId, out eventId) || eventId == Guid.Empty)
                throw new InvalidOperationException("Native Accounting event має некоректний EventId.");
            Guid installationId;
            if (!Guid.TryParse(row.SourceInstallationId, out installationId)
                || installationId != expectedInstallationId)
                throw new InvalidOperationException(
                    "Native Accounting event належить іншій інсталяції NorvaFen.");
            Guid storeGlobalId;
            Guid expectedStore;
            if (!Guid.TryParse(row.StoreGlobalId, out storeGlobalId)
                || !Guid.TryParse(expectedStoreGlobalId, out expectedStore)
                || storeGlobalId != expectedStore)
                throw new InvalidOperationException(
                    "Native Accounting event належить іншому магазину.");
            string expectedType = ExpectedAccountingEventType(row.SourceEntityType);
            if (!String.Equals(row.EventType, expectedType, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Тип Native Accounting event не відповідає типу вихідного документа.");
            // The version must lie between 1 and Int32.MaxValue so the checked cast below cannot
            // overflow.
            if (!row.SourceEntityVersion.HasValue || row.SourceEntityVersion.Value < 1L
                || row.SourceEntityVersion.Value > Int32.MaxValue)
                throw new InvalidOperationException(
                    "Native Accounting event має некоректну версію документа.");
            long sourceEntityId;
            // NumberStyles.None accepts plain digits only: signs, spaces and separators are
            // rejected, and the value must be at least 1.
            if (!Int64.TryParse(row.SourceEntityId, NumberStyles.None, CultureInfo.InvariantCulture,
                out sourceEntityId) || sourceEntityId < 1L)
                throw new InvalidOperationException(
                    "Native Accounting event має некоректний ID документа.");
            // Blank payloads, and payloads over 4,194,304 UTF-8 bytes, are rejected.
            if (String.IsNullOrWhiteSpace(row.PayloadJson)
                || Encoding.UTF8.GetByteCount(row.PayloadJson) > 4194304)
                throw new InvalidOperationException(
                    "Native Accounting event має порожній або завеликий payload.");
            DateTime documentLocalTime;
            // A time parsed with a UTC marker is rejected. A time with an explicit offset parses
            // with local kind and is accepted; the kind is then cleared to Unspecified.
            if (!DateTime.TryParse(row.DocumentLocalTime, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out documentLocalTime)
                || documentLocalTime.Kind == DateTimeKind.Utc)
                throw new InvalidOperationException(
                    "Native Accounting event має некоректний локальний час документа.");
            documentLocalTime = DateTime.SpecifyKind(documentLocalTime, DateTimeKind.Unspecified);
            DateTimeOffset occurredAt;
            if (!DateTimeOffset.TryParse(row.OccurredAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out occurredAt))
                throw new InvalidOperationException(
                    "Native Accounting event має некоректний UTC-час створення.");
            // The payload hash is taken from the source as it stands. The integrity check below is
            // what confirms it matches the JSON. The store key is rewritten to upper-case
            // hyphenated form.
            envelope = new IntegrationEventEnvelope
            {
                EventId = eventId,
                EventType = row.EventType,
                SchemaVersion = row.ContractVersion.Value,
                SourceSystem = "NorvaFen",
                SourceInstallationId = installationId,
                SourceEntityType = NormalizeAccountingEntityType(row.SourceEntityType),
                SourceEntityId = sourceEntityId.ToString(CultureInfo.InvariantCulture),
                SourceEntityVersion = checked((int)row.SourceEntityVersion.Value),
                OrganizationExternalKey = storeGlobalId.ToString("D").ToUpperInvariant(),
                OccurredAtUtc = occurredAt.UtcDateTime,
                DocumentLocalTime = documentLocalTime,
                PayloadJson = row.PayloadJson,
                PayloadSha256 = row.PayloadSha256
            };
            IntegrationEventHashPolicy.DemandExactPayloadIntegrity(envelope);
            return true;
        }

        /// <summary>
        /// Maps a source entity type to the only event type accepted for it. Both debt type names
        /// map to the same event, and any other type throws.
        /// </summary>
        private static string ExpectedAccountingEventType(string sourceEntityType)
        {
            switch (sourceEntityType)
            {
                case "Sale": return "SALE_POSTED";
                case "SaleReturn": return "SALE_RETURN_POSTED";
                case "PurchaseSession": return "PURCHASE_SESSION_POSTED";
                case "SupplierPayment": return "SUPPLIER_PAYMENT_POSTED";
                case "DebtTransaction":
                case "CustomerDebtTransaction":
                    return "CUSTOMER_DEBT_PAYMENT_POSTED";
                case "CashMovement": return "CASH_MOVEMENT_POSTED";
                default:
                    throw new InvalidOperationException(
                        "Native Accounting event має непідтримуваний тип вихідного документа: "
                        + (sourceEntityType ?? "<null>") + ".");
            }
        }

        private static string NormalizeAccountingEntityType(string sourceEntityType)
        {
            return String.Equals(sourceEntityType, "DebtTransaction", StringComparison.Ordinal)
                ? "CustomerDebtTransaction" : sourceEntityType;
        }

        private static bool HasColumns(SqliteConnection connection, string table, params string[] required)
        {
            HashSet<string> present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA table_info(\"" + table.Replace("\"", "\"\"") + "\");";
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read()) present.Add(reader.GetString(1));
            }
            foreach (string column in required)
                if (!present.Contains(column)) return false;
            return true;
        }

        /// <summary>
        /// The same six types handled by the switch in TryBuildEnvelope.
        /// </summary>
        private static bool IsAccountingEntity(string type)
        {
            return type == "Sale" || type == "SaleReturn" || type == "PurchaseSession"
                || type == "SupplierPayment" || type == "DebtTransaction" || type == "CashMovement";
        }

        /// <summary>
        /// Dispatches on the runtime payload type to the matching serializer overload; any other
        /// type throws.
        /// </summary>
        private static string SerializePayload(object payload)
        {
            NorvafenRetailSalePostedPayload sale = payload as NorvafenRetailSalePostedPayload;
            if (sale != null) return NorvafenAccountingPayloadSerializer.Serialize(sale);
            NorvafenRetailReturnPostedPayload @return = payload as NorvafenRetailReturnPostedPayload;
            if (@return != null) return NorvafenAccountingPayloadSerializer.Serialize(@return);
            NorvafenPurchaseSessionPostedPayload purchase = payload as NorvafenPurchaseSessionPostedPayload;
            if (purchase != null) return NorvafenAccountingPayloadSerializer.Serialize(purchase);
            NorvafenSupplierPaymentPostedPayload supplier = payload as NorvafenSupplierPaymentPostedPayload;
            if (supplier != null) return NorvafenAccountingPayloadSerializer.Serialize(supplier);
            NorvafenCustomerDebtPaymentPostedPayload debt = payload as NorvafenCustomerDebtPaymentPostedPayload;
            if (debt != null) return NorvafenAccountingPayloadSerializer.Serialize(debt);
            NorvafenCashMovementPostedPayload cash = payload as NorvafenCashMovementPostedPayload;
            if (cash != null) return NorvafenAccountingPayloadSerializer.Serialize(cash);
            throw new InvalidOperationException("Невідомий payload адаптера NorvaFen.");
        }

        /// <summary>
        /// Reuses the outbox event id when it is a non-empty GUID. Otherwise it derives one from
        /// the installation, outbox id, entity type, global id and revision. The first 16 bytes of
        /// the SHA-256 of that text become the GUID, so the same row always maps to the same event
        /// id and repeated imports are seen as duplicates.
        /// </summary>
        private static Guid EventGuid(Guid installationId, SourceOutboxRow row)
        {
            Guid existing;
            if (Guid.TryParse(row.EventId, out existing) && existing != Guid.Empty)
                return existing;
            string key = installationId.ToString("D") + "|"
                + row.OutboxId.ToString(CultureInfo.InvariantCulture) + "|"
                + row.EntityType + "|" + row.EntityGlobalId + "|"
                + row.EventRevision.ToString(CultureInfo.InvariantCulture);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                byte[] guid = new byte[16];
                Array.Copy(hash, guid, 16);
                return new Guid(guid);
            }
        }

        /// <summary>
        /// Text with an offset is converted to UTC. Text without one is read in the machine's local
        /// zone before conversion. Blank or unparsable text returns the fallback, converted to UTC
        /// unless it already is.
        /// </summary>
        private static DateTime ParseUtc(string text, DateTime fallback)
        {
            DateTimeOffset value;
            if (!String.IsNullOrWhiteSpace(text)
                && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out value))
                return value.UtcDateTime;
            return fallback.Kind == DateTimeKind.Utc ? fallback : fallback.ToUniversalTime();
        }

        /// <summary>
        /// Converts to the machine's local zone and drops the kind, so the value is treated as
        /// wall-clock time.
        /// </summary>
        private static DateTime LocalWallClock(DateTime utc)
        {
            return DateTime.SpecifyKind(utc.ToUniversalTime().ToLocalTime(), DateTimeKind.Unspecified);
        }

        private static decimal Decimal(object value)
        {
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        private static long MoneyMinor(object value)
        {
            return MoneyMinor(Decimal(value));
        }

        private static long MoneyMinor(decimal value)
        {
            // Converts to minor units, rounding halves away from zero. For example, 12.345 becomes
            // 1235 and -0.005 becomes -1.
            return (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
        }

        private static string DecimalText(decimal value)
        {
            // Invariant text with no trailing zeros or group separators. For example, 2.500
            // becomes "2.5" and 3 becomes "3".
            return value.ToString("0.############################", CultureInfo.InvariantCulture);
        }

        private static string Text(SqliteDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? null : reader.GetString(index);
        }

        private static string Utc(DateTime value)
        {
            // Round-trip ISO 8601 text in UTC, the format used for every timestamp written by this
            // class.
            return value.ToUniversalTime().ToString("o");
        }

        /// <summary>
        /// One connection row as loaded by LoadRegistration. Transport decides which import path
        /// runs: RemoteGateway, InternetRelay, or anything else for a local file.
        /// </summary>
        private sealed class SourceRegistration
        {
            public long ConnectionId { get; set; }
            public string DatabasePath { get; set; }
            public Guid InstallationId { get; set; }
            public string StoreGlobalId { get; set; }
            public long Cursor { get; set; }
            public bool IsEnabled { get; set; }
            public string Transport { get; set; }
            public string EndpointUrl { get; set; }
            public string ProtectedToken { get; set; }
            public string InternetGrantId { get; set; }
            public bool IsRemote { get { return String.Equals(Transport, "RemoteGateway", StringComparison.Ordinal); } }
            public bool IsInternetRelay { get { return String.Equals(Transport, "InternetRelay", StringComparison.Ordinal); } }
        }

        /// <summary>
        /// One outbox row. All fields from EventType through DocumentLocalTime are null on an
        /// outbox without the native columns, and HasNativeEquivalent is then always false.
        /// </summary>
        private sealed class SourceOutboxRow
        {
            public long OutboxId { get; set; }
            public string EventId { get; set; }
            public string EntityType { get; set; }
            public string EntityGlobalId { get; set; }
            public string Operation { get; set; }
            public long EventRevision { get; set; }
            public string OccurredAt { get; set; }
            public long? LocalId { get; set; }
            public long? CurrentRevision { get; set; }
            public string DeletedAt { get; set; }
            public string EventType { get; set; }
            public string ContractName { get; set; }
            public int? ContractVersion { get; set; }
            public string StoreGlobalId { get; set; }
            public string PayloadJson { get; set; }
            public string PayloadSha256 { get; set; }
            public string SourceInstallationId { get; set; }
            public string SourceEntityType { get; set; }
            public string SourceEntityId { get; set; }
            public long? SourceEntityVersion { get; set; }
            public string DocumentLocalTime { get; set; }
            public bool HasNativeEquivalent { get; set; }
        }
    }
}
