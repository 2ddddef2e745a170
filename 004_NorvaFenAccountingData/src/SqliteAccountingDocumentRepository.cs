/*
 * Stores accounting documents in SQLite and reads them back as snapshots. Creating a draft first
 * allocates a number from a counter kept per organization, document type and year. It then inserts
 * the header and its numbered child rows (lines, payments, components, and direct posting lines
 * with their dimensions), writes an audit row, commits, and reloads the result through Get.
 * Correcting or cancelling a draft reads the header inside the transaction and then updates it
 * with the expected state repeated in the WHERE clause, so a row that no longer matches makes the
 * call throw before Commit. Each write method runs on one connection and one transaction from the
 * injected factory. Get opens its own connection.
 */
using System;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Holds no state besides the connection factory, so every public method opens and disposes its
    /// own connection. Nothing is cached between calls.
    /// </summary>
    public sealed class SqliteAccountingDocumentRepository : IAccountingDocumentRepository
    {
        /// <summary>
        /// Source of every connection this class uses. The constructor guarantees it is not null.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;

        public SqliteAccountingDocumentRepository(IAccountingConnectionFactory connections)
        {
            // Rejects a missing factory at construction time, so later calls never fail on a null
            // field.
            _connections = connections ?? throw new ArgumentNullException("connections");
        }

        /// <summary>
        /// Writes a new Draft document and all of its child rows in one transaction, then returns
        /// the stored form by reloading it through Get. A null userId becomes NULL in both
        /// created_by_user_id and the audit row. utcNow supplies the creation time, the sequence
        /// update time and the audit time.
        /// </summary>
        public AccountingDocumentSnapshot CreateDraft(AccountingDocumentDraft draft, long? userId, DateTime utcNow)
        {
            // Validation runs before any connection is opened. If it throws, nothing is read or
            // written.
            AccountingDocumentPolicy.DemandValidDraft(draft);

            // Every statement below is attached to this transaction. If anything throws before
            // Commit, disposal rolls it back. The allocated number, the header, the children and
            // the audit row are therefore stored together or not at all, and a failed create does
            // not use up a sequence value.
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // The counter key uses the trimmed type and the calendar year of the document
                // date, so numbering starts again for each new year. For example, the first draft
                // of a type in a given year gets sequence 1 and the second gets 2.
                var sequence = AllocateSequence(connection, tx, draft.OrganizationId, draft.DocumentType.Trim(), draft.DocumentDateLocal.Year, utcNow);
                // The number depends on the year as well as the sequence. This is why
                // UpdateManualDraft refuses to move a draft into another year.
                var number = DocumentNumberPolicy.Format(draft.DocumentDateLocal.Year, sequence);
                // A new stable identifier is made for each draft. It is stored in the hyphenated
                // "D" form in upper case, and Guid.Parse in Get reads that form back regardless of
                // case.
                var uid = Guid.NewGuid();
                long documentId;

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The header is inserted with status Draft and a NULL posting rule revision.
                    // The trailing SELECT returns the rowid of the row just inserted on this
                    // connection, and that id becomes the foreign key for every child row.
                    command.CommandText =
                        "INSERT INTO accounting_documents(\n" +
                        "stable_uid,organization_id,document_type,document_number,\n" +
                        "document_date_local,accounting_date_local,status,currency_code,total_minor,\n" +
                        "counterparty_id,contract_id,source_kind,warehouse_dimension_stable_uid,\n" +
                        "posting_rule_revision_id,memo,created_at_utc,created_by_user_id)\n" +
                        "VALUES(\n" +
                        "@uid,@organization,@type,@number,\n" +
                        "@documentDate,@accountingDate,'Draft',@currency,@total,\n" +
                        "@counterparty,@contract,@source,@warehouse,NULL,@memo,\n" +
                        "@now,@user);\n" +
                        "SELECT last_insert_rowid();";
                    command.Parameters.AddWithValue("@uid", uid.ToString("D").ToUpperInvariant());
                    command.Parameters.AddWithValue("@organization", draft.OrganizationId);
                    command.Parameters.AddWithValue("@type", draft.DocumentType.Trim());
                    command.Parameters.AddWithValue("@number", number);
                    // Local dates are stored as fixed-format text without any time zone conversion
                    // (see NormalizeLocal). ParseLocal in Get depends on exactly this format.
                    command.Parameters.AddWithValue("@documentDate", NormalizeLocal(draft.DocumentDateLocal));
                    command.Parameters.AddWithValue("@accountingDate", NormalizeLocal(draft.AccountingDateLocal));
                    // Currency codes are trimmed and upper-cased, so inputs such as " eur" and
                    // "EUR" are stored the same way.
                    command.Parameters.AddWithValue("@currency", draft.CurrencyCode.Trim().ToUpperInvariant());
                    command.Parameters.AddWithValue("@total", draft.TotalMinor);
                    command.Parameters.AddWithValue("@counterparty", draft.CounterpartyId.HasValue ? (object)draft.CounterpartyId.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@contract", draft.ContractId.HasValue ? (object)draft.ContractId.Value : DBNull.Value);
                    // A blank or whitespace SourceKind is stored as "Manual". That is the value
                    // UpdateManualDraft requires, both in its argument check and in its header
                    // query.
                    command.Parameters.AddWithValue("@source", string.IsNullOrWhiteSpace(draft.SourceKind) ? "Manual" : draft.SourceKind.Trim());
                    command.Parameters.AddWithValue("@warehouse", string.IsNullOrWhiteSpace(draft.WarehouseDimensionStableUid) ? (object)DBNull.Value : draft.WarehouseDimensionStableUid.Trim());
                    command.Parameters.AddWithValue("@memo", string.IsNullOrWhiteSpace(draft.Memo) ? (object)DBNull.Value : draft.Memo.Trim());
                    // ToUniversalTime converts a Local or Unspecified value as if it were local
                    // time and leaves a Utc value unchanged. The "o" format then writes a
                    // round-trip ISO string.
                    command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    command.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                    documentId = Convert.ToInt64(command.ExecuteScalar());
                }

                // Line numbers start at 1 and follow the enumeration order of draft.Lines. Get
                // sorts by line_no to give back the same order.
                var lineNo = 0;
                foreach (var line in draft.Lines)
                {
                    lineNo++;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText =
                            "INSERT INTO accounting_document_lines(\n" +
                            "accounting_document_id,line_no,external_product_key,product_name_snapshot,\n" +
                            "unit_code_snapshot,quantity_decimal,unit_price_minor,line_total_minor,\n" +
                            "cost_total_minor,memo)\n" +
                            "VALUES(\n" +
                            "@document,@line,@product,@name,\n" +
                            "@unit,@quantity,@price,@total,\n" +
                            "@cost,@memo);";
                        command.Parameters.AddWithValue("@document", documentId);
                        command.Parameters.AddWithValue("@line", lineNo);
                        // Db stores blank or whitespace text as NULL and trims everything else.
                        // Get therefore returns null where an empty string was supplied.
                        command.Parameters.AddWithValue("@product", Db(line.ExternalProductKey));
                        command.Parameters.AddWithValue("@name", Db(line.ProductNameSnapshot));
                        command.Parameters.AddWithValue("@unit", Db(line.UnitCodeSnapshot));
                        // The quantity is kept as text, trimmed but not parsed, and Get returns
                        // that same string.
                        command.Parameters.AddWithValue("@quantity", Db(line.QuantityDecimal));
                        command.Parameters.AddWithValue("@price", line.UnitPriceMinor.HasValue ? (object)line.UnitPriceMinor.Value : DBNull.Value);
                        command.Parameters.AddWithValue("@total", line.LineTotalMinor);
                        command.Parameters.AddWithValue("@cost", line.CostTotalMinor.HasValue ? (object)line.CostTotalMinor.Value : DBNull.Value);
                        command.Parameters.AddWithValue("@memo", Db(line.Memo));
                        command.ExecuteNonQuery();
                    }
                }

                // Payments have their own line_no sequence starting at 1. It does not depend on
                // the document lines.
                var paymentNo = 0;
                foreach (var payment in draft.Payments)
                {
                    paymentNo++;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText =
                            "INSERT INTO accounting_document_payments(\n" +
                            "accounting_document_id,line_no,payment_type,amount_minor,\n" +
                            "dimension_type_code,dimension_value_stable_uid,memo)\n" +
                            "VALUES(\n" +
                            "@document,@line,@type,@amount,@dimensionType,@dimensionValue,@memo);";
                        command.Parameters.AddWithValue("@document", documentId);
                        command.Parameters.AddWithValue("@line", paymentNo);
                        command.Parameters.AddWithValue("@type", payment.PaymentType.Trim());
                        command.Parameters.AddWithValue("@amount", payment.AmountMinor);
                        command.Parameters.AddWithValue("@dimensionType", Db(payment.DimensionTypeCode));
                        command.Parameters.AddWithValue("@dimensionValue", Db(payment.DimensionValueStableUid));
                        command.Parameters.AddWithValue("@memo", Db(payment.Memo));
                        command.ExecuteNonQuery();
                    }
                }

                // Components are stored without a sequence number. Get returns them sorted by
                // component_code rather than in the order given here.
                foreach (var component in draft.Components)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText =
                            "INSERT INTO accounting_document_components(\n" +
                            "accounting_document_id,component_code,amount_minor,\n" +
                            "dimension_type_code,dimension_value_stable_uid,memo)\n" +
                            "VALUES(@document,@code,@amount,@dimensionType,@dimensionValue,@memo);";
                        command.Parameters.AddWithValue("@document", documentId);
                        command.Parameters.AddWithValue("@code", component.ComponentCode.Trim());
                        command.Parameters.AddWithValue("@amount", component.AmountMinor);
                        command.Parameters.AddWithValue("@dimensionType", Db(component.DimensionTypeCode));
                        command.Parameters.AddWithValue("@dimensionValue", Db(component.DimensionValueStableUid));
                        command.Parameters.AddWithValue("@memo", Db(component.Memo));
                        command.ExecuteNonQuery();
                    }
                }

                // Direct posting lines are numbered from 1. Each insert also returns its rowid so
                // the dimension rows below can refer to that specific line.
                var directNo = 0;
                foreach (var direct in draft.DirectLines)
                {
                    directNo++;
                    long directId;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText =
                            "INSERT INTO accounting_document_direct_lines(\n" +
                            "accounting_document_id,line_no,account_id,debit_minor,credit_minor,memo)\n" +
                            "VALUES(@document,@line,@account,@debit,@credit,@memo);\n" +
                            "SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@document", documentId);
                        command.Parameters.AddWithValue("@line", directNo);
                        command.Parameters.AddWithValue("@account", direct.AccountId);
                        command.Parameters.AddWithValue("@debit", direct.DebitMinor);
                        command.Parameters.AddWithValue("@credit", direct.CreditMinor);
                        command.Parameters.AddWithValue("@memo", Db(direct.Memo));
                        // directId is the row id of this direct line only. Each dimension inserted
                        // in the inner loop points at it.
                        directId = Convert.ToInt64(command.ExecuteScalar());
                    }

                    // Each key/value pair becomes one row linked to the direct line just inserted.
                    // Both the type code and the value are trimmed before storage.
                    foreach (var dimension in direct.Dimensions)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText =
                                "INSERT INTO accounting_document_direct_line_dimensions(\n" +
                                "direct_line_id,dimension_type_code,dimension_value_stable_uid)\n" +
                                "VALUES(@line,@type,@value);";
                            command.Parameters.AddWithValue("@line", directId);
                            command.Parameters.AddWithValue("@type", dimension.Key.Trim());
                            command.Parameters.AddWithValue("@value", dimension.Value.Trim());
                            command.ExecuteNonQuery();
                        }
                    }
                }

                // The audit entry is written inside the same transaction, so it exists only if the
                // document itself commits.
                InsertAudit(connection, tx, draft.OrganizationId, userId, "ACCOUNTING_DOCUMENT_CREATED", documentId, "Draft created.", utcNow);
                tx.Commit();
                // This runs after Commit but while the outer connection is still open. Get uses a
                // separate connection from the factory and reads the committed rows, including the
                // generated number and identifier.
                return Get(documentId);
            }
        }

        /// <summary>
        /// Returns null when no document has this id. Otherwise the header query fills the snapshot
        /// and five more queries, on the same connection and without a transaction, fill the lines,
        /// payments, components, direct lines and their dimensions.
        /// </summary>
        public AccountingDocumentSnapshot Get(long documentId)
        {
            // Ids must be positive, so zero or a negative id throws instead of returning null.
            if (documentId <= 0) throw new ArgumentOutOfRangeException("documentId");
            AccountingDocumentSnapshot result;
            using (var connection = _connections.Open())
            {
                using (var command = connection.CreateCommand())
                {
                    // The LEFT JOINs keep the document even when it has no counterparty or
                    // contract. In that case, or when the referenced row is missing, the matching
                    // stable uid column is NULL.
                    command.CommandText =
                        "SELECT\n" +
                        "d.id,d.stable_uid,d.organization_id,d.document_type,d.document_number,\n" +
                        "d.document_date_local,d.accounting_date_local,d.status,d.currency_code,d.total_minor,\n" +
                        "d.counterparty_id,cp.stable_uid,d.contract_id,ct.stable_uid,\n" +
                        "d.source_kind,d.warehouse_dimension_stable_uid,d.posting_rule_revision_id,d.memo\n" +
                        "FROM accounting_documents d\n" +
                        "LEFT JOIN counterparties cp ON cp.id=d.counterparty_id\n" +
                        "LEFT JOIN contracts ct ON ct.id=d.contract_id\n" +
                        "WHERE d.id=@id\n" +
                        "LIMIT 1;";
                    command.Parameters.AddWithValue("@id", documentId);
                    using (var r = command.ExecuteReader())
                    {
                        // An unknown id returns null here, and the using blocks dispose the reader
                        // and connection on the way out.
                        if (!r.Read())
                            return null;
                        // The ordinals must match the order of the SELECT list, so adding a column
                        // means shifting every index after it. ParseLocal throws if a stored date
                        // is not in the exact millisecond format.
                        result = new AccountingDocumentSnapshot
                        {
                            Id = r.GetInt64(0),
                            StableUid = Guid.Parse(r.GetString(1)),
                            OrganizationId = r.GetInt64(2),
                            DocumentType = r.GetString(3),
                            DocumentNumber = r.GetString(4),
                            DocumentDateLocal = ParseLocal(r.GetString(5)),
                            AccountingDateLocal = ParseLocal(r.GetString(6)),
                            Status = r.GetString(7),
                            CurrencyCode = r.GetString(8),
                            TotalMinor = r.GetInt64(9),
                            CounterpartyId = r.IsDBNull(10) ? (long?)null : r.GetInt64(10),
                            CounterpartyStableUid = r.IsDBNull(11) ? null : r.GetString(11),
                            ContractId = r.IsDBNull(12) ? (long?)null : r.GetInt64(12),
                            ContractStableUid = r.IsDBNull(13) ? null : r.GetString(13),
                            SourceKind = r.GetString(14),
                            WarehouseDimensionStableUid = r.IsDBNull(15) ? null : r.GetString(15),
                            PostingRuleRevisionId = r.IsDBNull(16) ? (long?)null : r.GetInt64(16),
                            Memo = r.IsDBNull(17) ? null : r.GetString(17)
                        };
                    }
                }

                using (var command = connection.CreateCommand())
                {
                    // Sorting by line_no restores the order in which lines were inserted. The
                    // number itself is not copied into the snapshot.
                    command.CommandText =
                        "SELECT\n" +
                        "external_product_key,product_name_snapshot,unit_code_snapshot,quantity_decimal,\n" +
                        "unit_price_minor,line_total_minor,cost_total_minor,memo\n" +
                        "FROM accounting_document_lines\n" +
                        "WHERE accounting_document_id=@document\n" +
                        "ORDER BY line_no;";
                    command.Parameters.AddWithValue("@document", documentId);
                    using (var r = command.ExecuteReader())
                        while (r.Read())
                            result.Lines.Add(new AccountingDocumentLineDraft
                            {
                                ExternalProductKey = r.IsDBNull(0) ? null : r.GetString(0),
                                ProductNameSnapshot = r.IsDBNull(1) ? null : r.GetString(1),
                                UnitCodeSnapshot = r.IsDBNull(2) ? null : r.GetString(2),
                                QuantityDecimal = r.IsDBNull(3) ? null : r.GetString(3),
                                UnitPriceMinor = r.IsDBNull(4) ? (long?)null : r.GetInt64(4),
                                LineTotalMinor = r.GetInt64(5),
                                CostTotalMinor = r.IsDBNull(6) ? (long?)null : r.GetInt64(6),
                                Memo = r.IsDBNull(7) ? null : r.GetString(7)
                            });
                }

                using (var command = connection.CreateCommand())
                {
                    // Payments are likewise returned in their stored line_no order.
                    command.CommandText =
                        "SELECT payment_type,amount_minor,dimension_type_code,\n" +
                        "dimension_value_stable_uid,memo\n" +
                        "FROM accounting_document_payments\n" +
                        "WHERE accounting_document_id=@document\n" +
                        "ORDER BY line_no;";
                    command.Parameters.AddWithValue("@document", documentId);
                    using (var r = command.ExecuteReader())
                        while (r.Read())
                            result.Payments.Add(new AccountingDocumentPaymentDraft
                            {
                                PaymentType = r.GetString(0),
                                AmountMinor = r.GetInt64(1),
                                DimensionTypeCode = r.IsDBNull(2) ? null : r.GetString(2),
                                DimensionValueStableUid = r.IsDBNull(3) ? null : r.GetString(3),
                                Memo = r.IsDBNull(4) ? null : r.GetString(4)
                            });
                }

                using (var command = connection.CreateCommand())
                {
                    // Components have no sequence column, so they are ordered by their code. Two
                    // components with the same code come back in no particular order relative to
                    // each other.
                    command.CommandText =
                        "SELECT component_code,amount_minor,dimension_type_code,\n" +
                        "dimension_value_stable_uid,memo\n" +
                        "FROM accounting_document_components\n" +
                        "WHERE accounting_document_id=@document\n" +
                        "ORDER BY component_code;";
                    command.Parameters.AddWithValue("@document", documentId);
                    using (var r = command.ExecuteReader())
                        while (r.Read())
                            result.Components.Add(new AccountingDocumentComponentDraft
                            {
                                ComponentCode = r.GetString(0),
                                AmountMinor = r.GetInt64(1),
                                DimensionTypeCode = r.IsDBNull(2) ? null : r.GetString(2),
                                DimensionValueStableUid = r.IsDBNull(3) ? null : r.GetString(3),
                                Memo = r.IsDBNull(4) ? null : r.GetString(4)
                            });
                }

                // Maps each direct line's database id to the object placed in the snapshot. The
                // snapshot line does not carry that id, so this map is the only way the next query
                // can attach dimensions to the right line.
                var directById = new System.Collections.Generic.Dictionary<long, AccountingDirectPostingLineDraft>();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT id,account_id,debit_minor,credit_minor,memo\n" +
                        "FROM accounting_document_direct_lines\n" +
                        "WHERE accounting_document_id=@document\n" +
                        "ORDER BY line_no;";
                    command.Parameters.AddWithValue("@document", documentId);
                    using (var r = command.ExecuteReader())
                        while (r.Read())
                        {
                            var line = new AccountingDirectPostingLineDraft
                            {
                                AccountId = r.GetInt64(1),
                                DebitMinor = r.GetInt64(2),
                                CreditMinor = r.GetInt64(3),
                                Memo = r.IsDBNull(4) ? null : r.GetString(4)
                            };
                            // The same object goes into both the map and the result, so dimensions
                            // added to it later show up in the returned snapshot.
                            directById.Add(r.GetInt64(0), line);
                            result.DirectLines.Add(line);
                        }
                }

                using (var command = connection.CreateCommand())
                {
                    // The join limits dimensions to this document's direct lines. The ordering
                    // groups them by line and then by type code.
                    command.CommandText =
                        "SELECT x.direct_line_id,x.dimension_type_code,x.dimension_value_stable_uid\n" +
                        "FROM accounting_document_direct_line_dimensions x\n" +
                        "JOIN accounting_document_direct_lines l ON l.id=x.direct_line_id\n" +
                        "WHERE l.accounting_document_id=@document\n" +
                        "ORDER BY l.line_no,x.dimension_type_code;";
                    command.Parameters.AddWithValue("@document", documentId);
                    using (var r = command.ExecuteReader())
                        while (r.Read())
                        {
                            AccountingDirectPostingLineDraft line;
                            // The previous query loaded all of this document's direct lines, so a
                            // miss means the two unguarded reads saw different data. The method
                            // throws rather than dropping the row.
                            if (!directById.TryGetValue(r.GetInt64(0), out line))
                                throw new InvalidOperationException("Direct-line dimension refers to an unknown document line.");
                            line.Dimensions.Add(r.GetString(1), r.GetString(2));
                        }
                }

            }

            return result;
        }

        /// <summary>
        /// Replaces the content of a Manual draft while keeping its organization, type, number,
        /// stable uid, source and creation fields. The required reason is stored as the audit text.
        /// </summary>
        public AccountingDocumentSnapshot UpdateManualDraft(
            long documentId,
            AccountingDocumentDraft draft,
            long? userId,
            string reason,
            DateTime utcNow)
        {
            if (documentId <= 0) throw new ArgumentOutOfRangeException("documentId");
            AccountingDocumentPolicy.DemandValidDraft(draft);
            // A blank reason is rejected before any connection is opened. The reason is trimmed
            // later, when it is written to the audit log.
            if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Draft correction reason is required.");
            // The check is ordinal and does not trim. Only the exact text "Manual" passes, so a
            // blank SourceKind, which CreateDraft would store as Manual, is rejected here.
            if (!string.Equals(draft.SourceKind, "Manual", StringComparison.Ordinal)) throw new InvalidOperationException("Only Manual draft content can be updated by this workflow.");

            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                long organizationId;
                string existingType;
                DateTime existingDocumentDate;
                using (var header = connection.CreateCommand())
                {
                    header.Transaction = tx;
                    // The header is read inside the transaction, and only a row that is both Draft
                    // and Manual qualifies. A missing id, a posted or cancelled document, or
                    // another source all produce the same error.
                    header.CommandText =
                        "SELECT organization_id,document_type,document_date_local\n" +
                        "FROM accounting_documents\n" +
                        "WHERE id=@id AND status='Draft' AND source_kind='Manual'\n" +
                        "LIMIT 1;";
                    header.Parameters.AddWithValue("@id", documentId);
                    using (var r = header.ExecuteReader())
                    {
                        if (!r.Read()) throw new InvalidOperationException("Only a Manual document in Draft state can be corrected.");
                        organizationId = r.GetInt64(0);
                        existingType = r.GetString(1);
                        // Only the year of this value is used, in the check below.
                        existingDocumentDate = DateTime.Parse(r.GetString(2));
                    }
                }

                // The draft may not move to another organization. The numbering counter is keyed
                // by organization, so the existing number belongs to this one.
                if (draft.OrganizationId != organizationId) throw new InvalidOperationException("Draft organization cannot be changed.");
                // The type is compared ordinally and as given, without trimming, against the
                // stored value. CreateDraft stored that value trimmed.
                if (!string.Equals(draft.DocumentType, existingType, StringComparison.Ordinal)) throw new InvalidOperationException("Draft document type cannot be changed.");
                // The stored number was formatted from the year. Moving the document date within
                // the same year is allowed, but moving it into a different year is rejected.
                if (draft.DocumentDateLocal.Year != existingDocumentDate.Year) throw new InvalidOperationException("Draft document year cannot be changed because its number is already allocated.");

                using (var update = connection.CreateCommand())
                {
                    update.Transaction = tx;
                    // Document type, number, organization, status, source, stable uid and creation
                    // fields are not touched. The posting rule revision is reset to NULL. The
                    // WHERE clause repeats the Draft and Manual conditions, so the update only
                    // applies if the row still matches what the header read saw.
                    update.CommandText =
                        "UPDATE accounting_documents\n" +
                        "SET document_date_local=@documentDate,\n" +
                        "    accounting_date_local=@accountingDate,\n" +
                        "    currency_code=@currency,\n" +
                        "    total_minor=@total,\n" +
                        "    counterparty_id=@counterparty,\n" +
                        "    contract_id=@contract,\n" +
                        "    warehouse_dimension_stable_uid=@warehouse,\n" +
                        "    posting_rule_revision_id=NULL,\n" +
                        "    memo=@memo\n" +
                        "WHERE id=@id AND status='Draft' AND source_kind='Manual';";
                    update.Parameters.AddWithValue("@documentDate", NormalizeLocal(draft.DocumentDateLocal));
                    update.Parameters.AddWithValue("@accountingDate", NormalizeLocal(draft.AccountingDateLocal));
                    update.Parameters.AddWithValue("@currency", draft.CurrencyCode.Trim().ToUpperInvariant());
                    update.Parameters.AddWithValue("@total", draft.TotalMinor);
                    update.Parameters.AddWithValue("@counterparty", draft.CounterpartyId.HasValue ? (object)draft.CounterpartyId.Value : DBNull.Value);
                    update.Parameters.AddWithValue("@contract", draft.ContractId.HasValue ? (object)draft.ContractId.Value : DBNull.Value);
                    // Db trims the text and turns blanks into NULL, which gives the same stored
                    // result as the explicit checks in CreateDraft.
                    update.Parameters.AddWithValue("@warehouse", Db(draft.WarehouseDimensionStableUid));
                    update.Parameters.AddWithValue("@memo", Db(draft.Memo));
                    update.Parameters.AddWithValue("@id", documentId);
                    // Exactly one row must change. Otherwise the method throws and the uncommitted
                    // transaction is rolled back on disposal.
                    if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("Manual Draft update compare-and-set failed.");
                }

                // Children are replaced wholesale rather than merged. Line and payment numbers
                // restart at 1, and the direct lines get new row ids.
                DeleteDraftChildren(connection, tx, documentId);
                InsertDraftChildren(connection, tx, documentId, draft);
                // The audit row records the trimmed reason, under the organization read from the
                // stored header.
                InsertAudit(connection, tx, organizationId, userId, "ACCOUNTING_DOCUMENT_DRAFT_UPDATED", documentId, reason.Trim(), utcNow);
                tx.Commit();
            }

            // This runs after the transaction and connection are disposed, so Get reads the
            // committed result on a fresh connection.
            return Get(documentId);
        }

        /// <summary>
        /// Moves a document from Draft to Cancelled and records the trimmed reason in the audit
        /// log. Unlike correction, this works for any source kind. A document in any status other
        /// than Draft cannot be cancelled.
        /// </summary>
        public void CancelDraft(long documentId, long? userId, string reason, DateTime utcNow)
        {
            if (documentId <= 0) throw new ArgumentOutOfRangeException("documentId");
            if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Cancellation reason is required.");

            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                long organizationId;
                using (var header = connection.CreateCommand())
                {
                    header.Transaction = tx;
                    header.CommandText =
                        "SELECT organization_id\n" +
                        "FROM accounting_documents\n" +
                        "WHERE id=@id\n" +
                        "  AND status='Draft'\n" +
                        "LIMIT 1;";
                    header.Parameters.AddWithValue("@id", documentId);
                    // ExecuteScalar returns null when no Draft row has this id. That case is
                    // turned into the error on the next line.
                    var scalar = header.ExecuteScalar();
                    if (scalar == null) throw new InvalidOperationException("Only Draft accounting document can be cancelled.");
                    organizationId = Convert.ToInt64(scalar);
                }

                int affected;
                using (var update = connection.CreateCommand())
                {
                    update.Transaction = tx;
                    // The status is repeated in the WHERE clause, so the update changes nothing if
                    // the row has left Draft since the read above. The check below then throws.
                    update.CommandText =
                        "UPDATE accounting_documents\n" +
                        "SET status='Cancelled'\n" +
                        "WHERE id=@id\n" +
                        "  AND status='Draft';";
                    update.Parameters.AddWithValue("@id", documentId);
                    affected = update.ExecuteNonQuery();
                    if (affected != 1) throw new InvalidOperationException("AccountingDocument Draft -> Cancelled compare-and-set failed.");
                }

                // The audit entry commits together with the status change, or not at all.
                InsertAudit(connection, tx, organizationId, userId, "ACCOUNTING_DOCUMENT_CANCELLED", documentId, reason.Trim(), utcNow);
                tx.Commit();
            }
        }

        /// <summary>
        /// Removes every child row of a document but leaves the header. Dimensions are deleted
        /// first because their filter finds direct lines by document id. If the direct lines were
        /// deleted first, the subquery would match nothing and the dimension rows would remain.
        /// </summary>
        private static void DeleteDraftChildren(
            SqliteConnection connection,
            SqliteTransaction tx,
            long documentId)
        {
            var commands = new[]
            {
                "DELETE FROM accounting_document_direct_line_dimensions WHERE direct_line_id IN (SELECT id FROM accounting_document_direct_lines WHERE accounting_document_id=@id);",
                "DELETE FROM accounting_document_direct_lines WHERE accounting_document_id=@id;",
                "DELETE FROM accounting_document_components WHERE accounting_document_id=@id;",
                "DELETE FROM accounting_document_payments WHERE accounting_document_id=@id;",
                "DELETE FROM accounting_document_lines WHERE accounting_document_id=@id;"
            };
            foreach (var sql in commands)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = sql;
                    command.Parameters.AddWithValue("@id", documentId);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserts the same child rows as CreateDraft, numbering lines, payments and direct lines
        /// from 1 in enumeration order. It removes nothing itself, so callers must clear existing
        /// children first, as UpdateManualDraft does.
        /// </summary>
        private static void InsertDraftChildren(
            SqliteConnection connection,
            SqliteTransaction tx,
            long documentId,
            AccountingDocumentDraft draft)
        {
            var lineNo = 0;
            foreach (var line in draft.Lines)
            {
                lineNo++;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText =
                        "INSERT INTO accounting_document_lines(accounting_document_id,line_no,external_product_key,product_name_snapshot,unit_code_snapshot,quantity_decimal,unit_price_minor,line_total_minor,cost_total_minor,memo)\n" +
                        "VALUES(@document,@line,@product,@name,@unit,@quantity,@price,@total,@cost,@memo);";
                    command.Parameters.AddWithValue("@document", documentId);
                    command.Parameters.AddWithValue("@line", lineNo);
                    command.Parameters.AddWithValue("@product", Db(line.ExternalProductKey));
                    command.Parameters.AddWithValue("@name", Db(line.ProductNameSnapshot));
                    command.Parameters.AddWithValue("@unit", Db(line.UnitCodeSnapshot));
                    command.Parameters.AddWithValue("@quantity", Db(line.QuantityDecimal));
                    command.Parameters.AddWithValue("@price", line.UnitPriceMinor.HasValue ? (object)line.UnitPriceMinor.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@total", line.LineTotalMinor);
                    command.Parameters.AddWithValue("@cost", line.CostTotalMinor.HasValue ? (object)line.CostTotalMinor.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@memo", Db(line.Memo));
                    command.ExecuteNonQuery();
                }
            }

            var paymentNo = 0;
            foreach (var payment in draft.Payments)
            {
                paymentNo++;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText =
                        "INSERT INTO accounting_document_payments(accounting_document_id,line_no,payment_type,amount_minor,dimension_type_code,dimension_value_stable_uid,memo)\n" +
                        "VALUES(@document,@line,@type,@amount,@dimensionType,@dimensionValue,@memo);";
                    command.Parameters.AddWithValue("@document", documentId);
                    command.Parameters.AddWithValue("@line", paymentNo);
                    command.Parameters.AddWithValue("@type", payment.PaymentType.Trim());
                    command.Parameters.AddWithValue("@amount", payment.AmountMinor);
                    command.Parameters.AddWithValue("@dimensionType", Db(payment.DimensionTypeCode));
                    command.Parameters.AddWithValue("@dimensionValue", Db(payment.DimensionValueStableUid));
                    command.Parameters.AddWithValue("@memo", Db(payment.Memo));
                    command.ExecuteNonQuery();
                }
            }

            foreach (var component in draft.Components)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText =
                        "INSERT INTO accounting_document_components(accounting_document_id,component_code,amount_minor,dimension_type_code,dimension_value_stable_uid,memo)\n" +
                        "VALUES(@document,@code,@amount,@dimensionType,@dimensionValue,@memo);";
                    command.Parameters.AddWithValue("@document", documentId);
                    command.Parameters.AddWithValue("@code", component.ComponentCode.Trim());
                    command.Parameters.AddWithValue("@amount", component.AmountMinor);
                    command.Parameters.AddWithValue("@dimensionType", Db(component.DimensionTypeCode));
                    command.Parameters.AddWithValue("@dimensionValue", Db(component.DimensionValueStableUid));
                    command.Parameters.AddWithValue("@memo", Db(component.Memo));
                    command.ExecuteNonQuery();
                }
            }

            var directNo = 0;
            foreach (var direct in draft.DirectLines)
            {
                directNo++;
                long directId;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText =
                        "INSERT INTO accounting_document_direct_lines(accounting_document_id,line_no,account_id,debit_minor,credit_minor,memo)\n" +
                        "VALUES(@document,@line,@account,@debit,@credit,@memo);SELECT last_insert_rowid();";
                    command.Parameters.AddWithValue("@document", documentId);
                    command.Parameters.AddWithValue("@line", directNo);
                    command.Parameters.AddWithValue("@account", direct.AccountId);
                    command.Parameters.AddWithValue("@debit", direct.DebitMinor);
                    command.Parameters.AddWithValue("@credit", direct.CreditMinor);
                    command.Parameters.AddWithValue("@memo", Db(direct.Memo));
                    // The returned row id links the dimension rows inserted next to this direct
                    // line.
                    directId = Convert.ToInt64(command.ExecuteScalar());
                }

                foreach (var dimension in direct.Dimensions)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText =
                            "INSERT INTO accounting_document_direct_line_dimensions(direct_line_id,dimension_type_code,dimension_value_stable_uid) VALUES(@line,@type,@value);";
                        command.Parameters.AddWithValue("@line", directId);
                        command.Parameters.AddWithValue("@type", dimension.Key.Trim());
                        command.Parameters.AddWithValue("@value", dimension.Value.Trim());
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the sequence value to use and advances the stored next_value by one. For
        /// example, if the stored next_value is 7, this returns 7 and stores 8. Both the read and
        /// the write run inside the caller's transaction, so a rollback also undoes the advance.
        /// </summary>
        private static long AllocateSequence(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            string documentType,
            int year,
            DateTime utcNow)
        {
            long current;
            using (var read = connection.CreateCommand())
            {
                read.Transaction = tx;
                read.CommandText =
                    "SELECT next_value\n" +
                    "FROM document_number_sequences\n" +
                    "WHERE organization_id=@organization\n" +
                    "  AND document_type=@type\n" +
                    "  AND year=@year\n" +
                    "LIMIT 1;";
                read.Parameters.AddWithValue("@organization", organizationId);
                read.Parameters.AddWithValue("@type", documentType);
                read.Parameters.AddWithValue("@year", year);
                // ExecuteScalar returns null when no counter row exists yet for this organization,
                // type and year.
                var scalar = read.ExecuteScalar();
                // For the first document of a key, 1 is returned and the new row starts at 2, so
                // the following call returns 2.
                if (scalar == null)
                {
                    current = 1;
                    using (var insert = connection.CreateCommand())
                    {
                        insert.Transaction = tx;
                        insert.CommandText =
                            "INSERT INTO document_number_sequences(\n" +
                            "organization_id,document_type,year,next_value,updated_at_utc)\n" +
                            "VALUES(@organization,@type,@year,2,@now);";
                        insert.Parameters.AddWithValue("@organization", organizationId);
                        insert.Parameters.AddWithValue("@type", documentType);
                        insert.Parameters.AddWithValue("@year", year);
                        insert.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                        insert.ExecuteNonQuery();
                    }
                    return current;
                }

                // The stored value is the number to hand out now, not the last one used.
                current = Convert.ToInt64(scalar);
            }

            using (var update = connection.CreateCommand())
            {
                update.Transaction = tx;
                update.CommandText =
                    "UPDATE document_number_sequences\n" +
                    "SET next_value=@newNext,\n" +
                    "    updated_at_utc=@now\n" +
                    "WHERE organization_id=@organization\n" +
                    "  AND document_type=@type\n" +
                    "  AND year=@year\n" +
                    "  AND next_value=@expected;";
                // The checked context makes the increment throw OverflowException at long.MaxValue
                // instead of wrapping to a negative number. The exception rolls back the caller's
                // transaction.
                update.Parameters.AddWithValue("@newNext", checked(current + 1));
                update.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                update.Parameters.AddWithValue("@organization", organizationId);
                update.Parameters.AddWithValue("@type", documentType);
                update.Parameters.AddWithValue("@year", year);
                // The value just read is repeated in the WHERE clause, so the update matches
                // nothing if next_value changed after the read.
                update.Parameters.AddWithValue("@expected", current);
                // Zero affected rows means the counter no longer holds the value that was read.
                // The method throws rather than handing out a number twice.
                if (update.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Document sequence compare-and-set failed.");
            }

            return current;
        }

        /// <summary>
        /// Appends one audit row with the fixed entity type AccountingDocument. The document id is
        /// stored as text in entity_id. It joins whatever transaction the caller passes in, so it
        /// commits or rolls back with the change it describes.
        /// </summary>
        private static void InsertAudit(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            long? userId,
            string action,
            long documentId,
            string reason,
            DateTime utcNow)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    "INSERT INTO accounting_audit_log(\n" +
                    "organization_id,user_id,action_code,entity_type,entity_id,reason,created_at_utc)\n" +
                    "VALUES(@organization,@user,@action,'AccountingDocument',@entity,@reason,@now);";
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@action", action);
                command.Parameters.AddWithValue("@entity", documentId.ToString());
                command.Parameters.AddWithValue("@reason", reason);
                command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps a null, empty or whitespace-only string to DBNull and otherwise returns the trimmed
        /// text. For example, "  A1 " is stored as "A1" and "   " is stored as NULL.
        /// </summary>
        private static object Db(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// SpecifyKind only changes the Kind label, not the ticks, so no time zone conversion
        /// happens. The invariant culture pattern keeps three fractional digits, so anything finer
        /// than a millisecond is dropped and does not survive a round trip through ParseLocal.
        /// </summary>
        private static string NormalizeLocal(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reverses NormalizeLocal. ParseExact throws FormatException on any text that does not
        /// match the pattern exactly, and the result is marked Unspecified so callers do not treat
        /// it as UTC or local time.
        /// </summary>
        private static DateTime ParseLocal(string value)
        {
            return DateTime.SpecifyKind(
                DateTime.ParseExact(value, "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
                DateTimeKind.Unspecified);
        }
    }
}
