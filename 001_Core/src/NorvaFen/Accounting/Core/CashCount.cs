using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class CashDenominationCountDraft
    {
        /// <summary>
        /// The value of one note or coin in minor units; times Quantity it gives that
        /// denomination's total.
        /// </summary>
        public long DenominationMinor { get; set; }
        public long Quantity { get; set; }
    }

    public sealed class CashCountDraft
    {
        public long CashDaySessionId { get; set; }
        /// <summary>
        /// Null means no total was entered, which is different from a counted total of zero.
        /// </summary>
        public long? CountedTotalMinor { get; set; }
        public string Note { get; set; }
        public List<CashDenominationCountDraft> Denominations { get; } = new List<CashDenominationCountDraft>();
    }
}
