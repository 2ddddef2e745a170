/*
 * Collects budget health issues for one scenario and month. The error and warning counts are
 * recomputed from Issues on every read.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class BudgetHealthIssue
    {
        public string Severity { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public sealed class BudgetHealthReport
    {
        public long ScenarioId { get; set; }
    public int Month { get; set; }
    /// <summary>
    /// Severity is compared case-sensitively, so only exactly 'Error' counts. With no errors
    /// CanReview is true, whatever the warnings.
    /// </summary>
    public int ErrorCount { get { int n = 0; foreach (BudgetHealthIssue i in Issues) { if (i.Severity == "Error") n++; } return n; } }
        public int WarningCount { get { int n = 0; foreach (BudgetHealthIssue i in Issues) { if (i.Severity == "Warning") n++; } return n; } }
        public bool CanReview => ErrorCount == 0;
        public List<BudgetHealthIssue> Issues { get; set; } = new List<BudgetHealthIssue>();
    }
}
