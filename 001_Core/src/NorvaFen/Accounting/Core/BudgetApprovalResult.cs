/*
 * Holds the outcome of approving a budget scenario: the scenario id, a content hash, and the total
 * and cash line counts.
 */
namespace NorvaFen.Accounting.Core
{
    public sealed class BudgetApprovalResult
    {
        public long ScenarioId { get; set; }
        public string ContentSha256 { get; set; }
    public int LineCount { get; set; }
    public int CashLineCount { get; set; }
    }
}
