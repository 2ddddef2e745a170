/*
 * Holds per-counterparty credit exposure: net receivable, optional credit limit, overdue amount
 * and flags for over-limit and overdue status.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
/// <summary>
/// A null CreditLimitMinor means no limit is recorded.
/// </summary>
public sealed class CounterpartyCreditExposureItem { public long CounterpartyId { get; set; } public string CounterpartyName { get; set; } public string CurrencyCode { get; set; } public long NetReceivableMinor { get; set; } public long? CreditLimitMinor { get; set; } public long OverdueReceivableMinor { get; set; } public bool OverLimit { get; set; } public bool HasOverdue { get; set; } }
public sealed class CounterpartyCreditExposureReport { public List<CounterpartyCreditExposureItem> Items { get; } = new List<CounterpartyCreditExposureItem>(); }
}
