/*
 * Turns posted business documents into sync_outbox rows from inside the caller's open SQLite
 * transaction. Each public Enqueue method reads its document through Read and Rows, drops
 * documents whose status or movement type is not sent, and builds a payload dictionary; retail and
 * purchase documents also gather their lines. Enqueue stamps the document times and passes the
 * serialized payload to Write. Write checks the capture keys in app_meta, makes sure a
 * sync_entity_identity row exists, and inserts an outbox row unless one with the same contract,
 * event, source, entity and version is already there. Payroll snapshots bypass Enqueue and reach
 * Write with their own contract and a version taken from their status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure.Accounting
{
    /// <summary>
    /// Writes native accounting events into sync_outbox inside the caller's business transaction,
    /// so the Accounting Connector can hand them on. One event per document and revision; a
    /// document already captured, or one not in a postable state, adds nothing and returns false.
    /// Capture needs the outbox identity in app_meta and stops while accounting_outbox_capture is "0".
    /// </summary>
    internal static class AccountingOutboxWriter
    {
        /// <summary>
        /// Write captures only while app_meta accounting_outbox_contract equals this value, and
        /// that holds for payroll rows too.
        /// </summary>
        internal const string Contract = "norvafen.accounting-event";
        // Payroll snapshots travel under their own contract: the Gateway and the accounting
        // import pass rows of another contract over instead of refusing the whole batch.
        internal const string PayrollContract = "norvafen.payroll-snapshot";
        /// <summary>
        /// Local document time with seven fractional digits and no offset or zone marker.
        /// </summary>
        private const string LocalFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 64 };

        /// <summary>
        /// One read row as a map from column name to value, plus the document time taken from its
        /// "durable" column.
        /// </summary>
        private sealed class Document
        {
            public Dictionary<string, object> Payload;
            public DateTime DurableUtc;
        }

        public static bool EnqueueSalePosted(SqliteConnection connection, SqliteTransaction tx, long id)
        {
            // ReadRetail returns null for a missing or unposted sale, and Enqueue turns that null
            // into false.
            return Enqueue(connection, tx, "Sale", "SALE_POSTED", id, ReadRetail(connection, tx, id, false));
        }

        public static bool EnqueueSaleReturnPosted(SqliteConnection connection, SqliteTransaction tx, long id)
        {
            return Enqueue(connection, tx, "SaleReturn", "SALE_RETURN_POSTED", id, ReadRetail(connection, tx, id, true));
        }

        public static bool EnqueuePurchaseSessionPosted(SqliteConnection connection, SqliteTransaction tx, long id)
        {
            Document document = Read(connection, tx, @"SELECT ps.id AS PurchaseSessionId,ps.number AS PurchaseSessionNumber,ps.purchase_id AS PurchaseId,
ps.total_cost AS TotalCostMinor,p.number AS PurchaseNumber,COALESCE(p.supplier_id,0) AS SupplierId,p.warehouse_id AS WarehouseId,
COALESCE(ps.posted_at,ps.created_at) AS durable,ps.status AS status
FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id WHERE ps.id=@id;", id);
            // Only Posted sessions are sent; the status column stays in the payload until Enqueue
            // removes it.
            if (document == null || (string)document.Payload["status"] != "Posted") return false;
            // Products are LEFT JOINed, so a line whose product row is gone still goes out, with
            // null product fields. The cost columns end in Minor and are converted by Rows.
            document.Payload["Items"] = Rows(connection, tx, @"SELECT pi.product_id AS ProductId,p.internal_code AS InternalCode,p.sku AS Sku,p.name AS ProductName,
p.unit_name AS UnitName,pi.quantity AS QuantityDecimal,pi.unit_cost AS UnitCostMinor,pi.line_total AS LineCostMinor
FROM purchase_items pi LEFT JOIN products p ON p.id=pi.product_id WHERE pi.session_id=@id ORDER BY pi.id;", id);
            return Enqueue(connection, tx, "PurchaseSession", "PURCHASE_SESSION_POSTED", id, document);
        }

        public static bool EnqueueSupplierPaymentPosted(SqliteConnection connection, SqliteTransaction tx, long id)
        {
            // No status filter is applied here. The cash register comes from the linked cash
            // movement and is null when there is none.
            Document document = Read(connection, tx, @"SELECT sp.id AS SupplierPaymentId,sp.supplier_id AS SupplierId,sp.purchase_session_id AS PurchaseSessionId,
sp.amount AS AmountMinor,sp.payment_method AS PaymentMethod,sp.comment AS Comment,cm.cash_register_id AS CashRegisterId,sp.created_at AS durable
FROM supplier_payments sp LEFT JOIN cash_movements cm ON cm.id=sp.cash_movement_id WHERE sp.id=@id;", id);
            // A legacy "paid" mark goes out as an external payment, noted in the comment.
            if (document != null && (string)document.Payload["PaymentMethod"] == "LegacyPaid")
            {
                document.Payload["PaymentMethod"] = "External";
                // A null comment adds nothing after the marker, so Comment becomes the prefix
                // alone.
                document.Payload["Comment"] = "[NorvaFen LegacyPaid] " + document.Payload["Comment"];
            }
            return Enqueue(connection, tx, "SupplierPayment", "SUPPLIER_PAYMENT_POSTED", id, document);
        }

        public static bool EnqueueCustomerDebtPaymentPosted(SqliteConnection connection, SqliteTransaction tx, long id)
        {
            // abs() makes AmountMinor positive whatever sign the stored amount has.
            // transaction_type is aliased as status so that only DebtPayment rows pass. The
            // register comes from the earliest matching cash movement and is null if there is
            // none.
            Document document = Read(connection, tx, @"SELECT d.id AS DebtTransactionId,d.customer_id AS CustomerId,abs(d.amount) AS AmountMinor,
d.payment_type AS PaymentType,d.comment AS Comment,d.created_at AS durable,d.transaction_type AS status,
(SELECT cm.cash_register_id FROM cash_movements cm WHERE cm.reference_type='CustomerDebtTransaction' AND cm.reference_id=d.id
 AND cm.movement_type='DebtPayment' ORDER BY cm.id LIMIT 1) AS CashRegisterId
FROM customer_debt_transactions d WHERE d.id=@id;", id);
            if (document == null || (string)document.Payload["status"] != "DebtPayment") return false;
            return Enqueue(connection, tx, "DebtTransaction", "CUSTOMER_DEBT_PAYMENT_POSTED", id, document);
        }

        public static bool EnqueueCashMovementPosted(SqliteConnection connection, SqliteTransaction tx, long id)
        {
            Document document = Read(connection, tx, @"SELECT id AS CashMovementId,cash_shift_id AS CashShiftId,cash_register_id AS CashRegisterId,
movement_type AS MovementType,amount AS SignedAmountMinor,reference_type AS ReferenceType,reference_id AS ReferenceId,
comment AS Comment,supplier_id AS SupplierId,created_at AS durable
FROM cash_movements WHERE id=@id;", id);
            if (document == null) return false;
            string type = (string)document.Payload["MovementType"];
            // Sale, return and debt-payment cash, and supplier payouts, travel with their own
            // document, so they are not sent a second time.
            if (type == "Sale" || type == "Return" || type == "DebtPayment" || (type == "CashOut" && (document.Payload["ReferenceType"] as string) == "SupplierPayment"))
                return false;
            // Every other movement goes out with its stored sign kept, including a CashOut that is
            // not tied to a supplier payment.
            return Enqueue(connection, tx, "CashMovement", "CASH_MOVEMENT_POSTED", id, document);
        }

        /// <summary>
        /// One frozen snapshot per payroll document and status (Saved 1, Paid 2, Cancelled 3),
        /// written only while the payroll channel is switched on.
        /// </summary>
        public static bool EnqueuePayrollSnapshot(SqliteConnection connection, SqliteTransaction tx, long id)
        {
            // Any value other than "1", including a missing key, which reads as empty, keeps
            // payroll out of the outbox.
            if (Meta(connection, tx, "accounting_payroll_snapshot_capture") != "1") return false;
            // No column here ends in Minor, so Rows leaves these amounts unconverted and Minor is
            // applied to them one by one below. created_at also serves as the document time.
            Document row = Read(connection, tx, @"SELECT d.id,d.employee_id,COALESCE(u.display_name,u.login) AS employee,d.from_date,d.to_date,d.status,d.snapshot_json,
d.accrued,d.payable,d.paid_amount,d.cash_movement_id,d.cash_shift_id,cm.cash_register_id,d.adjustment_reason,d.cancel_reason,
d.created_by,d.created_at,d.created_at AS durable,d.paid_by,d.paid_at,d.cancelled_by,d.cancelled_at
FROM director_payroll_documents d LEFT JOIN users u ON u.id=d.employee_id LEFT JOIN cash_movements cm ON cm.id=d.cash_movement_id WHERE d.id=@id;", id);
            if (row == null) return false;
            Dictionary<string, object> p = row.Payload;
            string status = (string)p["status"];
            // The version is fixed by the status, so saving the same document twice under one
            // status adds no second row, while moving it to Paid adds a new one. Any status other
            // than Saved or Paid maps to 3.
            int version = status == "Saved" ? 1 : status == "Paid" ? 2 : 3;
            string snapshotJson = (string)p["snapshot_json"];
            // The stored snapshot must contain Facts, Input, Rule, Employee, Explanation and the
            // five breakdown amounts; a missing key makes the dictionary indexer throw.
            var snapshot = (Dictionary<string, object>)Json.DeserializeObject(snapshotJson);
            var facts = (Dictionary<string, object>)snapshot["Facts"];
            var input = (Dictionary<string, object>)snapshot["Input"];
            var breakdown = new Dictionary<string, object>();
            foreach (string key in new[] { "Fixed", "Base", "Commission", "PlanBonus", "StepBonus" }) breakdown[key] = snapshot[key];
            // The manual adjustments come from Input and default to 0 when absent.
            foreach (string key in new[] { "Bonus", "Deduction", "Advance" }) breakdown[key] = input.ContainsKey(key) ? input[key] : 0m;
            // Payment fields are filled only for Paid and cancel fields only for Cancelled, and
            // otherwise stay null even when the row holds values. Hours become an invariant
            // decimal string without trailing zeros, so 7.50 is written as "7.5".
            var payload = new NorvafenPayrollSnapshot
            {
                PayrollDocumentId = id, EmployeeId = Convert.ToInt64(p["employee_id"], CultureInfo.InvariantCulture), EmployeeName = Convert.ToString(snapshot["Employee"], CultureInfo.InvariantCulture),
                PeriodFrom = DateText(p["from_date"]), PeriodToExclusive = DateText(p["to_date"]), Status = status,
                SnapshotJson = snapshotJson, SnapshotSha256 = AccountingConnectorConfiguration.Sha256(snapshotJson),
                AccruedMinor = Minor(p["accrued"]), PayableMinor = Minor(p["payable"]),
                PaidMinor = status == "Paid" ? Minor(p["paid_amount"]) : (long?)null,
                CashMovementId = status == "Paid" ? Long(p["cash_movement_id"]) : null,
                CashShiftId = status == "Paid" ? Long(p["cash_shift_id"]) : null,
                CashRegisterId = status == "Paid" ? Long(p["cash_register_id"]) : null,
                HoursDecimal = Convert.ToDecimal(facts["Hours"], CultureInfo.InvariantCulture).ToString("0.############################", CultureInfo.InvariantCulture),
                Days = Convert.ToInt32(facts["Days"], CultureInfo.InvariantCulture), Shifts = Convert.ToInt32(facts["Shifts"], CultureInfo.InvariantCulture),
                OpenShifts = Convert.ToInt32(facts["OpenShifts"], CultureInfo.InvariantCulture),
                RuleJson = Json.Serialize(snapshot["Rule"]), BreakdownJson = Json.Serialize(breakdown),
                Explanation = Convert.ToString(snapshot["Explanation"], CultureInfo.InvariantCulture),
                AdjustmentReason = status == "Paid" ? p["adjustment_reason"] as string : null,
                CancelReason = status == "Cancelled" ? p["cancel_reason"] as string : null,
                CreatedBy = Convert.ToInt64(p["created_by"], CultureInfo.InvariantCulture), CreatedAtUtc = UtcText(p["created_at"]),
                PaidBy = status == "Paid" ? Long(p["paid_by"]) : null, PaidAtUtc = status == "Paid" ? UtcText(p["paid_at"]) : null,
                CancelledBy = status == "Cancelled" ? Long(p["cancelled_by"]) : null, CancelledAtUtc = status == "Cancelled" ? UtcText(p["cancelled_at"]) : null
            };
            // Goes straight to Write rather than through Enqueue, so no DurableCreatedAtUtc or
            // DocumentLocalTime is added. The snapshot's own timestamps carry the times, and the
            // outbox times come from created_at.
            return Write(connection, tx, PayrollContract, "PayrollDocument", "PAYROLL_DOCUMENT_SNAPSHOT", id, version, Json.Serialize(payload), row.DurableUtc);
        }

        private static Document ReadRetail(SqliteConnection connection, SqliteTransaction tx, long id, bool isReturn)
        {
            // Both queries alias status and durable, so the shared Posted check and the document
            // time work the same for sales and returns; posted_at is used when set and created_at
            // otherwise.
            Document document = Read(connection, tx, isReturn
                ? @"SELECT id AS ReturnId,number AS ReturnNumber,sale_id AS OriginalSaleId,warehouse_id AS WarehouseId,cash_register_id AS CashRegisterId,
customer_id AS CustomerId,total_amount AS TotalMinor,COALESCE(posted_at,created_at) AS durable,status FROM sale_returns WHERE id=@id;"
                : @"SELECT id AS SaleId,number AS SaleNumber,warehouse_id AS WarehouseId,cash_register_id AS CashRegisterId,customer_id AS CustomerId,
total_amount AS TotalMinor,COALESCE(posted_at,created_at) AS durable,status FROM sales WHERE id=@id;", id);
            if (document == null || (string)document.Payload["status"] != "Posted") return null;
            // CostTotalMinor is unit_cost times quantity before any rounding: 3.333 × 3 = 9.999,
            // which becomes 1000 minor units.
            List<Dictionary<string, object>> items = Rows(connection, tx, isReturn
                ? @"SELECT product_id AS ProductId,sku AS Sku,product_name AS ProductName,unit_name AS UnitName,quantity AS QuantityDecimal,
unit_price AS UnitPriceMinor,discount_amount AS DiscountMinor,line_total AS LineTotalMinor,unit_cost*quantity AS CostTotalMinor
FROM sale_return_items WHERE return_id=@id ORDER BY id;"
                : @"SELECT product_id AS ProductId,product_code AS InternalCode,barcode AS Barcode,sku AS Sku,product_name AS ProductName,unit_name AS UnitName,
quantity AS QuantityDecimal,unit_price AS UnitPriceMinor,discount_amount AS DiscountMinor,line_total AS LineTotalMinor,unit_cost*quantity AS CostTotalMinor
FROM sale_items WHERE sale_id=@id ORDER BY id;", id);
            // Return lines have no InternalCode or Barcode column; adding them as null gives sale
            // and return lines the same keys. Sale lines already carry both, so nothing changes
            // for them.
            foreach (Dictionary<string, object> item in items)
                foreach (string key in new[] { "InternalCode", "Barcode" }) if (!item.ContainsKey(key)) item[key] = null;
            document.Payload["Items"] = items;
            // Payments come from different tables for sales and returns but share one shape.
            document.Payload["Payments"] = Rows(connection, tx, isReturn
                ? "SELECT payment_type AS PaymentType,amount AS AmountMinor FROM sale_return_payments WHERE return_id=@id ORDER BY id;"
                : "SELECT payment_type AS PaymentType,amount AS AmountMinor FROM payments WHERE sale_id=@id ORDER BY id;", id);
            return document;
        }

        /// <summary>Reads one row; columns ending in Minor become minor units and "durable" the document time.</summary>
        private static Document Read(SqliteConnection connection, SqliteTransaction tx, string sql, long id)
        {
            // Only the first row is used; with no row the method returns null and the caller
            // writes nothing.
            List<Dictionary<string, object>> rows = Rows(connection, tx, sql, id);
            if (rows.Count == 0) return null;
            Dictionary<string, object> payload = rows[0];
            DateTimeOffset durable;
            // A null or unparsable durable value falls back to the current UTC time instead of
            // failing the capture.
            DateTime durableUtc = DateTimeOffset.TryParse(Convert.ToString(payload["durable"], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out durable)
                ? durable.UtcDateTime : DateTime.UtcNow;
            // Removed so that the helper column is not serialized into the payload.
            payload.Remove("durable");
            return new Document { Payload = payload, DurableUtc = durableUtc };
        }

        private static List<Dictionary<string, object>> Rows(SqliteConnection connection, SqliteTransaction tx, string sql, long id)
        {
            var result = new List<Dictionary<string, object>>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // Ordinal keys, so the payload names match the SQL aliases exactly.
                        var row = new Dictionary<string, object>(StringComparer.Ordinal);
                        for (int index = 0; index < reader.FieldCount; index++)
                        {
                            string name = reader.GetName(index);
                            // A NULL column becomes a null entry, so its key is still present in
                            // the payload.
                            object value = reader.IsDBNull(index) ? null : reader.GetValue(index);
                            // Any column whose name ends in Minor is read as major units and
                            // converted, so 12.5 becomes 1250. Quantities become invariant decimal
                            // strings such as "2.5", so the JSON carries the exact decimal text.
                            if (value != null && name.EndsWith("Minor", StringComparison.Ordinal)) value = Minor(value);
                            else if (value != null && name == "QuantityDecimal") value = Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("0.############################", CultureInfo.InvariantCulture);
                            row[name] = value;
                        }
                        result.Add(row);
                    }
            }
            return result;
        }

        private static bool Enqueue(SqliteConnection connection, SqliteTransaction tx, string entityType, string eventType, long id, Document document)
        {
            if (document == null) return false;
            // status was read only for filtering and is not part of the payload that is sent.
            document.Payload.Remove("status");
            // The kind is set to Unspecified, so the value holds the local wall-clock time without
            // a zone.
            DateTime local = DateTime.SpecifyKind(document.DurableUtc.ToLocalTime(), DateTimeKind.Unspecified);
            document.Payload["DurableCreatedAtUtc"] = document.DurableUtc;
            document.Payload["DocumentLocalTime"] = local;
            // Passes no fixed version, so Write takes it from the entity's identity revision.
            return Write(connection, tx, Contract, entityType, eventType, id, null, Json.Serialize(document.Payload), document.DurableUtc);
        }

        /// <summary>
        /// Gives the document its stable identity if it has none, then adds the event unless this
        /// document version was already captured.
        /// </summary>
        private static bool Write(SqliteConnection connection, SqliteTransaction tx, string contract, string entityType, string eventType, long id, int? fixedVersion, string payload, DateTime durableUtc)
        {
            // A missing capture key reads as empty rather than "0", so capture stays on; the
            // contract key, however, must be present and equal Contract.
            if (Meta(connection, tx, "accounting_outbox_capture") == "0" || Meta(connection, tx, "accounting_outbox_contract") != Contract) return false;
            string source = Meta(connection, tx, "accounting_source_installation_id"), store = Meta(connection, tx, "accounting_store_global_id");
            // Unless both ids parse as GUIDs, nothing is written and false is returned.
            if (!Guid.TryParse(source, out Guid sourceId) || !Guid.TryParse(store, out Guid storeId)) return false;
            // On first capture this creates the identity with revision 1 and a fresh uppercase
            // global id. When the insert conflicts with an existing row it is ignored, and the
            // existing global id and revision are read below.
            Execute(connection, tx, "INSERT OR IGNORE INTO sync_entity_identity(entity_type,local_id,global_id,revision,updated_at) VALUES(@type,@id,@global,1,@now);",
                "@type", entityType, "@id", id, "@global", Guid.NewGuid().ToString("D").ToUpperInvariant(), "@now", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            long version = fixedVersion ?? Convert.ToInt64(Scalar(connection, tx, "SELECT revision FROM sync_entity_identity WHERE entity_type=@type AND local_id=@id;", "@type", entityType, "@id", id), CultureInfo.InvariantCulture);
            string globalId = Convert.ToString(Scalar(connection, tx, "SELECT global_id FROM sync_entity_identity WHERE entity_type=@type AND local_id=@id;", "@type", entityType, "@id", id), CultureInfo.InvariantCulture);
            // Checks for a duplicate on the full event key. The source id is matched in lowercase
            // "D" form, the same form inserted below, and the entity id as invariant text.
            if (Convert.ToInt64(Scalar(connection, tx, @"SELECT COUNT(*) FROM sync_outbox WHERE contract_name=@contract AND event_type=@event AND source_installation_id=@source
 AND source_entity_type=@type AND source_entity_id=@entity AND source_entity_version=@version;",
                "@contract", contract, "@event", eventType, "@source", sourceId.ToString("D"), "@type", entityType, "@entity", id.ToString(CultureInfo.InvariantCulture), "@version", version), CultureInfo.InvariantCulture) > 0)
                return false;
            DateTime local = DateTime.SpecifyKind(durableUtc.ToLocalTime(), DateTimeKind.Unspecified);
            // The business date is the local calendar date of the document, so a document posted
            // late in the UTC evening can fall on the next day in a zone ahead of UTC. occurred_at
            // keeps the exact UTC time in round-trip form, and payload_sha256 is taken over the
            // exact JSON text stored.
            Execute(connection, tx, @"INSERT INTO sync_outbox(event_id,entity_type,entity_global_id,operation,revision,payload_json,occurred_at,business_date,store_global_id,
payload_sha256,event_type,contract_name,source_entity_type,contract_version,source_entity_id,source_installation_id,source_entity_version,document_local_time)
VALUES(@event_id,@type,@global,'Posted',@version,@payload,@occurred,@business,@store,@sha,@event,@contract,@type,1,@entity,@source,@version,@local);",
                "@event_id", Guid.NewGuid().ToString("D"), "@type", entityType, "@global", globalId, "@version", version, "@payload", payload,
                "@occurred", durableUtc.ToString("o", CultureInfo.InvariantCulture), "@business", local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "@store", storeId.ToString("D").ToUpperInvariant(), "@sha", AccountingConnectorConfiguration.Sha256(payload), "@event", eventType, "@contract", contract,
                "@entity", id.ToString(CultureInfo.InvariantCulture), "@source", sourceId.ToString("D"), "@local", local.ToString(LocalFormat, CultureInfo.InvariantCulture));
            return true;
        }

        private static string Meta(SqliteConnection connection, SqliteTransaction tx, string key)
        {
            // Returns an empty string when the key is missing, because ExecuteScalar then gives
            // null.
            return Convert.ToString(Scalar(connection, tx, "SELECT value FROM app_meta WHERE key=@key;", "@key", key), CultureInfo.InvariantCulture);
        }

        private static object Scalar(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] parameters)
        {
            using (SqliteCommand command = Command(connection, tx, sql, parameters)) return command.ExecuteScalar();
        }

        private static void Execute(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] parameters)
        {
            using (SqliteCommand command = Command(connection, tx, sql, parameters)) command.ExecuteNonQuery();
        }

        private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction tx, string sql, object[] parameters)
        {
            SqliteCommand command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            // Parameters arrive as name and value pairs; a null value is sent as DBNull so that
            // SQLite stores NULL.
            for (int index = 0; index < parameters.Length; index += 2) command.Parameters.AddWithValue((string)parameters[index], parameters[index + 1] ?? DBNull.Value);
            return command;
        }

        /// <summary>Major units to minor, half away from zero: 12.345 becomes 1235.</summary>
        private static long Minor(object value)
        {
            // Rounding is half away from zero for negatives too: -0.005 becomes -1, not 0.
            return (long)decimal.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture) * 100m, 0, MidpointRounding.AwayFromZero);
        }

        private static long? Long(object value) { return value == null ? (long?)null : Convert.ToInt64(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Keeps only the date part, as yyyy-MM-dd.
        /// </summary>
        private static string DateText(object value) { return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null stays null; any other value is parsed, converted to UTC and written in round-trip
        /// format.
        /// </summary>
        private static string UtcText(object value) { return value == null ? null : DateTimeOffset.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture).UtcDateTime.ToString("o", CultureInfo.InvariantCulture); }
    }
}
