/*
 * Counts what one settlement recovery run scanned and created.
 */
namespace NorvaFen.Accounting.Core
{
public sealed class CounterpartySettlementRecoveryResult
{
    public int DocumentsScanned { get; set; }

    public int ObligationsCreated { get; set; }

    public int SourcesCreated { get; set; }

    public int ReversedDocumentsObserved { get; set; }
}
}
