/*
 * Holds a consolidated statement's gross figures, eliminated intercompany balances and the
 * consolidated result, together with a state from ConsolidatedStatementPolicy.
 */
namespace NorvaFen.Accounting.Core
{
public sealed class ConsolidatedStatementResult { public long SnapshotId { get; set; } public long GrossAssetsMinor { get; set; } public long GrossLiabilitiesMinor { get; set; } public long EliminatedDueFromMinor { get; set; } public long EliminatedDueToMinor { get; set; } public long ConsolidatedAssetsMinor { get; set; } public long ConsolidatedLiabilitiesMinor { get; set; } public string State { get; set; } }
/// <summary>
/// Intercompany balances must cancel exactly: due-from 400 with due-to 400 gives "Prepared", and
/// 400 with 390 gives "NeedsReview".
/// </summary>
public static class ConsolidatedStatementPolicy { public static string State(long dueFrom, long dueTo) { if (dueFrom != dueTo) return "NeedsReview"; return "Prepared"; } }
}
