/*
 * Plain snapshot of one organization's balances, month results, pending-work counts and period
 * flags as of a local date, with a list of attention messages; it computes nothing itself.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingOperationalDashboard
    {
        public long OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public DateTime AsOfLocal { get; set; }

        public long CashBalanceMinor { get; set; }
        public long BankBalanceMinor { get; set; }
        public long CustomerReceivableMinor { get; set; }
        public long CustomerAdvanceMinor { get; set; }
        public long SupplierPayableMinor { get; set; }
        public long SupplierAdvanceMinor { get; set; }
        public long MonthRevenueMinor { get; set; }
        public long MonthExpenseMinor { get; set; }
        /// <summary>
        /// Set on its own; nothing here derives it from MonthRevenueMinor and MonthExpenseMinor.
        /// </summary>
        public long MonthNetResultMinor { get; set; }

        public int DraftDocuments { get; set; }
        public int ReviewBlockers { get; set; }
        public int UnresolvedBankLines { get; set; }
        public int UnresolvedIntegrationEvents { get; set; }

        public bool PeriodOpen { get; set; }
        public bool CanAttemptPeriodClose { get; set; }
        /// <summary>
        /// Starts as an empty list, so messages can be added without a null check.
        /// </summary>
        public List<string> AttentionMessages { get; set; }
            = new List<string>();
    }
}
