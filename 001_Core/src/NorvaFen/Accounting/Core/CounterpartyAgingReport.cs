/*
 * Holds per-counterparty aging rows: open receivables and payables, unapplied credits and
 * prepayments, and open amounts split into overdue age buckets.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
/// <summary>
/// The buckets run from current through 1-30, 31-60 and 61-90 days to over 90 days, and each row is
/// kept per currency.
/// </summary>
public sealed class CounterpartyAgingRow { public long CounterpartyId { get; set; } public string CounterpartyName { get; set; } public string CurrencyCode { get; set; } public long ReceivableOpenMinor { get; set; } public long PayableOpenMinor { get; set; } public long CustomerCreditsMinor { get; set; } public long SupplierPrepaymentsMinor { get; set; } public long CurrentMinor { get; set; } public long Days1To30Minor { get; set; } public long Days31To60Minor { get; set; } public long Days61To90Minor { get; set; } public long DaysOver90Minor { get; set; } }
public sealed class CounterpartyAgingReport { public List<CounterpartyAgingRow> Rows { get; } = new List<CounterpartyAgingRow>(); }
}
