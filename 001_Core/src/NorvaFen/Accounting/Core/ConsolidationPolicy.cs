/*
 * Validates a new consolidation group draft before it is used.
 */
using System;
namespace NorvaFen.Accounting.Core
{
public sealed class ConsolidationGroupDraft { public string Code { get; set; } public string Name { get; set; } public string CurrencyCode { get; set; } }
/// <summary>
/// Code and name must be non-blank, and the currency code check is handed to
/// IntercompanyPolicy.Currency.
/// </summary>
public static class ConsolidationPolicy { public static void Demand(ConsolidationGroupDraft x) { if (x == null || string.IsNullOrWhiteSpace(x.Code) || string.IsNullOrWhiteSpace(x.Name)) throw new InvalidOperationException("Consolidation group is invalid."); IntercompanyPolicy.Currency(x.CurrencyCode); } }
}
