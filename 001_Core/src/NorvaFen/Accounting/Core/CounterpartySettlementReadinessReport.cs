/*
 * Collects pass or fail checks and reports settlement as ready only when every check passed.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
public sealed class CounterpartySettlementReadinessItem
{
    public string Code { get; set; }

    public bool Passed { get; set; }

    public string Message { get; set; }
}
public sealed class CounterpartySettlementReadinessReport
{
    public List<CounterpartySettlementReadinessItem> Items { get; } =
        new List<CounterpartySettlementReadinessItem>();

    public bool Ready
    {
        get
        {
            foreach (var x in Items) if (!x.Passed) return false;
            // An empty list is not ready, so the checks have to be run and recorded before
            // readiness can be true.
            return Items.Count > 0;
        }
    }
}
}
