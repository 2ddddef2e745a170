/*
 * Counts the obligations, sources and allocations reversed for settlement.
 */
namespace NorvaFen.Accounting.Core
{
public sealed class CounterpartySettlementReversalSummary
{
    public long ObligationReversals { get; set; }

    public long SourceReversals { get; set; }

    public long AllocationReversals { get; set; }
}
}
