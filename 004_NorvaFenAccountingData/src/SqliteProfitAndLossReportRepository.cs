/*
 * Builds a Profit and Loss report for one organization over an inclusive local date range. It sums
 * the debits and credits of Posted and Reversed journal lines on Revenue and Expense accounts,
 * giving one row per account. Revenue rows are credit minus debit and expense rows are debit minus
 * credit, and all arithmetic is checked so that overflow throws. The net figure comes from
 * ProfitAndLossPolicy.ComputeNet over the two totals.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>Read-only deterministic Profit &amp; Loss report from posted native journals.</summary>
    public sealed class SqliteProfitAndLossReportRepository
    {
        private readonly IAccountingConnectionFactory _connections;

        public SqliteProfitAndLossReportRepository(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        public ProfitAndLossReport Build(long organizationId, DateTime fromLocal, DateTime toLocal)
        {
            if (organizationId <= 0) throw new ArgumentOutOfRangeException(nameof(organizationId));
            // Dropping the kinds makes both bounds compare as wall-clock values. A reversed range
            // throws before any query runs.
            var from = DateTime.SpecifyKind(fromLocal, DateTimeKind.Unspecified);
            var to = DateTime.SpecifyKind(toLocal, DateTimeKind.Unspecified);
            if (to < from) throw new InvalidOperationException("Profit & Loss date range is invalid.");
            var report = new ProfitAndLossReport { OrganizationId = organizationId, FromLocal = from, ToLocal = to };

            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                // Sorting by the account type text puts Expense accounts before Revenue ones, then
                // by code and id, so the row order is the same on every run.
                command.CommandText =
@"SELECT
a.id,a.code,a.name,a.account_type,
SUM(l.debit_minor),
SUM(l.credit_minor)
FROM journal_entries e
JOIN journal_entry_lines l ON l.journal_entry_id=e.id
JOIN accounts a ON a.id=l.account_id
WHERE e.organization_id=@organization
  AND e.state IN ('Posted','Reversed')
  AND e.entry_date_local>=@from
  AND e.entry_date_local<=@to
  AND a.account_type IN ('Revenue','Expense')
GROUP BY a.id,a.code,a.name,a.account_type
ORDER BY a.account_type,a.code,a.id;";
                command.Parameters.AddWithValue("@organization", organizationId);
                // Both bounds are bound as invariant-culture text with millisecond precision, so
                // the range filter works against the text form stored in entry_date_local.
                command.Parameters.AddWithValue("@from", NormalizeLocal(from));
                command.Parameters.AddWithValue("@to", NormalizeEnd(to));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var debit = reader.GetInt64(4);
                        var credit = reader.GetInt64(5);
                        var type = reader.GetString(3);
                        long amount;
                        // Example: a revenue account with 1000 debit and 25000 credit minor units
                        // gives 24000, and an expense account with the same sums gives -24000.
                        if (type == "Revenue") amount = checked(credit - debit);
                        else if (type == "Expense") amount = checked(debit - credit);
                        else throw new InvalidOperationException("Unexpected P&L account type.");
                        var row = new ProfitAndLossRow
                        {
                            AccountId = reader.GetInt64(0),
                            AccountCode = reader.GetString(1),
                            AccountName = reader.GetString(2),
                            AccountType = type,
                            AmountMinor = amount
                        };
                        report.Rows.Add(row);
                        if (type == "Revenue") report.RevenueMinor = checked(report.RevenueMinor + amount);
                        else report.ExpenseMinor = checked(report.ExpenseMinor + amount);
                    }
                }
            }

            report.NetResultMinor = ProfitAndLossPolicy.ComputeNet(report.RevenueMinor, report.ExpenseMinor);
            return report;
        }

        private static string NormalizeLocal(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
                .ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string NormalizeEnd(DateTime value)
        {
            var local = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            // A bound at exactly midnight is widened to cover that whole day, becoming
            // 23:59:59.999 of the same day. Any other time of day is used as given.
            if (local.TimeOfDay == TimeSpan.Zero) local = local.Date.AddDays(1).AddMilliseconds(-1);
            return local.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
