/*
 * Keeps one accounting period row per organization, year and month, and moves it through the
 * statuses Open, Closing and Closed and back to Open. Each public write validates the identity,
 * opens its own connection and a transaction from
 * SqliteAccountingConnectionFactory.BeginImmediate, and does its reads and writes inside that
 * transaction. It commits only as the last step, so an exception anywhere leaves the transaction
 * uncommitted. Status changes are compare-and-set updates that must hit exactly one row, which
 * makes the expected order EnsureOpenPeriod, BeginClosing, MarkClosed and then optionally Reopen.
 * Closing and reopening also write an audit log row in the same transaction.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccountingPeriodRepository : IAccountingPeriodRepository
    {
        private readonly IAccountingConnectionFactory _connections;

        public SqliteAccountingPeriodRepository(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        /// <summary>
        /// Only the Year and Month of the date are used, so the day, the time and the DateTimeKind
        /// make no difference. This path skips DemandIdentity, so an unknown or out-of-range period
        /// simply returns null.
        /// </summary>
        public string GetPeriodState(long organizationId, DateTime accountingDateLocal)
        {
            return GetPeriodState(organizationId, accountingDateLocal.Year, accountingDateLocal.Month);
        }

        /// <summary>
        /// Creates the period as Open when no row exists. If a row exists, its status is handed to
        /// AccountingPeriodPolicy.DemandOpen. The read and the insert share one transaction so the
        /// existence check and the insert commit together.
        /// </summary>
        public void EnsureOpenPeriod(long organizationId, int year, int month)
        {
            DemandIdentity(organizationId, year, month);
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                string state = GetPeriodState(connection, tx, organizationId, year, month);
                if (state == null)
                {
                    using (SqliteCommand insert = connection.CreateCommand())
                    {
                        insert.Transaction = tx;
                        insert.CommandText = @"INSERT INTO accounting_periods(
organization_id,year,month,status)
VALUES(@organization,@year,@month,'Open');";
                        insert.Parameters.AddWithValue("@organization", organizationId);
                        insert.Parameters.AddWithValue("@year", year);
                        insert.Parameters.AddWithValue("@month", month);
                        insert.ExecuteNonQuery();
                    }
                }
                else
                {
                    AccountingPeriodPolicy.DemandOpen(state);
                }

                // This point is reached from both branches. It is skipped when the policy check
                // throws, which leaves the transaction uncommitted.
                tx.Commit();
            }
        }

        /// <summary>
        /// Allowed only from Open. A missing row or any other status makes UpdateState throw.
        /// </summary>
        public void BeginClosing(long organizationId, int year, int month)
        {
            DemandIdentity(organizationId, year, month);
            UpdateState(organizationId, year, month, "Open", "Closing");
        }

        public void MarkClosed(
            long organizationId,
            int year,
            int month,
            long? userId,
            DateTime utcNow)
        {
            // Moves Closing to Closed and records when and by whom. A null userId is stored as DB
            // NULL.
            DemandIdentity(organizationId, year, month);
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"UPDATE accounting_periods
SET status='Closed',
    closed_at_utc=@now,
    closed_by_user_id=@user
WHERE organization_id=@organization
  AND year=@year
  AND month=@month
  AND status='Closing';";
                    // The time is stored as round-trip "o" text in UTC, which is the format the
                    // register's Utc helper parses back.
                    command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    command.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@organization", organizationId);
                    command.Parameters.AddWithValue("@year", year);
                    command.Parameters.AddWithValue("@month", month);
                    // Zero rows means the period is missing or not in Closing. The exception is
                    // thrown before the audit insert and the commit, so nothing is written.
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException(
                            "Accounting period Closing -> Closed compare-and-set failed.");
                    }
                }

                InsertAudit(
                    connection,
                    tx,
                    organizationId,
                    userId,
                    "PERIOD_CLOSED",
                    year,
                    month,
                    "Accounting period closed.",
                    utcNow);
                tx.Commit();
            }
        }

        public void Reopen(
            long organizationId,
            int year,
            int month,
            long? userId,
            string reason,
            DateTime utcNow)
        {
            DemandIdentity(organizationId, year, month);
            // The reason is validated before any connection is opened. The trimmed reason is then
            // used for the update, the evidence capture and the audit row.
            AccountingPeriodPolicy.DemandReopenReason(reason);

            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // Periods must be reopened newest first. For example, reopening month 3 fails
                // while month 5 of the same year, or any month of a later year, is still Closed.
                using (SqliteCommand policy = connection.CreateCommand())
                {
                    policy.Transaction = tx;
                    policy.CommandText = @"SELECT COUNT(*)
FROM accounting_periods
WHERE organization_id=@organization
  AND (year>@year OR (year=@year AND month>@month))
  AND status='Closed';";
                    policy.Parameters.AddWithValue("@organization", organizationId);
                    policy.Parameters.AddWithValue("@year", year);
                    policy.Parameters.AddWithValue("@month", month);
                    long later = Convert.ToInt64(policy.ExecuteScalar());
                    if (later != 0)
                        throw new InvalidOperationException(
                            "Cannot reopen this period while a later period remains Closed. Reopen later periods first.");
                }

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Only closed_at_utc and closed_by_user_id stay untouched, so a reopened row
                    // still shows its last close next to the reopen details.
                    command.CommandText = @"UPDATE accounting_periods
SET status='Open',
    reopened_at_utc=@now,
    reopened_by_user_id=@user,
    reopen_reason=@reason
WHERE organization_id=@organization
  AND year=@year
  AND month=@month
  AND status='Closed';";
                    command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    command.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@reason", reason.Trim());
                    command.Parameters.AddWithValue("@organization", organizationId);
                    command.Parameters.AddWithValue("@year", year);
                    command.Parameters.AddWithValue("@month", month);
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException(
                            "Accounting period Closed -> Open compare-and-set failed.");
                    }
                }

                // Evidence is captured after the status change but inside the same transaction, so
                // if it throws, the reopen is not committed.
                SqliteMonthEndReopenEvidenceService.CaptureWithin(
                    connection, tx, organizationId, year, month, reason.Trim(), userId, utcNow);
                InsertAudit(
                    connection,
                    tx,
                    organizationId,
                    userId,
                    "PERIOD_REOPENED",
                    year,
                    month,
                    reason.Trim(),
                    utcNow);
                tx.Commit();
            }
        }

        /// <summary>
        /// Shared compare-and-set helper: the row changes only if its current status equals before.
        /// For example, Open to Closing produces the message "Accounting period Open -&gt; Closing
        /// compare-and-set failed." when no row matches.
        /// </summary>
        private void UpdateState(
            long organizationId,
            int year,
            int month,
            string before,
            string after)
        {
            using (SqliteConnection connection = _connections.Open())
            using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"UPDATE accounting_periods
SET status=@after
WHERE organization_id=@organization
  AND year=@year
  AND month=@month
  AND status=@before;";
                command.Parameters.AddWithValue("@after", after);
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@year", year);
                command.Parameters.AddWithValue("@month", month);
                command.Parameters.AddWithValue("@before", before);
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException(
                        "Accounting period " + before + " -> " + after + " compare-and-set failed.");
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Standalone read on its own connection, with no transaction.
        /// </summary>
        private string GetPeriodState(long organizationId, int year, int month)
        {
            using (SqliteConnection connection = _connections.Open())
            {
                return GetPeriodState(connection, null, organizationId, year, month);
            }
        }

        /// <summary>
        /// tx is null for standalone reads and the caller's transaction for in-transaction checks.
        /// A missing row or a NULL status gives null, and LIMIT 1 takes the first row if several
        /// match.
        /// </summary>
        private static string GetPeriodState(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            int year,
            int month)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT status
FROM accounting_periods
WHERE organization_id=@organization
  AND year=@year
  AND month=@month
LIMIT 1;";
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@year", year);
                command.Parameters.AddWithValue("@month", month);
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? null : Convert.ToString(value);
            }
        }

        /// <summary>
        /// Writes one audit row in the caller's transaction. The entity id is the zero-padded
        /// period key, so year 2100 month 7 becomes "2100-07". The time uses the same UTC "o"
        /// format as the period columns.
        /// </summary>
        private static void InsertAudit(
            SqliteConnection connection,
            SqliteTransaction tx,
            long organizationId,
            long? userId,
            string action,
            int year,
            int month,
            string reason,
            DateTime utcNow)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"INSERT INTO accounting_audit_log(
organization_id,user_id,action_code,entity_type,entity_id,reason,created_at_utc)
VALUES(@organization,@user,@action,'AccountingPeriod',@entity,@reason,@now);";
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@action", action);
                command.Parameters.AddWithValue("@entity", year.ToString("D4") + "-" + month.ToString("D2"));
                command.Parameters.AddWithValue("@reason", reason);
                command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A non-positive organization id throws ArgumentOutOfRangeException. A year outside
        /// 2000–2200 or a month outside 1–12 (both bounds inclusive) throws
        /// InvalidOperationException, so month 0 or 13 is rejected and year 2200 is accepted.
        /// </summary>
        private static void DemandIdentity(long organizationId, int year, int month)
        {
            if (organizationId <= 0)
                throw new ArgumentOutOfRangeException(nameof(organizationId));
            if (year < 2000 || year > 2200 || month < 1 || month > 12)
                throw new InvalidOperationException("Accounting period identity is invalid.");
        }
    }
}
