/*
 * Runs the consolidation group demand check on a filled draft; any thrown exception fails Run.
 */
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV230SelfTest
    {
        public static void Run()
        {
            ConsolidationPolicy.Demand(new ConsolidationGroupDraft { Code = "G", Name = "Group", CurrencyCode = "UAH" });
        }
    }
}
