/*
 * Builds a per-organization register of accounting periods from SQLite, where each row carries the
 * period's status, its close and reopen details, how many close runs were recorded for that month
 * and the state of the latest one. List opens its own connection from the injected factory, runs a
 * single query and maps each result row in order. Stored timestamp text is turned back into UTC
 * values through Utc.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccountingPeriodRegisterService
    {
        private readonly IAccountingConnectionFactory _connections;
        public SqliteAccountingPeriodRegisterService(IAccountingConnectionFactory c)
        {
            _connections = c ?? throw new ArgumentNullException(nameof(c));
        }
        public AccountingPeriodRegister List(long organizationId)
        {
            // Zero and negative ids are rejected before any connection is opened.
            if (organizationId <= 0) throw new ArgumentOutOfRangeException(nameof(organizationId));
            var r = new AccountingPeriodRegister
            {
                OrganizationId = organizationId
            };
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                // One row per period; the LEFT JOIN keeps periods with no closing runs, giving a
                // count of 0 and a null last state. Grouping on every selected period column is
                // what lets COUNT sit alongside them; the last state is taken from the run with the
                // highest id. Newest periods come first.
                command.CommandText =
"SELECT p.id,p.organization_id,p.year,p.month,p.status,p.closed_at_utc,p.reopened_at_utc,p.reopen_reason,COUNT(r.id),(SELECT r2.state FROM period_close_runs r2 WHERE r2.organization_id=p.organization_id AND r2.year=p.year AND r2.month=p.month ORDER BY r2.id DESC LIMIT 1) FROM accounting_periods p LEFT JOIN period_close_runs r ON r.organization_id=p.organization_id AND r.year=p.year AND r.month=p.month WHERE p.organization_id=@org GROUP BY p.id,p.organization_id,p.year,p.month,p.status,p.closed_at_utc,p.reopened_at_utc,p.reopen_reason ORDER BY p.year DESC,p.month DESC;";
                command.Parameters.AddWithValue("@org", organizationId);
                // Columns are read by ordinal, so these indexes must follow the SELECT order: 8 is
                // the COUNT and 9 is the latest-run subquery. A period with no runs maps to
                // CloseRunCount 0 and LastCloseRunState null.
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        r.Periods.Add(new AccountingPeriodRegisterRow
                        {
                            Id = reader.GetInt64(0),
                            OrganizationId = reader.GetInt64(1),
                            Year = reader.GetInt32(2),
                            Month = reader.GetInt32(3),
                            Status = reader.GetString(4),
                            ClosedAtUtc = reader.IsDBNull(5) ? (DateTime?)null : Utc(reader.GetString(5)),
                            ReopenedAtUtc = reader.IsDBNull(6) ? (DateTime?)null : Utc(reader.GetString(6)),
                            ReopenReason = reader.IsDBNull(7) ? null : reader.GetString(7),
                            CloseRunCount = reader.GetInt32(8),
                            LastCloseRunState = reader.IsDBNull(9) ? null : reader.GetString(9)
                        });
            }
            return r;
        }
        /// <summary>
        /// RoundtripKind keeps the kind carried by the text, so a value ending in Z or an offset
        /// converts to the correct UTC instant. Text without an offset parses as Unspecified, and
        /// ToUniversalTime treats that as local time. A null provider means the current culture,
        /// and unparseable text throws FormatException.
        /// </summary>
        private static DateTime Utc(string v)
        {
            return DateTime.Parse(
                v,
                null,
                DateTimeStyles.RoundtripKind).ToUniversalTime();
        }
    }
}
