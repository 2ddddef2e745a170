/*
 * Holds two data types: a row describing one analytic directory entry, and the counts returned
 * after starter configuration is applied to an organization.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class AnalyticDirectoryRow
    {
        public long Id { get; set; }
        public string TypeCode { get; set; }
        public string StableUid { get; set; }
        public string DisplayName { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Returns an empty string instead of null when DisplayName is unset.
        /// </summary>
        public override string ToString() { return DisplayName ?? string.Empty; }
    }

    public sealed class AccountingStarterConfigurationResult
    {
        public long OrganizationId { get; set; }
        public int AccountsCreated { get; set; }
        public int RoleBindingsCreated { get; set; }
        public int DimensionTypesCreated { get; set; }
        public int PostingRulesCreated { get; set; }
        /// <summary>
        /// Holds the id of a single cash account alongside the creation counts.
        /// </summary>
        public long CashAccountId { get; set; }
        public bool PeriodOpen { get; set; }
    }
}
