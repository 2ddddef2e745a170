/*
 * Collects counterparty settlement health items and tells whether any blocker is present.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
public sealed class CounterpartySettlementHealthItem
{
    public string Code { get; set; }

    public string Severity { get; set; }

    public long Count { get; set; }

    public string Message { get; set; }
}
public sealed class CounterpartySettlementHealthReport
{
    public List<CounterpartySettlementHealthItem> Items { get; } =
        new List<CounterpartySettlementHealthItem>();

    public bool HasBlockers
    {
        get
        {
            foreach (var x in Items)
            {
                // A blocker counts only with Severity exactly "Blocker" and a Count above zero, so
                // items with a count of zero never block.
                if (x.Severity == "Blocker" && x.Count > 0) return true;
            }

            return false;
        }
    }
}
}
