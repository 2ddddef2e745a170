/*
 * Builds a read-only view of one count session for review: a header with warehouse name, batch
 * status, policy revision number and the status of each adjustment document, plus one row per
 * count line with its expected and counted quantity, its variance and any adjustment cost. Both
 * queries run on one connection without a transaction. LEFT JOINs leave the batch, policy and
 * document fields null when no batch exists yet.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteStocktakeAdjustmentWorkbenchReadService
    {
        private readonly IAccountingConnectionFactory _connections;

        public SqliteStocktakeAdjustmentWorkbenchReadService(IAccountingConnectionFactory c)
        {
            _connections = c ?? throw new ArgumentNullException(nameof(c));
        }

        /// <summary>
        /// Throws InvalidOperationException when the session id does not exist; a session without a
        /// batch still returns its lines, with null adjustment fields.
        /// </summary>
        public StocktakeAdjustmentWorkbenchSnapshot Get(long sessionId)
        {
            using (var connection = _connections.Open())
            {
                StocktakeAdjustmentWorkbenchSnapshot result;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        @"SELECT s.id,s.organization_id,s.count_date_local,w.display_name,s.status,b.id,b.status,p.revision_no,b.shortage_document_id,sd.status,b.surplus_document_id,sp.status,b.last_error
FROM inventory_count_sessions s JOIN analytic_dimension_values w ON w.id=s.warehouse_dimension_value_id
LEFT JOIN inventory_count_adjustment_batches b ON b.inventory_count_session_id=s.id
LEFT JOIN inventory_variance_policy_revisions p ON p.id=b.policy_revision_id
LEFT JOIN accounting_documents sd ON sd.id=b.shortage_document_id
LEFT JOIN accounting_documents sp ON sp.id=b.surplus_document_id
WHERE s.id=@id LIMIT 1;";
                    command.Parameters.AddWithValue("@id", sessionId);
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Inventory count session not found.");
                        result = new StocktakeAdjustmentWorkbenchSnapshot
                        {
                            InventoryCountSessionId = reader.GetInt64(0),
                            OrganizationId = reader.GetInt64(1),
                            CountDateLocal = DateTime.SpecifyKind(DateTime.Parse(reader.GetString(2)), DateTimeKind.Unspecified),
                            WarehouseName = reader.GetString(3),
                            CountStatus = reader.GetString(4),
                            BatchId = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5),
                            BatchStatus = reader.IsDBNull(6) ? null : reader.GetString(6),
                            PolicyRevisionNo = reader.IsDBNull(7) ? (int?)null : reader.GetInt32(7),
                            ShortageDocumentId = reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8),
                            ShortageDocumentState = reader.IsDBNull(9) ? null : reader.GetString(9),
                            SurplusDocumentId = reader.IsDBNull(10) ? (long?)null : reader.GetInt64(10),
                            SurplusDocumentState = reader.IsDBNull(11) ? null : reader.GetString(11),
                            LastError = reader.IsDBNull(12) ? null : reader.GetString(12)
                        };
                    }
                }
                using (var command = connection.CreateCommand())
                {
                    // Variance is computed in SQL as counted minus expected and is NULL when the
                    // line is uncounted. For example, expected 5,000,000 and counted 4,200,000
                    // microunits give -800,000. Adjustment cost and valuation source come from the
                    // batch line for the same count line and are NULL when none exists.
                    command.CommandText =
                        @"SELECT l.id,l.line_no,p.stable_uid,p.display_name,l.expected_quantity_microunits,l.counted_quantity_microunits,
CASE WHEN l.counted_quantity_microunits IS NULL THEN NULL ELSE l.counted_quantity_microunits-l.expected_quantity_microunits END,
al.cost_total_minor,al.valuation_source
FROM inventory_count_lines l JOIN analytic_dimension_values p ON p.id=l.product_dimension_value_id
LEFT JOIN inventory_count_adjustment_batches b ON b.inventory_count_session_id=l.session_id
LEFT JOIN inventory_count_adjustment_lines al ON al.batch_id=b.id AND al.inventory_count_line_id=l.id
WHERE l.session_id=@session ORDER BY l.line_no;";
                    command.Parameters.AddWithValue("@session", sessionId);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            result.Lines.Add(new StocktakeAdjustmentWorkbenchLine
                            {
                                CountLineId = reader.GetInt64(0),
                                LineNo = reader.GetInt32(1),
                                ProductStableUid = reader.GetString(2),
                                ProductName = reader.GetString(3),
                                ExpectedQuantityMicrounits = reader.GetInt64(4),
                                CountedQuantityMicrounits = reader.IsDBNull(5) ? 0 : reader.GetInt64(5),
                                VarianceMicrounits = reader.IsDBNull(6) ? 0 : reader.GetInt64(6),
                                AdjustmentCostMinor = reader.IsDBNull(7) ? (long?)null : reader.GetInt64(7),
                                ValuationSource = reader.IsDBNull(8) ? null : reader.GetString(8)
                            });
                }
                return result;
            }
        }
    }
}
