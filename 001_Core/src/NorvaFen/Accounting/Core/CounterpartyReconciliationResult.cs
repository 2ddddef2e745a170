/*
 * Holds one run's comparison of ledger and subledger receivables and payables for one counterparty
 * and currency.
 */
namespace NorvaFen.Accounting.Core
{
public sealed class CounterpartyReconciliationResult { public long RunId { get; set; } public long CounterpartyId { get; set; } public string CurrencyCode { get; set; } public long LedgerReceivableMinor { get; set; } public long SubledgerReceivableMinor { get; set; } public long LedgerPayableMinor { get; set; } public long SubledgerPayableMinor { get; set; } public string Status { get; set; } }
}
