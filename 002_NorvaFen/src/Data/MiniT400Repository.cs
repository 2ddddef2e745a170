/*
 * Stores the SQLite side of a MINI-T400ME fiscal receipt queue: a product-to-RRO-code map, one
 * queue row per sale and per return, a sync log, and audit entries for manual resolutions.
 * Enqueue* inserts a row as Pending. Begin* moves it from Pending to Sending and records the
 * receipt counter from before printing. Mark* then sets Done or NeedsReview, and the reset,
 * dismiss and confirm methods settle NeedsReview rows by hand. The Begin, reset, dismiss, confirm
 * and return-to-pending updates only touch rows in the status they expect; the Mark methods do not
 * check status. Sale and return tables share private helpers that take the table and key column
 * names as strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Data
{
    /// <summary>
    /// Every table and column name that is concatenated into SQL here comes from a string literal
    /// inside this class. Caller values only ever reach the database as parameters.
    /// </summary>
    public sealed class MiniT400Repository
    {
        /// <summary>
        /// Loads the whole product map into memory, keyed by product id. If the reader returns a
        /// product id twice, the later row overwrites the earlier one through the indexer.
        /// </summary>
        public Dictionary<long, uint> GetProductMap()
        {
            Dictionary<long, uint> result = new Dictionary<long, uint>();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT product_id,rro_code FROM mini_t400_product_map;";
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read()) result[r.GetInt64(0)] = checked((uint)r.GetInt64(1));
            }
            return result;
        }

        /// <summary>
        /// A saved mapping wins over the product's internal code. The internal code is used only
        /// when no row exists for the product id. For example, a stored mapping of 512 returns 512
        /// whatever internalCode says.
        /// </summary>
        public uint ResolveRroCode(long productId, string internalCode)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT rro_code FROM mini_t400_product_map WHERE product_id=@id LIMIT 1;";
                cmd.Parameters.AddWithValue("@id", productId);
                object o = cmd.ExecuteScalar();
                // A NULL rro_code counts as no mapping and falls through to the internal code. A
                // stored value outside the uint range throws OverflowException from the checked
                // cast.
                if (o != null && o != DBNull.Value) return checked((uint)Convert.ToInt64(o));
            }
            uint direct;
            // The fallback accepts only a decimal string parsing to 1..999999. "123" returns 123,
            // while "0", "1000000", "12a" or null throw with a message naming the code.
            if (!uint.TryParse(internalCode, out direct) || direct < 1u || direct > 999999u)
                throw new InvalidOperationException("Внутрішній код товару не підтримується MINI-T400ME і для нього немає збереженого зіставлення: " + internalCode + ".");
            return direct;
        }

        /// <summary>
        /// Adds or replaces the RRO code for one product while keeping each code bound to at most
        /// one product. The range is checked before any connection is opened.
        /// </summary>
        public void UpsertProductMap(long productId, uint rroCode, string source)
        {
            // Uses the same 1..999999 range as the fallback in ResolveRroCode, so every code
            // stored here would also be accepted there.
            if (rroCode < 1u || rroCode > 999999u) throw new ArgumentOutOfRangeException("rroCode");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = c.BeginTransaction())
            {
                // The duplicate check runs inside the same transaction as the write, so the check
                // and the insert commit or roll back together. Rebinding a product to its own
                // current code is not treated as a duplicate, because product_id<>@product
                // excludes it.
                using (SqliteCommand dup = c.CreateCommand())
                {
                    dup.Transaction = tx;
                    dup.CommandText = "SELECT product_id FROM mini_t400_product_map WHERE rro_code=@code AND product_id<>@product LIMIT 1;";
                    dup.Parameters.AddWithValue("@code", (long)rroCode);
                    dup.Parameters.AddWithValue("@product", productId);
                    object o = dup.ExecuteScalar();
                    if (o != null && o != DBNull.Value)
                        throw new InvalidOperationException("Код MINI-T400ME " + rroCode + " вже прив’язаний до іншого товару NorvaFen.");
                }
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // ON CONFLICT(product_id) turns a second call for the same product into an
                    // update of code, source and timestamp, so each product keeps one row. SQLite
                    // requires a unique index or key on product_id for this clause to be valid.
                    cmd.CommandText = @"INSERT INTO mini_t400_product_map(product_id,rro_code,match_source,updated_at)
VALUES(@product,@code,@source,@now)
ON CONFLICT(product_id) DO UPDATE SET rro_code=excluded.rro_code, match_source=excluded.match_source, updated_at=excluded.updated_at;";
                    cmd.Parameters.AddWithValue("@product", productId);
                    cmd.Parameters.AddWithValue("@code", (long)rroCode);
                    // A null source is stored as "Manual". The timestamp is UTC in round-trip "o"
                    // format, the same format Parse reads back.
                    cmd.Parameters.AddWithValue("@source", source ?? "Manual");
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Static, and runs on the caller's connection and transaction so the queue row commits or
        /// rolls back together with the caller's own writes. The debt calls run first, in that same
        /// transaction.
        /// </summary>
        public static void EnqueueSale(SqliteConnection connection, SqliteTransaction tx, long saleId, string now)
        {
            if (MiniT400DebtRepository.HasDebt(connection, tx, saleId))
            {
                MiniT400DebtRepository.ResolvedPayments(connection, tx, saleId);
            }
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // INSERT OR IGNORE adds nothing when the table's constraints reject the row. A
                // second call for a sale that already has a row therefore leaves its status and
                // receipt numbers as they are instead of resetting them to Pending.
                cmd.CommandText = @"INSERT OR IGNORE INTO mini_t400_receipts(sale_id,status,receipt_before,receipt_after,last_error,created_at,updated_at)
VALUES(@saleId,'Pending',NULL,NULL,NULL,@now,@now);";
                cmd.Parameters.AddWithValue("@saleId", saleId);
                cmd.Parameters.AddWithValue("@now", now);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Works like EnqueueSale for returns, storing both the return id and its sale id, but
        /// without the debt step.
        /// </summary>
        public static void EnqueueReturn(SqliteConnection connection, SqliteTransaction tx, long returnId, long saleId, string now)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // The row starts Pending with no receipt numbers and no error. created_at and
                // updated_at both take the caller's timestamp.
                cmd.CommandText = @"INSERT OR IGNORE INTO mini_t400_return_receipts(return_id,sale_id,status,receipt_before,receipt_after,last_error,created_at,updated_at)
VALUES(@returnId,@saleId,'Pending',NULL,NULL,NULL,@now,@now);";
                cmd.Parameters.AddWithValue("@returnId", returnId);
                cmd.Parameters.AddWithValue("@saleId", saleId);
                cmd.Parameters.AddWithValue("@now", now);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Standalone form of EnqueueSale that opens its own connection and transaction. Calling it
        /// for an already queued sale leaves the row as it is.
        /// </summary>
        public void EnsureSalePending(long saleId)
        {
            string now = DateTime.UtcNow.ToString("o");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = c.BeginTransaction())
            {
                EnqueueSale(c, tx, saleId, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Returns null when the sale has no queue row. Otherwise it reads only the first match,
        /// because of LIMIT 1.
        /// </summary>
        public MiniT400ReceiptRecord GetForSale(long saleId)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // The column order must match the indexes in ReadSaleRecord. COALESCE turns a NULL
                // error into an empty string so GetString never sees NULL.
                cmd.CommandText = @"SELECT id,sale_id,status,receipt_before,receipt_after,COALESCE(last_error,''),created_at,updated_at
FROM mini_t400_receipts WHERE sale_id=@saleId LIMIT 1;";
                cmd.Parameters.AddWithValue("@saleId", saleId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    return ReadSaleRecord(r);
                }
            }
        }

        /// <summary>
        /// Return counterpart of GetForSale, with return_id as an extra column. That shifts every
        /// later index by one compared with ReadSaleRecord.
        /// </summary>
        public MiniT400ReturnReceiptRecord GetForReturn(long returnId)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = @"SELECT id,return_id,sale_id,status,receipt_before,receipt_after,COALESCE(last_error,''),created_at,updated_at
FROM mini_t400_return_receipts WHERE return_id=@returnId LIMIT 1;";
                cmd.Parameters.AddWithValue("@returnId", returnId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    return new MiniT400ReturnReceiptRecord {
                        Id = r.GetInt64(0), ReturnId = r.GetInt64(1), SaleId = r.GetInt64(2), Status = r.GetString(3),
                        ReceiptBefore = r.IsDBNull(4) ? (long?)null : r.GetInt64(4),
                        ReceiptAfter = r.IsDBNull(5) ? (long?)null : r.GetInt64(5),
                        Error = r.GetString(6), CreatedAt = Parse(r.GetString(7)), UpdatedAt = Parse(r.GetString(8))
                    };
                }
            }
        }

        /// <summary>
        /// The sale and return entry points differ only in table and key column. Both go through
        /// Begin, which accepts only a row that is currently Pending.
        /// </summary>
        public void BeginSale(long saleId, uint? receiptBefore) { Begin("mini_t400_receipts", "sale_id", saleId, receiptBefore); }
        public void BeginReturn(long returnId, uint? receiptBefore) { Begin("mini_t400_return_receipts", "return_id", returnId, receiptBefore); }
        /// <summary>
        /// Claims a Pending row by moving it to Sending before the device is driven. A row that is
        /// missing, or already Sending, Done, NeedsReview or Dismissed, matches nothing, so this
        /// call throws and the transaction is never committed.
        /// </summary>
        private static void Begin(string table, string keyName, long keyValue, uint? receiptBefore)
        {
            string now = DateTime.UtcNow.ToString("o");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // The debt step runs only for the sales table. It shares the transaction with the
                // status change, so it rolls back too if the row turns out not to be Pending.
                if (table == "mini_t400_receipts" && MiniT400DebtRepository.HasDebt(c, tx, keyValue))
                {
                    MiniT400DebtRepository.ResolvedPayments(c, tx, keyValue);
                }
                // COALESCE keeps a receipt_before that is already stored. A null receiptBefore is
                // sent as NULL and leaves the column unchanged. The earlier error is cleared
                // because a new attempt is starting.
                cmd.CommandText = "UPDATE " + table + " SET status='Sending', receipt_before=COALESCE(receipt_before,@before), last_error=NULL, updated_at=@now WHERE " + keyName + "=@id AND status='Pending';";
                cmd.Parameters.AddWithValue("@before", receiptBefore.HasValue ? (object)(long)receiptBefore.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@now", now);
                cmd.Parameters.AddWithValue("@id", keyValue);
                // A zero row count means the row was not Pending, for example because another
                // caller claimed it first. Throwing here stops the caller before it prints a
                // receipt.
                if (cmd.ExecuteNonQuery() == 0) throw new InvalidOperationException("Запис MINI-T400ME не перебуває у безпечному стані для запуску операції.");
                tx.Commit();
            }
        }

        /// <summary>
        /// The Mark methods have no status condition: they overwrite status on whatever row has the
        /// key. A null receiptAfter keeps the stored value, and Done clears last_error because a
        /// null error is passed.
        /// </summary>
        public void MarkDone(long saleId, uint? receiptAfter) { Update("mini_t400_receipts", "sale_id", saleId, "Done", receiptAfter, null); }
        public void MarkNeedsReview(long saleId, string error, uint? receiptAfter = null) { Update("mini_t400_receipts", "sale_id", saleId, "NeedsReview", receiptAfter, error); }
        public void MarkReturnDone(long returnId, uint? receiptAfter) { Update("mini_t400_return_receipts", "return_id", returnId, "Done", receiptAfter, null); }
        public void MarkReturnNeedsReview(long returnId, string error, uint? receiptAfter = null) { Update("mini_t400_return_receipts", "return_id", returnId, "NeedsReview", receiptAfter, error); }

        /// <summary>
        /// These move a row from NeedsReview back to Pending so it is sent again. They throw if the
        /// row is no longer NeedsReview.
        /// </summary>
        public void ResetSaleToPending(long saleId, string reason) { ResetNeedsReview("mini_t400_receipts", "sale_id", saleId, reason); }
        public void ResetReturnToPending(long returnId, string reason) { ResetNeedsReview("mini_t400_return_receipts", "return_id", returnId, reason); }

        /// <summary>
        /// Dismissal sets the row to Dismissed. No status in this class moves it out of Dismissed,
        /// so the document leaves the queue for good.
        /// </summary>
        public void DismissSaleNeedsReview(long saleId, long userId, string reason)
        {
            DismissNeedsReview(false, saleId, userId, reason);
        }

        public void DismissReturnNeedsReview(long returnId, long userId, string reason)
        {
            DismissNeedsReview(true, returnId, userId, reason);
        }

        /// <summary>
        /// For returns the saleId parameter holds the return id, and it is matched against
        /// return_id. The select, the status update and the audit insert share one transaction, so
        /// either all three land or none does.
        /// </summary>
        private void DismissNeedsReview(bool isReturn, long saleId, long userId, string reason)
        {
            string queueTable = isReturn ? "mini_t400_return_receipts" : "mini_t400_receipts";
            string idColumn = isReturn ? "return_id" : "sale_id";
            string sourceTable = isReturn ? "sale_returns" : "sales";
            string now = DateTime.UtcNow.ToString("o");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                string documentNumber;
                string previousError;
                string fiscalDetails;
                using (SqliteCommand select = c.CreateCommand())
                {
                    select.Transaction = tx;
                    // The inner JOIN means a queue row without a matching sale or return record is
                    // not found, and the call throws as if the row were no longer NeedsReview.
                    select.CommandText = "SELECT COALESCE(s.number,''), COALESCE(mr.last_error,''), mr.receipt_before, mr.receipt_after FROM " + queueTable + " mr JOIN " + sourceTable + " s ON s.id=mr." + idColumn + " WHERE mr." + idColumn + "=@saleId AND mr.status='NeedsReview';";
                    select.Parameters.AddWithValue("@saleId", saleId);
                    using (SqliteDataReader reader = select.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Документ більше не перебуває у стані NeedsReview MINI-T400ME.");
                        documentNumber = reader.GetString(0);
                        previousError = reader.GetString(1);
                        // The raw receipt values go into the audit text, so a NULL counter appears
                        // as an empty value after the "=".
                        fiscalDetails = "; receipt_before=" + Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture) + "; receipt_after=" + Convert.ToString(reader.GetValue(3), CultureInfo.InvariantCulture);
                    }
                }
                // The note replaces last_error. The reason is trimmed and the previous error is
                // appended, so the old error text survives in the Dismissed row. Empty parts are
                // dropped.
                string note = "Виключено адміністратором з черги фіскалізації MINI-T400ME без зміни продажу, оплат, каси чи складу. " + (string.IsNullOrWhiteSpace(reason) ? string.Empty : "Причина: " + reason.Trim() + ". ") + (string.IsNullOrWhiteSpace(previousError) ? string.Empty : "Попередня помилка: " + previousError);
                using (SqliteCommand update = c.CreateCommand())
                {
                    update.Transaction = tx;
                    // The status filter is repeated in the update. If another process changed the
                    // row between the select and here, no row matches.
                    update.CommandText = "UPDATE " + queueTable + " SET status='Dismissed', last_error=@note, updated_at=@now WHERE " + idColumn + "=@saleId AND status='NeedsReview';";
                    update.Parameters.AddWithValue("@note", note);
                    update.Parameters.AddWithValue("@now", now);
                    update.Parameters.AddWithValue("@saleId", saleId);
                    // Anything other than exactly one row means the state changed. The exception
                    // drops the uncommitted transaction, so no audit row is written.
                    if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("Стан черги MINI-T400ME змінився. Дію скасовано.");
                }
                using (SqliteCommand audit = c.CreateCommand())
                {
                    audit.Transaction = tx;
                    audit.CommandText = @"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@userId,@action,@entity,@saleId,@details,@now);";
                    audit.Parameters.AddWithValue("@action", isReturn ? "MINI_T400_RETURN_QUEUE_DISMISSED" : "MINI_T400_SALE_QUEUE_DISMISSED");
                    audit.Parameters.AddWithValue("@entity", isReturn ? "SaleReturn" : "Sale");
                    // A userId of zero or less is stored as NULL instead of as a user reference.
                    audit.Parameters.AddWithValue("@userId", userId > 0 ? (object)userId : DBNull.Value);
                    audit.Parameters.AddWithValue("@saleId", saleId);
                    audit.Parameters.AddWithValue("@details", documentNumber + "; " + note + fiscalDetails);
                    audit.Parameters.AddWithValue("@now", now);
                    audit.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Marks a NeedsReview row as Done once a person confirms the receipt number the device
        /// closed. The number must directly follow the recorded receipt_before. Any documentType
        /// other than "RETURN" (ignoring case) is treated as a sale.
        /// </summary>
        public void ConfirmNeedsReviewDone(string documentType, long localId, uint receiptNumber, long userId, string reason)
        {
            bool isReturn = string.Equals(documentType, "RETURN", StringComparison.OrdinalIgnoreCase);
            string queueTable = isReturn ? "mini_t400_return_receipts" : "mini_t400_receipts";
            string idColumn = isReturn ? "return_id" : "sale_id";
            string sourceTable = isReturn ? "sale_returns" : "sales";
            string entityType = isReturn ? "SaleReturn" : "Sale";
            string action = isReturn ? "MINI_T400_RETURN_RECONCILED_DONE" : "MINI_T400_SALE_RECONCILED_DONE";
            string now = DateTime.UtcNow.ToString("o");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                long? fiscalBefore;
                long? fiscalAfter;
                string number;
                using (SqliteCommand select = c.CreateCommand())
                {
                    select.Transaction = tx;
                    // A LEFT JOIN is used here, unlike the dismissal path, so a missing sale or
                    // return record still allows confirmation, with an empty document number.
                    select.CommandText = "SELECT q.receipt_before,q.receipt_after,COALESCE(d.number,'') FROM " + queueTable + " q LEFT JOIN " + sourceTable + " d ON d.id=q." + idColumn + " WHERE q." + idColumn + "=@id AND q.status='NeedsReview';";
                    select.Parameters.AddWithValue("@id", localId);
                    using (SqliteDataReader r = select.ExecuteReader())
                    {
                        if (!r.Read()) throw new InvalidOperationException("Документ більше не перебуває у стані NeedsReview MINI-T400ME.");
                        fiscalBefore = r.IsDBNull(0) ? (long?)null : r.GetInt64(0);
                        fiscalAfter = r.IsDBNull(1) ? (long?)null : r.GetInt64(1);
                        number = r.GetString(2);
                    }
                }
                // receipt_before must exist and lie in 0..uint.MaxValue-1 so that adding 1 fits a
                // uint. The confirmed number must then equal it plus one. With receipt_before 41
                // only 42 passes; 41 or 43 throws.
                if (!fiscalBefore.HasValue || fiscalBefore.Value < 0L || fiscalBefore.Value >= uint.MaxValue || receiptNumber != fiscalBefore.Value + 1L)
                    throw new InvalidOperationException("Номер закритого чека не є наступним після зафіксованого номера «до». Успішне завершення скасовано.");
                // A receipt_after that is already stored must agree with the confirmed number. A
                // NULL one is simply filled in by the update below.
                if (fiscalAfter.HasValue && fiscalAfter.Value != receiptNumber) throw new InvalidOperationException("Збережений номер чека після збою не збігається з підтвердженим номером РРО.");
                using (SqliteCommand update = c.CreateCommand())
                {
                    update.Transaction = tx;
                    // Repeats the NeedsReview filter so that a row changed after the select is not
                    // overwritten. The error is cleared because the document is now settled.
                    update.CommandText = "UPDATE " + queueTable + " SET status='Done', receipt_after=@receipt, last_error=NULL, updated_at=@now WHERE " + idColumn + "=@id AND status='NeedsReview';";
                    update.Parameters.AddWithValue("@receipt", (long)receiptNumber);
                    update.Parameters.AddWithValue("@now", now);
                    update.Parameters.AddWithValue("@id", localId);
                    if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("Стан черги MINI-T400ME змінився. Дію скасовано.");
                }
                using (SqliteCommand audit = c.CreateCommand())
                {
                    audit.Transaction = tx;
                    audit.CommandText = @"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@userId,@action,@entityType,@entityId,@details,@now);";
                    audit.Parameters.AddWithValue("@userId", userId > 0 ? (object)userId : DBNull.Value);
                    audit.Parameters.AddWithValue("@action", action);
                    audit.Parameters.AddWithValue("@entityType", entityType);
                    audit.Parameters.AddWithValue("@entityId", localId);
                    // The audit text records the document number, the confirmed receipt and the
                    // before → after counter step, followed by the trimmed reason if one was
                    // given.
                    audit.Parameters.AddWithValue("@details", number + "; чек MINI-T400ME №" + receiptNumber + " підтверджено за послідовністю лічильника " + fiscalBefore.Value + " → " + receiptNumber + ". " + (string.IsNullOrWhiteSpace(reason) ? string.Empty : reason.Trim()));
                    audit.Parameters.AddWithValue("@now", now);
                    audit.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// For a failure after Begin where no receipt was started: Sending goes back to Pending
        /// with both counters cleared. Nothing is thrown if the row is no longer Sending.
        /// </summary>
        public void ReturnSaleToPendingAfterSafeFailure(long saleId, string reason) { ReturnSendingToPending("mini_t400_receipts", "sale_id", saleId, reason); }
        public void ReturnReturnToPendingAfterSafeFailure(long returnId, string reason) { ReturnSendingToPending("mini_t400_return_receipts", "return_id", returnId, reason); }
        /// <summary>
        /// For a failure before Begin: the row stays Pending and only the error and timestamp
        /// change.
        /// </summary>
        public void KeepSalePendingAfterPreflightFailure(long saleId, string reason) { KeepPending("mini_t400_receipts", "sale_id", saleId, reason); }
        public void KeepReturnPendingAfterPreflightFailure(long returnId, string reason) { KeepPending("mini_t400_return_receipts", "return_id", returnId, reason); }
        /// <summary>
        /// Matches only Pending rows and ignores the row count, so a row already claimed or
        /// finished is left alone without an error. A blank reason clears last_error.
        /// </summary>
        private static void KeepPending(string table, string keyName, long keyValue, string reason)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "UPDATE " + table + " SET last_error=@reason, updated_at=@now WHERE " + keyName + "=@id AND status='Pending';";
                cmd.Parameters.AddWithValue("@reason", string.IsNullOrWhiteSpace(reason) ? (object)DBNull.Value : reason);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@id", keyValue);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Matches only Sending rows and ignores the row count. Clearing receipt_before lets the
        /// next Begin record a fresh counter value, because Begin's COALESCE keeps only a non-NULL
        /// value.
        /// </summary>
        private static void ReturnSendingToPending(string table, string keyName, long keyValue, string reason)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "UPDATE " + table + " SET status='Pending', receipt_before=NULL, receipt_after=NULL, last_error=@reason, updated_at=@now WHERE " + keyName + "=@id AND status='Sending';";
                cmd.Parameters.AddWithValue("@reason", string.IsNullOrWhiteSpace(reason) ? (object)DBNull.Value : reason);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@id", keyValue);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Shared by both reset methods. The counters are cleared so the next attempt starts as if
        /// the row were new.
        /// </summary>
        private static void ResetNeedsReview(string table, string keyName, long keyValue, string reason)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "UPDATE " + table + " SET status='Pending', receipt_before=NULL, receipt_after=NULL, last_error=@reason, updated_at=@now WHERE " + keyName + "=@id AND status='NeedsReview';";
                cmd.Parameters.AddWithValue("@reason", string.IsNullOrWhiteSpace(reason) ? (object)DBNull.Value : reason);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@id", keyValue);
                // Unlike the return-to-Pending paths, a reset of a row that is not NeedsReview
                // throws, so the caller learns that the reset did not happen.
                if (cmd.ExecuteNonQuery() == 0) throw new InvalidOperationException("Документ MINI-T400ME більше не перебуває у стані NeedsReview.");
            }
        }

        /// <summary>
        /// Shared by the four Mark methods. The WHERE clause has only the key, so the new status is
        /// written whatever the current one is.
        /// </summary>
        private static void Update(string table, string keyName, long keyValue, string status, uint? receiptAfter, string error)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // COALESCE(@after,receipt_after) keeps the stored value when no number is passed.
                // A whitespace-only error is stored as NULL.
                cmd.CommandText = "UPDATE " + table + " SET status=@status, receipt_after=COALESCE(@after,receipt_after), last_error=@error, updated_at=@now WHERE " + keyName + "=@id;";
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@after", receiptAfter.HasValue ? (object)(long)receiptAfter.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@error", string.IsNullOrWhiteSpace(error) ? (object)DBNull.Value : error);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@id", keyValue);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs all restart recovery steps in one transaction and returns the counts. The Pending
        /// and NeedsReview totals are read last, inside the same transaction, so they already
        /// include the rows changed by the earlier steps.
        /// </summary>
        public MiniT400RecoverySummary RecoverAfterProcessRestart()
        {
            MiniT400RecoverySummary s = new MiniT400RecoverySummary();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = c.BeginTransaction())
            {
                string now = DateTime.UtcNow.ToString("o");
                // Any row still in Sending may or may not have printed, so it goes to NeedsReview
                // instead of Pending and is never retried automatically.
                s.InterruptedSales = MarkInterrupted(c, tx, "mini_t400_receipts", now, "NorvaFen був перезапущений під час передачі чека в MINI-T400ME. Результат апаратного РРО невідомий; автоматичний повтор заборонено, щоб не створити дубль.");
                s.InterruptedReturns = MarkInterrupted(c, tx, "mini_t400_return_receipts", now, "NorvaFen був перезапущений під час чека повернення MINI-T400ME. Результат невідомий; автоматичний повтор заборонено, щоб не створити дубль повернення.");

                // Runs after MarkInterrupted. The rows it just set carry the restart message,
                // which lacks the GS code 43 marker, so they stay NeedsReview.
                s.RecoveredPreflightSales = RecoverLegacyPreflightBusy(c, tx, "mini_t400_receipts", now);
                s.RecoveredPreflightReturns = RecoverLegacyPreflightBusy(c, tx, "mini_t400_return_receipts", now);
                // The debt cleanup runs in the same transaction, so it commits or rolls back
                // together with the queue changes.
                MiniT400DebtRepository.DismissUnstartedLegacy(c, tx, now);

                s.PendingSales = Count(c, tx, "mini_t400_receipts", "Pending");
                s.PendingReturns = Count(c, tx, "mini_t400_return_receipts", "Pending");
                s.NeedsReviewSales = Count(c, tx, "mini_t400_receipts", "NeedsReview");
                s.NeedsReviewReturns = Count(c, tx, "mini_t400_return_receipts", "NeedsReview");
                tx.Commit();
            }
            return s;
        }

        /// <summary>
        /// Returns up to the limit of sale ids in queue insertion order (by id). GetPendingIds caps
        /// the limit.
        /// </summary>
        public List<long> GetPendingSaleIds(int limit = 20)
        {
            return GetPendingIds("mini_t400_receipts", "sale_id", limit);
        }

        public List<long> GetPendingReturnIds(int limit = 20)
        {
            return GetPendingIds("mini_t400_return_receipts", "return_id", limit);
        }

        private static List<long> GetPendingIds(string table, string idColumn, int limit)
        {
            List<long> ids = new List<long>();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT " + idColumn + " FROM " + table + " WHERE status='Pending' ORDER BY id LIMIT @limit;";
                // The limit is clamped to 1..100: 0 or a negative value becomes 1, and 500 becomes
                // 100.
                cmd.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(100, limit)));
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read()) ids.Add(r.GetInt64(0));
            }
            return ids;
        }

        /// <summary>
        /// Reads only the four Pending and NeedsReview counts, with no transaction and no changes.
        /// The interrupted and recovered fields keep their default values.
        /// </summary>
        public MiniT400RecoverySummary GetRecoverySummary()
        {
            MiniT400RecoverySummary s = new MiniT400RecoverySummary();
            using (SqliteConnection c = Database.OpenConnection())
            {
                s.PendingSales = Count(c, null, "mini_t400_receipts", "Pending");
                s.PendingReturns = Count(c, null, "mini_t400_return_receipts", "Pending");
                s.NeedsReviewSales = Count(c, null, "mini_t400_receipts", "NeedsReview");
                s.NeedsReviewReturns = Count(c, null, "mini_t400_return_receipts", "NeedsReview");
            }
            return s;
        }

        /// <summary>
        /// Returns how many Sending rows in the table became NeedsReview. All of them get the same
        /// message and timestamp.
        /// </summary>
        private static int MarkInterrupted(SqliteConnection connection, SqliteTransaction tx, string table, string now, string message)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE " + table + " SET status='NeedsReview', last_error=@error, updated_at=@now WHERE status='Sending';";
                cmd.Parameters.AddWithValue("@error", message);
                cmd.Parameters.AddWithValue("@now", now);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Puts a NeedsReview row back to Pending only when it has no receipt numbers and its error
        /// contains the GS code 43 marker. A row with any counter recorded stays in review.
        /// </summary>
        private static int RecoverLegacyPreflightBusy(SqliteConnection connection, SqliteTransaction tx, string table, string now)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"UPDATE " + table + @" SET status='Pending', last_error='Попередню помилкову позначку NeedsReview скасовано: GS отримав код 43 до початку апаратного чека.', updated_at=@now
WHERE status='NeedsReview' AND receipt_before IS NULL AND receipt_after IS NULL
  AND last_error LIKE '%NAC1): GS, код 43%';";
                // For sales, the trailing semicolon is removed so an extra condition can be
                // appended. A sale with any Debt payment whose amount, cast to REAL, is above zero
                // is then kept in NeedsReview.
                if (table == "mini_t400_receipts")
                {
                    cmd.CommandText = cmd.CommandText.TrimEnd(new char[] { ';' }) + " AND NOT EXISTS(SELECT 1 FROM payments p WHERE p.sale_id=mini_t400_receipts.sale_id AND p.payment_type='Debt' AND CAST(p.amount AS REAL)>0);";
                }
                cmd.Parameters.AddWithValue("@now", now);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts rows with the given status. A null tx runs the query outside any transaction, as
        /// GetRecoverySummary does.
        /// </summary>
        private static int Count(SqliteConnection connection, SqliteTransaction tx, string table, string status)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COUNT(*) FROM " + table + " WHERE status=@status;";
                cmd.Parameters.AddWithValue("@status", status);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Builds a newest-first history that mixes sale receipts, return receipts and deferred
        /// debt sales that have no receipt row yet.
        /// </summary>
        public List<MiniT400DocumentHistoryRow> GetRecentDocuments(int limit = 300)
        {
            List<MiniT400DocumentHistoryRow> rows = new List<MiniT400DocumentHistoryRow>();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // Sale and return rows use LEFT JOIN, so a row whose document is gone still
                // appears with an empty number. A deferred debt sale shows only while
                // mini_t400_receipts has no row for it, with NULL counters and a default note when
                // last_error is NULL. Ordering compares created_at as text, which matches time
                // order for the UTC "o" strings written here.
                cmd.CommandText = @"
SELECT document_type, local_id, local_number, status, receipt_before, receipt_after,
       COALESCE(last_error,''), created_at, updated_at
FROM (
    SELECT 'SALE' AS document_type, mr.sale_id AS local_id, COALESCE(s.number,'') AS local_number,
           mr.status, mr.receipt_before, mr.receipt_after, mr.last_error, mr.created_at, mr.updated_at
    FROM mini_t400_receipts mr
    LEFT JOIN sales s ON s.id=mr.sale_id
    UNION ALL
    SELECT 'RETURN' AS document_type, rr.return_id AS local_id, COALESCE(r.number,'') AS local_number,
           rr.status, rr.receipt_before, rr.receipt_after, rr.last_error, rr.created_at, rr.updated_at
    FROM mini_t400_return_receipts rr
    LEFT JOIN sale_returns r ON r.id=rr.return_id
    UNION ALL
    SELECT 'SALE',d.sale_id,s.number,d.status,NULL,NULL,
           COALESCE(d.last_error,'Чек після повного погашення боргу за продажем'),d.created_at,COALESCE(d.settled_at,d.created_at)
    FROM mini_t400_deferred_debt_sales d JOIN sales s ON s.id=d.sale_id
    WHERE NOT EXISTS(SELECT 1 FROM mini_t400_receipts mr WHERE mr.sale_id=d.sale_id)
)
ORDER BY created_at DESC, local_id DESC
LIMIT @limit;";
                // The limit is clamped to 1..2000, so 5000 returns at most 2000 rows.
                cmd.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(2000, limit)));
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        rows.Add(new MiniT400DocumentHistoryRow {
                            DocumentType = r.GetString(0), LocalId = r.GetInt64(1), LocalNumber = r.GetString(2), Status = r.GetString(3),
                            ReceiptBefore = r.IsDBNull(4) ? (long?)null : r.GetInt64(4),
                            ReceiptAfter = r.IsDBNull(5) ? (long?)null : r.GetInt64(5),
                            LastError = r.GetString(6), CreatedAt = Parse(r.GetString(7)), UpdatedAt = Parse(r.GetString(8))
                        });
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Appends one row to the sync log. Null strings become empty strings, and null ids or
        /// prices become NULL.
        /// </summary>
        public void LogSync(long? productId, string rroCode, string direction, decimal? oldPrice, decimal? newPrice, string status, string details, long? userId)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO mini_t400_sync_log(product_id,rro_code,direction,old_price,new_price,status,details,user_id,created_at)
VALUES(@productId,@code,@direction,@oldPrice,@newPrice,@status,@details,@userId,@now);";
                cmd.Parameters.AddWithValue("@productId", productId.HasValue ? (object)productId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@code", rroCode ?? string.Empty);
                cmd.Parameters.AddWithValue("@direction", direction ?? string.Empty);
                // Prices are stored as invariant-culture text, so 12.5m is saved as "12.5"
                // whatever the machine's locale.
                cmd.Parameters.AddWithValue("@oldPrice", oldPrice.HasValue ? (object)oldPrice.Value.ToString(CultureInfo.InvariantCulture) : DBNull.Value);
                cmd.Parameters.AddWithValue("@newPrice", newPrice.HasValue ? (object)newPrice.Value.ToString(CultureInfo.InvariantCulture) : DBNull.Value);
                cmd.Parameters.AddWithValue("@status", status ?? string.Empty);
                cmd.Parameters.AddWithValue("@details", details ?? string.Empty);
                cmd.Parameters.AddWithValue("@userId", userId.HasValue ? (object)userId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps a row in the column order of GetForSale's select. Receipt counters can be NULL and
        /// map to null; the error column is never NULL because of the COALESCE in that select.
        /// </summary>
        private static MiniT400ReceiptRecord ReadSaleRecord(SqliteDataReader r)
        {
            return new MiniT400ReceiptRecord {
                Id = r.GetInt64(0), SaleId = r.GetInt64(1), Status = r.GetString(2),
                ReceiptBefore = r.IsDBNull(3) ? (long?)null : r.GetInt64(3),
                ReceiptAfter = r.IsDBNull(4) ? (long?)null : r.GetInt64(4),
                Error = r.GetString(5), CreatedAt = Parse(r.GetString(6)), UpdatedAt = Parse(r.GetString(7))
            };
        }
        /// <summary>
        /// Reads back the UTC "o" timestamps written by this class and converts them to local time.
        /// </summary>
        private static DateTime Parse(string value)
        {
            DateTime d;
            // RoundtripKind keeps the UTC marker so that ToLocalTime shifts the value correctly.
            // Text that does not parse becomes DateTime.MinValue instead of throwing.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d) ? d.ToLocalTime() : DateTime.MinValue;
        }
    }
}
