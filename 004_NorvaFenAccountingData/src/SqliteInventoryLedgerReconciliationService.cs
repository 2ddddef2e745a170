/*
 * Reconciles each Posted or Reversed stock-bearing document in a local date range against its
 * inventory application evidence, its movement rows and the RetailInventory ledger, then stores
 * the outcome as a run. Run opens a connection and a transaction from BeginImmediate, loads the
 * documents in date and id order, and passes each one to ReconcileDocument. That method stops at
 * the first failing check, so each item carries exactly one status. After all items are built, Run
 * inserts one run row and one row per item, then commits. Every command is bound to the same
 * transaction, so the stored run and its items are committed together or not at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteInventoryLedgerReconciliationService
    {
        /// <summary>
        /// Opens the connection for each Run call; the constructor rejects null.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;

        public SqliteInventoryLedgerReconciliationService(
            IAccountingConnectionFactory connections)
        {
            _connections = connections ??
                throw new ArgumentNullException(nameof(connections));
        }

        /// <summary>
        /// Both range ends lose their Kind tag without shifting the clock value, and userId may be
        /// null, which is stored as a database NULL on the run row.
        /// </summary>
        public InventoryReconciliationReport Run(
            long organizationId,
            DateTime fromLocal,
            DateTime toLocal,
            long? userId,
            DateTime utcNow)
        {
            if (organizationId <= 0)
                throw new ArgumentOutOfRangeException(nameof(organizationId));

            var from = DateTime.SpecifyKind(fromLocal, DateTimeKind.Unspecified);
            var to = DateTime.SpecifyKind(toLocal, DateTimeKind.Unspecified);
            // An equal from and to is accepted; with NormalizeEnd, a single midnight value then
            // covers that whole day.
            if (to < from)
                throw new InvalidOperationException(
                    "Inventory reconciliation range is invalid.");

            var report = new InventoryReconciliationReport
            {
                OrganizationId = organizationId,
                FromLocal = from,
                ToLocal = to
            };

            using var connection = _connections.Open();
            // Microsoft.Data.Sqlite requires each command on a connection with an open transaction
            // to have that transaction assigned, which is why every helper below sets
            // command.Transaction.
            using var tx = SqliteAccountingConnectionFactory.BeginImmediate(
                connection);

            foreach (var document in LoadStockDocuments(
                connection,
                tx,
                organizationId,
                from,
                to))
            {
                var item = ReconcileDocument(connection, tx, document);
                // Any status other than Match counts as a mismatch, including missing evidence and
                // an unresolved inventory role.
                if (!item.Passed) report.MismatchCount++;
                report.Items.Add(item);
            }

            // The run row is written only after every item is computed, so its document and
            // mismatch counts are final, and item rows need the RunId it returns.
            report.RunId = InsertRun(connection, tx, report, userId, utcNow);
            foreach (var item in report.Items)
                InsertItem(connection, tx, report.RunId, item);

            tx.Commit();
            return report;
        }

        /// <summary>
        /// Reads all rows into a list before returning, so the reader is closed before the
        /// per-document queries run on the same connection. The lower bound is bound exactly as
        /// given, and the upper bound is extended to end of day when it is midnight.
        /// </summary>
        private static List<DocumentRow> LoadStockDocuments(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            DateTime from,
            DateTime to)
        {
            var rows = new List<DocumentRow>();

            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = """
SELECT id,document_type,document_number,accounting_date_local,status
FROM accounting_documents
WHERE organization_id=@organization
  AND accounting_date_local>=@from
  AND accounting_date_local<=@to
  AND document_type IN (
    'RetailSale','CustomerReturn','GoodsReceipt',
    'StockOpeningBalance','StocktakeShortage','StocktakeSurplus',
    'InventoryTransfer','InventoryWriteOff'
  )
  AND status IN ('Posted','Reversed')
ORDER BY accounting_date_local,id;
""";

            command.Parameters.AddWithValue("@organization", organizationId);
            command.Parameters.AddWithValue("@from", Normalize(from));
            command.Parameters.AddWithValue("@to", NormalizeEnd(to));

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                rows.Add(new DocumentRow
                {
                    Id = reader.GetInt64(0),
                    Type = reader.GetString(1),
                    Number = reader.GetString(2),
                    Date = ParseLocal(reader.GetString(3)),
                    Status = reader.GetString(4)
                });
            }

            return rows;
        }

        /// <summary>
        /// The checks run in this order: exactly one evidence row, movement count and cost against
        /// the evidence, a single resolvable RetailInventory account, and the ledger delta against
        /// the movement cost. The first failure sets Status and Message and returns.
        /// </summary>
        private static InventoryReconciliationItem ReconcileDocument(
            SqliteConnection connection,
            SqliteTransaction tx,
            DocumentRow document)
        {
            var item = new InventoryReconciliationItem
            {
                AccountingDocumentId = document.Id,
                DocumentType = document.Type,
                DocumentNumber = document.Number,
                AccountingDateLocal = document.Date
            };

            int evidenceCount;
            int movementCount;
            long signedEvidence;

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // As an aggregate with no GROUP BY, this always yields one row, so Read succeeds
                // even with no evidence. COALESCE gives zeros in that case, and the MAX values are
                // used only when the count is exactly 1.
                command.CommandText = """
SELECT COUNT(*),
COALESCE(MAX(movement_count),0),
COALESCE(MAX(signed_cost_minor),0)
FROM inventory_application_evidence
WHERE accounting_document_id=@document
  AND is_stock_bearing=1;
""";
                command.Parameters.AddWithValue("@document", document.Id);

                using var reader = command.ExecuteReader();
                reader.Read();
                evidenceCount = reader.GetInt32(0);
                movementCount = reader.GetInt32(1);
                signedEvidence = reader.GetInt64(2);
            }

            // Both zero and several stock-bearing evidence rows fail here, before any movement or
            // ledger query runs.
            if (evidenceCount != 1)
            {
                item.Status = "MissingInventoryEvidence";
                item.Message =
                    "Posted stock-bearing document has no exact inventory application evidence.";
                return item;
            }

            // For a Reversed document the expected movement count doubles and the net cost is
            // expected to be zero; for example, 4 recorded movements require 8 rows netting to 0.
            // The checked block raises OverflowException instead of wrapping on very large counts.
            if (document.Status == "Reversed")
            {
                checked
                {
                    movementCount *= 2;
                }
                signedEvidence = 0;
            }

            int actualMovementCount;
            long actualInventory;

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = """
SELECT
COUNT(*),
COALESCE(SUM(CASE WHEN direction='In' THEN cost_total_minor ELSE -cost_total_minor END),0)
FROM inventory_movements
WHERE accounting_document_id=@document;
""";
                command.Parameters.AddWithValue("@document", document.Id);

                using var reader = command.ExecuteReader();
                reader.Read();
                actualMovementCount = reader.GetInt32(0);
                actualInventory = reader.GetInt64(1);
            }

            // The actual movement cost is recorded even when the movement check fails; the ledger
            // delta is assigned only once the ledger query has run.
            item.InventorySignedCostMinor = actualInventory;
            if (actualMovementCount != movementCount ||
                actualInventory != signedEvidence)
            {
                item.Status = "InventoryMovementMismatch";
                item.Message =
                    "Inventory movement rows no longer match immutable inventory application evidence.";
                return item;
            }

            var inventoryAccountId = ResolveInventoryAccount(
                connection,
                tx,
                document);

            // A null here covers both no active binding and more than one for the document date.
            if (inventoryAccountId == null)
            {
                item.Status = "InventoryRoleMissingOrAmbiguous";
                item.Message =
                    "RetailInventory account role is missing or ambiguous for document date.";
                return item;
            }

            long ledgerDelta;

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Nets debit minus credit over Posted and Reversed journal entries of this
                // document, on the resolved inventory account only.
                command.CommandText = """
SELECT
COALESCE(SUM(l.debit_minor-l.credit_minor),0)
FROM journal_entries e
JOIN journal_entry_lines l ON l.journal_entry_id=e.id
WHERE e.accounting_document_id=@document
  AND e.state IN ('Posted','Reversed')
  AND l.account_id=@account;
""";

                command.Parameters.AddWithValue("@document", document.Id);
                command.Parameters.AddWithValue("@account", inventoryAccountId.Value);
                ledgerDelta = Convert.ToInt64(command.ExecuteScalar());
            }

            item.LedgerInventoryDeltaMinor = ledgerDelta;

            // The comparison uses the actual movement cost; at this point it already equals the
            // evidence, or zero for a reversed document.
            if (ledgerDelta != actualInventory)
            {
                item.Status = "LedgerMismatch";
                item.Message =
                    "Inventory register cost delta does not equal financial RetailInventory ledger delta.";
                return item;
            }

            item.Status = "Match";
            item.Message =
                "Inventory quantity register cost equals financial inventory ledger delta.";
            return item;
        }

        /// <summary>
        /// Returns the account id only when exactly one active RetailInventory binding covers the
        /// document's date. LIMIT 2 is enough to tell one match from several, and the organization
        /// is taken from the document row itself.
        /// </summary>
        private static long? ResolveInventoryAccount(
            SqliteConnection connection,
            SqliteTransaction tx,
            DocumentRow document)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = """
SELECT b.account_id
FROM account_role_bindings b
JOIN accounts a ON a.id=b.account_id
WHERE b.organization_id=(
    SELECT organization_id FROM accounting_documents WHERE id=@document
)
  AND b.role_code=@role
  AND b.effective_from<=@date
  AND (b.effective_to IS NULL OR b.effective_to>=@date)
  AND a.is_active=1
ORDER BY b.id
LIMIT 2;
""";

            command.Parameters.AddWithValue("@document", document.Id);
            command.Parameters.AddWithValue(
                "@role",
                "RetailInventory");
            // Bound as a date-only yyyy-MM-dd string, so it is compared as text with
            // effective_from and effective_to, and the time of day plays no part.
            command.Parameters.AddWithValue(
                "@date",
                document.Date.ToString(
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture));

            long? result = null;
            var count = 0;

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                count++;
                if (count == 1)
                    result = reader.GetInt64(0);
            }

            // When two rows were read, result holds the first id but null is returned.
            return count == 1 ? result : null;
        }

        /// <summary>
        /// Writes the run header and reads back its rowid with last_insert_rowid in the same
        /// command batch. Status is Pass only when no item mismatched, otherwise NeedsReview, and
        /// utcNow goes through ToUniversalTime before being written in round-trip "o" format.
        /// </summary>
        private static long InsertRun(
            SqliteConnection connection,
            SqliteTransaction tx,
            InventoryReconciliationReport report,
            long? userId,
            DateTime utcNow)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = """
INSERT INTO inventory_reconciliation_runs(
organization_id,from_local,to_local,document_count,mismatch_count,status,
created_at_utc,created_by_user_id)
VALUES(@organization,@from,@to,@count,@mismatch,@status,@now,@user);
SELECT last_insert_rowid();
""";

            command.Parameters.AddWithValue("@organization", report.OrganizationId);
            command.Parameters.AddWithValue("@from", Normalize(report.FromLocal));
            command.Parameters.AddWithValue("@to", NormalizeEnd(report.ToLocal));
            command.Parameters.AddWithValue("@count", report.Items.Count);
            command.Parameters.AddWithValue("@mismatch", report.MismatchCount);
            command.Parameters.AddWithValue(
                "@status",
                report.MismatchCount == 0 ? "Pass" : "NeedsReview");
            command.Parameters.AddWithValue(
                "@now",
                utcNow.ToUniversalTime().ToString("o"));
            command.Parameters.AddWithValue(
                "@user",
                (object?)userId ?? DBNull.Value);

            return Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// Writes one item row per document under the given run, with the accounting date in the
        /// same fixed-width format used for the range bounds.
        /// </summary>
        private static void InsertItem(
            SqliteConnection connection,
            SqliteTransaction tx,
            long runId,
            InventoryReconciliationItem item)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = """
INSERT INTO inventory_reconciliation_items(
run_id,accounting_document_id,document_type,document_number,accounting_date_local,
inventory_signed_cost_minor,ledger_inventory_delta_minor,status,message)
VALUES(@run,@document,@type,@number,@date,@inventory,@ledger,@status,@message);
""";

            command.Parameters.AddWithValue("@run", runId);
            command.Parameters.AddWithValue("@document", item.AccountingDocumentId);
            command.Parameters.AddWithValue("@type", item.DocumentType);
            command.Parameters.AddWithValue("@number", item.DocumentNumber);
            command.Parameters.AddWithValue(
                "@date",
                Normalize(item.AccountingDateLocal));
            command.Parameters.AddWithValue(
                "@inventory",
                item.InventorySignedCostMinor);
            command.Parameters.AddWithValue(
                "@ledger",
                (object?)item.LedgerInventoryDeltaMinor ?? DBNull.Value);
            command.Parameters.AddWithValue("@status", item.Status);
            command.Parameters.AddWithValue("@message", item.Message);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The format matches the one ParseLocal expects, so values written here read back without
        /// loss of milliseconds.
        /// </summary>
        private static string Normalize(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
                .ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A midnight value is widened to 23:59:59.999 of the same day so that an inclusive upper
        /// bound covers the full day; any other time is kept as given.
        /// </summary>
        private static string NormalizeEnd(DateTime value)
        {
            var normalized = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            if (normalized.TimeOfDay == TimeSpan.Zero)
                normalized = normalized.Date.AddDays(1).AddMilliseconds(-1);

            return Normalize(normalized);
        }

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
        /// Holds the five columns LoadStockDocuments reads for each document, with the accounting
        /// date already parsed.
        /// </summary>
        private sealed class DocumentRow
        {
            public long Id { get; set; }
            public string Type { get; set; } = null!;
            public string Number { get; set; } = null!;
            public DateTime Date { get; set; }
            public string Status { get; set; } = null!;
        }
    }
}
