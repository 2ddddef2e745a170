using System;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Each method takes an authorizer action code, table, column and trigger name, and returns
    /// true only for the combinations it lists. An empty trigger name means the write comes
    /// directly from a statement, not from a trigger.
    /// </summary>
    internal static class EntitlementCompletionPolicy
    {
        internal static bool Authentication(int action, string table, string column, string trigger)
        {
            // Allows a direct update of users.last_login_at only. The sync_identity_users_au
            // trigger may insert outbox rows and update revision, updated_at and deleted_at of
            // sync_entity_identity. The outbox business-date trigger may set business_date.
            if (action == SQLitePCL.raw.SQLITE_UPDATE && table == "users" && column == "last_login_at" && string.IsNullOrEmpty(trigger)) return true;
            if (trigger == "sync_identity_users_au")
            {
                if (action == SQLitePCL.raw.SQLITE_INSERT && table == "sync_outbox") return true;
                if (action == SQLitePCL.raw.SQLITE_UPDATE && table == "sync_entity_identity")
                    return column == "revision" || column == "updated_at" || column == "deleted_at";
            }
            return trigger == "trg_sync_outbox_business_date" && action == SQLitePCL.raw.SQLITE_UPDATE && table == "sync_outbox" && column == "business_date";
        }

        internal static bool CheckboxLegacyShiftRecovery(int action, string table, string column, string trigger)
        {
            // Writes made by any trigger, or to any table other than fiscal_shifts, are rejected.
            // Direct inserts are allowed, but direct updates only to local_cash_shift_id and
            // updated_at.
            if (table != "fiscal_shifts" || !string.IsNullOrEmpty(trigger)) return false;
            if (action == SQLitePCL.raw.SQLITE_INSERT) return true;
            return action == SQLitePCL.raw.SQLITE_UPDATE
                && (column == "local_cash_shift_id" || column == "updated_at");
        }
        internal static bool CheckboxFiscalReceipt(int action, string table, string column, string trigger)
        {
            // Only direct updates qualify. Receipt updates are limited to the columns listed
            // below, and fiscal_shifts updates to status, the fiscal number, open and close times
            // and updated_at.
            if (action != SQLitePCL.raw.SQLITE_UPDATE || !string.IsNullOrEmpty(trigger)) return false;
            if (table == "fiscal_receipts")
            {
                switch (column)
                {
                    case "status": case "request_json": case "attempt_count": case "response_json": case "fiscalized_at":
                    case "last_error": case "updated_at": case "next_attempt_at": case "provider_shift_id":
                    case "local_cash_shift_id": case "provider_receipt_id": case "fiscal_code": case "fiscal_date": return true;
                }
                return false;
            }
            if (table == "fiscal_shifts" && (column == "status" || column == "cash_register_fiscal_number"
                || column == "opened_at" || column == "closed_at" || column == "updated_at")) return true;
            return false;
        }
        internal static bool MiniFiscalReceipt(int action, string table, string column, string trigger)
        {
            // Allows direct updates of the status, before and after, error and timestamp columns
            // on both receipt tables. It also allows a status update on deferred debt sales, but
            // only from the mini_debt_receipt_state trigger.
            if (action == SQLitePCL.raw.SQLITE_UPDATE && (table == "mini_t400_receipts" || table == "mini_t400_return_receipts")
                && string.IsNullOrEmpty(trigger) && (column == "status" || column == "receipt_before" || column == "receipt_after"
                || column == "last_error" || column == "updated_at")) return true;
            return action == SQLitePCL.raw.SQLITE_UPDATE && table == "mini_t400_deferred_debt_sales"
                && column == "status" && trigger == "mini_debt_receipt_state";
        }
        internal static bool CashShiftClose(int action, string table, string column, string trigger)
        {
            // Same shape as Authentication: direct updates of the cash_shifts closing columns,
            // plus the identity and outbox writes from sync_identity_cash_shifts_au and the
            // business-date trigger.
            if (action == SQLitePCL.raw.SQLITE_UPDATE && table == "cash_shifts" && string.IsNullOrEmpty(trigger)
                && (column == "status" || column == "expected_closing_balance" || column == "actual_closing_balance"
                || column == "difference" || column == "closed_by" || column == "closed_at")) return true;
            if (trigger == "sync_identity_cash_shifts_au")
            {
                if (action == SQLitePCL.raw.SQLITE_INSERT && table == "sync_outbox") return true;
                if (action == SQLitePCL.raw.SQLITE_UPDATE && table == "sync_entity_identity")
                    return column == "revision" || column == "updated_at" || column == "deleted_at";
            }
            return trigger == "trg_sync_outbox_business_date" && action == SQLitePCL.raw.SQLITE_UPDATE && table == "sync_outbox" && column == "business_date";
        }
    }
    internal sealed class EntitlementSqlGuard
    {
        private readonly Func<bool> _canWrite;
        private readonly Func<int, string, string, bool> _operationalWrite;
        private readonly Func<int, string, string, string, bool> _completionWrite;
        /// <summary>
        /// Set by every statement that reaches BusinessWrite, even when it is allowed. Nothing in
        /// this class clears it, so every later commit on this connection rechecks canWrite.
        /// </summary>
        private bool _businessStatementSeen;
        private EntitlementSqlGuard(Func<bool> canWrite, Func<int, string, string, bool> operationalWrite, Func<int, string, string, string, bool> completionWrite)
        { _canWrite = canWrite; _operationalWrite = operationalWrite; _completionWrite = completionWrite; }

        internal static void Attach(SqliteConnection connection, Func<bool> canWrite, Func<int, string, string, bool> operationalWrite = null, Func<int, string, string, string, bool> completionWrite = null)
        {
            if (connection == null || canWrite == null) throw new ArgumentNullException();
            // The connection string must disable pooling. Otherwise Attach throws before
            // installing anything.
            if (new SqliteConnectionStringBuilder(connection.ConnectionString).Pooling) throw new InvalidOperationException("Контроль trial потребує окремого непулінгового з’єднання.");
            EntitlementSqlGuard guard = new EntitlementSqlGuard(canWrite, operationalWrite, completionWrite);
            // Both callbacks are bound to this guard instance through the native handle. A failed
            // authorizer installation throws.
            if (raw.sqlite3_set_authorizer(connection.Handle, guard.Authorize, guard) != raw.SQLITE_OK)
                throw new InvalidOperationException("Не вдалося встановити контроль запису пробного доступу.");
            raw.sqlite3_commit_hook(connection.Handle, guard.Commit, guard);
        }
        /// <summary>
        /// An exception from canWrite counts as no permission.
        /// </summary>
        private bool CanWrite() { try { return _canWrite(); } catch { return false; } }

        private int BusinessWrite() { _businessStatementSeen = true; return CanWrite() ? raw.SQLITE_OK : raw.SQLITE_DENY; }

        private int Authorize(object context, int action, string first, string second, string database, string trigger)
        {
            // Any exception while deciding denies the action.
            try
            {
                bool dataWrite = action == raw.SQLITE_INSERT || action == raw.SQLITE_UPDATE || action == raw.SQLITE_DELETE;
                bool schemaWrite = action == raw.SQLITE_CREATE_TABLE || action == raw.SQLITE_CREATE_INDEX
                    || action == raw.SQLITE_CREATE_VIEW || action == raw.SQLITE_CREATE_TRIGGER
                    || action == raw.SQLITE_CREATE_VTABLE || action == raw.SQLITE_DROP_TABLE
                    || action == raw.SQLITE_DROP_INDEX || action == raw.SQLITE_DROP_VIEW
                    || action == raw.SQLITE_DROP_TRIGGER || action == raw.SQLITE_DROP_VTABLE
                    || action == raw.SQLITE_ALTER_TABLE || action == raw.SQLITE_REINDEX
                    || action == raw.SQLITE_ANALYZE || action == raw.SQLITE_ATTACH
                    || action == raw.SQLITE_DETACH;
                if (dataWrite)
                {
                    // Writes to the temp schema are always allowed and never set the business
                    // flag.
                    if (database == "temp") return raw.SQLITE_OK;
                    // The operational predicate is asked first, without the trigger name, and then
                    // the completion predicate. Only writes that neither accepts become business
                    // writes.
                    if (_operationalWrite != null && _operationalWrite(action, first, second)) return raw.SQLITE_OK;
                    if (_completionWrite != null && _completionWrite(action, first, second, trigger)) return raw.SQLITE_OK;
                    return BusinessWrite();
                }
                if (schemaWrite) return BusinessWrite();
                if (action == raw.SQLITE_PRAGMA && second != null && !IsOperationalPragma(first)) return BusinessWrite();
                return raw.SQLITE_OK;
            }
            catch { return raw.SQLITE_DENY; }
        }

        private int Commit(object context)
        {
            // A nonzero return turns the commit into a rollback. That happens only after a
            // business statement was seen and canWrite now returns false or throws.
            return _businessStatementSeen && !CanWrite() ? raw.SQLITE_ERROR : raw.SQLITE_OK;
        }

        private static bool IsOperationalPragma(string name)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                case "busy_timeout": case "synchronous": case "table_xinfo": case "index_xinfo":
                case "quick_check": case "wal_autocheckpoint": case "wal_checkpoint":
                case "cache_size": case "temp_store": case "table_info": case "table_list":
                case "index_info": case "index_list": case "foreign_key_list":
                case "foreign_key_check": case "integrity_check": return true;
                default: return false;
            }
        }
    }
}
