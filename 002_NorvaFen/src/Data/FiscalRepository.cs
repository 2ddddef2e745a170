/*
 * Drives the CheckBox fiscal receipt queue and its shift mirror in SQLite. A sale or return is
 * queued as Pending with a new GUID request id. A sender stores the request JSON once, calls
 * BeginAttempt, and ends the attempt with MarkDone, MarkRetry or MarkNeedsReview, while GetDue
 * picks Pending rows and Retry rows whose time has come. Only MarkDone sets Done, and every other
 * status update skips Done rows. Shift rows mirror what the provider reports, and each is linked
 * to at most one local cash shift.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// The CheckBox fiscal queue (fiscal_receipts) and the provider shift mirror (fiscal_shifts).
    /// A document is queued with a fixed request id; its request is stored before the first send
    /// and every retry resends exactly those bytes under the same id. Done is terminal. New rows go
    /// through the business connection; existing rows are advanced through the completion
    /// connection, so work begun while writing was allowed can still finish.
    /// </summary>
    public sealed class FiscalRepository
    {
        /// <summary>
        /// Most queries filter by this provider name; GetById does not.
        /// </summary>
        private const string Provider = "Checkbox";
        private const string Columns = "fr.id,fr.provider,fr.document_type,fr.sale_id,fr.return_id,fr.request_id,fr.request_json,fr.status,fr.provider_receipt_id,fr.fiscal_code,COALESCE(fr.attempt_count,0),fr.last_error,fr.created_at,fr.updated_at,COALESCE(s.number,r.number)";
        /// <summary>
        /// The sale number is joined only for a sale's own row, where return_id is NULL; a return
        /// row takes its number from sale_returns, and COALESCE picks whichever is present.
        /// </summary>
        private const string From = " FROM fiscal_receipts fr LEFT JOIN sales s ON s.id=fr.sale_id AND fr.return_id IS NULL LEFT JOIN sale_returns r ON r.id=fr.return_id ";

        /// <summary>Queues the document in the caller's transaction and returns its request id.</summary>
        public static string EnqueueSale(SqliteConnection connection, SqliteTransaction tx, long saleId, long? returnId, string now)
        {
            // The request id is fixed here and nothing in this class changes it later, so each
            // resend of the document carries the same id.
            string requestId = Guid.NewGuid().ToString();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"INSERT INTO fiscal_receipts(provider,document_type,sale_id,return_id,request_id,status,attempt_count,created_at,updated_at)
VALUES(@provider,@type,@sale,@return,@request,'Pending',0,@now,@now);";
                command.Parameters.AddWithValue("@provider", Provider);
                // The document type follows returnId alone: a return is queued as RETURN against
                // its sale, and anything else as SELL.
                command.Parameters.AddWithValue("@type", returnId.HasValue ? "RETURN" : "SELL");
                command.Parameters.AddWithValue("@sale", saleId);
                command.Parameters.AddWithValue("@return", (object)returnId ?? DBNull.Value);
                command.Parameters.AddWithValue("@request", requestId);
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
                return requestId;
            }
        }

        /// <summary>Queues a document for fiscalisation: a new business action, so it needs write access even when the job already exists.</summary>
        public FiscalReceiptRecord EnsureSaleQueued(long saleId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            // The lookup matches only a sale row with no return id, so a queued return does not
            // stand in for the sale's own receipt.
            return GetForSale(saleId) ?? Enqueue(saleId, null);
        }

        public FiscalReceiptRecord EnsureReturnQueued(long returnId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            var existing = GetForReturn(returnId);
            if (existing != null) return existing;
            long saleId;
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT sale_id FROM sale_returns WHERE id=@id";
                command.Parameters.AddWithValue("@id", returnId);
                object value = command.ExecuteScalar();
                // A return id with no row stops here, before anything is queued.
                if (value == null || value == DBNull.Value) throw new InvalidOperationException("Повернення #" + returnId + " не знайдено.");
                saleId = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            return Enqueue(saleId, returnId);
        }

        private FiscalReceiptRecord Enqueue(long saleId, long? returnId)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // Queued in its own short write transaction, which commits before the row is read
                // back with its joined number.
                EnqueueSale(connection, tx, saleId, returnId, Now());
                tx.Commit();
            }
            return returnId.HasValue ? GetForReturn(returnId.Value) : GetForSale(saleId);
        }

        public FiscalReceiptRecord GetForSale(long saleId)
        {
            return ReadOne("fr.provider=@provider AND fr.sale_id=@id AND fr.return_id IS NULL", saleId);
        }

        public FiscalReceiptRecord GetForReturn(long returnId)
        {
            return ReadOne("fr.provider=@provider AND fr.return_id=@id", returnId);
        }

        public FiscalReceiptRecord GetById(long id)
        {
            return ReadOne("fr.id=@id", id);
        }

        public List<FiscalReceiptRecord> GetRecentReceipts(int limit)
        {
            // Newest first; a limit below 1 is raised to 1.
            return Read("fr.provider=@provider ORDER BY fr.id DESC LIMIT " + Math.Max(1, limit), 0);
        }

        /// <summary>Documents a queue pass may send now: new ones and retries that are due.</summary>
        public List<FiscalReceiptRecord> GetDue(int limit)
        {
            // In this class next_attempt_at is only written from Now(...), in the same fixed-width
            // UTC format, so comparing the text orders it as time; a Retry row with no time is due
            // at once.
            return Read("fr.provider=@provider AND (fr.status='Pending' OR (fr.status='Retry' AND (fr.next_attempt_at IS NULL OR fr.next_attempt_at<='" + Now() + "'))) ORDER BY fr.id LIMIT " + Math.Max(1, limit), 0);
        }

        public FiscalQueueStats GetQueueStats()
        {
            var stats = new FiscalQueueStats();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT status,COUNT(*) FROM fiscal_receipts WHERE provider=@provider GROUP BY status";
                command.Parameters.AddWithValue("@provider", Provider);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int count = reader.GetInt32(1);
                        // Any status other than Done, NeedsReview or Error, such as Pending,
                        // Retry, Sending or a null status, is counted as pending.
                        switch (reader.IsDBNull(0) ? string.Empty : reader.GetString(0))
                        {
                            case "Done": stats.Done += count; break;
                            case "NeedsReview": stats.NeedsReview += count; break;
                            case "Error": stats.Errors += count; break;
                            default: stats.Pending += count; break;
                        }
                    }
                }
            }
            return stats;
        }

        /// <summary>Stores the request once; a Done document or a different stored request is never overwritten.</summary>
        public void SaveRequest(long id, string requestJson)
        {
            var record = GetById(id) ?? throw new InvalidOperationException("Фіскальний запит #" + id + " не знайдено.");
            // A Done document cannot take a request; a stored request may only be repeated with
            // identical text, which returns without writing.
            if (record.Status == "Done") throw new InvalidOperationException("Фіскалізований чек не можна змінити.");
            if (record.RequestJson != null)
            {
                if (record.RequestJson == requestJson) return;
                throw new InvalidOperationException("Збережений запит чека не можна замінити: повтор надсилає ті самі дані.");
            }
            // The update repeats the null and Done guards, so a request written between the read
            // above and this update is not replaced.
            Complete("UPDATE fiscal_receipts SET request_json=@json,updated_at=@now WHERE id=@id AND request_json IS NULL AND status<>'Done'",
                id, "@json", requestJson);
        }

        public void BeginAttempt(long id)
        {
            var record = GetById(id) ?? throw new InvalidOperationException("Фіскальний запит #" + id + " не знайдено.");
            if (record.Status == "Done") throw new InvalidOperationException("Чек уже фіскалізовано.");
            if (record.Status == "Sending") throw new InvalidOperationException("Чек уже надсилається.");
            // attempt_count counts started attempts and begins from 0 when it is null.
            Complete("UPDATE fiscal_receipts SET status='Sending',attempt_count=COALESCE(attempt_count,0)+1,updated_at=@now WHERE id=@id AND status<>'Done'", id, null, null);
        }

        public void MarkDone(long id, CheckBoxReceiptStatus status)
        {
            using (var connection = Database.OpenCheckboxFiscalCompletionConnection())
            using (var command = connection.CreateCommand())
            {
                // Sets Done with the provider's receipt id, fiscal code and shift id; missing
                // fields are stored as NULL, and the last error and the retry time are cleared.
                command.CommandText = @"UPDATE fiscal_receipts SET status='Done',provider_receipt_id=@receipt,fiscal_code=@code,provider_shift_id=@shift,
fiscalized_at=@now,last_error=NULL,next_attempt_at=NULL,updated_at=@now WHERE id=@id";
                command.Parameters.AddWithValue("@receipt", (object)status.Id ?? DBNull.Value);
                command.Parameters.AddWithValue("@code", (object)status.FiscalCode ?? DBNull.Value);
                command.Parameters.AddWithValue("@shift", (object)status.ShiftId ?? DBNull.Value);
                command.Parameters.AddWithValue("@now", Now());
                command.Parameters.AddWithValue("@id", id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Back to the queue, due again after the delay; a Done document stays Done.</summary>
        public void MarkRetry(long id, string error, int retryAfterMinutes)
        {
            // The due time is UTC now plus the delay, with a negative delay raised to 0: a call
            // with 15 at 10:00Z makes the row due at 10:15Z.
            Complete("UPDATE fiscal_receipts SET status='Retry',last_error=@value,next_attempt_at='" + Now(TimeSpan.FromMinutes(Math.Max(0, retryAfterMinutes)))
                + "',updated_at=@now WHERE id=@id AND status<>'Done'", id, "@value", error ?? string.Empty);
        }

        public void MarkNeedsReview(long id, string error)
        {
            // GetDue does not pick NeedsReview rows, so such a row waits until ResetForRetry or
            // ResetReturnForRetry puts it back in the queue.
            Complete("UPDATE fiscal_receipts SET status='NeedsReview',last_error=@value,updated_at=@now WHERE id=@id AND status<>'Done'",
                id, "@value", error ?? string.Empty);
        }

        /// <summary>A person checked the provider: the document may be sent again under its own id.</summary>
        public void ResetForRetry(long saleId)
        {
            var record = GetForSale(saleId);
            // The last error is kept and the delay is 0, so the row is due on the next pass; with
            // no job for the sale nothing happens.
            if (record != null) MarkRetry(record.Id, record.LastError, 0);
        }

        public void ResetReturnForRetry(long returnId)
        {
            var record = GetForReturn(returnId);
            if (record != null) MarkRetry(record.Id, record.LastError, 0);
        }

        /// <summary>A send cut off by a restart went out or not: it is resent under the same id, which the provider keeps idempotent.</summary>
        public FiscalStartupRecoverySummary RecoverAfterProcessRestart()
        {
            var summary = new FiscalStartupRecoverySummary();
            using (var connection = Database.OpenCheckboxFiscalCompletionConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    // Each of this provider's rows still in Sending goes back to Retry and is due
                    // at once; the number of rows reset is reported.
                    command.CommandText = "UPDATE fiscal_receipts SET status='Retry',next_attempt_at=NULL,updated_at=@now WHERE provider=@provider AND status='Sending'";
                    command.Parameters.AddWithValue("@now", Now());
                    command.Parameters.AddWithValue("@provider", Provider);
                    summary.InterruptedSendingReset = command.ExecuteNonQuery();
                }
                using (var command = connection.CreateCommand())
                {
                    // Counts linked pairs whose states disagree: a provider shift OPENED while the
                    // local shift is not Open, or CLOSED while it is. It only reports and changes
                    // nothing.
                    command.CommandText = @"SELECT COUNT(*) FROM fiscal_shifts f JOIN cash_shifts c ON c.id=f.local_cash_shift_id
WHERE f.provider=@provider AND ((f.status='OPENED' AND c.status<>'Open') OR (f.status='CLOSED' AND c.status='Open'))";
                    command.Parameters.AddWithValue("@provider", Provider);
                    summary.ShiftMismatchesDetected = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
            return summary;
        }

        /// <summary>
        /// Mirrors what the provider reported. A closed shift never reopens; a known shift only
        /// advances; an unknown shift is added when new rows may be written.
        /// </summary>
        public void UpsertShift(CheckBoxConnectionStatus status, long? localCashShiftId)
        {
            if (status == null || string.IsNullOrWhiteSpace(status.ShiftId)) return;
            // The provider status is trimmed and upper-cased; an empty status keeps the stored one
            // on update and is saved as UNKNOWN on insert.
            string state = (status.ShiftStatus ?? string.Empty).Trim().ToUpperInvariant();
            var existing = GetShiftByProviderId(status.ShiftId);
            if (existing != null)
            {
                // A closed mirror accepts only CLOSED; any other status, empty included, throws
                // before anything is written.
                if (existing.IsClosed && state != "CLOSED")
                    throw new InvalidOperationException("Закриту фіскальну зміну " + status.ShiftId + " не можна відкрити знову.");
                using (var connection = Database.OpenCheckboxFiscalCompletionConnection())
                using (var command = connection.CreateCommand())
                {
                    // The fiscal number is kept when the provider sends none, and closed_at is set
                    // only the first time the shift is seen closed.
                    command.CommandText = @"UPDATE fiscal_shifts SET status=@status,cash_register_fiscal_number=COALESCE(@number,cash_register_fiscal_number),
closed_at=CASE WHEN @status='CLOSED' THEN COALESCE(closed_at,@now) ELSE closed_at END,updated_at=@now WHERE id=@id";
                    command.Parameters.AddWithValue("@status", state.Length == 0 ? existing.Status : state);
                    command.Parameters.AddWithValue("@number", (object)status.CashRegisterFiscalNumber ?? DBNull.Value);
                    command.Parameters.AddWithValue("@now", Now());
                    command.Parameters.AddWithValue("@id", existing.Id);
                    command.ExecuteNonQuery();
                }
                // A local shift is linked only when the mirror has none, so an existing link is
                // not moved.
                if (localCashShiftId.HasValue && !existing.LocalCashShiftId.HasValue)
                    Link(existing.Id, localCashShiftId.Value);
                return;
            }
            // New mirrors go through the business connection. When business writes are not
            // allowed, the insert's SqliteException is swallowed and the shift stays unmirrored;
            // other errors still propagate.
            try
            {
                using (var connection = Database.OpenConnection())
                    InsertShift(connection, status, state, localCashShiftId);
            }
            catch (SqliteException) when (!DesktopEntitlement.CanBusinessWrite())
            {
                // Without business writes only existing mirrors are completed.
            }
        }

        /// <summary>
        /// Binds a provider shift seen open on the register to an open local cash shift that lost
        /// its mirror, so the local close can close it remotely. The mirror is stored before any
        /// remote call; ownership never moves between local shifts.
        /// </summary>
        public FiscalShiftLinkRecord RecoverLegacyShiftForClose(CheckBoxConnectionStatus observed, long localCashShiftId)
        {
            // A missing provider shift id is refused before any connection is opened.
            if (observed == null || string.IsNullOrWhiteSpace(observed.ShiftId)) throw new InvalidOperationException("Checkbox не повідомив ідентифікатор зміни.");
            using (var connection = Database.OpenCheckboxLegacyShiftRecoveryConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT status FROM cash_shifts WHERE id=@id";
                    command.Parameters.AddWithValue("@id", localCashShiftId);
                    object localStatus = command.ExecuteScalar();
                    if (localStatus == null || localStatus == DBNull.Value) throw new InvalidOperationException("Локальну касову зміну #" + localCashShiftId + " не знайдено.");
                    // The local shift must exist and be Open, compared without regard to letter
                    // case.
                    if (!string.Equals(Convert.ToString(localStatus, CultureInfo.InvariantCulture), "Open", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Локальна касова зміна #" + localCashShiftId + " уже закрита.");
                }
                var owned = GetShiftForLocalCashShift(localCashShiftId);
                // A local shift that already owns a different provider shift is refused; provider
                // ids are compared ignoring case.
                if (owned != null && !string.Equals(owned.ProviderShiftId, observed.ShiftId, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Локальна зміна вже пов’язана з іншою фіскальною зміною.");
                var mirror = GetShiftByProviderId(observed.ShiftId);
                if (mirror != null)
                {
                    if (mirror.IsClosed) throw new InvalidOperationException("Фіскальна зміна " + observed.ShiftId + " уже закрита.");
                    // A mirror owned by another local shift is refused, and one already owned by
                    // this shift is returned unchanged.
                    if (mirror.LocalCashShiftId.HasValue && mirror.LocalCashShiftId.Value != localCashShiftId)
                        throw new InvalidOperationException("Фіскальна зміна " + observed.ShiftId + " належить іншій локальній зміні.");
                    if (!mirror.LocalCashShiftId.HasValue)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            // The IS NULL guard keeps a link made since the read from being
                            // replaced.
                            command.CommandText = "UPDATE fiscal_shifts SET local_cash_shift_id=@local,updated_at=@now WHERE id=@id AND local_cash_shift_id IS NULL";
                            command.Parameters.AddWithValue("@local", localCashShiftId);
                            command.Parameters.AddWithValue("@now", Now());
                            command.Parameters.AddWithValue("@id", mirror.Id);
                            command.ExecuteNonQuery();
                        }
                    }
                    return GetShiftByProviderId(observed.ShiftId);
                }
                // Only an open provider shift may be added here, and it is stored as OPENED
                // whatever status text was reported.
                if (!observed.HasOpenShift) throw new InvalidOperationException("Невідому закриту фіскальну зміну не відновлено.");
                InsertShift(connection, observed, "OPENED", localCashShiftId);
                return GetShiftByProviderId(observed.ShiftId);
            }
        }

        public FiscalShiftLinkRecord GetShiftByProviderId(string providerShiftId)
        {
            return ReadShift("provider_shift_id=@value", providerShiftId);
        }

        public FiscalShiftLinkRecord GetShiftForLocalCashShift(long localCashShiftId)
        {
            return ReadShift("local_cash_shift_id=@value", localCashShiftId);
        }

        public void Audit(long? userId, string action, CheckBoxConnectionStatus status, string details)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@user,@action,'FiscalShift',NULL,@details,@now)";
                command.Parameters.AddWithValue("@user", (object)userId ?? DBNull.Value);
                command.Parameters.AddWithValue("@action", action);
                // The shift id and its status are appended to the details only when a shift id was
                // reported.
                command.Parameters.AddWithValue("@details", (details ?? string.Empty)
                    + (status == null || string.IsNullOrWhiteSpace(status.ShiftId) ? string.Empty : "; shift=" + status.ShiftId + " " + status.ShiftStatus));
                command.Parameters.AddWithValue("@now", Now());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// After the trial or licence ended, only the request already stored for this id may be
        /// completed; a new id or any other request is refused.
        /// </summary>
        public static void DemandExistingRequestIfExpired(string requestId, object payload)
        {
            // While business writes are allowed, any request passes.
            if (DesktopEntitlement.CanBusinessWrite()) return;
            string stored = null;
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT request_json FROM fiscal_receipts WHERE provider=@provider AND request_id=@id";
                command.Parameters.AddWithValue("@provider", Provider);
                command.Parameters.AddWithValue("@id", requestId ?? string.Empty);
                object value = command.ExecuteScalar();
                if (value != null && value != DBNull.Value) stored = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            // The payload is serialized with JavaScriptSerializer and must equal the stored text
            // exactly; an unknown request id, or a row with no stored request, is refused too.
            if (stored == null || stored != new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(payload))
                throw new InvalidOperationException("Пробний період завершено: нові фіскальні запити заблоковано, дозволено лише завершити вже збережені.");
        }

        private static void InsertShift(SqliteConnection connection, CheckBoxConnectionStatus status, string state, long? localCashShiftId)
        {
            using (var command = connection.CreateCommand())
            {
                // closed_at is filled only when the row is inserted as CLOSED, and opened_at is
                // the insert time, not a time the provider reported.
                command.CommandText = @"INSERT INTO fiscal_shifts(provider,provider_shift_id,local_cash_shift_id,status,cash_register_fiscal_number,opened_at,closed_at,created_at,updated_at)
VALUES(@provider,@shift,@local,@status,@number,@now,CASE WHEN @status='CLOSED' THEN @now END,@now,@now)";
                command.Parameters.AddWithValue("@provider", Provider);
                command.Parameters.AddWithValue("@shift", status.ShiftId.Trim());
                command.Parameters.AddWithValue("@local", (object)localCashShiftId ?? DBNull.Value);
                command.Parameters.AddWithValue("@status", state.Length == 0 ? "UNKNOWN" : state);
                command.Parameters.AddWithValue("@number", (object)status.CashRegisterFiscalNumber ?? DBNull.Value);
                command.Parameters.AddWithValue("@now", Now());
                command.ExecuteNonQuery();
            }
        }

        private static void Link(long shiftId, long localCashShiftId)
        {
            using (var connection = Database.OpenCheckboxLegacyShiftRecoveryConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE fiscal_shifts SET local_cash_shift_id=@local,updated_at=@now WHERE id=@id AND local_cash_shift_id IS NULL";
                command.Parameters.AddWithValue("@local", localCashShiftId);
                command.Parameters.AddWithValue("@now", Now());
                command.Parameters.AddWithValue("@id", shiftId);
                command.ExecuteNonQuery();
            }
        }

        private static void Complete(string sql, long id, string name, string value)
        {
            using (var connection = Database.OpenCheckboxFiscalCompletionConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                command.Parameters.AddWithValue("@now", Now());
                if (name != null) command.Parameters.AddWithValue(name, (object)value ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        private static FiscalReceiptRecord ReadOne(string where, long id)
        {
            var rows = Read(where, id);
            return rows.Count == 0 ? null : rows[0];
        }

        private static List<FiscalReceiptRecord> Read(string where, long id)
        {
            var result = new List<FiscalReceiptRecord>();
            // @provider and @id are bound for every query, so any where clause may use either.
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT " + Columns + From + "WHERE " + where;
                command.Parameters.AddWithValue("@provider", Provider);
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new FiscalReceiptRecord
                        {
                            Id = reader.GetInt64(0),
                            Provider = Text(reader, 1),
                            DocumentType = Text(reader, 2),
                            SaleId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3),
                            ReturnId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                            RequestId = Text(reader, 5),
                            RequestJson = reader.IsDBNull(6) ? null : reader.GetString(6),
                            Status = Text(reader, 7),
                            ProviderReceiptId = Text(reader, 8),
                            FiscalCode = Text(reader, 9),
                            AttemptCount = reader.GetInt32(10),
                            LastError = Text(reader, 11),
                            CreatedAt = Date(reader, 12),
                            UpdatedAt = Date(reader, 13),
                            LocalNumber = Text(reader, 14)
                        });
                    }
                }
            }
            return result;
        }

        private static FiscalShiftLinkRecord ReadShift(string where, object value)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id,provider,provider_shift_id,local_cash_shift_id,status,cash_register_fiscal_number,created_at,updated_at FROM fiscal_shifts WHERE provider=@provider AND "
                    + where + " ORDER BY id DESC LIMIT 1";
                command.Parameters.AddWithValue("@provider", Provider);
                command.Parameters.AddWithValue("@value", value);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    return new FiscalShiftLinkRecord
                    {
                        Id = reader.GetInt64(0),
                        Provider = Text(reader, 1),
                        ProviderShiftId = Text(reader, 2),
                        LocalCashShiftId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3),
                        Status = Text(reader, 4),
                        CashRegisterFiscalNumber = Text(reader, 5),
                        CreatedAt = Date(reader, 6),
                        UpdatedAt = Date(reader, 7)
                    };
                }
            }
        }

        private static string Text(SqliteDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? null : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        private static DateTime Date(SqliteDataReader reader, int index)
        {
            DateTime value;
            // A null or unparseable timestamp becomes DateTime.MinValue; round-trip parsing keeps
            // a trailing Z as UTC.
            return !reader.IsDBNull(index) && DateTime.TryParse(reader.GetString(index), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value)
                ? value : DateTime.MinValue;
        }

        private static string Now(TimeSpan? offset = null)
        {
            // Fixed-width round-trip UTC text ending in Z, so SQL can compare these times as text;
            // the optional offset gives a time in the future.
            return DateTime.UtcNow.Add(offset ?? TimeSpan.Zero).ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
