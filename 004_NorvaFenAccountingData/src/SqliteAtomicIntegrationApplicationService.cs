/*
 * Turns one verified integration inbox event into a posted accounting document inside one database
 * transaction opened by Apply. Apply first checks the plan and draft, recomputes the draft
 * fingerprint and builds the inventory projection in memory, all before any connection is opened.
 * Inside the transaction it re-reads the inbox row, the mappings and any earlier application
 * evidence, so every check sees the same data the writes build on. It then writes the document and
 * its child rows, the source link, the inventory movements, a journal entry built by a
 * posting-rule handler, an evidence row and an audit row, and moves the document, journal and
 * inbox forward with compare-and-set updates. The private static helpers all share the caller's
 * connection and transaction and must run in Apply's order, because later steps read ids and rows
 * that earlier steps wrote.
 */
using System;
using System.Collections.Generic;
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
    /// Atomic production commit for verified NorvaFen integration.
    ///
    /// Single immediate SQLite transaction:
    ///   Inbox(Processing) -> AccountingDocument(Draft) -> source link -> InventoryRegister
    ///   -> JournalEntry(Draft) -> Posted -> Document(Posted) -> Inbox(Applied).
    ///
    /// On any failure the entire transaction rolls back; no partial accounting
    /// artifacts may remain.
    /// </summary>
    public sealed class SqliteAtomicIntegrationApplicationService
    {
        /// <summary>
        /// Supplies the open SqliteConnection for each Apply call; the using block in Apply
        /// disposes that connection when the call ends, whether it succeeds or throws.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;
        /// <summary>
        /// Looked up by the handler key of the approved rule revision chosen for each document, so
        /// which code builds the journal depends on database configuration, not on this class.
        /// </summary>
        private readonly IPostingRuleHandlerRegistry _handlers;
        /// <summary>
        /// Created by the constructor rather than injected. Apply calls it before opening a
        /// connection, so a draft whose projection fails throws without taking any database lock.
        /// </summary>
        private readonly InventoryMovementProjectionService _inventoryProjection;
        /// <summary>
        /// Also created here. It writes the precomputed inventory plan inside Apply's transaction,
        /// and its result supplies the projection fingerprint and movement count returned to the
        /// caller.
        /// </summary>
        private readonly SqliteInventoryRegisterWriter _inventoryWriter;

        /// <summary>
        /// Only the connection factory and handler registry come from the caller; a null for either
        /// throws ArgumentNullException here, at construction, rather than on the first Apply.
        /// </summary>
        public SqliteAtomicIntegrationApplicationService(
            IAccountingConnectionFactory connections,
            IPostingRuleHandlerRegistry handlers)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
            _handlers = handlers ?? throw new ArgumentNullException(nameof(handlers));
            _inventoryProjection = new InventoryMovementProjectionService();
            _inventoryWriter = new SqliteInventoryRegisterWriter();
        }

        /// <summary>
        /// Returns the ids of everything written, but only after Commit succeeds. Any exception
        /// from a check or write leaves the using block with the transaction uncommitted, and
        /// nothing is returned. The same utcNow value stamps every row written, so all rows of one
        /// application carry one instant. userId may be null; it is then stored as NULL on the
        /// document, the posting and the audit row.
        /// </summary>
        public IntegrationAccountingApplyResult Apply(
            IntegrationAccountingApplicationPlan plan,
            AccountingDocumentDraft draft,
            long? userId,
            DateTime utcNow)
        {
            // The in-memory checks run first, so a null argument, an invalid draft or an
            // incomplete plan fails before a connection or lock is taken.
            DemandPlan(plan, draft);
            // The fingerprint is recomputed from the draft instead of being taken from the plan.
            // This recomputed value is the one stored in evidence and audit and returned in the
            // result.
            string expectedProjectedSha = AccountingDocumentDraftFingerprint.Compute(draft);
            // Computed before the fingerprint comparison and before the connection opens. A
            // failure here therefore throws ahead of the hash check.
            InventoryProjectionPlan inventoryPlan = _inventoryProjection.Project(draft);
            // The comparison ignores case, so the two hex strings may differ only in letter case.
            // Any other difference means the draft is not the document the plan was approved for.
            if (!string.Equals(
                    expectedProjectedSha,
                    plan.ProjectedDocumentSha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Projected AccountingDocument SHA-256 mismatch.");

            // Disposal runs in reverse order: transaction first, then connection. If Commit was
            // not reached, disposing the uncommitted transaction discards every write made below.
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // Each check below reads through the transaction. What it sees is the state the
                // writes will build on, not the state that existed when the plan was made.
                InboxRow inbox = LoadProcessingInbox(connection, tx, plan.InboxId);
                DemandInboxMatchesPlan(inbox, plan);
                // The organization mapping's effective range is tested against the draft's
                // accounting date, not against the time the event occurred.
                DemandMappingsStillValid(connection, tx, plan, draft.AccountingDateLocal);
                // Must run before InsertSourceLink. Once this application's own link row exists,
                // this check would always find it and throw.
                DemandNoPriorApplication(connection, tx, plan);
                // Runs before the journal is built, so dimension values that journal lines may
                // name already exist when ResolveDimension looks them up. Values that already
                // exist are left in place.
                EnsureRequiredAnalyticValues(connection, tx, draft);

                // From here on, the returned snapshot replaces the draft. It carries the database
                // id, the allocated number and the trimmed values, and it is what the handler and
                // the later checks read.
                AccountingDocumentSnapshot document =
                    InsertDocument(connection, tx, draft, userId, utcNow);
                // The link is built from the inbox row read from the database, not from the plan.
                // DemandInboxMatchesPlan has already required the two to agree.
                InsertSourceLink(connection, tx, document.Id, inbox);
                // Inventory rows reference the new document id, so they can only be written after
                // InsertDocument has returned it.
                InventoryRegisterWriteResult inventoryWrite = _inventoryWriter.InsertProjected(
                    connection,
                    tx,
                    document.Id,
                    inventoryPlan,
                    utcNow);
                // Runs after the inserts, but a missing or closed period still throws before
                // Commit, and disposal then drops those inserts.
                DemandOpenPeriod(
                    connection,
                    tx,
                    document.OrganizationId,
                    document.AccountingDateLocal);

                // Exactly one approved revision must cover the accounting date for this document
                // type. Zero or several matching revisions throw inside ResolveApprovedRule.
                ApprovedPostingRuleRevision rule =
                    ResolveApprovedRule(connection, tx, document.DocumentType, document.AccountingDateLocal);
                // The integrity check on the rule runs before its handler key is used to select
                // the code that builds the journal.
                PostingRuleRevisionPolicy.DemandIntegrity(rule);
                IPostingRuleHandler handler = _handlers.Resolve(rule.HandlerKey);
                // The account lookup is bound to this connection and transaction, so role bindings
                // are read within the same transaction. It is valid only until the using block
                // ends.
                PostingBuildContext context = new PostingBuildContext
                {
                    AccountingDocumentId = document.Id,
                    OrganizationId = document.OrganizationId,
                    AccountingDateLocal = document.AccountingDateLocal,
                    PostingRuleRevisionId = rule.Id,
                    Accounts = new TransactionAccountRoleLookup(
                        connection,
                        tx,
                        document.OrganizationId,
                        document.AccountingDateLocal)
                };
                // The handler gets the snapshot with its real id. Its output is not written until
                // the two checks below pass.
                JournalEntryDraft journal = handler.Build(context, document);
                // Stops a handler from returning a journal for another document, another
                // organization or another date.
                DemandJournalMatchesDocument(document, journal);
                // Balance is checked before any journal row is inserted, so an unbalanced journal
                // throws with no journal rows written.
                AccountingInvariantPolicy.DemandBalanced(journal.Lines);
                // Inserts the entry as Draft, adds its lines and posts it in one call. The
                // returned id is then recorded in evidence, audit and the result.
                long journalEntryId = InsertAndPostJournal(connection, tx, journal, utcNow);

                // The document moves to Posted only after its journal is posted, and it records
                // the rule revision that produced the journal.
                MarkDocumentPosted(connection, tx, document.Id, rule.Id, userId, utcNow);
                // This row is keyed by inbox id. DemandNoPriorApplication counts such rows, so its
                // presence blocks any later apply of the same inbox.
                InsertApplicationEvidence(
                    connection,
                    tx,
                    plan,
                    document.Id,
                    journalEntryId,
                    rule.Id,
                    expectedProjectedSha,
                    utcNow);
                // The last state change. It requires the row to still be Processing, so a change
                // of state after LoadProcessingInbox read the row makes it throw.
                MarkInboxApplied(connection, tx, plan.InboxId, utcNow);
                InsertAudit(
                    connection,
                    tx,
                    document.OrganizationId,
                    userId,
                    document.Id,
                    journalEntryId,
                    plan.InboxId,
                    expectedProjectedSha,
                    utcNow);

                // All rows written above become durable together at this call. The result object
                // is built only after Commit returns.
                tx.Commit();
                // The projected fingerprint in the result is the recomputed one, which equals the
                // plan's value apart from letter case.
                return new IntegrationAccountingApplyResult
                {
                    InboxId = plan.InboxId,
                    AccountingDocumentId = document.Id,
                    JournalEntryId = journalEntryId,
                    PostingRuleRevisionId = rule.Id,
                    ProjectedDocumentSha256 = expectedProjectedSha,
                    InventoryProjectionSha256 = inventoryWrite.ProjectionSha256,
                    InventoryMovementCount = inventoryWrite.MovementCount,
                    Message =
                    "Inbox -> source link -> AccountingDocument -> InventoryRegister -> JournalEntry -> Applied committed atomically."
                };
            }
        }

        /// <summary>
        /// Throws on null arguments, on a draft that AccountingDocumentPolicy rejects, on a plan
        /// with any blank or non-positive identity field, and on any disagreement between plan and
        /// draft about organization, document type, source kind or counterparty.
        /// </summary>
        private static void DemandPlan(
            IntegrationAccountingApplicationPlan plan,
            AccountingDocumentDraft draft)
        {
            if (plan == null)
                throw new ArgumentNullException(nameof(plan));
            if (draft == null)
                throw new ArgumentNullException(nameof(draft));
            AccountingDocumentPolicy.DemandValidDraft(draft);
            // Ids and versions must be at least 1 and Guids must not be empty. Both hash fields
            // must be exactly 64 characters after trimming, the length of a hex SHA-256 digest; a
            // 63-character value fails here.
            if (plan.InboxId <= 0
                || plan.ConnectionId <= 0
                || plan.EventId == Guid.Empty
                || string.IsNullOrWhiteSpace(plan.EventType)
                || plan.SchemaVersion <= 0
                || plan.SourceInstallationId == Guid.Empty
                || string.IsNullOrWhiteSpace(plan.SourceSystem)
                || string.IsNullOrWhiteSpace(plan.SourceEntityType)
                || string.IsNullOrWhiteSpace(plan.SourceEntityId)
                || plan.SourceEntityVersion <= 0
                || string.IsNullOrWhiteSpace(plan.PayloadSha256)
                || plan.PayloadSha256.Trim().Length != 64
                || string.IsNullOrWhiteSpace(plan.OrganizationExternalKey)
                || plan.OrganizationId <= 0
                || string.IsNullOrWhiteSpace(plan.ProjectedDocumentType)
                || string.IsNullOrWhiteSpace(plan.ProjectedDocumentSha256)
                || plan.ProjectedDocumentSha256.Trim().Length != 64)
            {
                throw new InvalidOperationException(
                    "Integration accounting application plan is incomplete.");
            }
            // Document type and source kind are compared ordinally, so letter case and surrounding
            // spaces must match exactly. The source kind must be the literal NorvaFen.
            if (draft.OrganizationId != plan.OrganizationId
                || !string.Equals(
                    draft.DocumentType,
                    plan.ProjectedDocumentType,
                    StringComparison.Ordinal)
                || !string.Equals(
                    draft.SourceKind,
                    "NorvaFen",
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Projected AccountingDocument does not match application plan.");
            }
            // A nullable comparison: both null passes, one null with the other set fails, and two
            // set values must be equal.
            if (draft.CounterpartyId != plan.CounterpartyId)
                throw new InvalidOperationException(
                    "Projected Counterparty does not match application plan.");
            // Only a mapped counterparty needs the source counterparty type and id, because
            // DemandMappingsStillValid looks up the counterparty mapping by them.
            if (plan.CounterpartyId.HasValue)
            {
                if (string.IsNullOrWhiteSpace(plan.SourceCounterpartyType)
                    || string.IsNullOrWhiteSpace(plan.SourceCounterpartyId))
                    throw new InvalidOperationException(
                        "Mapped Counterparty requires source counterparty identity.");
            }
        }

        /// <summary>
        /// Reads the inbox row by id within the transaction and returns it only when its state is
        /// exactly Processing. A missing row throws. Malformed Guid or date text in the row makes
        /// Guid.Parse or DateTime.Parse throw, which also aborts Apply.
        /// </summary>
        private static InboxRow LoadProcessingInbox(
            SqliteConnection connection,
            SqliteTransaction tx,
            long inboxId)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // The ordinal reads below depend on this column order. Adding or reordering a
                // column means renumbering every GetXxx index.
                cmd.CommandText =
                    @"SELECT
id,connection_id,event_id,event_type,schema_version,source_system,
source_installation_id,source_entity_type,source_entity_id,source_entity_version,
organization_external_key,occurred_at_utc,payload_sha256,state
FROM integration_inbox
WHERE id=@id
LIMIT 1;";
                // The id is sent as a parameter. The id column is the lookup key and LIMIT 1 caps
                // the read at one row.
                cmd.Parameters.AddWithValue("@id", inboxId);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException("IntegrationInbox row not found.");
                    // OccurredAtUtc is parsed with RoundtripKind, so an offset or Z suffix in the
                    // stored text is honoured before ToUniversalTime normalises the value. Text
                    // with no zone marker is treated as local time by ToUniversalTime.
                    InboxRow row = new InboxRow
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
                        OccurredAtUtc = DateTime.Parse(
                            reader.GetString(11),
                            null,
                            DateTimeStyles.RoundtripKind).ToUniversalTime(),
                        PayloadSha256 = reader.GetString(12),
                        State = reader.GetString(13)
                    };
                    // The state test is exact and ordinal. An inbox already marked Applied, or in
                    // any other state, cannot be applied again through this path.
                    if (row.State != "Processing")
                        throw new InvalidOperationException(
                            "Only Processing IntegrationInbox can be atomically applied.");
                    return row;
                }
            }
        }

        /// <summary>
        /// Compares every identity field of the stored inbox row with the plan. A single difference
        /// throws, because the plan was built from an inbox state that no longer exists.
        /// </summary>
        private static void DemandInboxMatchesPlan(
            InboxRow inbox,
            IntegrationAccountingApplicationPlan plan)
        {
            // Guids compare by value, so the case of their stored text does not matter. Strings
            // compare ordinally, except the payload hash, which ignores case. Because DemandPlan
            // requires a non-blank organization key, a NULL key column in the row can never match.
            if (inbox.Id != plan.InboxId
                || inbox.ConnectionId != plan.ConnectionId
                || inbox.EventId != plan.EventId
                || !string.Equals(inbox.EventType, plan.EventType, StringComparison.Ordinal)
                || inbox.SchemaVersion != plan.SchemaVersion
                || inbox.SourceInstallationId != plan.SourceInstallationId
                || !string.Equals(inbox.SourceSystem, plan.SourceSystem, StringComparison.Ordinal)
                || !string.Equals(inbox.SourceEntityType, plan.SourceEntityType, StringComparison.Ordinal)
                || !string.Equals(inbox.SourceEntityId, plan.SourceEntityId, StringComparison.Ordinal)
                || inbox.SourceEntityVersion != plan.SourceEntityVersion
                || !string.Equals(inbox.OrganizationExternalKey, plan.OrganizationExternalKey, StringComparison.Ordinal)
                || !string.Equals(inbox.PayloadSha256, plan.PayloadSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Integration application plan no longer matches durable Inbox identity.");
            }
        }

        /// <summary>
        /// Re-checks inside the transaction that the organization mapping, and the counterparty
        /// mapping when one is set, are still active and unambiguous for the values the plan was
        /// built from.
        /// </summary>
        private static void DemandMappingsStillValid(
            SqliteConnection connection,
            SqliteTransaction tx,
            IntegrationAccountingApplicationPlan plan,
            DateTime accountingDateLocal)
        {
            // NormalizeLocal yields yyyy-MM-ddTHH:mm:ss.fff text, and its first ten characters are
            // the yyyy-MM-dd date. The query compares that as text with effective_from and
            // effective_to, which orders correctly only when both sides use the same zero-padded
            // form.
            string date = NormalizeLocal(accountingDateLocal).Substring(0, 10);
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"SELECT COUNT(*)
FROM integration_organization_map m
JOIN organizations o ON o.id=m.organization_id
WHERE m.connection_id=@connection
  AND m.source_organization_key=@key
  AND m.organization_id=@organization
  AND m.is_active=1
  AND o.is_active=1
  AND m.effective_from<=@date
  AND (m.effective_to IS NULL OR m.effective_to>=@date);";
                cmd.Parameters.AddWithValue("@connection", plan.ConnectionId);
                cmd.Parameters.AddWithValue("@key", plan.OrganizationExternalKey);
                cmd.Parameters.AddWithValue("@organization", plan.OrganizationId);
                cmd.Parameters.AddWithValue("@date", date);
                // Exactly one row is required. Zero means the map or organization was deactivated,
                // repointed or is out of range for the date; two or more means overlapping active
                // maps.
                if (Convert.ToInt64(cmd.ExecuteScalar()) != 1L)
                    throw new InvalidOperationException(
                        "Organization mapping changed or is ambiguous before atomic apply.");
            }
            // The counterparty map has no date range. Only the active flags on the map and on the
            // counterparty are tested.
            if (plan.CounterpartyId.HasValue)
            {
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"SELECT COUNT(*)
FROM integration_counterparty_map m
JOIN counterparties c ON c.id=m.counterparty_id
WHERE m.connection_id=@connection
  AND m.source_entity_type=@type
  AND m.source_entity_id=@sourceId
  AND m.counterparty_id=@counterparty
  AND m.is_active=1
  AND c.is_active=1;";
                    cmd.Parameters.AddWithValue("@connection", plan.ConnectionId);
                    cmd.Parameters.AddWithValue("@type", plan.SourceCounterpartyType);
                    cmd.Parameters.AddWithValue("@sourceId", plan.SourceCounterpartyId);
                    cmd.Parameters.AddWithValue("@counterparty", plan.CounterpartyId.Value);
                    if (Convert.ToInt64(cmd.ExecuteScalar()) != 1L)
                        throw new InvalidOperationException(
                            "Counterparty mapping changed or is ambiguous before atomic apply.");
                }
            }
        }

        /// <summary>
        /// Throws when this inbox already has an evidence row, or when any source link already
        /// exists for the same source system, installation and event. This holds even if the
        /// earlier link belongs to a different inbox row.
        /// </summary>
        private static void DemandNoPriorApplication(
            SqliteConnection connection,
            SqliteTransaction tx,
            IntegrationAccountingApplicationPlan plan)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Two counts are summed so a single scalar answers both questions. No evidence row
                // plus one existing link gives 1, which throws; only a sum of 0 passes.
                cmd.CommandText =
                    @"SELECT
 (SELECT COUNT(*) FROM integration_application_evidence WHERE integration_inbox_id=@inbox)
 +
 (SELECT COUNT(*) FROM source_document_links
   WHERE source_system=@system
     AND source_installation_id=@installation
     AND source_event_id=@event);";
                cmd.Parameters.AddWithValue("@inbox", plan.InboxId);
                cmd.Parameters.AddWithValue("@system", plan.SourceSystem);
                // Guids are formatted here exactly as InsertSourceLink and
                // InsertApplicationEvidence write them: uppercase D format. The text comparison
                // only finds earlier rows if the formats match.
                cmd.Parameters.AddWithValue(
                    "@installation",
                    plan.SourceInstallationId.ToString("D").ToUpperInvariant());
                cmd.Parameters.AddWithValue(
                    "@event",
                    plan.EventId.ToString("D").ToUpperInvariant());
                if (Convert.ToInt64(cmd.ExecuteScalar()) != 0L)
                    throw new InvalidOperationException(
                        "Integration event already has durable application/source-link evidence.");
            }
        }

        /// <summary>
        /// Makes sure an analytic dimension value exists for the counterparty, for each line's
        /// product key, for the warehouse and for each payment dimension named by the draft.
        /// Missing values are created with NorvaFen as the external system.
        /// </summary>
        private static void EnsureRequiredAnalyticValues(
            SqliteConnection connection,
            SqliteTransaction tx,
            AccountingDocumentDraft draft)
        {
            // The counterparty must exist and be active. Its stable_uid serves as both the value's
            // stable uid and its external key, and display_name becomes the value's name.
            if (draft.CounterpartyId.HasValue)
            {
                string stableUid;
                string displayName;
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"SELECT stable_uid,display_name
FROM counterparties
WHERE id=@id AND is_active=1
LIMIT 1;";
                    cmd.Parameters.AddWithValue("@id", draft.CounterpartyId.Value);
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                            throw new InvalidOperationException(
                                "Mapped Accounting Counterparty is missing/inactive.");
                        stableUid = reader.GetString(0);
                        displayName = reader.GetString(1);
                    }
                }
                EnsureDimensionValue(
                    connection,
                    tx,
                    "Counterparty",
                    stableUid,
                    displayName,
                    "NorvaFen",
                    stableUid);
            }
            foreach (AccountingDocumentLineDraft line in draft.Lines)
            {
                // Lines with a blank product key are skipped. When the name snapshot is blank, the
                // trimmed key is used as the display name as well.
                if (!string.IsNullOrWhiteSpace(line.ExternalProductKey))
                    EnsureDimensionValue(
                        connection,
                        tx,
                        "Product",
                        line.ExternalProductKey.Trim(),
                        string.IsNullOrWhiteSpace(line.ProductNameSnapshot)
                            ? line.ExternalProductKey.Trim()
                            : line.ProductNameSnapshot.Trim(),
                        "NorvaFen",
                        line.ExternalProductKey.Trim());
            }
            // The warehouse has no separate name here, so its trimmed stable uid is used as uid,
            // display name and external key alike.
            if (!string.IsNullOrWhiteSpace(draft.WarehouseDimensionStableUid))
                EnsureDimensionValue(
                    connection,
                    tx,
                    "Warehouse",
                    draft.WarehouseDimensionStableUid.Trim(),
                    draft.WarehouseDimensionStableUid.Trim(),
                    "NorvaFen",
                    draft.WarehouseDimensionStableUid.Trim());
            foreach (AccountingDocumentPaymentDraft payment in draft.Payments)
            {
                // A payment needs both a type code and a value uid. The trimmed type code must
                // name an active dimension type, or EnsureDimensionValue throws.
                if (!string.IsNullOrWhiteSpace(payment.DimensionTypeCode)
                    && !string.IsNullOrWhiteSpace(payment.DimensionValueStableUid))
                    EnsureDimensionValue(
                        connection,
                        tx,
                        payment.DimensionTypeCode.Trim(),
                        payment.DimensionValueStableUid.Trim(),
                        payment.DimensionValueStableUid.Trim(),
                        "NorvaFen",
                        payment.DimensionValueStableUid.Trim());
            }
        }

        /// <summary>
        /// Finds the active dimension type by code, then inserts the value under that type. The
        /// call is repeatable: running it again for the same value changes nothing when an existing
        /// row conflicts.
        /// </summary>
        private static void EnsureDimensionValue(
            SqliteConnection connection,
            SqliteTransaction tx,
            string typeCode,
            string stableUid,
            string displayName,
            string externalSystem,
            string externalKey)
        {
            long typeId;
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"SELECT id
FROM analytic_dimension_types
WHERE code=@code AND is_active=1
LIMIT 1;";
                cmd.Parameters.AddWithValue("@code", typeCode);
                // ExecuteScalar returns null when no row matches, which is the case of an
                // unconfigured or inactive type.
                object value = cmd.ExecuteScalar();
                if (value == null)
                    throw new InvalidOperationException(
                        "Required analytic dimension type is not configured: " + typeCode + ".");
                typeId = Convert.ToInt64(value);
            }
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // OR IGNORE makes SQLite skip an insert that would break a UNIQUE or similar
                // constraint. An existing value, including its display name, is left unchanged
                // rather than updated.
                cmd.CommandText =
                    @"INSERT OR IGNORE INTO analytic_dimension_values(
