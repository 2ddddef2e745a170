/*
 * Freezes a reviewed opening-balance plan for one organization into SQLite and then turns it into
 * accounting draft documents, one per planned document slot. Preview checks a request against
 * active accounts and analytic values, resolves the OpeningBalance account and counterparty ids,
 * and passes them to the planning service. Prepare reruns Preview, requires the caller's SHA-256
 * to match, writes the batch header, lines and document slots in one transaction, and then calls
 * Resume. Resume rebuilds the plan from the stored rows, checks the fingerprint again, links or
 * creates each missing document, and records the outcome through RefreshStatus. Every method opens
 * its own connection, so Prepare's commit and each document link are separate commits, and Resume
 * can be called again after a failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Atomic immutable opening-balance batch. A reviewed plan is validated, fingerprinted and
    /// persisted before its draft documents are created. A failure while attaching documents keeps
    /// the frozen plan and a NeedsReview state, so the same plan can be resumed later.
    /// </summary>
    public sealed class SqliteOpeningBalanceBatchService
    {
        /// <summary>
        /// Source of a new connection for every query in this class; each method opens and disposes
        /// its own, so a multi-step operation such as Resume runs over several connections and
        /// transactions, not one.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;
        /// <summary>
        /// Used only by AttachOrCreate to create the draft accounting document for a planned slot
        /// that has none yet.
        /// </summary>
        private readonly IAccountingDocumentRepository _documents;

        /// <summary>
        /// Both dependencies are required; a null argument fails here rather than on first use.
        /// </summary>
        public SqliteOpeningBalanceBatchService(
            IAccountingConnectionFactory connections,
            IAccountingDocumentRepository documents)
        {
            _connections = connections ?? throw new ArgumentNullException("connections");
            _documents = documents ?? throw new ArgumentNullException("documents");
        }

        /// <summary>
        /// Returns the accounts a financial line may use on the given date, ordered by code then
        /// id. Validation in ValidateAndNormalize uses this list as its whitelist, so an account
        /// missing here is rejected there.
        /// </summary>
        public IList<OpeningBalanceAccountOption> ListAccountOptions(long organizationId, DateTime asOfDateLocal)
        {
            // Zero and negative ids are rejected before any query runs.
            if (organizationId <= 0L)
            {
                throw new ArgumentOutOfRangeException("organizationId");
            }

            List<OpeningBalanceAccountOption> result = new List<OpeningBalanceAccountOption>();
            using (SqliteConnection connection = _connections.Open())
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Only active Asset, Liability, Equity and OffBalance accounts qualify. The
                    // LEFT JOIN gathers the roles bound on the date into one pipe-separated
                    // string, and COALESCE turns "no roles" into an empty string. Accounts bound
                    // on that date to OpeningBalance or RetailInventory are left out, which keeps
                    // the balancing account and inventory accounts out of manual lines. Effective
                    // dates are compared through date(), and an open effective_to counts as still
                    // active.
                    command.CommandText =
@"SELECT a.id,a.code,a.name,a.account_type,a.normal_balance,
COALESCE(GROUP_CONCAT(b.role_code,'|'),'') roles
FROM accounts a
LEFT JOIN account_role_bindings b ON b.account_id=a.id AND b.organization_id=@org
 AND date(b.effective_from)<=date(@date) AND (b.effective_to IS NULL OR date(b.effective_to)>=date(@date))
WHERE a.is_active=1 AND a.account_type IN('Asset','Liability','Equity','OffBalance')
 AND NOT EXISTS(SELECT 1 FROM account_role_bindings x WHERE x.organization_id=@org AND x.account_id=a.id
  AND x.role_code IN('OpeningBalance','RetailInventory')
  AND date(x.effective_from)<=date(@date) AND (x.effective_to IS NULL OR date(x.effective_to)>=date(@date)))
GROUP BY a.id,a.code,a.name,a.account_type,a.normal_balance
ORDER BY a.code,a.id;";
                    command.Parameters.AddWithValue("@org", organizationId);
                    // Only the date part is sent, as yyyy-MM-dd, matching what date() produces on
                    // the SQL side.
                    command.Parameters.AddWithValue("@date", asOfDateLocal.Date.ToString("yyyy-MM-dd"));
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Never null here because of the COALESCE; an account without roles
                            // gives an empty string, which RequiredDimension maps to null.
                            string roles = reader.GetString(5);
                            result.Add(new OpeningBalanceAccountOption
                            {
                                AccountId = reader.GetInt64(0),
                                AccountCode = reader.GetString(1),
                                AccountName = reader.GetString(2),
                                AccountType = reader.GetString(3),
                                NormalBalance = reader.GetString(4),
                                RequiredDimensionTypeCode = RequiredDimension(roles)
                            });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the plan without writing anything: normalize and validate the request, find the
        /// single OpeningBalance account for the date, map counterparty uids to ids, then let the
        /// planning service compute lines, documents and the fingerprint. Prepare calls this again
        /// so the frozen plan matches what the user reviewed.
        /// </summary>
        public OpeningBalanceImportPlan Preview(OpeningBalanceImportRequest request)
        {
            OpeningBalanceImportRequest normalized = ValidateAndNormalize(request);
            long openingAccountId = ResolveOpeningAccount(normalized.OrganizationId, normalized.AsOfDateLocal);
            // Uses the normalized lines, whose dimension uids are already trimmed and upper-cased.
            IDictionary<string, long> counterparties = ResolveCounterparties(normalized.FinancialLines);
            OpeningBalanceImportPlanningService planner = new OpeningBalanceImportPlanningService();
            return planner.Prepare(normalized, openingAccountId, counterparties);
        }

        /// <summary>
        /// Freezes a plan only if it still matches the fingerprint the user reviewed, then creates
        /// its documents through Resume. A second call with the same plan for the same organization
        /// resumes the stored batch instead of inserting another.
        /// </summary>
        public OpeningBalanceBatchSnapshot Prepare(
            OpeningBalanceImportRequest request,
            string expectedPlanSha256,
            long? userId,
            DateTime utcNow)
        {
            OpeningBalanceImportPlan plan = Preview(request);
            // The expected hash is trimmed and compared without regard to case, so an upper-case
            // copy of a lower-case digest still matches. A blank value or any change in the
            // underlying data since the preview fails here, and the caller must review the new
            // plan.
            if (string.IsNullOrWhiteSpace(expectedPlanSha256) ||
                !string.Equals(plan.PlanSha256, expectedPlanSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Opening-balance preview changed. Review the new SHA-256 plan before freezing it.");
            }

            // Only one batch is looked up per organization; one with the same fingerprint is
            // resumed, and one with a different fingerprint blocks the new plan.
            OpeningBalanceBatchSnapshot existing = TryGetByOrganization(plan.OrganizationId);
            if (existing != null)
            {
                if (!string.Equals(existing.PlanSha256, plan.PlanSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "A different immutable opening-balance batch already exists for this organization.");
                }

                return Resume(existing.Id, userId, utcNow);
            }

            // Passing no batch id means every posted document dated on or before the as-of date
            // counts, so a fresh batch cannot be frozen once ordinary business has been posted for
            // that period.
            EnsureNoExistingPostedBusiness(plan.OrganizationId, plan.AsOfDateLocal, null);

            long batchId;
            // The stable uid is stored as an upper-case D-format string; Get parses it back and
            // AttachOrCreate builds the document marker from it, so the format must stay the same
            // in both places.
            Guid stableUid = Guid.NewGuid();
            using (SqliteConnection connection = _connections.Open())
            {
                // The header, all lines and all document slots commit together; if any insert or
                // quantity parse throws, the transaction is disposed without Commit and nothing
                // from this batch remains.
                using (SqliteTransaction transaction = SqliteAccountingConnectionFactory.BeginImmediate(connection))
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // The batch starts in status Creating, with created and updated times set
                        // to the same instant; RefreshStatus later replaces the status once
                        // documents are linked.
                        command.CommandText =
@"INSERT INTO opening_balance_batches(
stable_uid,organization_id,as_of_date_local,currency_code,status,memo,entered_debit_minor,entered_credit_minor,
inventory_total_minor,balancing_debit_minor,balancing_credit_minor,plan_sha256,created_at_utc,created_by_user_id,updated_at_utc)
VALUES(@uid,@org,@date,@currency,'Creating',@memo,@debit,@credit,@inventory,@bdebit,@bcredit,@sha,@now,@user,@now);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@uid", stableUid.ToString("D").ToUpperInvariant());
                        command.Parameters.AddWithValue("@org", plan.OrganizationId);
                        command.Parameters.AddWithValue("@date", plan.AsOfDateLocal.ToString("yyyy-MM-dd"));
                        command.Parameters.AddWithValue("@currency", plan.CurrencyCode);
                        // A blank memo is stored as NULL, not as an empty string, and Get reads it
                        // back as null.
                        command.Parameters.AddWithValue("@memo", Db(plan.Memo));
                        command.Parameters.AddWithValue("@debit", plan.EnteredDebitMinor);
                        command.Parameters.AddWithValue("@credit", plan.EnteredCreditMinor);
                        command.Parameters.AddWithValue("@inventory", plan.InventoryTotalMinor);
                        command.Parameters.AddWithValue("@bdebit", plan.BalancingDebitMinor);
                        command.Parameters.AddWithValue("@bcredit", plan.BalancingCreditMinor);
                        command.Parameters.AddWithValue("@sha", plan.PlanSha256);
                        command.Parameters.AddWithValue("@now", Utc(utcNow));
                        command.Parameters.AddWithValue("@user", Db(userId));
                        // last_insert_rowid() returns the id of the header row just inserted on
                        // this connection, and the line and document inserts below refer to it.
                        batchId = Convert.ToInt64(command.ExecuteScalar());
                    }

                    // One counter runs across both loops, so line numbers are unique within the
                    // batch and stock lines follow financial lines; with 2 financial and 3 stock
                    // lines the numbers are 1, 2, then 3, 4, 5. Get reads lines back by line_no,
                    // so the rebuilt request sees them in this order.
                    int lineNo = 0;
                    foreach (OpeningBalanceFinancialInput line in plan.FinancialLines)
                    {
                        lineNo++;
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // Financial rows fill only the account, side, amount and dimension
                            // columns; stock columns stay NULL.
                            command.CommandText =
@"INSERT INTO opening_balance_batch_lines(
batch_id,line_no,line_kind,account_id,account_code_snapshot,account_name_snapshot,side,amount_minor,
dimension_type_code,dimension_value_stable_uid,dimension_value_name_snapshot,created_at_utc)
VALUES(@batch,@line,'Financial',@account,@code,@name,@side,@amount,@dt,@dv,@dn,@now);";
                            command.Parameters.AddWithValue("@batch", batchId);
                            command.Parameters.AddWithValue("@line", lineNo);
                            command.Parameters.AddWithValue("@account", line.AccountId);
                            command.Parameters.AddWithValue("@code", line.AccountCodeSnapshot);
                            command.Parameters.AddWithValue("@name", line.AccountNameSnapshot);
                            command.Parameters.AddWithValue("@side", line.Side);
                            command.Parameters.AddWithValue("@amount", line.AmountMinor);
                            command.Parameters.AddWithValue("@dt", Db(line.DimensionTypeCode));
                            command.Parameters.AddWithValue("@dv", Db(line.DimensionValueStableUid));
                            command.Parameters.AddWithValue("@dn", Db(line.DimensionValueNameSnapshot));
                            command.Parameters.AddWithValue("@now", Utc(utcNow));
                            command.ExecuteNonQuery();
                        }
                    }

                    foreach (OpeningBalanceStockInput line in plan.StockLines)
                    {
                        lineNo++;
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // Stock rows fill only the warehouse, product, unit, quantity and cost
                            // columns; account columns stay NULL.
                            command.CommandText =
@"INSERT INTO opening_balance_batch_lines(
batch_id,line_no,line_kind,warehouse_stable_uid,warehouse_name_snapshot,product_stable_uid,product_name_snapshot,
unit_code,quantity_microunits,cost_total_minor,created_at_utc)
VALUES(@batch,@line,'Stock',@warehouse,@warehouseName,@product,@productName,@unit,@quantity,@cost,@now);";
                            command.Parameters.AddWithValue("@batch", batchId);
                            command.Parameters.AddWithValue("@line", lineNo);
                            command.Parameters.AddWithValue("@warehouse", line.WarehouseStableUid);
                            command.Parameters.AddWithValue("@warehouseName", line.WarehouseNameSnapshot);
                            command.Parameters.AddWithValue("@product", line.ProductStableUid);
                            command.Parameters.AddWithValue("@productName", line.ProductNameSnapshot);
                            command.Parameters.AddWithValue("@unit", line.UnitCode);
                            // The decimal quantity text is converted to an integer count of
                            // microunits here; a value that policy rejects throws inside the open
                            // transaction and rolls back the whole batch.
                            command.Parameters.AddWithValue("@quantity", InventoryQuantityPolicy.ParsePositiveMicrounits(line.QuantityDecimal));
                            command.Parameters.AddWithValue("@cost", line.CostTotalMinor);
                            command.Parameters.AddWithValue("@now", Utc(utcNow));
                            command.ExecuteNonQuery();
                        }
                    }

                    // One slot per planned document is stored with no accounting document yet;
                    // Resume matches slots to the rebuilt plan by role and group key and fills in
                    // the document id.
                    foreach (OpeningBalancePlannedDocument planned in plan.Documents)
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText =
@"INSERT INTO opening_balance_batch_documents(batch_id,document_role,group_key,display_name,created_at_utc)
VALUES(@batch,@role,@group,@name,@now);";
                            command.Parameters.AddWithValue("@batch", batchId);
                            command.Parameters.AddWithValue("@role", planned.Role);
                            command.Parameters.AddWithValue("@group", planned.GroupKey);
                            command.Parameters.AddWithValue("@name", planned.DisplayName);
                            command.Parameters.AddWithValue("@now", Utc(utcNow));
                            command.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
            }

            // Documents are created only after the frozen plan is committed, so a failure from
            // here on leaves the batch in place for a later Resume.
            return Resume(batchId, userId, utcNow);
        }

        /// <summary>
        /// Idempotent continuation of a stored batch: only slots still without a document are
        /// processed, so calling it again after a partial failure only does the remaining work. A
        /// cancelled batch is returned unchanged.
        /// </summary>
        public OpeningBalanceBatchSnapshot Resume(long batchId, long? userId, DateTime utcNow)
        {
            OpeningBalanceBatchSnapshot batch = Get(batchId);
            if (batch.Status == "Cancelled")
            {
                return batch;
            }

            try
            {
                // The plan is rebuilt from stored rows, not taken from the caller, and its
                // fingerprint must equal the frozen one before any document is created.
                OpeningBalanceImportPlan plan = BuildStoredPlan(batch);
                foreach (OpeningBalancePlannedDocument planned in plan.Documents)
                {
                    // Single requires exactly one slot with this role and group key; none or
                    // several throws, which the catch below records as NeedsReview.
                    OpeningBalanceBatchDocumentSnapshot row = batch.Documents.Single(
                        x => x.Role == planned.Role && x.GroupKey == planned.GroupKey);
                    if (!row.AccountingDocumentId.HasValue)
                    {
                        AttachOrCreate(batch, planned, row, userId, utcNow);
                    }
                }

                // With no error, the status is derived from the current states of the linked
                // documents.
                RefreshStatus(batchId, null, userId, utcNow);
            }
            catch (Exception exception)
            {
                // The failure message is saved on the batch with status NeedsReview, and the
                // original exception still reaches the caller.
                RefreshStatus(batchId, exception.Message, userId, utcNow);
                throw;
            }

            return Get(batchId);
        }

        /// <summary>
        /// Writes and returns the batch status: NeedsReview whenever an error text is given,
        /// otherwise whatever the status policy derives from the linked documents' states (null for
        /// unlinked slots).
        /// </summary>
        public string RefreshStatus(long batchId, string error, long? userId, DateTime utcNow)
        {
            OpeningBalanceBatchSnapshot batch = Get(batchId);
            string status = string.IsNullOrWhiteSpace(error)
                ? OpeningBalanceBatchStatusPolicy.Resolve(batch.Documents.Select(x => x.DocumentStatus))
                : "NeedsReview";
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction transaction = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Cancelled batches are never overwritten. applied_at_utc is set the first time
                // the status becomes Applied and is kept on later refreshes through COALESCE. A
                // successful refresh clears last_error, because a null error is stored as NULL.
                command.CommandText =
@"UPDATE opening_balance_batches SET status=@status,last_error=@error,updated_at_utc=@now,
applied_at_utc=CASE WHEN @status='Applied' THEN COALESCE(applied_at_utc,@now) ELSE applied_at_utc END WHERE id=@id AND status<>'Cancelled';";
                command.Parameters.AddWithValue("@status", status);
                // Error text is cut to its first 1000 characters, so a 1500-character message
                // keeps characters 0 to 999; a blank message is stored as NULL.
                command.Parameters.AddWithValue("@error", Db(Truncate(error, 1000)));
                command.Parameters.AddWithValue("@now", Utc(utcNow));
                command.Parameters.AddWithValue("@id", batchId);
                command.ExecuteNonQuery();
                transaction.Commit();
            }
            // The computed status is returned even when the row was cancelled and the UPDATE
            // changed nothing.
            return status;
        }

        /// <summary>
        /// Same posted-business check as Prepare, except that documents already linked to this
        /// batch are not counted, so the batch's own posted documents do not block it.
        /// </summary>
        public void EnsureNoExternalPostedBusiness(long batchId)
        {
            OpeningBalanceBatchSnapshot batch = Get(batchId);
            EnsureNoExistingPostedBusiness(batch.OrganizationId, batch.AsOfDateLocal, batchId);
        }

        /// <summary>
        /// Loads the header, lines, document slots and events over one connection; an unknown id
        /// throws instead of returning null.
        /// </summary>
        public OpeningBalanceBatchSnapshot Get(long batchId)
        {
            using (SqliteConnection connection = _connections.Open())
            {
                OpeningBalanceBatchSnapshot result;
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText =
@"SELECT id,stable_uid,organization_id,as_of_date_local,currency_code,status,memo,entered_debit_minor,
entered_credit_minor,inventory_total_minor,balancing_debit_minor,balancing_credit_minor,plan_sha256,last_error,created_at_utc,applied_at_utc
FROM opening_balance_batches WHERE id=@id LIMIT 1;";
                    command.Parameters.AddWithValue("@id", batchId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            throw new InvalidOperationException("Opening-balance batch not found.");
                        }

                        result = new OpeningBalanceBatchSnapshot
                        {
                            Id = reader.GetInt64(0),
                            StableUid = Guid.Parse(reader.GetString(1)),
                            OrganizationId = reader.GetInt64(2),
                            AsOfDateLocal = LocalDate(reader.GetString(3)),
                            CurrencyCode = reader.GetString(4),
                            Status = reader.GetString(5),
                            Memo = reader.IsDBNull(6) ? null : reader.GetString(6),
                            EnteredDebitMinor = reader.GetInt64(7),
                            EnteredCreditMinor = reader.GetInt64(8),
                            InventoryTotalMinor = reader.GetInt64(9),
                            BalancingDebitMinor = reader.GetInt64(10),
                            BalancingCreditMinor = reader.GetInt64(11),
                            PlanSha256 = reader.GetString(12),
                            LastError = reader.IsDBNull(13) ? null : reader.GetString(13),
                            CreatedAtUtc = DateTime.Parse(reader.GetString(14)).ToUniversalTime(),
                            AppliedAtUtc = reader.IsDBNull(15) ? (DateTime?)null : DateTime.Parse(reader.GetString(15)).ToUniversalTime()
                        };
                    }
                }

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText =
@"SELECT line_kind,account_id,account_code_snapshot,account_name_snapshot,side,amount_minor,dimension_type_code,
dimension_value_stable_uid,dimension_value_name_snapshot,warehouse_stable_uid,warehouse_name_snapshot,product_stable_uid,
product_name_snapshot,unit_code,quantity_microunits,cost_total_minor FROM opening_balance_batch_lines WHERE batch_id=@id ORDER BY line_no;";
                    command.Parameters.AddWithValue("@id", batchId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Any line kind other than Financial is read as a stock line.
                            if (reader.GetString(0) == "Financial")
                            {
                                result.FinancialLines.Add(new OpeningBalanceFinancialInput
                                {
                                    AccountId = reader.GetInt64(1),
                                    AccountCodeSnapshot = reader.GetString(2),
                                    AccountNameSnapshot = reader.GetString(3),
                                    Side = reader.GetString(4),
                                    AmountMinor = reader.GetInt64(5),
                                    DimensionTypeCode = reader.IsDBNull(6) ? null : reader.GetString(6),
                                    DimensionValueStableUid = reader.IsDBNull(7) ? null : reader.GetString(7),
                                    DimensionValueNameSnapshot = reader.IsDBNull(8) ? null : reader.GetString(8)
                                });
                            }
                            else
                            {
                                result.StockLines.Add(new OpeningBalanceStockInput
                                {
                                    WarehouseStableUid = reader.GetString(9),
                                    WarehouseNameSnapshot = reader.GetString(10),
                                    ProductStableUid = reader.GetString(11),
                                    ProductNameSnapshot = reader.GetString(12),
                                    UnitCode = reader.GetString(13),
                                    QuantityDecimal = InventoryQuantityPolicy.FormatMicrounits(reader.GetInt64(14)),
                                    CostTotalMinor = reader.GetInt64(15)
                                });
                            }
                        }
                    }
                }

                using (SqliteCommand command = connection.CreateCommand())
                {
                    // The LEFT JOIN keeps slots that have no document yet; their document id,
                    // number, type and status come back null.
                    command.CommandText =
@"SELECT p.id,p.document_role,p.group_key,p.display_name,p.accounting_document_id,d.document_number,d.document_type,d.status
FROM opening_balance_batch_documents p LEFT JOIN accounting_documents d ON d.id=p.accounting_document_id WHERE p.batch_id=@id ORDER BY p.id;";
                    command.Parameters.AddWithValue("@id", batchId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Documents.Add(new OpeningBalanceBatchDocumentSnapshot
                            {
                                Id = reader.GetInt64(0),
                                Role = reader.GetString(1),
                                GroupKey = reader.GetString(2),
                                DisplayName = reader.GetString(3),
                                AccountingDocumentId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                                DocumentNumber = reader.IsDBNull(5) ? null : reader.GetString(5),
                                DocumentType = reader.IsDBNull(6) ? null : reader.GetString(6),
                                DocumentStatus = reader.IsDBNull(7) ? null : reader.GetString(7)
                            });
                        }
                    }
                }

                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Events are only read here, in event_no order.
                    command.CommandText =
@"SELECT id,event_no,event_kind,previous_state,new_state,message,created_at_utc FROM opening_balance_batch_events WHERE batch_id=@id ORDER BY event_no;";
                    command.Parameters.AddWithValue("@id", batchId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Events.Add(new OpeningBalanceBatchEventSnapshot
                            {
                                Id = reader.GetInt64(0),
                                EventNo = reader.GetInt32(1),
                                EventKind = reader.GetString(2),
                                PreviousState = reader.IsDBNull(3) ? null : reader.GetString(3),
                                NewState = reader.IsDBNull(4) ? null : reader.GetString(4),
                                Message = reader.IsDBNull(5) ? null : reader.GetString(5),
                                CreatedAtUtc = DateTime.Parse(reader.GetString(6)).ToUniversalTime()
                            });
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Lists an organization's batches newest first, with line and document counts from
        /// subqueries.
        /// </summary>
        public IList<OpeningBalanceBatchListRow> List(long organizationId, int limit)
        {
            // The limit is clamped to 1 through 500: 0 becomes 1 and 1000 becomes 500.
            if (limit < 1)
            {
                limit = 1;
            }

            if (limit > 500)
            {
                limit = 500;
            }

            List<OpeningBalanceBatchListRow> result = new List<OpeningBalanceBatchListRow>();
            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
@"SELECT b.id,b.as_of_date_local,b.status,
(SELECT COUNT(*) FROM opening_balance_batch_lines l WHERE l.batch_id=b.id AND l.line_kind='Financial'),
(SELECT COUNT(*) FROM opening_balance_batch_lines l WHERE l.batch_id=b.id AND l.line_kind='Stock'),
(SELECT COUNT(*) FROM opening_balance_batch_documents d WHERE d.batch_id=b.id),b.inventory_total_minor,b.plan_sha256,b.last_error
FROM opening_balance_batches b WHERE b.organization_id=@org ORDER BY b.id DESC LIMIT @limit;";
                command.Parameters.AddWithValue("@org", organizationId);
                command.Parameters.AddWithValue("@limit", limit);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new OpeningBalanceBatchListRow
                        {
                            Id = reader.GetInt64(0),
                            AsOfDateLocal = LocalDate(reader.GetString(1)),
                            Status = reader.GetString(2),
                            FinancialLineCount = reader.GetInt32(3),
                            StockLineCount = reader.GetInt32(4),
                            DocumentCount = reader.GetInt32(5),
                            InventoryTotalMinor = reader.GetInt64(6),
                            PlanSha256 = reader.GetString(7),
                            LastError = reader.IsDBNull(8) ? null : reader.GetString(8)
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Produces a new request rather than changing the caller's: dates lose their time part,
        /// codes and uids are trimmed and upper-cased, and account and dimension names are copied
        /// from the database as snapshots. Any invalid line throws and stops the whole request.
        /// </summary>
        private OpeningBalanceImportRequest ValidateAndNormalize(OpeningBalanceImportRequest source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // Account options are keyed by id; GROUP BY a.id in ListAccountOptions keeps ids
            // unique, so ToDictionary does not meet duplicates.
            Dictionary<long, OpeningBalanceAccountOption> options = ListAccountOptions(source.OrganizationId, source.AsOfDateLocal)
                .ToDictionary(x => x.AccountId);
            OpeningBalanceImportRequest normalized = new OpeningBalanceImportRequest
            {
                OrganizationId = source.OrganizationId,
                AsOfDateLocal = source.AsOfDateLocal.Date,
                CurrencyCode = (source.CurrencyCode ?? "UAH").Trim().ToUpperInvariant(),
                Memo = (source.Memo ?? string.Empty).Trim()
            };

            foreach (OpeningBalanceFinancialInput line in source.FinancialLines)
            {
                OpeningBalanceAccountOption account;
                // A null line or an account outside the allowed options, whether inactive, of
                // another type or reserved by role, fails with the same message.
                if (line == null || !options.TryGetValue(line.AccountId, out account))
                {
                    throw new InvalidOperationException("Financial opening-balance account is inactive, unavailable or reserved for a specialized subsystem.");
                }

                string dimensionType = Trim(line.DimensionTypeCode);
                string dimensionUid = Upper(line.DimensionValueStableUid);
                // The comparison is exact after trimming, so a line for a receivable account,
                // which needs Counterparty, fails if it names any other dimension type or none.
                if (!string.IsNullOrWhiteSpace(account.RequiredDimensionTypeCode) && account.RequiredDimensionTypeCode != dimensionType)
                {
                    throw new InvalidOperationException("Account " + account.DisplayName + " requires analytic dimension " + account.RequiredDimensionTypeCode + ".");
                }

                string dimensionName = null;
                // A line that names a dimension type must also name a value, and that value must
                // exist and be active; its display name becomes the snapshot.
                if (dimensionType != null)
                {
                    if (dimensionUid == null)
                    {
                        throw new InvalidOperationException("Analytic value is required for account " + account.DisplayName + ".");
                    }

                    dimensionName = ValidateDimension(source.OrganizationId, dimensionType, dimensionUid);
                }

                normalized.FinancialLines.Add(new OpeningBalanceFinancialInput
                {
                    AccountId = account.AccountId,
                    AccountCodeSnapshot = account.AccountCode,
                    AccountNameSnapshot = account.AccountName,
                    Side = line.Side,
                    AmountMinor = line.AmountMinor,
                    DimensionTypeCode = dimensionType,
                    DimensionValueStableUid = dimensionUid,
                    DimensionValueNameSnapshot = dimensionName
                });
            }

            foreach (OpeningBalanceStockInput line in source.StockLines)
            {
                if (line == null)
                {
                    throw new InvalidOperationException("Stock opening-balance line is missing.");
                }

                // Warehouse and product uids are checked as analytic values of the Warehouse and
                // Product dimension types; a blank uid becomes null through Upper and fails in
                // ValidateDimension.
                string warehouseName = ValidateDimension(source.OrganizationId, "Warehouse", Upper(line.WarehouseStableUid));
                string productName = ValidateDimension(source.OrganizationId, "Product", Upper(line.ProductStableUid));
                normalized.StockLines.Add(new OpeningBalanceStockInput
                {
                    WarehouseStableUid = Upper(line.WarehouseStableUid),
                    WarehouseNameSnapshot = warehouseName,
                    ProductStableUid = Upper(line.ProductStableUid),
                    ProductNameSnapshot = productName,
                    UnitCode = line.UnitCode,
                    QuantityDecimal = line.QuantityDecimal,
                    CostTotalMinor = line.CostTotalMinor
                });
            }

            return normalized;
        }

        /// <summary>
        /// Returns the display name of an active value of an active dimension type, or throws. For
        /// the CashAccount and BankAccount types the value must also match an active cash or bank
        /// account of the organization with the same stable uid; the organization filter applies
        /// only to those two types.
        /// </summary>
        private string ValidateDimension(long organizationId, string type, string uid)
        {
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(uid))
            {
                throw new InvalidOperationException("Opening-balance analytic dimension is incomplete.");
            }

            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
@"SELECT v.display_name FROM analytic_dimension_values v JOIN analytic_dimension_types t ON t.id=v.dimension_type_id
WHERE t.code=@type AND v.stable_uid=@uid AND t.is_active=1 AND v.is_active=1
AND (@type NOT IN('CashAccount','BankAccount') OR EXISTS(
 SELECT 1 FROM cash_accounts ca WHERE @type='CashAccount' AND ca.stable_uid=v.stable_uid AND ca.organization_id=@org AND ca.is_active=1
 UNION ALL SELECT 1 FROM bank_accounts ba WHERE @type='BankAccount' AND ba.stable_uid=v.stable_uid AND ba.organization_id=@org AND ba.is_active=1));";
                command.Parameters.AddWithValue("@type", type);
                command.Parameters.AddWithValue("@uid", uid);
                command.Parameters.AddWithValue("@org", organizationId);
                object value = command.ExecuteScalar();
                // ExecuteScalar returns null when no row matches; both null and DBNull mean the
                // value is missing.
                if (value == null || value == DBNull.Value)
                {
                    throw new InvalidOperationException("Active " + type + " analytic value was not found: " + uid + ".");
                }

                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Maps each distinct counterparty uid among the lines to its active counterparty id.
        /// Duplicates are removed without regard to case, and the dictionary also looks up without
        /// regard to case. Lines without a Counterparty dimension add nothing, and an empty map is
        /// a valid result.
        /// </summary>
        private IDictionary<string, long> ResolveCounterparties(IEnumerable<OpeningBalanceFinancialInput> lines)
        {
            Dictionary<string, long> result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (string uid in lines.Where(x => x.DimensionTypeCode == "Counterparty")
                .Select(x => x.DimensionValueStableUid).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // A new connection is opened per distinct uid.
                using (SqliteConnection connection = _connections.Open())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id FROM counterparties WHERE stable_uid=@uid AND is_active=1 LIMIT 1;";
                    command.Parameters.AddWithValue("@uid", uid);
                    object value = command.ExecuteScalar();
                    if (value == null || value == DBNull.Value)
                    {
                        throw new InvalidOperationException("Active counterparty was not found: " + uid + ".");
                    }

                    result[uid] = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
            }

            return result;
        }

        /// <summary>
        /// Requires exactly one OpeningBalance role binding for the organization on the date, with
        /// an active account. LIMIT 2 is enough to tell one match from several: no row throws "not
        /// configured" and a second row throws "overlapping".
        /// </summary>
        private long ResolveOpeningAccount(long organizationId, DateTime date)
        {
            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
@"SELECT a.id FROM account_role_bindings b JOIN accounts a ON a.id=b.account_id AND a.is_active=1
WHERE b.organization_id=@org AND b.role_code='OpeningBalance' AND date(b.effective_from)<=date(@date)
AND (b.effective_to IS NULL OR date(b.effective_to)>=date(@date)) ORDER BY b.effective_from DESC,b.id DESC LIMIT 2;";
                command.Parameters.AddWithValue("@org", organizationId);
                command.Parameters.AddWithValue("@date", date.Date.ToString("yyyy-MM-dd"));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new InvalidOperationException("OpeningBalance account role is not configured for the selected date.");
                    }

                    long accountId = reader.GetInt64(0);
                    if (reader.Read())
                    {
                        throw new InvalidOperationException("Overlapping OpeningBalance account roles were found.");
                    }

                    return accountId;
                }
            }
        }

        /// <summary>
        /// Replays the stored snapshot through the planning service, with the opening account and
        /// counterparty ids resolved again as of now. A fingerprint that no longer equals the
        /// frozen one stops the resume instead of creating documents from a plan that differs from
        /// the one approved.
        /// </summary>
        private OpeningBalanceImportPlan BuildStoredPlan(OpeningBalanceBatchSnapshot batch)
        {
            OpeningBalanceImportRequest request = new OpeningBalanceImportRequest
            {
                OrganizationId = batch.OrganizationId,
                AsOfDateLocal = batch.AsOfDateLocal,
                CurrencyCode = batch.CurrencyCode,
                Memo = batch.Memo
            };
            request.FinancialLines.AddRange(batch.FinancialLines);
            request.StockLines.AddRange(batch.StockLines);
            OpeningBalanceImportPlan plan = new OpeningBalanceImportPlanningService().Prepare(
                request,
                ResolveOpeningAccount(batch.OrganizationId, batch.AsOfDateLocal),
                ResolveCounterparties(batch.FinancialLines));
            if (!string.Equals(plan.PlanSha256, batch.PlanSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Stored opening-balance plan fingerprint mismatch.");
            }

            return plan;
        }

        /// <summary>
        /// Links one slot to a document: first it looks for a system document carrying this slot's
        /// marker, and only if none exists does it create a draft. If a previous run created the
        /// document but failed before writing the link, the existing document is reused instead of
        /// duplicated.
        /// </summary>
        private void AttachOrCreate(
            OpeningBalanceBatchSnapshot batch,
            OpeningBalancePlannedDocument planned,
            OpeningBalanceBatchDocumentSnapshot row,
            long? userId,
            DateTime utcNow)
        {
            // The marker joins the batch's upper-case stable uid with the slot's role and group
            // key, for example "OpeningBalanceBatch:<uid>;Group:<role>/<group>", so each slot of
            // each batch has its own memo text.
            string marker = "OpeningBalanceBatch:" + batch.StableUid.ToString("D").ToUpperInvariant() +
                ";Group:" + planned.Role + "/" + planned.GroupKey;
            long? documentId = FindExistingDocument(batch.OrganizationId, planned.Draft.DocumentType, marker);
            if (!documentId.HasValue)
            {
                // The planned draft is changed in place, so the created document is a System
                // document whose memo is the marker, the two fields FindExistingDocument searches
                // by.
                planned.Draft.SourceKind = "System";
                planned.Draft.Memo = marker;
                documentId = _documents.CreateDraft(planned.Draft, userId, utcNow).Id;
            }

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction transaction = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The id is written only while the slot is still empty, and in its own
                // transaction; a slot that already holds a document keeps it and no row changes.
                command.CommandText = "UPDATE opening_balance_batch_documents SET accounting_document_id=@document,linked_at_utc=@now WHERE id=@id AND accounting_document_id IS NULL;";
                command.Parameters.AddWithValue("@document", documentId.Value);
                command.Parameters.AddWithValue("@now", Utc(utcNow));
                command.Parameters.AddWithValue("@id", row.Id);
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns the id of the single Draft or Posted system document of this type whose memo
        /// equals the marker, or null when there is none. Reading up to two rows lets a second
        /// match be reported as a duplicate instead of silently picking one.
        /// </summary>
        private long? FindExistingDocument(long organizationId, string documentType, string marker)
        {
            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
@"SELECT id FROM accounting_documents WHERE organization_id=@org AND document_type=@type AND source_kind='System' AND memo=@memo AND status IN('Draft','Posted') ORDER BY id LIMIT 2;";
                command.Parameters.AddWithValue("@org", organizationId);
                command.Parameters.AddWithValue("@type", documentType);
                command.Parameters.AddWithValue("@memo", marker);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    long? result = null;
                    while (reader.Read())
                    {
                        if (result.HasValue)
                        {
                            throw new InvalidOperationException("Duplicate system opening-balance documents detected.");
                        }

                        result = reader.GetInt64(0);
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Throws if the organization has any posted document dated on or before the as-of date.
        /// With a batch id, documents linked to that batch are not counted; with none, every posted
        /// document counts.
        /// </summary>
        private void EnsureNoExistingPostedBusiness(long organizationId, DateTime asOfDateLocal, long? batchId)
        {
            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
@"SELECT COUNT(*) FROM accounting_documents d WHERE d.organization_id=@org AND d.status='Posted' AND date(d.accounting_date_local)<=date(@date)
AND (@batch IS NULL OR NOT EXISTS(SELECT 1 FROM opening_balance_batch_documents x WHERE x.batch_id=@batch AND x.accounting_document_id=d.id));";
                command.Parameters.AddWithValue("@org", organizationId);
                command.Parameters.AddWithValue("@date", asOfDateLocal.Date.ToString("yyyy-MM-dd"));
                // A null batch id is sent as DBNull, which makes "@batch IS NULL" true and turns
                // off the exclusion.
                command.Parameters.AddWithValue("@batch", batchId.HasValue ? (object)batchId.Value : DBNull.Value);
                long count = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (count > 0)
                {
                    throw new InvalidOperationException("Opening balances must be applied before ordinary posted business documents on or before the conversion date.");
                }
            }
        }

        /// <summary>
        /// Returns the organization's batch loaded through Get, or null when it has none; only the
        /// first row found is used.
        /// </summary>
        private OpeningBalanceBatchSnapshot TryGetByOrganization(long organizationId)
        {
            using (SqliteConnection connection = _connections.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id FROM opening_balance_batches WHERE organization_id=@org LIMIT 1;";
                command.Parameters.AddWithValue("@org", organizationId);
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? null : Get(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Maps the pipe-separated role list to the dimension a line must carry. Checks run in a
        /// fixed order, so "SupplierPayable|RetailCash" gives Counterparty,
        /// "RetailCash|BankCurrent" gives CashAccount, and an empty or unrelated list gives null.
        /// </summary>
        private static string RequiredDimension(string roles)
        {
            string[] values = (roles ?? string.Empty).Split('|');
            if (values.Contains("CustomerReceivable") || values.Contains("SupplierPayable"))
            {
                return "Counterparty";
            }

            if (values.Contains("RetailCash"))
            {
                return "CashAccount";
            }

            if (values.Contains("BankCurrent"))
            {
                return "BankAccount";
            }

            return null;
        }

        /// <summary>
        /// Blank or whitespace-only input becomes null; otherwise surrounding spaces are removed.
        /// </summary>
        private static string Trim(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Same blank-to-null rule as Trim, with upper-casing added so uids compare the same way
        /// wherever they are stored.
        /// </summary>
        private static string Upper(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Blank text becomes null; otherwise text longer than max is cut to its first max
        /// characters.
        /// </summary>
        private static string Truncate(string value, int max)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Length <= max ? value : value.Substring(0, max);
        }

        /// <summary>
        /// Blank text becomes a database NULL; other text is stored trimmed.
        /// </summary>
        private static object Db(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        private static object Db(long? value)
        {
            return value.HasValue ? (object)value.Value : DBNull.Value;
        }

        /// <summary>
        /// Converts to UTC and writes the round-trip "o" format; a value of Unspecified kind is
        /// treated as local time by ToUniversalTime.
        /// </summary>
        private static string Utc(DateTime value)
        {
            return value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses a stored date with the invariant culture, keeps only the date part and marks it
        /// Unspecified, so it is not shifted as local or UTC time.
        /// </summary>
        private static DateTime LocalDate(string value)
        {
            return DateTime.SpecifyKind(DateTime.Parse(value, CultureInfo.InvariantCulture).Date, DateTimeKind.Unspecified);
        }
    }
}
