/*
 * Carries the checks and outcome of a period close run for one organization, year and month.
 * HasBlockers decides whether any check stops the close.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class PeriodCloseCheckItem
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public bool Passed { get; set; }
        public string Message { get; set; }
    }

    public sealed class PeriodCloseResult
    {
        public long RunId { get; set; }
        public long OrganizationId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public string State { get; set; }
        public bool Closed { get; set; }
        public string Message { get; set; }
        public List<PeriodCloseCheckItem> Checks { get; set; } = new List<PeriodCloseCheckItem>();
    }

    public static class PeriodClosePolicy
    {
        public static bool HasBlockers(IEnumerable<PeriodCloseCheckItem> checks)
        {
            // A null list is an error, unlike a null item inside it, which is skipped.
            if (checks == null) throw new ArgumentNullException("checks");
            // Only a failed check with Severity exactly "Blocker" counts, compared ordinally and
            // case-sensitively. Failed checks of other severities, or a "blocker" in another case,
            // do not block. An empty list gives false.
            foreach (var check in checks)
                if (check != null
                    && !check.Passed
                    && string.Equals(check.Severity, "Blocker", StringComparison.Ordinal))
                    return true;
            return false;
        }
    }
}
