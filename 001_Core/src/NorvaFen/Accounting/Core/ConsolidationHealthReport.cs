/*
 * Collects consolidation health items and decides whether sealing may go ahead.
 */
using System.Collections.Generic;
namespace NorvaFen.Accounting.Core
{
public sealed class ConsolidationHealthItem { public string Code { get; set; } public string Severity { get; set; } public long Count { get; set; } public string Message { get; set; } }
/// <summary>
/// Sealing is refused only by a "Blocker" item with a Count above zero, so an empty list allows
/// sealing.
/// </summary>
public sealed class ConsolidationHealthReport { public List<ConsolidationHealthItem> Items { get; } = new List<ConsolidationHealthItem>(); public bool CanSeal { get { foreach (ConsolidationHealthItem x in Items) if (x.Severity == "Blocker" && x.Count > 0) return false; return true; } } }
}
