/*
 * Produces ledger reports from journal entries in the Posted or Reversed state. BuildTrialBalance
 * sums each account's debits and credits before the period and within it, derives opening and
 * closing sides through LedgerReportPolicy.SplitNet, totals them, and validates the report through
 * LedgerReportPolicy.DemandTrialBalanceBalanced before returning it. BuildAccountCard lists one
 * account's lines in a date window. Both send dates to SQL as fixed-width text built by
 * NormalizeLocal and NormalizeLocalEnd, and the account card reads dates back with ParseLocal,
 * which expects that same format.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteLedgerReportRepository
    {
        private readonly IAccountingConnectionFactory _connections;

        public SqliteLedgerReportRepository(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        public TrialBalanceReport BuildTrialBalance(long organizationId, DateTime fromLocal, DateTime toLocal)
        {
            if (organizationId <= 0) throw new ArgumentOutOfRangeException(nameof(organizationId));

            // Both bounds are made Unspecified so that the comparison and the later text
            // formatting ignore any Local or Utc kind on the inputs.
            var from = DateTime.SpecifyKind(fromLocal, DateTimeKind.Unspecified);
            var to = DateTime.SpecifyKind(toLocal, DateTimeKind.Unspecified);
            // An equal from and to is allowed and covers a single instant or, at midnight, a whole
            // day.
            if (to < from) throw new InvalidOperationException("Trial balance date range is invalid.");

            var result = new TrialBalanceReport
            {
                OrganizationId = organizationId,
                FromLocal = from,
                ToLocal = to
            };

            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                // The effective CTE limits lines to this organization's Posted and Reversed
                // entries. Every account is LEFT JOINed, so accounts with no lines still get a
                // row, and COALESCE turns their sums to 0. Opening sums take dates before @from,
                // and period sums take @from through @to inclusive, compared as text. Rows whose
                // four sums are all zero are dropped, and the rest are ordered by account code,
                // then id.
                command.CommandText = @"WITH effective AS (
    SELECT
        l.account_id,
        e.entry_date_local,
        l.debit_minor,
        l.credit_minor
    FROM journal_entries e
    JOIN journal_entry_lines l ON l.journal_entry_id=e.id
    WHERE e.organization_id=@organization
      AND e.state IN ('Posted','Reversed')
),
agg AS (
    SELECT
        a.id account_id,
        a.code account_code,
        a.name account_name,
        COALESCE(SUM(CASE WHEN x.entry_date_local < @from THEN x.debit_minor ELSE 0 END),0) opening_debit,
        COALESCE(SUM(CASE WHEN x.entry_date_local < @from THEN x.credit_minor ELSE 0 END),0) opening_credit,
        COALESCE(SUM(CASE WHEN x.entry_date_local >= @from AND x.entry_date_local <= @to THEN x.debit_minor ELSE 0 END),0) period_debit,
        COALESCE(SUM(CASE WHEN x.entry_date_local >= @from AND x.entry_date_local <= @to THEN x.credit_minor ELSE 0 END),0) period_credit
    FROM accounts a
    LEFT JOIN effective x ON x.account_id=a.id
    GROUP BY a.id,a.code,a.name
)
SELECT account_id,account_code,account_name,
       opening_debit,opening_credit,period_debit,period_credit
FROM agg
WHERE opening_debit<>0 OR opening_credit<>0 OR period_debit<>0 OR period_credit<>0
ORDER BY account_code,account_id;";
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@from", NormalizeLocal(from));
                // NormalizeLocalEnd stretches a midnight upper bound to the last millisecond of
                // that day, so entries timestamped later that day are still counted.
                command.Parameters.AddWithValue("@to", NormalizeLocalEnd(to));

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns 3 to 6 hold gross sums, not net balances.
                        long openingDebit = reader.GetInt64(3);
                        long openingCredit = reader.GetInt64(4);
                        long debitTurnover = reader.GetInt64(5);
                        long creditTurnover = reader.GetInt64(6);

                        // The opening pair comes from the gross opening sums. The closing pair
                        // comes from opening plus period turnover, and checked makes an overflow
                        // throw instead of wrapping. Turnover itself is reported gross.
                        LedgerReportPolicy.SplitNet(openingDebit, openingCredit, out long oD, out long oC);
                        LedgerReportPolicy.SplitNet(checked(openingDebit + debitTurnover),
                                                    checked(openingCredit + creditTurnover),
                                                    out long cD,
                                                    out long cC);

                        var row = new TrialBalanceRow
                        {
                            AccountId = reader.GetInt64(0),
                            AccountCode = reader.GetString(1),
                            AccountName = reader.GetString(2),
                            OpeningDebitMinor = oD,
                            OpeningCreditMinor = oC,
                            DebitTurnoverMinor = debitTurnover,
                            CreditTurnoverMinor = creditTurnover,
                            ClosingDebitMinor = cD,
                            ClosingCreditMinor = cC
                        };

                        result.Rows.Add(row);
                        // Totals accumulate the derived per-row values. Any overflow throws
                        // OverflowException and no report is returned.
                        result.TotalOpeningDebitMinor = checked(result.TotalOpeningDebitMinor + oD);
                        result.TotalOpeningCreditMinor = checked(result.TotalOpeningCreditMinor + oC);
                        result.TotalDebitTurnoverMinor = checked(result.TotalDebitTurnoverMinor + debitTurnover);
                        result.TotalCreditTurnoverMinor = checked(result.TotalCreditTurnoverMinor + creditTurnover);
                        result.TotalClosingDebitMinor = checked(result.TotalClosingDebitMinor + cD);
                        result.TotalClosingCreditMinor = checked(result.TotalClosingCreditMinor + cC);
                    }
                }
            }

            // The report is returned only after this validation call on the completed totals.
            LedgerReportPolicy.DemandTrialBalanceBalanced(result);
            return result;
        }

        public List<AccountCardRow> BuildAccountCard(long organizationId, long accountId, DateTime fromLocal, DateTime toLocal)
        {
            // There is no range-order check here. A reversed range simply matches no rows and
            // yields an empty list.
            if (organizationId <= 0 || accountId <= 0) throw new InvalidOperationException("Account card identity is invalid.");
            var rows = new List<AccountCardRow>();

            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                // The inner join to accounting_documents leaves out entries that have no document
                // row. Ordering by date, entry id and line_no keeps the lines of one entry
                // together in line order.
                command.CommandText = @"SELECT
e.entry_date_local,e.id,e.state,d.id,d.document_type,d.document_number,
l.debit_minor,l.credit_minor,l.memo
FROM journal_entries e
JOIN journal_entry_lines l ON l.journal_entry_id=e.id
JOIN accounting_documents d ON d.id=e.accounting_document_id
WHERE e.organization_id=@organization
  AND l.account_id=@account
  AND e.state IN ('Posted','Reversed')
  AND e.entry_date_local>=@from
  AND e.entry_date_local<=@to
ORDER BY e.entry_date_local,e.id,l.line_no;";
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@account", accountId);
                command.Parameters.AddWithValue("@from", NormalizeLocal(DateTime.SpecifyKind(fromLocal, DateTimeKind.Unspecified)));
                command.Parameters.AddWithValue("@to", NormalizeLocalEnd(DateTime.SpecifyKind(toLocal, DateTimeKind.Unspecified)));

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new AccountCardRow
                        {
                            EntryDateLocal = ParseLocal(reader.GetString(0)),
                            JournalEntryId = reader.GetInt64(1),
                            JournalState = reader.GetString(2),
                            AccountingDocumentId = reader.GetInt64(3),
                            DocumentType = reader.GetString(4),
                            DocumentNumber = reader.GetString(5),
                            DebitMinor = reader.GetInt64(6),
                            CreditMinor = reader.GetInt64(7),
                            Memo = reader.IsDBNull(8) ? null : reader.GetString(8)
                        });
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// The fixed-width invariant format with milliseconds makes text comparison in SQL match
        /// chronological order.
        /// </summary>
        private static string NormalizeLocal(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A bound at exactly midnight on day D becomes D 23:59:59.999, so the whole day is
        /// included. Any other time of day is kept as given.
        /// </summary>
        private static string NormalizeLocalEnd(DateTime value)
        {
            var local = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            if (local.TimeOfDay == TimeSpan.Zero)
                local = local.Date.AddDays(1).AddMilliseconds(-1);
            return local.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Stored text must match the exact millisecond format. Anything else throws
        /// FormatException.
        /// </summary>
        private static DateTime ParseLocal(string value)
        {
            return DateTime.SpecifyKind(
                DateTime.ParseExact(value, "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
                DateTimeKind.Unspecified);
        }
    }
}
