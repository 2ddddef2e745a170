/*
 * Rows of open principal and accrued interest per financing instrument as of one date, with
 * maturity flags. DaysToMaturity, Overdue and CurrentWithin12Months are plain fields filled by
 * whoever builds the report. Nothing here derives them from AsOfDateLocal.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class FinancingOutstandingRow
    {
        public long InstrumentId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public string CounterpartyName { get; set; }
        public string CurrencyCode { get; set; }
        public DateTime MaturityDateLocal { get; set; }
        public long PrincipalOutstandingMinor { get; set; }
        public long AccruedInterestOutstandingMinor { get; set; }
        public int DaysToMaturity { get; set; }
        public bool Overdue { get; set; }
        public bool CurrentWithin12Months { get; set; }
    }

    public sealed class FinancingOutstandingReport
    {
        public DateTime AsOfDateLocal { get; set; }

        public List<FinancingOutstandingRow> Rows { get; } =
            new List<FinancingOutstandingRow>();
    }
}
