/*
 * Validates a physical cash count against optional denomination lines and returns the counted
 * total.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class CashDenominationCountDraft
    {
        public long DenominationMinor { get; set; }
        public long Quantity { get; set; }
    }

    public sealed class CashCountDraft
    {
        public long CashDaySessionId { get; set; }
        public long? CountedTotalMinor { get; set; }
        public string Note { get; set; }
        public List<CashDenominationCountDraft> Denominations { get; } = new List<CashDenominationCountDraft>();
    }
public static class CashCountPolicy{
/// <summary>
/// The session id must be positive and the count must be present and non-negative, so null (not
/// counted) is rejected while zero passes. The checked denomination sum, for example 2 x 50000 + 3
/// x 10000 = 130000, must equal the count when any lines exist.
/// </summary>
public static long Demand(CashCountDraft x){if(x==null||x.CashDaySessionId<=0||!x.CountedTotalMinor.HasValue||x.CountedTotalMinor.Value<0)throw new InvalidOperationException("Physical cash count is required; blank is not zero.");long sum=0;foreach(var d in x.Denominations){if(d==null||d.DenominationMinor<=0||d.Quantity<0)throw new InvalidOperationException("Cash denomination line is invalid.");sum=checked(sum+d.DenominationMinor*d.Quantity);}if(x.Denominations.Count>0&&sum!=x.CountedTotalMinor.Value)throw new InvalidOperationException("Denomination total does not equal physical cash count.");return x.CountedTotalMinor.Value;}}
}
