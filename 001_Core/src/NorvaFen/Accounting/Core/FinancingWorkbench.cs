/*
 * Holds the row and readiness types for a financing overview, plus a role lookup that hands out
 * sequential account ids. FinancingReadinessReport derives Ready from its list of items.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Each call to Resolve returns the next id, starting at 1, whatever the role. The same role
    /// asked for twice therefore gets two different ids, and the counter belongs to the instance.
    /// </summary>
    internal sealed class FinancingTestRoleLookup : IAccountRoleLookup { private long n; public AccountRoleResolution Resolve(string role) { return new AccountRoleResolution { AccountId = ++n, RoleCode = role }; } }
    public sealed class FinancingWorkbenchRow
    {
        public long InstrumentId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public string CurrencyCode { get; set; }
        public string State { get; set; }
        public long PrincipalOutstandingMinor { get; set; }
        public long InterestOutstandingMinor { get; set; }
        public int DaysToMaturity { get; set; }
        public string LatestReconciliationStatus { get; set; }
    }

    public sealed class FinancingReadinessItem
    {
        public string Code { get; set; }
        public bool Passed { get; set; }
        public string Message { get; set; }
    }

    public sealed class FinancingReadinessReport
    {
        /// <summary>
        /// True when every item passed, and also true for an empty list, so a report with no items
        /// reads as ready.
        /// </summary>
        public bool Ready
        {
            get
            {
                foreach (var c in Items)
                {
                    if (!c.Passed) { return false; }
                }
                return true;
            }
        }
        public List<FinancingReadinessItem> Items { get; } = new List<FinancingReadinessItem>();
    }
}
