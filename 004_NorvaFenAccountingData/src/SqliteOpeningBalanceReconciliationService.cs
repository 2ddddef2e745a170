/*
 * Checks whether an opening balance batch landed in the ledger and inventory as the batch itself
 * says it should, and records each check as a stored run. Run loads the batch through the batch
 * service and derives the expected totals from it. Inside one immediate transaction it then reads
 * the posted journal totals, the stock receipts and a count of receivable or payable lines that
 * lack settlement records. It compares the two sets, inserts a run row and commits. GetLatest
 * reads back the newest stored run for a batch.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteOpeningBalanceReconciliationService
    {
        private readonly IAccountingConnectionFactory _connections;
        private readonly SqliteOpeningBalanceBatchService _batches;
        public SqliteOpeningBalanceReconciliationService(IAccountingConnectionFactory connections, SqliteOpeningBalanceBatchService batches)
        {
            _connections = connections ?? throw new ArgumentNullException("connections");
            _batches = batches ?? throw new ArgumentNullException("batches");
        }
        /// <summary>
        /// Inventory is added to both expected sides. For example, entered debit 10000, balancing
        /// debit 500 and inventory 2000 give an expected debit of 12500. With entered credit 9500,
        /// balancing credit 1000 and the same inventory, the expected credit is 12500. The checked
        /// sums throw OverflowException rather than wrap. The batch is read before the transaction
        /// opens.
        /// </summary>
        public OpeningBalanceReconciliationResult Run(long batchId, long? userId, DateTime utcNow)
        {
            var b = _batches.Get(batchId);
            var r = new OpeningBalanceReconciliationResult
            {
                BatchId = batchId,
                ExpectedDocumentCount = b.Documents.Count,
                ExpectedJournalDebitMinor = checked(b.EnteredDebitMinor + b.BalancingDebitMinor + b.InventoryTotalMinor),
                ExpectedJournalCreditMinor = checked(b.EnteredCreditMinor + b.BalancingCreditMinor + b.InventoryTotalMinor),
                ExpectedStockCostMinor = b.InventoryTotalMinor
            };
            // Each stock line's decimal quantity is parsed to microunits and summed with overflow
            // checking. An empty list leaves the expected quantity at 0.
            foreach (var item in b.StockLines)
            {
                r.ExpectedStockQuantityMicrounits = checked(r.ExpectedStockQuantityMicrounits + InventoryQuantityPolicy.ParsePositiveMicrounits(item.QuantityDecimal));
            }
            // An immediate transaction takes SQLite's write lock at the start, so no other writer
            // can change the counted rows between these reads and the insert of the run. If
            // anything throws before Commit, disposing the transaction rolls it back.
            using (var conn = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(conn))
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The left joins keep every batch document row, but only Posted documents are
                    // counted, and only lines of Posted, non-reversing entries are summed. COUNT
                    // DISTINCT is needed because the join yields one row per journal line.
                    // COALESCE turns an empty sum into 0.
                    cmd.CommandText =
@"SELECT
COUNT(DISTINCT CASE WHEN d.status='Posted' THEN p.accounting_document_id END),
COALESCE(SUM(CASE WHEN d.status='Posted' THEN l.debit_minor ELSE 0 END),0),
COALESCE(SUM(CASE WHEN d.status='Posted' THEN l.credit_minor ELSE 0 END),0)
FROM opening_balance_batch_documents p LEFT JOIN accounting_documents d ON d.id=p.accounting_document_id
LEFT JOIN journal_entries j ON j.accounting_document_id=d.id AND j.state='Posted' AND j.reverses_entry_id IS NULL
LEFT JOIN journal_entry_lines l ON l.journal_entry_id=j.id WHERE p.batch_id=@batch;";
                    cmd.Parameters.AddWithValue("@batch", batchId);
                    // An aggregate without GROUP BY always returns one row, so the result of Read
                    // is not checked.
                    using (var rd = cmd.ExecuteReader()) { rd.Read(); r.PostedDocumentCount = rd.GetInt32(0); r.ActualJournalDebitMinor = rd.GetInt64(1); r.ActualJournalCreditMinor = rd.GetInt64(2); }
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Counts only inbound, non-reversal movements of Stock-role documents. Unlike
                    // the journal query, it does not filter on document status.
                    cmd.CommandText =
@"SELECT COALESCE(SUM(m.quantity_microunits),0),COALESCE(SUM(m.cost_total_minor),0)
FROM inventory_movements m JOIN opening_balance_batch_documents p ON p.accounting_document_id=m.accounting_document_id
WHERE p.batch_id=@batch AND p.document_role='Stock' AND m.direction='In' AND m.reverses_inventory_movement_id IS NULL;";
                    cmd.Parameters.AddWithValue("@batch", batchId);
                    using (var rd = cmd.ExecuteReader()) { rd.Read(); r.ActualStockQuantityMicrounits = rd.GetInt64(0); r.ActualStockCostMinor = rd.GetInt64(1); }
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Each counted row is a line on a posted, non-reversing entry of a
                    // Counterparty-role document. The line's account is bound to
                    // CustomerReceivable or SupplierPayable on the document's accounting date, and
                    // it carries a Counterparty dimension. It is counted when neither a settlement
                    // obligation nor a settlement source refers to it. Any such line is a gap.
                    cmd.CommandText =
@"SELECT COUNT(*) FROM opening_balance_batch_documents p
JOIN accounting_documents d ON d.id=p.accounting_document_id AND d.status='Posted'
JOIN journal_entries j ON j.accounting_document_id=d.id AND j.state='Posted' AND j.reverses_entry_id IS NULL
JOIN journal_entry_lines l ON l.journal_entry_id=j.id
WHERE p.batch_id=@batch AND p.document_role='Counterparty'
AND l.account_id IN(SELECT account_id FROM account_role_bindings WHERE organization_id=d.organization_id AND role_code IN('CustomerReceivable','SupplierPayable')
 AND date(effective_from)<=date(d.accounting_date_local) AND (effective_to IS NULL OR date(effective_to)>=date(d.accounting_date_local)))
AND EXISTS(SELECT 1 FROM journal_line_dimensions ld JOIN analytic_dimension_types dt ON dt.id=ld.dimension_type_id AND dt.code='Counterparty' WHERE ld.journal_entry_line_id=l.id)
AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_obligations o WHERE o.source_journal_entry_line_id=l.id)
AND NOT EXISTS(SELECT 1 FROM counterparty_settlement_sources s WHERE s.source_journal_entry_line_id=l.id);";
                    cmd.Parameters.AddWithValue("@batch", batchId);
                    // SQLite returns COUNT as a 64-bit integer, so it is converted to int here.
                    r.SettlementEvidenceGapCount = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                // Match requires all six comparisons to hold. A single gap or any total that
                // differs gives Mismatch, and the run is recorded either way.
                r.Status = r.PostedDocumentCount == r.ExpectedDocumentCount && r.ActualJournalDebitMinor == r.ExpectedJournalDebitMinor && r.ActualJournalCreditMinor == r.ExpectedJournalCreditMinor
                    && r.ActualStockQuantityMicrounits == r.ExpectedStockQuantityMicrounits && r.ActualStockCostMinor == r.ExpectedStockCostMinor && r.SettlementEvidenceGapCount == 0 ? "Match" : "Mismatch";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
@"INSERT INTO opening_balance_reconciliation_runs(
stable_uid,batch_id,organization_id,status,expected_document_count,posted_document_count,expected_journal_debit_minor,
actual_journal_debit_minor,expected_journal_credit_minor,actual_journal_credit_minor,expected_stock_quantity_microunits,
actual_stock_quantity_microunits,expected_stock_cost_minor,actual_stock_cost_minor,settlement_evidence_gap_count,created_at_utc,created_by_user_id)
VALUES(@uid,@batch,@org,@status,@ed,@ad,@ejd,@ajd,@ejc,@ajc,@esq,@asq,@esc,@asc,@gaps,@now,@user);SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D").ToUpperInvariant());
                    cmd.Parameters.AddWithValue("@batch", batchId);
                    cmd.Parameters.AddWithValue("@org", b.OrganizationId);
                    cmd.Parameters.AddWithValue("@status", r.Status);
                    cmd.Parameters.AddWithValue("@ed", r.ExpectedDocumentCount);
                    cmd.Parameters.AddWithValue("@ad", r.PostedDocumentCount);
                    cmd.Parameters.AddWithValue("@ejd", r.ExpectedJournalDebitMinor);
                    cmd.Parameters.AddWithValue("@ajd", r.ActualJournalDebitMinor);
                    cmd.Parameters.AddWithValue("@ejc", r.ExpectedJournalCreditMinor);
                    cmd.Parameters.AddWithValue("@ajc", r.ActualJournalCreditMinor);
                    cmd.Parameters.AddWithValue("@esq", r.ExpectedStockQuantityMicrounits);
                    cmd.Parameters.AddWithValue("@asq", r.ActualStockQuantityMicrounits);
                    cmd.Parameters.AddWithValue("@esc", r.ExpectedStockCostMinor);
                    cmd.Parameters.AddWithValue("@asc", r.ActualStockCostMinor);
                    cmd.Parameters.AddWithValue("@gaps", r.SettlementEvidenceGapCount);
                    // ToUniversalTime treats an Unspecified or Local value as local time and
                    // converts it. The "o" format stores a round-trip ISO 8601 string.
                    cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                    cmd.Parameters.AddWithValue("@user", userId.HasValue ? userId.Value : (object)DBNull.Value);
                    // last_insert_rowid runs in the same command and connection as the INSERT, so
                    // it returns the new run's id.
                    r.RunId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                tx.Commit();
                return r;
            }
        }
        /// <summary>
        /// The highest id is the most recently inserted run. Returns null when the batch has no
        /// runs. Only the listed columns are read, so the remaining result fields keep their
        /// defaults.
        /// </summary>
        public OpeningBalanceReconciliationResult GetLatest(long batchId)
        {
            using (var conn = _connections.Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
@"SELECT id,batch_id,status,expected_document_count,posted_document_count,expected_journal_debit_minor,actual_journal_debit_minor,
expected_journal_credit_minor,actual_journal_credit_minor,expected_stock_quantity_microunits,actual_stock_quantity_microunits,
expected_stock_cost_minor,actual_stock_cost_minor,settlement_evidence_gap_count FROM opening_balance_reconciliation_runs WHERE batch_id=@batch ORDER BY id DESC LIMIT 1;";
                cmd.Parameters.AddWithValue("@batch", batchId);
                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read()) return null;
                    return new OpeningBalanceReconciliationResult
                    {
                        RunId = rd.GetInt64(0),
                        BatchId = rd.GetInt64(1),
                        Status = rd.GetString(2),
                        ExpectedDocumentCount = rd.GetInt32(3),
                        PostedDocumentCount = rd.GetInt32(4),
                        ExpectedJournalDebitMinor = rd.GetInt64(5),
                        ActualJournalDebitMinor = rd.GetInt64(6),
                        ExpectedJournalCreditMinor = rd.GetInt64(7),
                        ActualJournalCreditMinor = rd.GetInt64(8),
                        ExpectedStockQuantityMicrounits = rd.GetInt64(9),
                        ActualStockQuantityMicrounits = rd.GetInt64(10),
                        ExpectedStockCostMinor = rd.GetInt64(11),
                        ActualStockCostMinor = rd.GetInt64(12),
                        SettlementEvidenceGapCount = rd.GetInt32(13)
                    };
                }
            }
        }
    }
}
