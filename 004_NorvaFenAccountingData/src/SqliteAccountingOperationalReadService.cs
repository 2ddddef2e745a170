/*
 * Builds read-only views over one organization's accounting data: a dashboard snapshot and a
 * filtered document register. BuildDashboard reads the organization name and four role-based
 * account balances on one connection. It then gets month-to-date profit and loss, period readiness
 * and open review items from helper services built on the same connection factory, and turns
 * positive counts into attention messages. ListDocuments clamps the row limit, converts the date
 * range to the stored text form and maps each joined row to a register row. Local dates are
 * handled as unspecified-kind fixed-width text, and timestamps as round-trip UTC text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using NorvaFen.Accounting.Core;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccountingOperationalReadService
    {
        private readonly IAccountingConnectionFactory _connections;
        private readonly SqliteAccountRoleResolver _roles;
        private readonly SqliteProfitAndLossReportRepository _profitLoss;
        private readonly SqliteAccountingReadinessService _readiness;
        private readonly SqliteAccountingReviewCenterService _review;

        /// <summary>
        /// The null check runs before the helpers are built, so a null factory throws
        /// ArgumentNullException here. Every helper then shares the same factory.
        /// </summary>
        public SqliteAccountingOperationalReadService(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
            _roles = new SqliteAccountRoleResolver(connections);
            _profitLoss = new SqliteProfitAndLossReportRepository(connections);
            _readiness = new SqliteAccountingReadinessService(connections);
            _review = new SqliteAccountingReviewCenterService(connections);
        }

        public AccountingOperationalDashboard BuildDashboard(
            long organizationId,
            DateTime asOfLocal,
            long? integrationConnectionId = null,
            string sourceOrganizationKey = null)
        {
            if (organizationId <= 0) throw new ArgumentOutOfRangeException(nameof(organizationId));

            // Dropping the Kind keeps the clock value unchanged; every date comparison below works
            // on that local wall-clock time.
            var asOf = DateTime.SpecifyKind(asOfLocal, DateTimeKind.Unspecified);
            var value = new AccountingOperationalDashboard
            {
                OrganizationId = organizationId,
                AsOfLocal = asOf
            };

            using (var connection = _connections.Open())
            {
                value.OrganizationName = LoadOrganizationName(connection, organizationId);

                var retail = ResolveRoleBalance(connection, organizationId, "RetailCash", asOf);
                // Cash and bank are reported as debit net minus credit net, so a credit-heavy
                // account shows negative. checked makes an overflow throw instead of wrapping.
                value.CashBalanceMinor = checked(retail.DebitNetMinor - retail.CreditNetMinor);
                var bank = ResolveRoleBalance(connection, organizationId, "BankCurrent", asOf);
                value.BankBalanceMinor = checked(bank.DebitNetMinor - bank.CreditNetMinor);

                var receivable = ResolveRoleBalance(
                    connection,
                    organizationId,
                    "CustomerReceivable",
                    asOf);
                // Receivable and payable use the two sides separately. On the receivable account
                // the debit net is money owed by customers and the credit net is advances
                // received; the payable account maps them the other way.
                value.CustomerReceivableMinor = receivable.DebitNetMinor;
                value.CustomerAdvanceMinor = receivable.CreditNetMinor;

                var payable = ResolveRoleBalance(
                    connection,
                    organizationId,
                    "SupplierPayable",
                    asOf);
                value.SupplierPayableMinor = payable.CreditNetMinor;
                value.SupplierAdvanceMinor = payable.DebitNetMinor;
            }

            // The month runs from midnight on day 1 of asOf's month through asOf itself; the
            // profit and loss helper builds its report on its own connection.
            var monthStart = new DateTime(asOf.Year, asOf.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
            var monthReport = _profitLoss.Build(organizationId, monthStart, asOf);
            value.MonthRevenueMinor = monthReport.RevenueMinor;
            value.MonthExpenseMinor = monthReport.ExpenseMinor;
            value.MonthNetResultMinor = monthReport.NetResultMinor;

            var readiness = _readiness.Assess(new AccountingReadinessRequest
            {
                OrganizationId = organizationId,
                AccountingDateLocal = asOf,
                IntegrationConnectionId = integrationConnectionId,
                SourceOrganizationKey = sourceOrganizationKey
            });
            value.DraftDocuments = readiness.DraftDocumentCountInPeriod;
            value.UnresolvedBankLines = readiness.UnresolvedBankLineCount;
            value.UnresolvedIntegrationEvents = readiness.UnresolvedIntegrationCount;
            value.CanAttemptPeriodClose = readiness.CanAttemptPeriodClose;
            // A missing PERIOD_OPEN item counts as not open, which adds the period message below.
            value.PeriodOpen = HasPassedItem(readiness, "PERIOD_OPEN");

            // At most 1000 open review items are requested, and only their blocker count is used.
            var review = _review.ListOpen(organizationId, 1000);
            value.ReviewBlockers = review.Blockers;

            // Each labelled count is added only when positive. Messages keep this order, and the
            // period message always comes last.
            AddAttention(value, "Чернеток документів", value.DraftDocuments);
            AddAttention(value, "Банківських операцій потребує уваги", value.UnresolvedBankLines);
            AddAttention(value, "Подій NorvaFen потребує уваги", value.UnresolvedIntegrationEvents);
            AddAttention(value, "Критичних елементів у Центрі проблем", value.ReviewBlockers);
            if (!value.PeriodOpen)
                value.AttentionMessages.Add("Поточний бухгалтерський період не відкритий.");

            return value;
        }

        public List<AccountingDocumentRegisterRow> ListDocuments(AccountingDocumentRegisterFilter filter)
        {
            if (filter == null) throw new ArgumentNullException(nameof(filter));
            if (filter.OrganizationId <= 0) throw new ArgumentOutOfRangeException(nameof(filter.OrganizationId));

            var from = DateTime.SpecifyKind(filter.FromLocal, DateTimeKind.Unspecified);
            var to = DateTime.SpecifyKind(filter.ToLocal, DateTimeKind.Unspecified);
            // Equal from and to values are allowed; with NormalizeLocalEnd a midnight to covers
            // that whole day.
            if (to < from) throw new InvalidOperationException("Accounting document register date range is invalid.");

            // The limit is clamped to 1..5000: 0 becomes 1, 10000 becomes 5000, and 250 stays 250.
            var limit = filter.Limit < 1 ? 1 : filter.Limit > 5000 ? 5000 : filter.Limit;
            var result = new List<AccountingDocumentRegisterRow>();

            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                // LEFT JOINs keep documents that have no counterparty, source link or journal
                // entry, with those columns returned as NULL. A NULL filter parameter switches off
                // its condition. Rows are sorted by newest date, then highest id.
                command.CommandText = @"SELECT
d.id,d.stable_uid,d.accounting_date_local,d.document_number,
d.document_type,d.status,d.total_minor,d.currency_code,
d.counterparty_id,c.display_name,d.source_kind,
s.source_entity_type,s.source_entity_id,
j.id,j.state,d.created_at_utc,d.posted_at_utc
FROM accounting_documents d
LEFT JOIN counterparties c ON c.id=d.counterparty_id
LEFT JOIN source_document_links s ON s.accounting_document_id=d.id
LEFT JOIN journal_entries j ON j.accounting_document_id=d.id
WHERE d.organization_id=@organization
  AND d.accounting_date_local>=@from
  AND d.accounting_date_local<=@to
  AND (@type IS NULL OR d.document_type=@type)
  AND (@status IS NULL OR d.status=@status)
  AND (@source IS NULL OR d.source_kind=@source)
ORDER BY d.accounting_date_local DESC,d.id DESC
LIMIT @limit;";
                command.Parameters.AddWithValue("@organization", filter.OrganizationId);
                command.Parameters.AddWithValue("@from", NormalizeLocal(from));
                command.Parameters.AddWithValue("@to", NormalizeLocalEnd(to));
                // Db turns a blank filter value into DBNull, so the matching "IS NULL" test
                // accepts every row.
                command.Parameters.AddWithValue("@type", Db(filter.DocumentType));
                command.Parameters.AddWithValue("@status", Db(filter.Status));
                command.Parameters.AddWithValue("@source", Db(filter.SourceKind));
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new AccountingDocumentRegisterRow
                        {
                            AccountingDocumentId = reader.GetInt64(0),
                            StableUid = reader.GetString(1),
                            AccountingDateLocal = ParseLocal(reader.GetString(2)),
                            DocumentNumber = reader.GetString(3),
                            DocumentType = reader.GetString(4),
                            Status = reader.GetString(5),
                            TotalMinor = reader.GetInt64(6),
                            CurrencyCode = reader.GetString(7),
                            CounterpartyId = reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8),
                            CounterpartyName = reader.IsDBNull(9) ? null : reader.GetString(9),
                            SourceKind = reader.GetString(10),
                            SourceEntityType = reader.IsDBNull(11) ? null : reader.GetString(11),
                            SourceEntityId = reader.IsDBNull(12) ? null : reader.GetString(12),
                            JournalEntryId = reader.IsDBNull(13) ? (long?)null : reader.GetInt64(13),
                            JournalState = reader.IsDBNull(14) ? null : reader.GetString(14),
                            CreatedAtUtc = ParseUtc(reader.GetString(15)),
                            PostedAtUtc = reader.IsDBNull(16) ? (DateTime?)null : ParseUtc(reader.GetString(16))
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves the account for the role as of the date, then sums debits and credits on Posted
        /// and Reversed entries up to the end of asOf's day. The reversal entries themselves are
        /// Posted, so they cancel the originals they reverse.
        /// </summary>
        private RoleBalance ResolveRoleBalance(
            SqliteConnection connection,
            long organizationId,
            string roleCode,
            DateTime asOf)
        {
            var role = _roles.Resolve(organizationId, roleCode, asOf);
            long debit = 0, credit = 0;
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"SELECT
COALESCE(SUM(l.debit_minor),0),
COALESCE(SUM(l.credit_minor),0)
FROM journal_entries e
JOIN journal_entry_lines l ON l.journal_entry_id=e.id
WHERE e.organization_id=@organization
  AND e.state IN ('Posted','Reversed')
  AND l.account_id=@account
  AND e.entry_date_local<=@asOf;";
                command.Parameters.AddWithValue("@organization", organizationId);
                command.Parameters.AddWithValue("@account", role.AccountId);
                command.Parameters.AddWithValue("@asOf", NormalizeLocalEnd(asOf));
                using (var reader = command.ExecuteReader())
                {
                    // SUM with COALESCE always returns one row, giving 0 and 0 when there are no
                    // matching lines.
                    if (reader.Read())
                    {
                        debit = reader.GetInt64(0);
                        credit = reader.GetInt64(1);
                    }
                }
            }

            long debitNet, creditNet;
            AccountingSignedBalancePolicy.SplitDebitCreditNet(debit, credit, out debitNet, out creditNet);
            return new RoleBalance { DebitNetMinor = debitNet, CreditNetMinor = creditNet };
        }

        /// <summary>
        /// A missing or inactive organization makes ExecuteScalar return null. Convert.ToString
        /// turns that into an empty string, which triggers the exception.
        /// </summary>
        private static string LoadOrganizationName(SqliteConnection connection, long organizationId)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"SELECT display_name
FROM organizations
WHERE id=@id
  AND is_active=1
LIMIT 1;";
                command.Parameters.AddWithValue("@id", organizationId);
                var value = Convert.ToString(command.ExecuteScalar());
                if (string.IsNullOrWhiteSpace(value))
                    throw new InvalidOperationException("Accounting Organization not found or inactive.");
                return value;
            }
        }

        /// <summary>
        /// The first item whose code matches decides the result; if no item matches, the result is
        /// false.
        /// </summary>
        private static bool HasPassedItem(AccountingReadinessReport report, string code)
        {
            foreach (var item in report.Items)
                if (item.Code == code) return item.Passed;
            return false;
        }

        private static void AddAttention(AccountingOperationalDashboard value, string label, int count)
        {
            if (count > 0)
                value.AttentionMessages.Add(label + ": " + count + ".");
        }

        private static object Db(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        private static string NormalizeLocal(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
                .ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A midnight value is moved to the last millisecond of the same day, so 00:00:00.000
        /// becomes 23:59:59.999 and an inclusive "&lt;=" covers the whole date. A value with a
        /// nonzero time is kept as given.
        /// </summary>
        private static string NormalizeLocalEnd(DateTime value)
        {
            var local = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            if (local.TimeOfDay == TimeSpan.Zero)
                local = local.Date.AddDays(1).AddMilliseconds(-1);
            return local.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts only the exact format NormalizeLocal writes; any other text throws
        /// FormatException.
        /// </summary>
        private static DateTime ParseLocal(string value)
        {
            return DateTime.SpecifyKind(DateTime.ParseExact(
                value,
                "yyyy-MM-ddTHH:mm:ss.fff",
                System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// RoundtripKind reads the Z suffix as Utc, so ToUniversalTime leaves such values
        /// unchanged. Offset values are converted to UTC, and values without a zone are treated as
        /// local time.
        /// </summary>
        private static DateTime ParseUtc(string value)
        {
            return DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind)
                .ToUniversalTime();
        }

        /// <summary>
        /// Holds the split nets from SplitDebitCreditNet, letting each caller choose which side it
        /// reports.
        /// </summary>
        private sealed class RoleBalance
        {
            public long DebitNetMinor { get; set; }
            public long CreditNetMinor { get; set; }
        }
    }
}
