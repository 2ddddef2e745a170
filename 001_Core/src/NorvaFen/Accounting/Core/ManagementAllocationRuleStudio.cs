/*
 * Defines allocation rule drafts, source snapshots, workbench rows and a readiness report, and
 * validates a rule draft. Demand throws InvalidOperationException on the first broken rule it
 * finds and returns nothing. A draft that passes therefore keeps its original, unnormalized code
 * and currency text.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class ManagementAllocationRuleDraft
    {
        public long OrganizationId { get; set; }
        public string RuleCode { get; set; }
        public string Name { get; set; }
        public long SourceAccountId { get; set; }
        public string CurrencyCode { get; set; }
        public long DriverId { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
    }

    public sealed class ManagementAllocationSourceSnapshot
    {
        public long Id { get; set; }
        public long RuleRevisionId { get; set; }
        public string PeriodYm { get; set; }
        public string CurrencyCode { get; set; }
        public long SourceMinor { get; set; }
        public long JournalWatermarkEntryId { get; set; }
        public int SourceLineCount { get; set; }
        public string State { get; set; }
    }

    public sealed class ManagementAllocationWorkbenchRow
    {
        public long RuleRevisionId { get; set; }
        public string RuleCode { get; set; }
        public string PeriodYm { get; set; }
        public long SourceMinor { get; set; }
        public long AllocatedMinor { get; set; }
        public string RunState { get; set; }
        public bool IsFresh { get; set; }
    }

    public sealed class ManagementAllocationReadinessReport
    {
        public List<string> Problems { get; } = new List<string>();
        /// <summary>
        /// Ready simply means no problem text has been recorded.
        /// </summary>
        public bool Ready { get { return Problems.Count == 0; } }
    }

    public static class ManagementAllocationRulePolicy
    {
        public static void Demand(ManagementAllocationRuleDraft x)
        {
            // A null draft fails here too, before any field is read.
            if (x == null || x.OrganizationId <= 0 || x.SourceAccountId <= 0 || x.DriverId <= 0
                || string.IsNullOrWhiteSpace(x.Name) || x.EffectiveFrom == default(DateTime))
                throw new InvalidOperationException("Allocation rule is invalid.");
            // Code and Currency are called only for their checks; their trimmed and upper-cased
            // results are discarded.
            ManagementAllocationPolicy.Code(x.RuleCode);
            ManagementAllocationPolicy.Currency(x.CurrencyCode);
            // Only dates are compared and an open end is allowed, so a rule that starts and ends
            // on the same day passes.
            if (x.EffectiveTo.HasValue && x.EffectiveTo.Value.Date < x.EffectiveFrom.Date)
                throw new InvalidOperationException("Allocation rule effective range is invalid.");
        }
    }
}