dimension_type_id,stable_uid,display_name,external_system,external_key,is_active)
VALUES(@type,@uid,@name,@system,@key,1);";
                cmd.Parameters.AddWithValue("@type", typeId);
                cmd.Parameters.AddWithValue("@uid", stableUid);
                cmd.Parameters.AddWithValue("@name", displayName);
                cmd.Parameters.AddWithValue("@system", externalSystem);
                cmd.Parameters.AddWithValue("@key", externalKey);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Allocates a number, inserts the header as Draft and then the lines, payments,
        /// components, direct lines and their dimensions. It returns a snapshot made from the draft
        /// plus the generated id, uid and number.
        /// </summary>
        private static AccountingDocumentSnapshot InsertDocument(
            SqliteConnection connection,
            SqliteTransaction tx,
            AccountingDocumentDraft draft,
            long? userId,
            DateTime utcNow)
        {
            // The sequence key is the organization, the trimmed type and the document date's year.
            // It is not the accounting date, so a document dated in one year but accounted in the
            // next is numbered in the first year.
            long number = AllocateSequence(
                connection,
                tx,
                draft.OrganizationId,
                draft.DocumentType.Trim(),
                draft.DocumentDateLocal.Year,
                utcNow);
            string documentNumber = DocumentNumberPolicy.Format(
                draft.DocumentDateLocal.Year,
                number);
            // A fresh Guid on every call, stored as uppercase D-format text and kept as a Guid in
            // the snapshot.
            Guid stableUid = Guid.NewGuid();
            long documentId;
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // posting_rule_revision_id stays NULL until MarkDocumentPosted sets it.
                // last_insert_rowid in the same command returns the new row's id through
                // ExecuteScalar.
                cmd.CommandText =
                    @"INSERT INTO accounting_documents(
stable_uid,organization_id,document_type,document_number,
document_date_local,accounting_date_local,status,currency_code,total_minor,
counterparty_id,contract_id,source_kind,warehouse_dimension_stable_uid,
posting_rule_revision_id,memo,created_at_utc,created_by_user_id)
VALUES(
@uid,@organization,@type,@number,@documentDate,@accountingDate,'Draft',
@currency,@total,@counterparty,@contract,@source,@warehouse,NULL,@memo,@now,@user);
SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@uid", stableUid.ToString("D").ToUpperInvariant());
                cmd.Parameters.AddWithValue("@organization", draft.OrganizationId);
                cmd.Parameters.AddWithValue("@type", draft.DocumentType.Trim());
                cmd.Parameters.AddWithValue("@number", documentNumber);
                cmd.Parameters.AddWithValue("@documentDate", NormalizeLocal(draft.DocumentDateLocal));
                cmd.Parameters.AddWithValue(
                    "@accountingDate",
                    NormalizeLocal(draft.AccountingDateLocal));
                // The currency is trimmed and uppercased, so " eur" is stored as "EUR", and the
                // snapshot receives the same form.
                cmd.Parameters.AddWithValue("@currency", draft.CurrencyCode.Trim().ToUpperInvariant());
                cmd.Parameters.AddWithValue("@total", draft.TotalMinor);
                cmd.Parameters.AddWithValue(
                    "@counterparty",
                    draft.CounterpartyId.HasValue ? (object)draft.CounterpartyId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue(
                    "@contract",
                    draft.ContractId.HasValue ? (object)draft.ContractId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@source", draft.SourceKind.Trim());
                // Db turns blank text into NULL and trims everything else, so optional text
                // columns never store whitespace-only values.
                cmd.Parameters.AddWithValue(
                    "@warehouse",
                    Db(draft.WarehouseDimensionStableUid));
                cmd.Parameters.AddWithValue("@memo", Db(draft.Memo));
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                documentId = Convert.ToInt64(cmd.ExecuteScalar());
            }

            // Lines are numbered from 1 in enumeration order, so three lines get 1, 2 and 3.
            // Payments and direct lines keep their own independent counters.
            int lineNo = 0;
            foreach (AccountingDocumentLineDraft line in draft.Lines)
            {
                lineNo++;
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"INSERT INTO accounting_document_lines(
accounting_document_id,line_no,external_product_key,product_name_snapshot,
unit_code_snapshot,quantity_decimal,unit_price_minor,line_total_minor,cost_total_minor,memo)
VALUES(@document,@line,@product,@name,@unit,@quantity,@price,@total,@cost,@memo);";
                    cmd.Parameters.AddWithValue("@document", documentId);
                    cmd.Parameters.AddWithValue("@line", lineNo);
                    cmd.Parameters.AddWithValue("@product", Db(line.ExternalProductKey));
                    cmd.Parameters.AddWithValue("@name", Db(line.ProductNameSnapshot));
                    cmd.Parameters.AddWithValue("@unit", Db(line.UnitCodeSnapshot));
                    cmd.Parameters.AddWithValue("@quantity", Db(line.QuantityDecimal));
                    cmd.Parameters.AddWithValue(
                        "@price",
                        line.UnitPriceMinor.HasValue ? (object)line.UnitPriceMinor.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@total", line.LineTotalMinor);
                    cmd.Parameters.AddWithValue(
                        "@cost",
                        line.CostTotalMinor.HasValue ? (object)line.CostTotalMinor.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@memo", Db(line.Memo));
                    cmd.ExecuteNonQuery();
                }
            }
            int paymentNo = 0;
            foreach (AccountingDocumentPaymentDraft payment in draft.Payments)
            {
                paymentNo++;
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"INSERT INTO accounting_document_payments(
accounting_document_id,line_no,payment_type,amount_minor,
dimension_type_code,dimension_value_stable_uid,memo)
VALUES(@document,@line,@type,@amount,@dimensionType,@dimensionValue,@memo);";
                    cmd.Parameters.AddWithValue("@document", documentId);
                    cmd.Parameters.AddWithValue("@line", paymentNo);
                    cmd.Parameters.AddWithValue("@type", payment.PaymentType.Trim());
                    cmd.Parameters.AddWithValue("@amount", payment.AmountMinor);
                    cmd.Parameters.AddWithValue("@dimensionType", Db(payment.DimensionTypeCode));
                    cmd.Parameters.AddWithValue("@dimensionValue", Db(payment.DimensionValueStableUid));
                    cmd.Parameters.AddWithValue("@memo", Db(payment.Memo));
                    cmd.ExecuteNonQuery();
                }
            }
            // Components get no line number. Their code is trimmed, and a null ComponentCode would
            // throw here.
            foreach (AccountingDocumentComponentDraft component in draft.Components)
            {
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"INSERT INTO accounting_document_components(
accounting_document_id,component_code,amount_minor,
dimension_type_code,dimension_value_stable_uid,memo)
VALUES(@document,@code,@amount,@dimensionType,@dimensionValue,@memo);";
                    cmd.Parameters.AddWithValue("@document", documentId);
                    cmd.Parameters.AddWithValue("@code", component.ComponentCode.Trim());
                    cmd.Parameters.AddWithValue("@amount", component.AmountMinor);
                    cmd.Parameters.AddWithValue(
                        "@dimensionType",
                        Db(component.DimensionTypeCode));
                    cmd.Parameters.AddWithValue(
                        "@dimensionValue",
                        Db(component.DimensionValueStableUid));
                    cmd.Parameters.AddWithValue("@memo", Db(component.Memo));
                    cmd.ExecuteNonQuery();
                }
            }
            // Each direct line's row id is captured so its dimensions can reference it. The
            // dimensions are stored as trimmed codes and uids, not resolved to ids as journal
            // dimensions are.
            int directLineNo = 0;
            foreach (AccountingDirectPostingLineDraft direct in draft.DirectLines)
            {
                directLineNo++;
                long directLineId;
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"INSERT INTO accounting_document_direct_lines(
accounting_document_id,line_no,account_id,debit_minor,credit_minor,memo)
VALUES(@document,@line,@account,@debit,@credit,@memo);
SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@document", documentId);
                    cmd.Parameters.AddWithValue("@line", directLineNo);
                    cmd.Parameters.AddWithValue("@account", direct.AccountId);
                    cmd.Parameters.AddWithValue("@debit", direct.DebitMinor);
                    cmd.Parameters.AddWithValue("@credit", direct.CreditMinor);
                    cmd.Parameters.AddWithValue("@memo", Db(direct.Memo));
                    directLineId = Convert.ToInt64(cmd.ExecuteScalar());
                }
                foreach (KeyValuePair<string, string> dimension in direct.Dimensions)
                {
                    using (SqliteCommand cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText =
                            @"INSERT INTO accounting_document_direct_line_dimensions(
direct_line_id,dimension_type_code,dimension_value_stable_uid)
VALUES(@line,@type,@value);";
                        cmd.Parameters.AddWithValue("@line", directLineId);
                        cmd.Parameters.AddWithValue("@type", dimension.Key.Trim());
                        cmd.Parameters.AddWithValue("@value", dimension.Value.Trim());
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // SpecifyKind keeps the tick value and only drops the Kind, matching the unzoned local
            // text stored for both dates. Warehouse uid and memo are copied as given, without the
            // trimming Db applies to the stored values.
            AccountingDocumentSnapshot snapshot = new AccountingDocumentSnapshot
            {
                Id = documentId,
                StableUid = stableUid,
                OrganizationId = draft.OrganizationId,
                DocumentType = draft.DocumentType.Trim(),
                DocumentNumber = documentNumber,
                DocumentDateLocal = DateTime.SpecifyKind(draft.DocumentDateLocal, DateTimeKind.Unspecified),
                AccountingDateLocal = DateTime.SpecifyKind(draft.AccountingDateLocal, DateTimeKind.Unspecified),
                Status = "Draft",
                CurrencyCode = draft.CurrencyCode.Trim().ToUpperInvariant(),
                TotalMinor = draft.TotalMinor,
                CounterpartyId = draft.CounterpartyId,
                ContractId = draft.ContractId,
                SourceKind = draft.SourceKind.Trim(),
                WarehouseDimensionStableUid = draft.WarehouseDimensionStableUid,
                Memo = draft.Memo
            };
            // The snapshot's collections are filled with the same entries the draft holds, in the
            // same order as the numbered rows.
            foreach (AccountingDocumentLineDraft line in draft.Lines)
                snapshot.Lines.Add(line);
            foreach (AccountingDocumentPaymentDraft payment in draft.Payments)
                snapshot.Payments.Add(payment);
            foreach (AccountingDocumentComponentDraft component in draft.Components)
                snapshot.Components.Add(component);
            foreach (AccountingDirectPostingLineDraft direct in draft.DirectLines)
                snapshot.DirectLines.Add(direct);

            // The stable uid is read without an active filter. EnsureRequiredAnalyticValues
            // already required this counterparty to be active earlier in the same transaction.
            if (draft.CounterpartyId.HasValue)
            {
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"SELECT stable_uid FROM counterparties WHERE id=@id LIMIT 1;";
                    cmd.Parameters.AddWithValue("@id", draft.CounterpartyId.Value);
                    snapshot.CounterpartyStableUid = Convert.ToString(cmd.ExecuteScalar());
                }
            }
            if (draft.ContractId.HasValue)
            {
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"SELECT stable_uid FROM contracts WHERE id=@id LIMIT 1;";
                    cmd.Parameters.AddWithValue("@id", draft.ContractId.Value);
                    snapshot.ContractStableUid = Convert.ToString(cmd.ExecuteScalar());
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Records which source event produced the document. Its installation and event Guid text
        /// is what DemandNoPriorApplication searches on later calls.
        /// </summary>
        private static void InsertSourceLink(
            SqliteConnection connection,
            SqliteTransaction tx,
            long documentId,
            InboxRow inbox)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"INSERT INTO source_document_links(
accounting_document_id,source_system,source_installation_id,source_entity_type,
source_entity_id,source_entity_version,source_event_id,occurred_at_utc,payload_sha256)
VALUES(@document,@system,@installation,@type,@entity,@version,@event,@occurred,@sha);";
                cmd.Parameters.AddWithValue("@document", documentId);
                cmd.Parameters.AddWithValue("@system", inbox.SourceSystem);
                cmd.Parameters.AddWithValue(
                    "@installation",
                    inbox.SourceInstallationId.ToString("D").ToUpperInvariant());
                cmd.Parameters.AddWithValue("@type", inbox.SourceEntityType);
                cmd.Parameters.AddWithValue("@entity", inbox.SourceEntityId);
                cmd.Parameters.AddWithValue("@version", inbox.SourceEntityVersion);
                cmd.Parameters.AddWithValue(
                    "@event",
                    inbox.EventId.ToString("D").ToUpperInvariant());
                // The "o" format of a UTC value ends in Z, so the stored time round-trips with its
                // zone intact.
                cmd.Parameters.AddWithValue(
                    "@occurred",
                    inbox.OccurredAtUtc.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@sha", inbox.PayloadSha256);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts the entry as Draft, writes its lines and their resolved dimensions, then moves
        /// the entry to Posted. The entry id is returned only after that update succeeds.
        /// </summary>
        private static long InsertAndPostJournal(
            SqliteConnection connection,
            SqliteTransaction tx,
            JournalEntryDraft journal,
            DateTime utcNow)
        {
            long entryId;
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"INSERT INTO journal_entries(
stable_uid,accounting_document_id,organization_id,entry_date_local,state,
reverses_entry_id,created_at_utc)
VALUES(@uid,@document,@organization,@date,'Draft',NULL,@now);
SELECT last_insert_rowid();";
                // Each entry gets a new uid. It is not derived from the document's uid.
                cmd.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
                cmd.Parameters.AddWithValue("@document", journal.AccountingDocumentId);
                cmd.Parameters.AddWithValue("@organization", journal.OrganizationId);
                cmd.Parameters.AddWithValue("@date", NormalizeLocal(journal.EntryDateLocal));
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                entryId = Convert.ToInt64(cmd.ExecuteScalar());
            }

            int lineNo = 0;
            // Journal lines are numbered from 1 in the handler's order. Each line's currency is
            // trimmed and uppercased the same way as the document's currency.
            foreach (JournalEntryLineDraft line in journal.Lines)
            {
                lineNo++;
                long lineId;
                using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"INSERT INTO journal_entry_lines(
journal_entry_id,line_no,account_id,debit_minor,credit_minor,currency_code,memo)
VALUES(@entry,@line,@account,@debit,@credit,@currency,@memo);
SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@entry", entryId);
                    cmd.Parameters.AddWithValue("@line", lineNo);
                    cmd.Parameters.AddWithValue("@account", line.AccountId);
                    cmd.Parameters.AddWithValue("@debit", line.DebitMinor);
                    cmd.Parameters.AddWithValue("@credit", line.CreditMinor);
                    cmd.Parameters.AddWithValue("@currency", line.CurrencyCode.Trim().ToUpperInvariant());
                    cmd.Parameters.AddWithValue("@memo", Db(line.Memo));
                    lineId = Convert.ToInt64(cmd.ExecuteScalar());
                }
                // Each dimension key and value is resolved to type and value ids. A missing or
                // duplicated value throws and aborts the whole apply.
                foreach (KeyValuePair<string, string> dimension in line.Dimensions)
                {
                    ResolvedAnalyticDimension resolved = ResolveDimension(
                        connection,
                        tx,
                        dimension.Key,
                        dimension.Value);
                    using (SqliteCommand cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText =
                            @"INSERT INTO journal_line_dimensions(
journal_entry_line_id,dimension_type_id,dimension_value_id)
VALUES(@line,@type,@value);";
                        cmd.Parameters.AddWithValue("@line", lineId);
                        cmd.Parameters.AddWithValue("@type", resolved.DimensionTypeId);
                        cmd.Parameters.AddWithValue("@value", resolved.DimensionValueId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // A compare-and-set update: it posts only a row still in Draft, and any affected count
            // other than 1 throws.
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"UPDATE journal_entries
SET state='Posted',posted_at_utc=@now
WHERE id=@id AND state='Draft';";
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@id", entryId);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException(
                        "Integrated JournalEntry Draft -> Posted compare-and-set failed.");
            }
            return entryId;
        }

        /// <summary>
        /// Moves the document from Draft to Posted and records the rule revision, time and user.
        /// Any affected count other than 1, for example when the status is no longer Draft, throws.
        /// </summary>
        private static void MarkDocumentPosted(
            SqliteConnection connection,
            SqliteTransaction tx,
            long documentId,
            long ruleId,
            long? userId,
            DateTime utcNow)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"UPDATE accounting_documents
