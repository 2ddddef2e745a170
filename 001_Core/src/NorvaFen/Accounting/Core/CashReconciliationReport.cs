/*
 * Holds the result of one cash reconciliation run, linking the session, cash book run and count
 * snapshot it compared, and storing book closing, counted and difference amounts.
 */
namespace NorvaFen.Accounting.Core
{
public sealed class CashReconciliationReport
{
    public long RunId { get; set; }
    public long SessionId { get; set; }
    public long CashBookRunId { get; set; }
    public long CashCountSnapshotId { get; set; }
    public long BookClosingMinor { get; set; }
    public long CountedMinor { get; set; }
    public long DifferenceMinor { get; set; }
    public long SourceMaxEvidenceId { get; set; }
    public string Status { get; set; }
}
}
