/*
 * Stores a counterparty's settlement terms and per-document due-date overrides in SQLite. The
 * projection service reads both when it resolves obligation due dates. Upsert keeps one profile
 * per organization, counterparty and currency. AttachExplicitDueDate records a fixed due date that
 * takes precedence over the profile's day counts.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteCounterpartySettlementProfileService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteCounterpartySettlementProfileService(IAccountingConnectionFactory c) => _c = c ?? throw new ArgumentNullException(nameof(c));
        /// <summary>
        /// Checks the ids first, then runs every term through CounterpartySettlementTermsPolicy
        /// before opening a connection, so a rejected value never starts a transaction. The values
        /// those checks return are what get bound, not the raw draft fields. The credit limit is
        /// only checked, and the draft's own value is stored, with null written as SQL NULL.
        /// </summary>
        public void Upsert(CounterpartySettlementProfileDraft d, DateTime now)
        {
            if (d is null || d.OrganizationId <= 0 || d.CounterpartyId <= 0) throw new InvalidOperationException("Organization/counterparty required.");
            var cur = CounterpartySettlementTermsPolicy.DemandCurrency(d.CurrencyCode);
            var r = CounterpartySettlementTermsPolicy.DemandDays(d.ReceivableDueDays);
            var p = CounterpartySettlementTermsPolicy.DemandDays(d.PayableDueDays);
            var w = CounterpartySettlementTermsPolicy.DemandDays(d.OverdueWarningDays);
            CounterpartySettlementTermsPolicy.DemandCreditLimit(d.CreditLimitMinor);
            // On a conflict for the same organization, counterparty and currency, the existing row
            // keeps created_at_utc. It takes the new terms and timestamp and is set active again.
            // Timestamps are UTC in round-trip "o" format.
            using var connection = _c.Open(); using var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection); using var q = connection.CreateCommand(); q.Transaction = tx; q.CommandText = "INSERT INTO counterparty_settlement_profiles(organization_id,counterparty_id,currency_code,receivable_due_days,payable_due_days,credit_limit_minor,overdue_warning_days,is_active,created_at_utc,updated_at_utc) VALUES(@o,@cp,@cur,@rd,@pd,@lim,@od,1,@now,@now) ON CONFLICT(organization_id,counterparty_id,currency_code) DO UPDATE SET receivable_due_days=excluded.receivable_due_days,payable_due_days=excluded.payable_due_days,credit_limit_minor=excluded.credit_limit_minor,overdue_warning_days=excluded.overdue_warning_days,is_active=1,updated_at_utc=excluded.updated_at_utc;"; q.Parameters.AddWithValue("@o", d.OrganizationId); q.Parameters.AddWithValue("@cp", d.CounterpartyId); q.Parameters.AddWithValue("@cur", cur); q.Parameters.AddWithValue("@rd", r); q.Parameters.AddWithValue("@pd", p); q.Parameters.AddWithValue("@lim", (object?)d.CreditLimitMinor ?? DBNull.Value); q.Parameters.AddWithValue("@od", w); q.Parameters.AddWithValue("@now", now.ToUniversalTime().ToString("o")); q.ExecuteNonQuery(); tx.Commit();
        }
        /// <summary>
        /// Inserts a row with terms_source 'Explicit'. The due date is written as yyyy-MM-dd from
        /// the given value with no time-zone conversion, and ResolveDue reads this table before any
        /// profile.
        /// </summary>
        public void AttachExplicitDueDate(long documentId, DateTime dueDate, DateTime now)
        {using var connection = _c.Open(); using var tx=SqliteAccountingConnectionFactory.BeginImmediate(connection); using var q=connection.CreateCommand(); q.Transaction=tx; q.CommandText="INSERT INTO counterparty_document_terms(accounting_document_id,due_date_local,terms_source,created_at_utc) VALUES(@d,@due,'Explicit',@now);"; q.Parameters.AddWithValue("@d",documentId); q.Parameters.AddWithValue("@due",dueDate.ToString("yyyy-MM-dd")); q.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o")); q.ExecuteNonQuery(); tx.Commit();}
    }
}