SET status='Posted',
    posting_rule_revision_id=@rule,
    posted_at_utc=@now,
    posted_by_user_id=@user
WHERE id=@id
  AND status='Draft';";
                cmd.Parameters.AddWithValue("@rule", ruleId);
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@id", documentId);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException(
                        "Integrated AccountingDocument Draft -> Posted compare-and-set failed.");
            }
        }

        /// <summary>
        /// Writes the row that ties the inbox to the document, journal and rule. The event Guid
        /// uses the same uppercase D text as the source link.
        /// </summary>
        private static void InsertApplicationEvidence(
            SqliteConnection connection,
            SqliteTransaction tx,
            IntegrationAccountingApplicationPlan plan,
            long documentId,
            long journalEntryId,
            long ruleId,
            string projectedSha,
            DateTime utcNow)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"INSERT INTO integration_application_evidence(
integration_inbox_id,accounting_document_id,connection_id,source_event_id,
source_entity_type,source_entity_id,source_entity_version,organization_id,
counterparty_id,projected_document_type,projected_document_sha256,
posting_rule_revision_id,journal_entry_id,applied_at_utc)
VALUES(
@inbox,@document,@connection,@event,@type,@entity,@version,@organization,
@counterparty,@documentType,@sha,@rule,@journal,@now);";
                cmd.Parameters.AddWithValue("@inbox", plan.InboxId);
                cmd.Parameters.AddWithValue("@document", documentId);
                cmd.Parameters.AddWithValue("@connection", plan.ConnectionId);
                cmd.Parameters.AddWithValue(
                    "@event",
                    plan.EventId.ToString("D").ToUpperInvariant());
                cmd.Parameters.AddWithValue("@type", plan.SourceEntityType);
                cmd.Parameters.AddWithValue("@entity", plan.SourceEntityId);
                cmd.Parameters.AddWithValue("@version", plan.SourceEntityVersion);
                cmd.Parameters.AddWithValue("@organization", plan.OrganizationId);
                cmd.Parameters.AddWithValue(
                    "@counterparty",
                    plan.CounterpartyId.HasValue ? (object)plan.CounterpartyId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@documentType", plan.ProjectedDocumentType);
                cmd.Parameters.AddWithValue("@sha", projectedSha);
                cmd.Parameters.AddWithValue("@rule", ruleId);
                cmd.Parameters.AddWithValue("@journal", journalEntryId);
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Moves the inbox from Processing to Applied and clears last_error. It throws unless
        /// exactly one row changes.
        /// </summary>
        private static void MarkInboxApplied(
            SqliteConnection connection,
            SqliteTransaction tx,
            long inboxId,
            DateTime utcNow)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"UPDATE integration_inbox
SET state='Applied',
    applied_at_utc=@now,
    last_error=NULL
WHERE id=@id
  AND state='Processing';";
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@id", inboxId);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException(
                        "Integrated Inbox Processing -> Applied compare-and-set failed.");
            }
        }

        /// <summary>
        /// Records one audit row per application. details_json is assembled by concatenation from
        /// two numbers and the fingerprint, and the document id is stored as decimal text.
        /// </summary>
        private static void InsertAudit(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            long? userId,
            long documentId,
            long journalEntryId,
            long inboxId,
            string projectedSha,
            DateTime utcNow)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"INSERT INTO accounting_audit_log(
