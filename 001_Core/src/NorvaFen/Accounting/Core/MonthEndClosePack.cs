/*
 * Data carriers for a sealed month-end close pack: a summary that links the period close run to
 * optional checklist and statement pack ids, and check lines that each carry their own hash.
 */
namespace NorvaFen.Accounting.Core
{
    public sealed class MonthEndClosePackSummary
    {
        public long PackId{get;set;}
        public long PeriodCloseRunId{get;set;}
        public long? ChecklistRunId{get;set;}
        public long? FinancialStatementPackId{get;set;}
        public string SealSha256{get;set;}
        public int CheckCount{get;set;}
        public int WarningFailCount{get;set;}
    }

    public sealed class MonthEndClosePackCheck
    {
        public string Code{get;set;}
        public string Severity{get;set;}
        public string Result{get;set;}
        public string Message{get;set;}
        public string LineSha256{get;set;}
    }
}
