/*
 * Holds the counts one cash evidence recovery run reports.
 */
namespace NorvaFen.Accounting.Core
{
public sealed class CashEvidenceRecoveryReport
{
    public long RunId { get; set; }
    public int MissingEntryCount { get; set; }
    public int InsertedEvidenceCount { get; set; }
}
}