organization_id,user_id,action_code,entity_type,entity_id,reason,details_json,created_at_utc)
VALUES(
@organization,@user,'INTEGRATION_ACCOUNTING_APPLIED',
'AccountingDocument',@entity,@reason,@details,@now);";
                cmd.Parameters.AddWithValue("@organization", organizationId);
                cmd.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@entity", documentId.ToString());
                cmd.Parameters.AddWithValue("@reason", "Atomic integration application committed.");
                cmd.Parameters.AddWithValue(
                    "@details",
                    "{\"inboxId\":" + inboxId +
                    ",\"journalEntryId\":" + journalEntryId +
                    ",\"projectionSha256\":\"" + projectedSha + "\"}");
                cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Looks up the period for the accounting date's year and month. A missing row passes null
        /// to AccountingPeriodPolicy.DemandOpen, and that policy decides whether to throw.
        /// </summary>
        private static void DemandOpenPeriod(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            DateTime accountingDate)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"SELECT status
FROM accounting_periods
WHERE organization_id=@organization
  AND year=@year
  AND month=@month
LIMIT 1;";
                cmd.Parameters.AddWithValue("@organization", organizationId);
                cmd.Parameters.AddWithValue("@year", accountingDate.Year);
                cmd.Parameters.AddWithValue("@month", accountingDate.Month);
                object value = cmd.ExecuteScalar();
                AccountingPeriodPolicy.DemandOpen(value == null ? null : Convert.ToString(value));
            }
        }

        /// <summary>
        /// Returns the single approved revision of an active rule for the document type whose
        /// effective range covers the date. It throws when none or more than one qualifies.
        /// </summary>
        private static ApprovedPostingRuleRevision ResolveApprovedRule(
            SqliteConnection connection,
            SqliteTransaction tx,
            string documentType,
            DateTime accountingDate)
        {
            // Formatted with the invariant culture, so the yyyy-MM-dd text does not vary with the
            // thread's culture.
            string date = accountingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            ApprovedPostingRuleRevision selected = null;
            int count = 0;
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // LIMIT 2 is enough to tell one match from several. Rows beyond the first are only
                // counted, never read.
                cmd.CommandText =
                    @"SELECT
r.id,r.posting_rule_id,r.revision_no,r.handler_key,
r.configuration_json,r.configuration_sha256
FROM posting_rules p
JOIN posting_rule_revisions r ON r.posting_rule_id=p.id
WHERE p.document_type=@type
  AND p.is_active=1
  AND r.is_approved=1
  AND r.effective_from<=@date
  AND (r.effective_to IS NULL OR r.effective_to>=@date)
ORDER BY r.effective_from DESC,r.revision_no DESC,r.id DESC
LIMIT 2;";
                cmd.Parameters.AddWithValue("@type", documentType);
                cmd.Parameters.AddWithValue("@date", date);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        count++;
                        if (count == 1)
                        {
                            // Only the first row is materialised. A NULL configuration becomes an
                            // empty string, while a NULL hash would make GetString throw.
                            selected = new ApprovedPostingRuleRevision
                            {
                                Id = reader.GetInt64(0),
                                PostingRuleId = reader.GetInt64(1),
                                RevisionNo = reader.GetInt32(2),
                                HandlerKey = reader.GetString(3),
                                ConfigurationJson = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                ConfigurationSha256 = reader.GetString(5)
                            };
                        }
                    }
                }
            }
            // With LIMIT 2, count ends at 0, 1 or 2; only 1 returns a revision.
            if (count == 0)
                throw new InvalidOperationException(
                    "No approved PostingRuleRevision for integrated document.");
            if (count > 1)
                throw new InvalidOperationException(
                    "Overlapping approved PostingRuleRevisions detected.");
            return selected;
        }

        /// <summary>
        /// Resolves a type code and value uid, both trimmed, to their ids. Both the type and the
        /// value must be active, and exactly one joined row must exist.
        /// </summary>
        private static ResolvedAnalyticDimension ResolveDimension(
            SqliteConnection connection,
            SqliteTransaction tx,
            string typeCode,
            string stableUid)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"SELECT t.id,v.id
