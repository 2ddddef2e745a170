/*
 * Posts one draft accounting document: it checks the period and posting rule, has a posting
 * handler build the journal entry, and writes the entry plus inventory, fixed-asset, cash and
 * audit records inside a single SQLite transaction. Post runs the whole sequence. The private
 * helpers load the document, find the single effective rule or dimension, and format local dates.
 * The nested TransactionAccountRoleLookup gives the handler account-role lookups that run on the
 * same connection and transaction, so everything it reads belongs to the same unit of work. Any
 * exception before tx.Commit leaves the transaction uncommitted, and disposing it rolls back every
 * insert and update made so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccountingPostingService
    {
        /// <summary>
        /// The connection factory opens each connection, and the handler registry maps a rule
        /// revision's HandlerKey to the code that builds journal lines.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;
        private readonly IPostingRuleHandlerRegistry _handlers;
        /// <summary>
        /// The projection and writer pairs are created by the constructor rather than injected.
        /// Each projection turns the document into a plan, and its writer inserts that plan using
        /// the caller's connection and transaction.
        /// </summary>
        private readonly InventoryMovementProjectionService _inventoryProjection;
        private readonly SqliteInventoryRegisterWriter _inventoryWriter;
        private readonly FixedAssetMovementProjectionService _fixedAssetProjection;
        private readonly SqliteFixedAssetRegisterWriter _fixedAssetWriter;
        private readonly SqliteCashLedgerEvidenceWriter _cashEvidenceWriter;
        /// <summary>
        /// This may be null. In that case Post skips the approval check completely.
        /// </summary>
        private readonly SqliteAccountingDocumentApprovalService _approvals;

        /// <summary>
        /// Only the connection factory and handler registry are required. Leaving out the approval
        /// service turns off approval enforcement for this instance.
        /// </summary>
        public SqliteAccountingPostingService(
            IAccountingConnectionFactory connections,
            IPostingRuleHandlerRegistry handlers,
            SqliteAccountingDocumentApprovalService approvals = null)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
            _handlers = handlers ?? throw new ArgumentNullException(nameof(handlers));
            _inventoryProjection = new InventoryMovementProjectionService();
            _inventoryWriter = new SqliteInventoryRegisterWriter();
            _fixedAssetProjection = new FixedAssetMovementProjectionService();
            _fixedAssetWriter = new SqliteFixedAssetRegisterWriter();
            _cashEvidenceWriter = new SqliteCashLedgerEvidenceWriter();
            _approvals = approvals;
        }

        /// <summary>
        /// Steps run in a fixed order. The document is loaded and validated, then the period and
        /// rule are checked, then the handler builds the draft. After that the inventory and
        /// fixed-asset registers are written, the journal entry and its lines are inserted as
        /// Draft, and both the entry and the document are flipped to Posted. Cash evidence and the
        /// audit row come last, then the commit. The result carries the summed debit and credit and
        /// the projection hashes and counts returned by the register writers.
        /// </summary>
        public AccountingPostResult Post(
            long accountingDocumentId,
            long? userId,
            DateTime utcNow)
        {
            // Zero or negative ids are rejected before any connection is opened.
            if (accountingDocumentId <= 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(accountingDocumentId));
            }

            // The approval check runs before the connection and transaction are opened, so it does
            // not take part in the posting transaction.
            if (_approvals != null)
            {
                _approvals.DemandCanPost(accountingDocumentId, userId);
            }

            using (SqliteConnection connection = _connections.Open())
            {
                // Every later command sets Transaction to this tx, so all reads and writes belong
                // to one unit that commits only at the end.
                using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(
                    connection))
                {
                    // This throws if the id does not exist or the document is no longer Draft.
                    // That stops a document from being posted twice.
                    AccountingDocumentSnapshot document = LoadDraftDocument(
                        connection,
                        tx,
                        accountingDocumentId);

                    // The period is chosen by the year and month of the accounting date, not the
                    // document date.
                    DemandOpenPeriod(connection, tx, document.OrganizationId, document.AccountingDateLocal);

                    // Exactly one approved revision must cover the accounting date. Zero or two
                    // candidates both throw here.
                    ApprovedPostingRuleRevision rule = ResolveApprovedRule(
                        connection,
                        tx,
                        document.DocumentType,
                        document.AccountingDateLocal);

                    // The revision is checked before its handler is resolved, so a revision that
                    // fails the integrity check never reaches handler code.
                    PostingRuleRevisionPolicy.DemandIntegrity(rule);
                    IPostingRuleHandler handler = _handlers.Resolve(rule.HandlerKey);

                    // The lookup captures this connection, transaction, organization and
                    // accounting date. Role bindings the handler resolves are therefore read as of
                    // the document's own date.
                    TransactionAccountRoleLookup accounts = new TransactionAccountRoleLookup(
                        connection,
                        tx,
                        document.OrganizationId,
                        document.AccountingDateLocal);

                    PostingBuildContext context = new PostingBuildContext
                    {
                        AccountingDocumentId = document.Id,
                        OrganizationId = document.OrganizationId,
                        AccountingDateLocal = document.AccountingDateLocal,
                        PostingRuleRevisionId = rule.Id,
                        Accounts = accounts
                    };

                    // The handler receives both the context (ids, date, account lookup) and the
                    // full snapshot, including lines, payments, components and direct lines.
                    JournalEntryDraft draft = handler.Build(context, document);

                    // The handler's output is checked against the loaded document before anything
                    // is written, so a handler cannot post to another document, organization or
                    // date.
                    DemandPostingDraftMatches(document, draft);

                    // Balancing is checked on the draft lines before insertion. The running totals
                    // computed further down are only reported in the result.
                    AccountingInvariantPolicy.DemandBalanced(draft.Lines);

                    // The inventory projection takes an AccountingDocumentDraft rather than the
                    // snapshot, so the snapshot is copied into that shape first.
                    AccountingDocumentDraft inventoryDocument = ToInventoryDraft(document);

                    InventoryProjectionPlan inventoryPlan =
                        _inventoryProjection.Project(inventoryDocument);

                    // Register rows are written before the journal entry exists. They are tied to
                    // the document id, not to the entry.
                    InventoryRegisterWriteResult inventoryWriteResult =
                        _inventoryWriter.InsertProjected(
                            connection,
                            tx,
                            document.Id,
                            inventoryPlan,
                            utcNow);

                    // Unlike the inventory path, the fixed-asset projection and writer take the
                    // snapshot directly.
                    FixedAssetProjectionPlan fixedAssetPlan =
                        _fixedAssetProjection.Project(document);

                    FixedAssetRegisterWriteResult fixedAssetWriteResult =
                        _fixedAssetWriter.InsertProjected(
                            connection,
                            tx,
                            document,
                            fixedAssetPlan,
                            utcNow);

                    // The entry is inserted as Draft with no reversal link. SELECT
                    // last_insert_rowid() in the same command returns its new id.
                    long journalEntryId;
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText =
@"INSERT INTO journal_entries(
stable_uid,accounting_document_id,organization_id,entry_date_local,state,
reverses_entry_id,created_at_utc)
VALUES(@uid,@document,@organization,@date,'Draft',NULL,@now);
SELECT last_insert_rowid();";
                        // The stable uid is a new GUID in hyphenated 36-character form,
                        // uppercased.
                        command.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
                        command.Parameters.AddWithValue("@document", document.Id);
                        command.Parameters.AddWithValue("@organization", document.OrganizationId);
                        // The entry date uses the same fixed text format that ParseLocal reads, so
                        // the stored value has the same shape as the document's
                        // accounting_date_local.
                        command.Parameters.AddWithValue("@date", NormalizeLocal(document.AccountingDateLocal));
                        // ToUniversalTime leaves a Utc-kind value unchanged but converts Local or
                        // Unspecified values from the machine's local time. The stored timestamp
                        // therefore depends on the Kind of utcNow.
                        command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                        journalEntryId = Convert.ToInt64(command.ExecuteScalar());
                    }

                    // These running totals only feed the result. For lines of 500/0 and 0/500
                    // minor units, both totals end at 500.
                    long debit = 0L;
                    long credit = 0L;
                    // Line numbers are assigned here from the draft's order, starting at 1, not
                    // taken from the handler.
                    int lineNo = 0;
                    foreach (JournalEntryLineDraft line in draft.Lines)
                    {
                        lineNo++;
                        // The checked addition throws OverflowException if a total exceeds
                        // long.MaxValue, which aborts the posting before the commit.
                        debit = checked(debit + line.DebitMinor);
                        credit = checked(credit + line.CreditMinor);

                        long lineId;
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText =
@"INSERT INTO journal_entry_lines(
journal_entry_id,line_no,account_id,debit_minor,credit_minor,currency_code,memo)
VALUES(@entry,@line,@account,@debit,@credit,@currency,@memo);
SELECT last_insert_rowid();";
                            command.Parameters.AddWithValue("@entry", journalEntryId);
                            command.Parameters.AddWithValue("@line", lineNo);
                            command.Parameters.AddWithValue("@account", line.AccountId);
                            command.Parameters.AddWithValue("@debit", line.DebitMinor);
                            command.Parameters.AddWithValue("@credit", line.CreditMinor);
                            // The currency code is trimmed and uppercased, so " eur" is stored as
                            // "EUR". A null CurrencyCode would throw here.
                            command.Parameters.AddWithValue("@currency", line.CurrencyCode.Trim().ToUpperInvariant());
                            // A null or whitespace memo is stored as SQL NULL. Otherwise the
                            // trimmed text is stored.
                            command.Parameters.AddWithValue("@memo", Db(line.Memo));
                            lineId = Convert.ToInt64(command.ExecuteScalar());
                        }

                        // Lines without a dimension map get no dimension rows. Each key/value pair
                        // is a type code and a value stable uid.
                        if (line.Dimensions != null)
                        {
                            foreach (KeyValuePair<string, string> dimension in line.Dimensions)
                            {
                                // Each dimension must resolve to exactly one active type/value
                                // pair, or the whole posting fails.
                                ResolvedAnalyticDimension resolved = ResolveDimension(
                                    connection,
                                    tx,
                                    dimension.Key,
                                    dimension.Value);

                                using (SqliteCommand command = connection.CreateCommand())
                                {
                                    command.Transaction = tx;
                                    command.CommandText =
@"INSERT INTO journal_line_dimensions(
journal_entry_line_id,dimension_type_id,dimension_value_id)
VALUES(@line,@type,@value);";
                                    command.Parameters.AddWithValue("@line", lineId);
                                    command.Parameters.AddWithValue("@type", resolved.DimensionTypeId);
                                    command.Parameters.AddWithValue("@value", resolved.DimensionValueId);
                                    command.ExecuteNonQuery();
                                }
                            }
                        }
                    }

                    // This compare-and-set moves the new entry from Draft to Posted. The state
                    // guard makes the update affect zero rows if the entry is not in Draft.
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText =
@"UPDATE journal_entries
SET state='Posted',
    posted_at_utc=@now
WHERE id=@id
  AND state='Draft';";
                        command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                        command.Parameters.AddWithValue("@id", journalEntryId);

                        // Anything other than exactly one updated row throws, and the uncommitted
                        // inserts are rolled back.
                        if (command.ExecuteNonQuery() != 1)
                        {
                            throw new InvalidOperationException(
                                "JournalEntry Draft -> Posted compare-and-set failed.");
                        }
                    }

                    // The document flips to Posted only if it is still Draft. This update also
                    // records which rule revision, time and user posted it.
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText =
@"UPDATE accounting_documents
SET status='Posted',
    posting_rule_revision_id=@rule,
    posted_at_utc=@now,
    posted_by_user_id=@user
WHERE id=@id
  AND status='Draft';";
                        command.Parameters.AddWithValue("@rule", rule.Id);
                        command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                        // A null user id is written as SQL NULL.
                        command.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                        command.Parameters.AddWithValue("@id", document.Id);

                        if (command.ExecuteNonQuery() != 1)
                        {
                            throw new InvalidOperationException(
                                "AccountingDocument Draft -> Posted compare-and-set failed.");
                        }
                    }

                    // Cash evidence is written only after both Posted flips, keyed by the new
                    // journal entry id.
                    _cashEvidenceWriter.InsertForPostedEntry(
                        connection,
                        tx,
                        journalEntryId,
                        utcNow);

                    // The audit row records the rule revision id and its configuration hash
                    // alongside the entry id.
                    InsertAudit(
                        connection,
                        tx,
                        document.OrganizationId,
                        userId,
                        document.Id,
                        journalEntryId,
                        rule.Id,
                        rule.ConfigurationSha256,
                        utcNow);

                    // This is the only commit. Nothing written above is kept unless execution
                    // reaches this line.
                    tx.Commit();

                    return new AccountingPostResult
                    {
                        AccountingDocumentId = document.Id,
                        JournalEntryId = journalEntryId,
                        PostingRuleRevisionId = rule.Id,
                        DebitMinor = debit,
                        CreditMinor = credit,
                        InventoryProjectionSha256 = inventoryWriteResult.ProjectionSha256,
                        InventoryMovementCount = inventoryWriteResult.MovementCount,
                        FixedAssetProjectionSha256 = fixedAssetWriteResult.ProjectionSha256,
                        FixedAssetMovementCount = fixedAssetWriteResult.MovementCount,
                        Message =
                            "Accounting document, Inventory/FixedAsset/Cash evidence and balanced JournalEntry posted atomically."
                    };
                }
            }
        }

        /// <summary>
        /// Copies the snapshot's header fields and every line, payment, component and direct line
        /// into a new draft, in their loaded order. Snapshot-only fields such as Id, StableUid,
        /// DocumentNumber and Status are not copied.
        /// </summary>
        private static AccountingDocumentDraft ToInventoryDraft(
            AccountingDocumentSnapshot document)
        {
            AccountingDocumentDraft draft = new AccountingDocumentDraft
            {
                OrganizationId = document.OrganizationId,
                DocumentType = document.DocumentType,
                DocumentDateLocal = document.DocumentDateLocal,
                AccountingDateLocal = document.AccountingDateLocal,
                CurrencyCode = document.CurrencyCode,
                TotalMinor = document.TotalMinor,
                CounterpartyId = document.CounterpartyId,
                ContractId = document.ContractId,
                SourceKind = document.SourceKind,
                WarehouseDimensionStableUid = document.WarehouseDimensionStableUid,
                Memo = document.Memo
            };

            // The same item objects from the snapshot are added to the draft's collections.
            foreach (AccountingDocumentLineDraft line in document.Lines)
            {
                draft.Lines.Add(line);
            }

            foreach (AccountingDocumentPaymentDraft payment in document.Payments)
            {
                draft.Payments.Add(payment);
            }

            foreach (AccountingDocumentComponentDraft component in document.Components)
            {
                draft.Components.Add(component);
            }

            foreach (AccountingDirectPostingLineDraft directLine in document.DirectLines)
            {
                draft.DirectLines.Add(directLine);
            }

            return draft;
        }

        /// <summary>
        /// Reads the Draft header row, then its lines, payments, components, direct lines and
        /// direct-line dimensions, each in its own query on the same transaction. Every query
        /// filters by document id.
        /// </summary>
        private static AccountingDocumentSnapshot LoadDraftDocument(
            SqliteConnection connection,
            SqliteTransaction tx,
            long documentId)
        {
            AccountingDocumentSnapshot document;

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Counterparty and contract use LEFT JOINs so a document without them still loads.
                // Their stable uids then come back as NULL.
                command.CommandText =
@"SELECT
d.id,d.stable_uid,d.organization_id,d.document_type,d.document_number,
d.document_date_local,d.accounting_date_local,d.status,d.currency_code,d.total_minor,
d.counterparty_id,cp.stable_uid,d.contract_id,ct.stable_uid,
d.source_kind,d.warehouse_dimension_stable_uid,d.posting_rule_revision_id,d.memo
FROM accounting_documents d
LEFT JOIN counterparties cp ON cp.id=d.counterparty_id
LEFT JOIN contracts ct ON ct.id=d.contract_id
WHERE d.id=@id
  AND d.status='Draft'
LIMIT 1;";
                command.Parameters.AddWithValue("@id", documentId);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // A missing id and a non-Draft status both fail here with the same message.
                    if (!reader.Read())
                    {
                        throw new InvalidOperationException("Only Draft AccountingDocument can be posted.");
                    }

                    document = new AccountingDocumentSnapshot
                    {
                        Id = reader.GetInt64(0),
                        StableUid = Guid.Parse(reader.GetString(1)),
                        OrganizationId = reader.GetInt64(2),
                        DocumentType = reader.GetString(3),
                        DocumentNumber = reader.GetString(4),
                        DocumentDateLocal = ParseLocal(reader.GetString(5)),
                        AccountingDateLocal = ParseLocal(reader.GetString(6)),
                        Status = reader.GetString(7),
                        CurrencyCode = reader.GetString(8),
                        TotalMinor = reader.GetInt64(9),
                        CounterpartyId = reader.IsDBNull(10) ? (long?)null : reader.GetInt64(10),
                        CounterpartyStableUid = reader.IsDBNull(11) ? null : reader.GetString(11),
                        ContractId = reader.IsDBNull(12) ? (long?)null : reader.GetInt64(12),
                        ContractStableUid = reader.IsDBNull(13) ? null : reader.GetString(13),
                        SourceKind = reader.GetString(14),
                        WarehouseDimensionStableUid = reader.IsDBNull(15) ? null : reader.GetString(15),
                        PostingRuleRevisionId = reader.IsDBNull(16) ? (long?)null : reader.GetInt64(16),
                        Memo = reader.IsDBNull(17) ? null : reader.GetString(17)
                    };
                }
            }

            // Document lines come back in line_no order, which is the order the projections and
            // handler see.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
@"SELECT
external_product_key,product_name_snapshot,unit_code_snapshot,quantity_decimal,
unit_price_minor,line_total_minor,cost_total_minor,memo
FROM accounting_document_lines
WHERE accounting_document_id=@document
ORDER BY line_no;";
                command.Parameters.AddWithValue("@document", documentId);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        document.Lines.Add(new AccountingDocumentLineDraft
                        {
                            ExternalProductKey = reader.IsDBNull(0) ? null : reader.GetString(0),
                            ProductNameSnapshot = reader.IsDBNull(1) ? null : reader.GetString(1),
                            UnitCodeSnapshot = reader.IsDBNull(2) ? null : reader.GetString(2),
                            QuantityDecimal = reader.IsDBNull(3) ? null : reader.GetString(3),
                            UnitPriceMinor = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                            LineTotalMinor = reader.GetInt64(5),
                            CostTotalMinor = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6),
                            Memo = reader.IsDBNull(7) ? null : reader.GetString(7)
                        });
                    }
                }
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
@"SELECT payment_type,amount_minor,dimension_type_code,
dimension_value_stable_uid,memo
FROM accounting_document_payments
WHERE accounting_document_id=@document
ORDER BY line_no;";
                command.Parameters.AddWithValue("@document", documentId);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        document.Payments.Add(new AccountingDocumentPaymentDraft
                        {
                            PaymentType = reader.GetString(0),
                            AmountMinor = reader.GetInt64(1),
                            DimensionTypeCode = reader.IsDBNull(2) ? null : reader.GetString(2),
                            DimensionValueStableUid = reader.IsDBNull(3) ? null : reader.GetString(3),
                            Memo = reader.IsDBNull(4) ? null : reader.GetString(4)
                        });
                    }
                }
            }

            // Components are ordered by component_code, not by a line number.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
@"SELECT component_code,amount_minor,dimension_type_code,
dimension_value_stable_uid,memo
FROM accounting_document_components
WHERE accounting_document_id=@document
ORDER BY component_code;";
                command.Parameters.AddWithValue("@document", documentId);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        document.Components.Add(new AccountingDocumentComponentDraft
                        {
                            ComponentCode = reader.GetString(0),
                            AmountMinor = reader.GetInt64(1),
                            DimensionTypeCode = reader.IsDBNull(2) ? null : reader.GetString(2),
                            DimensionValueStableUid = reader.IsDBNull(3) ? null : reader.GetString(3),
                            Memo = reader.IsDBNull(4) ? null : reader.GetString(4)
                        });
                    }
                }
            }

            // This maps each direct line's database id to its draft object, so the next query can
            // attach dimensions to the right line.
            Dictionary<long, AccountingDirectPostingLineDraft> directMap =
                new Dictionary<long, AccountingDirectPostingLineDraft>();

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
@"SELECT id,account_id,debit_minor,credit_minor,memo
FROM accounting_document_direct_lines
WHERE accounting_document_id=@document
ORDER BY line_no;";
                command.Parameters.AddWithValue("@document", documentId);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        AccountingDirectPostingLineDraft line =
                            new AccountingDirectPostingLineDraft
                            {
                                AccountId = reader.GetInt64(1),
                                DebitMinor = reader.GetInt64(2),
                                CreditMinor = reader.GetInt64(3),
                                Memo = reader.IsDBNull(4) ? null : reader.GetString(4)
                            };

                        // The row id is used only as the map key and is not stored on the draft
                        // line.
                        directMap.Add(reader.GetInt64(0), line);
                        document.DirectLines.Add(line);
                    }
                }
            }

            // Dimensions for every direct line of the document are read in one query, joined
            // through the direct-line table so that only this document's lines are included.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
@"SELECT x.direct_line_id,x.dimension_type_code,x.dimension_value_stable_uid
FROM accounting_document_direct_line_dimensions x
JOIN accounting_document_direct_lines l ON l.id=x.direct_line_id
WHERE l.accounting_document_id=@document
ORDER BY l.line_no,x.dimension_type_code;";
                command.Parameters.AddWithValue("@document", documentId);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        AccountingDirectPostingLineDraft line;
                        // A dimension row whose line id is not in the map stops the load instead
                        // of being dropped silently.
                        if (!directMap.TryGetValue(reader.GetInt64(0), out line))
                        {
                            throw new InvalidOperationException(
                                "Direct-line dimension refers to an unknown document line.");
                        }

                        // Dimension values are added to the line under their type code.
                        line.Dimensions.Add(
                            reader.GetString(1),
                            reader.GetString(2));
                    }
                }
            }

            return document;
        }

        /// <summary>
        /// Looks up the status of the organization's period for the date's calendar year and month,
        /// then lets AccountingPeriodPolicy decide. When no period row exists, the policy receives
        /// null.
        /// </summary>
        private static void DemandOpenPeriod(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            DateTime accountingDate)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT status
FROM accounting_periods
WHERE organization_id=@organization
  AND year=@year
  AND month=@month
LIMIT 1;";
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@year", accountingDate.Year);
                command.Parameters.AddWithValue("@month", accountingDate.Month);

                // ExecuteScalar returns null when no row matches. A stored status is converted to
                // a string before the check.
                object raw = command.ExecuteScalar();
                AccountingPeriodPolicy.DemandOpen(raw == null ? null : Convert.ToString(raw));
            }
        }

        /// <summary>
        /// Finds the approved revision of an active rule for the document type whose effective
        /// range includes the date. At most two rows are read. One row is returned, and two rows
        /// mean overlapping revisions.
        /// </summary>
        private static ApprovedPostingRuleRevision ResolveApprovedRule(
            SqliteConnection connection,
            SqliteTransaction tx,
            string documentType,
            DateTime accountingDate)
        {
            // Dates are compared as yyyy-MM-dd text. That ordering is correct only when
            // effective_from and effective_to are stored in the same format.
            string date = accountingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            ApprovedPostingRuleRevision resolved = null;
            int count = 0;

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // LIMIT 2 is enough to tell "one match" from "more than one". The ORDER BY only
                // decides which row would be first.
                command.CommandText =
@"SELECT
r.id,r.posting_rule_id,r.revision_no,r.handler_key,
r.configuration_json,r.configuration_sha256
FROM posting_rules p
JOIN posting_rule_revisions r
  ON r.posting_rule_id=p.id
WHERE p.document_type=@type
  AND p.is_active=1
  AND r.is_approved=1
  AND r.effective_from<=@date
  AND (r.effective_to IS NULL OR r.effective_to>=@date)
ORDER BY r.effective_from DESC,r.revision_no DESC,r.id DESC
LIMIT 2;";
                command.Parameters.AddWithValue("@type", documentType);
                command.Parameters.AddWithValue("@date", date);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The count includes every row read, so a second row is still counted even
                        // though only the first is kept.
                        count++;
                        if (count == 1)
                        {
                            resolved = new ApprovedPostingRuleRevision
                            {
                                Id = reader.GetInt64(0),
                                PostingRuleId = reader.GetInt64(1),
                                RevisionNo = reader.GetInt32(2),
                                HandlerKey = reader.GetString(3),
                                ConfigurationJson = reader.IsDBNull(4)
                                    ? string.Empty
                                    : reader.GetString(4),
                                ConfigurationSha256 = reader.GetString(5)
                            };
                        }
                    }
                }
            }

            if (count == 0)
            {
                throw new InvalidOperationException(
                    "No approved PostingRuleRevision for document type '" +
                    documentType + "' on " + date + ".");
            }

            // Overlap is treated as a configuration error, so the newest revision is not picked
            // silently.
            if (count > 1)
            {
                throw new InvalidOperationException(
                    "Overlapping approved PostingRuleRevisions detected. Resolve configuration before posting.");
            }

            return resolved;
        }

        /// <summary>
        /// Rejects a null draft, or a draft whose document id, organization id or entry date
        /// differs from the loaded document.
        /// </summary>
        private static void DemandPostingDraftMatches(
            AccountingDocumentSnapshot document,
            JournalEntryDraft draft)
        {
            if (draft == null)
            {
                throw new InvalidOperationException("Posting handler returned null JournalEntry.");
            }

            // DateTime equality compares ticks and ignores Kind, so the handler's date must match
            // to the tick.
            if (draft.AccountingDocumentId != document.Id ||
                draft.OrganizationId != document.OrganizationId ||
                draft.EntryDateLocal != document.AccountingDateLocal)
            {
                throw new InvalidOperationException(
                    "Posting handler returned JournalEntry identity/date that does not match AccountingDocument.");
            }
        }

        /// <summary>
        /// Maps a type code and value stable uid to their row ids. Both inputs are trimmed first.
        /// The type and the value must both be active, and exactly one pair may match.
        /// </summary>
        private static ResolvedAnalyticDimension ResolveDimension(
            SqliteConnection connection,
            SqliteTransaction tx,
            string typeCode,
            string stableUid)
        {
            // Null, empty or whitespace-only parts fail before any query.
            if (string.IsNullOrWhiteSpace(typeCode) ||
                string.IsNullOrWhiteSpace(stableUid))
            {
                throw new InvalidOperationException("Journal analytic dimension is incomplete.");
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
@"SELECT t.id,v.id
FROM analytic_dimension_types t
JOIN analytic_dimension_values v
  ON v.dimension_type_id=t.id
WHERE t.code=@type
  AND v.stable_uid=@uid
  AND t.is_active=1
  AND v.is_active=1
LIMIT 2;";
                command.Parameters.AddWithValue("@type", typeCode.Trim());
                command.Parameters.AddWithValue("@uid", stableUid.Trim());

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        // The message shows the untrimmed inputs as the caller passed them.
                        throw new InvalidOperationException(
                            "Required accounting analytic dimension is missing: " +
                            typeCode + "/" + stableUid + ".");
                    }

                    ResolvedAnalyticDimension resolved =
                        new ResolvedAnalyticDimension();
                    resolved.DimensionTypeId = reader.GetInt64(0);
                    resolved.DimensionValueId = reader.GetInt64(1);

                    // A second row means the pair is not unique. That is an error here rather than
                    // first-match-wins.
                    if (reader.Read())
                    {
                        throw new InvalidOperationException(
                            "Duplicate accounting analytic dimension detected.");
                    }

                    return resolved;
                }
            }
        }

        /// <summary>
        /// Writes one ACCOUNTING_DOCUMENT_POSTED row for the document. The JSON in details_json is
        /// assembled by string concatenation rather than a serializer.
        /// </summary>
        private static void InsertAudit(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            long? userId,
            long documentId,
            long journalEntryId,
            long ruleRevisionId,
            string configSha,
            DateTime utcNow)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
@"INSERT INTO accounting_audit_log(
organization_id,user_id,action_code,entity_type,entity_id,reason,details_json,created_at_utc)
VALUES(
@organization,@user,'ACCOUNTING_DOCUMENT_POSTED',
'AccountingDocument',@entity,@reason,@details,@now);";
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                // entity_id is written as the document id's decimal text.
                command.Parameters.AddWithValue("@entity", documentId.ToString());
                command.Parameters.AddWithValue("@reason", "Document and JournalEntry posted atomically.");
                // The details object holds the entry id, the rule revision id and the
                // configuration hash, in that order.
                command.Parameters.AddWithValue(
                    "@details",
                    "{\"journalEntryId\":" + journalEntryId +
                    ",\"postingRuleRevisionId\":" + ruleRevisionId +
                    ",\"configurationSha256\":\"" + configSha + "\"}");
                command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Used for optional text columns. Null, empty or whitespace-only input becomes DBNull, and
        /// anything else is trimmed.
        /// </summary>
        private static object Db(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? (object)DBNull.Value
                : value.Trim();
        }

        /// <summary>
        /// Formats to millisecond precision with invariant culture. Ticks below a millisecond are
        /// dropped, so a value with sub-millisecond ticks does not round-trip exactly.
        /// </summary>
        private static string NormalizeLocal(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
                .ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This is the inverse of NormalizeLocal. The text must have exactly that shape, and the
        /// result is marked Unspecified so no time-zone conversion is implied.
        /// </summary>
        private static DateTime ParseLocal(string value)
        {
            return DateTime.SpecifyKind(
                DateTime.ParseExact(
                    value,
                    "yyyy-MM-ddTHH:mm:ss.fff",
                    CultureInfo.InvariantCulture),
                DateTimeKind.Unspecified);
        }

        /// <summary>
        /// The handler's account-role resolver. Queries run on the posting connection and
        /// transaction, so the handler sees the same data as the rest of Post.
        /// </summary>
        private sealed class TransactionAccountRoleLookup : IAccountRoleLookup
        {
            private readonly SqliteConnection _connection;
            private readonly SqliteTransaction _tx;
            private readonly long _organizationId;
            /// <summary>
            /// The accounting date is stored once as yyyy-MM-dd text for the binding range
            /// comparison.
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
            /// Returns the single active-account binding for the role that covers the captured
            /// date. A blank role, no binding, or overlapping bindings all throw.
            /// </summary>
            public AccountRoleResolution Resolve(string roleCode)
            {
                // A null role becomes an empty string and surrounding whitespace is removed, so "
                // " counts as missing.
                string code = (roleCode ?? string.Empty).Trim();
                if (code.Length == 0)
                {
                    throw new InvalidOperationException("Account role is required.");
                }

                AccountRoleResolution resolved = null;
                int count = 0;

                using (SqliteCommand command = _connection.CreateCommand())
                {
                    command.Transaction = _tx;
                    // The join to accounts excludes bindings to inactive accounts. LIMIT 2 again
                    // serves only to detect more than one match.
                    command.CommandText = @"SELECT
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
                    command.Parameters.AddWithValue("@organization", _organizationId);
                    command.Parameters.AddWithValue("@role", code);
                    command.Parameters.AddWithValue("@date", _date);

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            count++;
                            if (count == 1)
                            {
                                resolved = new AccountRoleResolution
                                {
                                    BindingId = reader.GetInt64(0),
                                    OrganizationId = reader.GetInt64(1),
                                    RoleCode = reader.GetString(2),
                                    AccountId = reader.GetInt64(3),
                                    EffectiveFrom = DateTime.ParseExact(
                                        reader.GetString(4), "yyyy-MM-dd",
                                        CultureInfo.InvariantCulture),
                                    EffectiveTo = reader.IsDBNull(5)
                                        ? (DateTime?)null
                                        : DateTime.ParseExact(
                                            reader.GetString(5),
                                            "yyyy-MM-dd",
                                            CultureInfo.InvariantCulture)
                                };
                            }
                        }
                    }
                }

                if (count == 0)
                {
                    throw new InvalidOperationException(
                        "No active account binding for role '" + code + "' on " + _date + ".");
                }

                // Two bindings valid on the same date are rejected rather than resolved by
                // recency.
                if (count > 1)
                {
                    throw new InvalidOperationException(
                        "Overlapping account-role bindings detected for '" + code + "' on " + _date + ".");
                }

                return resolved;
            }
        }
    }
}
