/*
 * Builds an inventory health report for one organization as of a local date by running six SQLite
 * count queries, each of which becomes one pass/fail item. Assess opens one connection and sends
 * every query through Count, which binds the organization id and an end-of-day-normalized as-of
 * string; Add then turns each count into an item that passes only when the count is zero. The
 * checks run in a fixed order and cover missing evidence, evidence versus movement rows, register
 * cost versus the RetailInventory ledger, zero-quantity residual value, negative stock and
 * unresolved stocktakes. Negative stock is the only check graded Warning; the rest are Blocker.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteInventoryHealthService
    {
        /// <summary>
        /// Opens the connection used by Assess; the constructor rejects null, so this is never null
        /// afterwards.
        /// </summary>
        private readonly IAccountingConnectionFactory _connections;

        public SqliteInventoryHealthService(IAccountingConnectionFactory connections)
        {
            _connections = connections ??
                throw new ArgumentNullException(nameof(connections));
        }

        public InventoryHealthReport Assess(long organizationId, DateTime asOfLocal)
        {
            // A default DateTime is treated as "no date supplied", so callers must pass a real
            // as-of value.
            if (organizationId <= 0 || asOfLocal == default)
                throw new InvalidOperationException(
                    "Inventory health Organization/as-of date is required.");

            // Only the Kind tag is reset; the clock value is not shifted, so a Local or Utc input
            // keeps the same wall time in the report and in the query text.
            var asOf = DateTime.SpecifyKind(
                asOfLocal,
                DateTimeKind.Unspecified);

            var report = new InventoryHealthReport
            {
                OrganizationId = organizationId,
                AsOfLocal = asOf
            };

            // All six queries share this connection but run as separate statements with no
            // transaction opened here.
            using var connection = _connections.Open();

            // Counts Posted or Reversed stock-bearing documents dated up to the as-of that have no
            // evidence row flagged is_stock_bearing=1.
            Add(report, "MISSING_INVENTORY_EVIDENCE", "Blocker",
                Count(connection, """
SELECT COUNT(*)
FROM accounting_documents d
WHERE d.organization_id=@organization
  AND d.status IN ('Posted','Reversed')
  AND d.document_type IN (
    'RetailSale','CustomerReturn','GoodsReceipt','StockOpeningBalance',
    'StocktakeShortage','StocktakeSurplus','InventoryTransfer',
    'InventoryWriteOff'
  )
  AND d.accounting_date_local<=@asOf
  AND NOT EXISTS(
    SELECT 1 FROM inventory_application_evidence e
    WHERE e.accounting_document_id=d.id AND e.is_stock_bearing=1
  );
""", organizationId, asOf),
                "Every effective stock-bearing document has inventory application evidence.");

            // For a Reversed document the evidence is expected to match twice its movement_count
            // and a net cost of zero; for example, evidence of 3 movements on a reversed document
            // needs 6 movement rows whose In and Out costs cancel. A row counts if either the
            // count or the signed cost disagrees.
            Add(report, "INVENTORY_EVIDENCE_ROWS", "Blocker",
                Count(connection, """
SELECT COUNT(*)
FROM inventory_application_evidence e
JOIN accounting_documents d ON d.id=e.accounting_document_id
WHERE d.organization_id=@organization
  AND d.status IN ('Posted','Reversed')
  AND d.accounting_date_local<=@asOf
  AND e.is_stock_bearing=1
  AND (
    CASE WHEN d.status='Reversed'
      THEN e.movement_count*2 ELSE e.movement_count END<>(
      SELECT COUNT(*) FROM inventory_movements m
      WHERE m.accounting_document_id=d.id
    )
    OR CASE WHEN d.status='Reversed'
      THEN 0 ELSE e.signed_cost_minor END<>COALESCE((
      SELECT SUM(CASE WHEN m.direction='In'
        THEN m.cost_total_minor ELSE -m.cost_total_minor END)
      FROM inventory_movements m
      WHERE m.accounting_document_id=d.id
    ),0)
  );
""", organizationId, asOf),
                "Inventory movement rows match immutable application evidence.");

            // A document counts if its date does not resolve to exactly one active RetailInventory
            // binding (dates compared on the first 10 characters), or if the net debit minus
            // credit on that account differs from the signed movement cost. For example, movements
            // In 500 and Out 200 give 300, so the journal lines on that account must net 300.
            Add(report, "INVENTORY_LEDGER_VALUE", "Blocker",
                Count(connection, """
SELECT COUNT(*)
FROM accounting_documents d
WHERE d.organization_id=@organization
  AND d.status IN ('Posted','Reversed')
  AND d.document_type IN (
    'RetailSale','CustomerReturn','GoodsReceipt','StockOpeningBalance',
    'StocktakeShortage','StocktakeSurplus','InventoryTransfer',
    'InventoryWriteOff'
  )
  AND d.accounting_date_local<=@asOf
  AND (
    (
      SELECT COUNT(*)
      FROM account_role_bindings b
      JOIN accounts a ON a.id=b.account_id
      WHERE b.organization_id=d.organization_id
        AND b.role_code='RetailInventory'
        AND b.effective_from<=substr(d.accounting_date_local,1,10)
        AND (b.effective_to IS NULL
          OR b.effective_to>=substr(d.accounting_date_local,1,10))
        AND a.is_active=1
    )<>1
    OR
    COALESCE((
      SELECT SUM(l.debit_minor-l.credit_minor)
      FROM journal_entries j
      JOIN journal_entry_lines l ON l.journal_entry_id=j.id
      WHERE j.accounting_document_id=d.id
        AND j.state IN ('Posted','Reversed')
        AND l.account_id=(
          SELECT b.account_id
          FROM account_role_bindings b
          JOIN accounts a ON a.id=b.account_id
          WHERE b.organization_id=d.organization_id
            AND b.role_code='RetailInventory'
            AND b.effective_from<=substr(d.accounting_date_local,1,10)
            AND (b.effective_to IS NULL
              OR b.effective_to>=substr(d.accounting_date_local,1,10))
            AND a.is_active=1
          ORDER BY b.id
          LIMIT 1
        )
    ),0)
    <>
    COALESCE((
      SELECT SUM(CASE WHEN m.direction='In'
        THEN m.cost_total_minor ELSE -m.cost_total_minor END)
      FROM inventory_movements m
      WHERE m.accounting_document_id=d.id
    ),0)
  );
""", organizationId, asOf),
                "Inventory register cost equals financial RetailInventory ledger delta.");

            // Nets quantity and cost per product and warehouse pair across all movements up to the
            // as-of. For example, In 10 units at 1000 and Out 10 units at 990 leave quantity 0 and
            // value 10, so that pair is counted.
            Add(report, "ZERO_QTY_NONZERO_VALUE", "Blocker",
                Count(connection, """
SELECT COUNT(*)
FROM (
  SELECT
    product_dimension_value_id,
    warehouse_dimension_value_id,
    SUM(CASE WHEN direction='In' THEN quantity_microunits
      ELSE -quantity_microunits END) qty,
    SUM(CASE WHEN direction='In' THEN cost_total_minor
      ELSE -cost_total_minor END) value
  FROM inventory_movements
  WHERE organization_id=@organization
    AND movement_date_local<=@asOf
  GROUP BY product_dimension_value_id,warehouse_dimension_value_id
  HAVING qty=0 AND value<>0
);
""", organizationId, asOf),
                "No Product/Warehouse has zero quantity with non-zero inventory value.");

            // Uses the same per-pair netting as the previous check but counts only pairs whose net
            // quantity is below zero.
            Add(report, "NEGATIVE_STOCK", "Warning",
                Count(connection, """
SELECT COUNT(*)
FROM (
  SELECT
    product_dimension_value_id,
    warehouse_dimension_value_id,
    SUM(CASE WHEN direction='In' THEN quantity_microunits
      ELSE -quantity_microunits END) qty
  FROM inventory_movements
  WHERE organization_id=@organization
    AND movement_date_local<=@asOf
  GROUP BY product_dimension_value_id,warehouse_dimension_value_id
  HAVING qty<0
);
""", organizationId, asOf),
                "Negative stock is allowed but explicitly surfaced.");

            // A session counts if it is still Draft, Counting or Frozen. It also counts if it is
            // Reviewed, has a counted line differing from expected, and has no adjustment batch in
            // which every Shortage line's shortage document and every Surplus line's surplus
            // document is Posted. Lines with a null counted quantity are not treated as variances.
            Add(report, "STOCKTAKE_UNRESOLVED", "Blocker",
                Count(connection, """
SELECT COUNT(*)
FROM inventory_count_sessions s
WHERE s.organization_id=@organization
  AND s.count_date_local<=@asOf
  AND (
    s.status IN ('Draft','Counting','Frozen')
    OR (
      s.status='Reviewed'
      AND EXISTS(
        SELECT 1 FROM inventory_count_lines l
        WHERE l.session_id=s.id
          AND l.counted_quantity_microunits IS NOT NULL
          AND l.counted_quantity_microunits
            <>l.expected_quantity_microunits
      )
      AND NOT EXISTS(
        SELECT 1
        FROM inventory_count_adjustment_batches b
        WHERE b.inventory_count_session_id=s.id
          AND NOT EXISTS(
            SELECT 1
            FROM inventory_count_adjustment_lines al
            WHERE al.batch_id=b.id
              AND (
                (al.variance_kind='Shortage'
                  AND NOT EXISTS(
                    SELECT 1 FROM accounting_documents ad
                    WHERE ad.id=b.shortage_document_id
                      AND ad.status='Posted'
                  ))
                OR
                (al.variance_kind='Surplus'
                  AND NOT EXISTS(
                    SELECT 1 FROM accounting_documents ad
                    WHERE ad.id=b.surplus_document_id
                      AND ad.status='Posted'
                  ))
              )
          )
      )
    )
  );
""", organizationId, asOf),
                "No unfinished stocktake or reviewed-but-unadjusted variance remains.");

            return report;
        }

        private static long Count(
            SqliteConnection connection,
            string sql,
            long organizationId,
            DateTime asOf)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("@organization", organizationId);
            // The as-of is bound as fixed-width text, so the SQL comparisons against stored date
            // columns are string comparisons.
            command.Parameters.AddWithValue("@asOf", NormalizeEnd(asOf));
            return Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// Builds the message from the pass text alone and appends the problem count when the count
        /// is not zero, so the same sentence reads as the expectation that was violated.
        /// </summary>
        private static void Add(
            InventoryHealthReport report,
            string code,
            string severity,
            long count,
            string passMessage)
        {
            report.Items.Add(new InventoryHealthItem
            {
                Code = code,
                Severity = severity,
                Passed = count == 0,
                Count = count,
                Message = count == 0
                    ? passMessage
                    : passMessage + " Problem count=" + count + "."
            });
        }

        /// <summary>
        /// A value at exactly midnight is taken to mean the whole day and becomes 23:59:59.999 of
        /// that day, while a value such as 14:30:00 is kept as given. The invariant-culture,
        /// millisecond format keeps the text sortable as time.
        /// </summary>
        private static string NormalizeEnd(DateTime value)
        {
            var normalized = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            if (normalized.TimeOfDay == TimeSpan.Zero)
                normalized = normalized.Date.AddDays(1).AddMilliseconds(-1);

            return normalized.ToString(
                "yyyy-MM-ddTHH:mm:ss.fff",
                CultureInfo.InvariantCulture);
        }
    }
}