FROM analytic_dimension_types t
JOIN analytic_dimension_values v ON v.dimension_type_id=t.id
WHERE t.code=@type
  AND v.stable_uid=@uid
  AND t.is_active=1
  AND v.is_active=1
LIMIT 2;";
                cmd.Parameters.AddWithValue("@type", typeCode.Trim());
                cmd.Parameters.AddWithValue("@uid", stableUid.Trim());
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException(
                            "Required analytic dimension value is missing: " + typeCode + "/" + stableUid + ".");
                    ResolvedAnalyticDimension resolved = new ResolvedAnalyticDimension
                    {
                        DimensionTypeId = reader.GetInt64(0),
                        DimensionValueId = reader.GetInt64(1)
                    };
                    // A second row means the same uid exists more than once under active types
                    // with this code, so the value is ambiguous and the method throws.
                    if (reader.Read())
                        throw new InvalidOperationException(
                            "Duplicate analytic dimension value detected.");
                    return resolved;
                }
            }
        }

        /// <summary>
        /// Returns the next document number for an organization, type and year, creating the
        /// counter at first use. For example, with no row it returns 1 and stores 2; the next call
        /// reads 2, moves the row from 2 to 3 and returns 2.
        /// </summary>
        private static long AllocateSequence(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            string documentType,
            int year,
            DateTime utcNow)
        {
            long number;
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"SELECT next_value
FROM document_number_sequences
WHERE organization_id=@organization
  AND document_type=@type
  AND year=@year
LIMIT 1;";
                cmd.Parameters.AddWithValue("@organization", organizationId);
                cmd.Parameters.AddWithValue("@type", documentType);
                cmd.Parameters.AddWithValue("@year", year);
                object value = cmd.ExecuteScalar();
                if (value == null)
                {
                    // The first number of a new key is 1. The stored next_value of 2 makes the
                    // following call return 2.
                    number = 1;
                    using (SqliteCommand insert = connection.CreateCommand())
                    {
                        insert.Transaction = tx;
                        insert.CommandText =
                            @"INSERT INTO document_number_sequences(
organization_id,document_type,year,next_value,updated_at_utc)
VALUES(@organization,@type,@year,2,@now);";
                        insert.Parameters.AddWithValue("@organization", organizationId);
                        insert.Parameters.AddWithValue("@type", documentType);
                        insert.Parameters.AddWithValue("@year", year);
                        insert.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                        insert.ExecuteNonQuery();
                    }
                }
                else
                {
                    number = Convert.ToInt64(value);
                    using (SqliteCommand update = connection.CreateCommand())
                    {
                        update.Transaction = tx;
                        update.CommandText =
                            @"UPDATE document_number_sequences
SET next_value=@next,
    updated_at_utc=@now
WHERE organization_id=@organization
  AND document_type=@type
  AND year=@year
  AND next_value=@expected;";
                        // checked makes a counter at long.MaxValue throw OverflowException instead
                        // of wrapping to a negative number.
                        update.Parameters.AddWithValue("@next", checked(number + 1L));
                        update.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                        update.Parameters.AddWithValue("@organization", organizationId);
                        update.Parameters.AddWithValue("@type", documentType);
                        update.Parameters.AddWithValue("@year", year);
                        update.Parameters.AddWithValue("@expected", number);
                        // The update matches only while next_value still equals the value read, so
                        // a change in between leaves zero rows affected and throws rather than
                        // issuing the same number twice.
                        if (update.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException(
                                "Integrated document sequence compare-and-set failed.");
                    }
                }
            }
            return number;
        }

        /// <summary>
        /// Throws when the handler returned null or a journal for another document, organization or
        /// date. DateTime inequality compares ticks only, so a difference in Kind alone passes.
        /// </summary>
        private static void DemandJournalMatchesDocument(
            AccountingDocumentSnapshot document,
            JournalEntryDraft journal)
        {
            if (journal == null
                || journal.AccountingDocumentId != document.Id
                || journal.OrganizationId != document.OrganizationId
                || journal.EntryDateLocal != document.AccountingDateLocal)
                throw new InvalidOperationException(
                    "Posting handler JournalEntry does not match integrated AccountingDocument.");
        }

        /// <summary>
        /// Blank or whitespace text becomes DBNull, and anything else is trimmed: "  abc " is
        /// stored as "abc" and "   " as NULL.
        /// </summary>
        private static object Db(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Drops the Kind and formats to millisecond precision with the invariant culture. No
        /// time-zone conversion happens and no offset is written.
        /// </summary>
        private static string NormalizeLocal(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
                .ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Holds one inbox row as read by LoadProcessingInbox. The Guid and time columns are
        /// already parsed into typed values.
        /// </summary>
        private sealed class InboxRow
        {
            public long Id { get; set; }
            public long ConnectionId { get; set; }
            public Guid EventId { get; set; }
            public string EventType { get; set; }
            public int SchemaVersion { get; set; }
            public string SourceSystem { get; set; }
            public Guid SourceInstallationId { get; set; }
            public string SourceEntityType { get; set; }
            public string SourceEntityId { get; set; }
            public int SourceEntityVersion { get; set; }
            public string OrganizationExternalKey { get; set; }
            public DateTime OccurredAtUtc { get; set; }
            public string PayloadSha256 { get; set; }
            public string State { get; set; }
        }

        /// <summary>
        /// Lets a posting handler resolve account roles through the caller's open transaction. It
        /// reads only what that transaction sees and must not be used after the transaction is
        /// disposed.
        /// </summary>
        internal sealed class TransactionAccountRoleLookup : IAccountRoleLookup
        {
            private readonly SqliteConnection _connection;
            private readonly SqliteTransaction _tx;
            private readonly long _organizationId;
            /// <summary>
            /// The date is fixed at construction, so every role resolved through one instance uses
            /// the same accounting date.
            /// </summary>
            private readonly string _date;

            public TransactionAccountRoleLookup(
                SqliteConnection connection,
                SqliteTransaction tx,
                long organizationId,
                DateTime accountingDate)
            {
                _connection = connection;
                _tx = tx;
                _organizationId = organizationId;
                _date = accountingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Returns the single binding for the role that covers the date and points to an active
            /// account. Zero or overlapping bindings throw; LIMIT 2 is enough to tell one from
            /// several.
            /// </summary>
            public AccountRoleResolution Resolve(string roleCode)
            {
                AccountRoleResolution selected = null;
                int count = 0;
                using (SqliteCommand cmd = _connection.CreateCommand())
                {
                    cmd.Transaction = _tx;
                    cmd.CommandText =
                        @"SELECT
b.id,b.organization_id,b.role_code,b.account_id,b.effective_from,b.effective_to
FROM account_role_bindings b
JOIN accounts a ON a.id=b.account_id
WHERE b.organization_id=@organization
  AND b.role_code=@role
  AND b.effective_from<=@date
  AND (b.effective_to IS NULL OR b.effective_to>=@date)
  AND a.is_active=1
ORDER BY b.effective_from DESC,b.id DESC
LIMIT 2;";
                    cmd.Parameters.AddWithValue("@organization", _organizationId);
                    cmd.Parameters.AddWithValue("@role", roleCode);
                    cmd.Parameters.AddWithValue("@date", _date);
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            count++;
                            if (count == 1)
                            {
                                // The effective dates must be stored as exact yyyy-MM-dd text. Any
                                // other form makes ParseExact throw FormatException, and a NULL
                                // effective_to becomes a null EffectiveTo.
                                selected = new AccountRoleResolution
                                {
                                    BindingId = reader.GetInt64(0),
                                    OrganizationId = reader.GetInt64(1),
                                    RoleCode = reader.GetString(2),
                                    AccountId = reader.GetInt64(3),
                                    EffectiveFrom = DateTime.ParseExact(
                                        reader.GetString(4),
                                        "yyyy-MM-dd",
                                        System.Globalization.CultureInfo.InvariantCulture),
                                    EffectiveTo = reader.IsDBNull(5)
                                        ? (DateTime?)null
                                        : DateTime.ParseExact(
                                            reader.GetString(5),
                                            "yyyy-MM-dd",
                                            System.Globalization.CultureInfo.InvariantCulture)
                                };
                            }
                        }
                    }
                }
                // count ends at 0, 1 or 2; only 1 returns, and the role code is named in either
                // error message.
                if (count == 0)
                    throw new InvalidOperationException(
                        "No active account binding for role '" + roleCode + "'.");
                if (count > 1)
                    throw new InvalidOperationException(
                        "Overlapping account-role bindings detected for '" + roleCode + "'.");
                return selected;
            }
        }
    }
}
