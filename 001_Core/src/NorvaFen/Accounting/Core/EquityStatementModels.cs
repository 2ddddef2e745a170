/*
 * Data holders for a monthly equity statement of one organization: header totals plus lines
 * ordered by SortOrder. Nothing here computes or cross-checks the header figures against the
 * lines.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class EquityStatementLine
    {
        public string LineCode { get; set; }
        public string Name { get; set; }
        public int SortOrder { get; set; }
        public long AmountMinor { get; set; }
    }

    public sealed class EquityStatementReport
    {
        public long OrganizationId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public long OpeningEquityMinor { get; set; }
        public long EquityTransactionsMinor { get; set; }
        public long CurrentPeriodResultMinor { get; set; }
        public long ClosingEquityIncludingResultMinor { get; set; }
        public List<EquityStatementLine> Lines { get; set; } = new List<EquityStatementLine>();
    }
}
