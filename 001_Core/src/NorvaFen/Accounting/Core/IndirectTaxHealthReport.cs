/*
 * A list of issues. The report is healthy when no issue is a blocker; non-blocking issues don't
 * affect Healthy.
 */
namespace NorvaFen.Accounting.Core;

public sealed class IndirectTaxHealthIssue
{
    public string Code { get; set; }
    public string Message { get; set; }
    public bool Blocker { get; set; }
}

public sealed class IndirectTaxHealthReport
{
    public bool Healthy {
        get {
            // Find returns null when nothing matches, so an empty list counts as healthy.
            return Issues.Find(delegate(IndirectTaxHealthIssue x) { return x.Blocker; }) == null;
        }
    }
    public System.Collections.Generic.List<IndirectTaxHealthIssue> Issues { get; } =
        new System.Collections.Generic.List<IndirectTaxHealthIssue>();
}
