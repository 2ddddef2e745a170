/*
 * Readiness types: a request naming the organization, date and optional integration source; check
 * items with code, area, severity and a pass flag; and a report of per-operation permissions,
 * pending counts and items. AllPassed answers whether a set of named boolean checks all hold.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingReadinessRequest
    {
        public long OrganizationId { get; set; }
        public DateTime AccountingDateLocal { get; set; }
        public long? IntegrationConnectionId { get; set; }
        public string SourceOrganizationKey { get; set; }
    }

    public sealed class AccountingReadinessItem
    {
        public string Code { get; set; }
        public string Area { get; set; }
        public string Severity { get; set; }
        public bool Passed { get; set; }
        public string Message { get; set; }
    }

    public sealed class AccountingReadinessReport
    {
        public long OrganizationId { get; set; }
        public DateTime AccountingDateLocal { get; set; }
        public bool CanPostRetailSale { get; set; }
        public bool CanPostGoodsReceipt { get; set; }
        public bool CanPostSupplierPayment { get; set; }
        public bool CanPostCustomerPayment { get; set; }
        public bool CanPostOtherIncomeExpense { get; set; }
        public bool CanReconcileBank { get; set; }
        public bool CanApplyNorvafenIntegration { get; set; }
        public bool CanAttemptPeriodClose { get; set; }
        public int UnresolvedIntegrationCount { get; set; }
        public int UnresolvedBankLineCount { get; set; }
        public int DraftDocumentCountInPeriod { get; set; }
        public List<AccountingReadinessItem> Items { get; set; }
            = new List<AccountingReadinessItem>();

        /// <summary>
        /// True only when some item both failed and has Severity exactly "Error". Failed items with
        /// any other severity, such as "Warning", leave it false, and so does an empty list.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                foreach (AccountingReadinessItem item in Items)
                    if (!item.Passed && item.Severity == "Error") return true;
                return false;
            }
        }
    }

    public static class AccountingReadinessPolicy
    {
        /// <summary>
        /// Every required key must exist in values and map to true, and a missing key counts as
        /// failed. With no required keys the result is true. For example, {A: true, B: false} with
        /// "A", "B" returns false at B.
        /// </summary>
        public static bool AllPassed(
            IDictionary<string, bool> values,
            params string[] required)
        {
            if (values == null) throw new ArgumentNullException("values");
            foreach (string key in required)
            {
                bool passed;
                if (!values.TryGetValue(key, out passed) || !passed)
                    return false;
            }
            return true;
        }
    }
}
