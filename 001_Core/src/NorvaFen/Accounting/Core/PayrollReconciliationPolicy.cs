/*
 * Compares subledger and ledger totals for net pay, deductions and employer contributions in a
 * payroll run. Status gives "Match" only when all three pairs are equal, and "Difference"
 * otherwise.
 */
namespace NorvaFen.Accounting.Core
{
    public sealed class PayrollReconciliationResult
    {
        public long RunId { get; set; }
        public string CurrencyCode { get; set; }
        public long NetSubledgerMinor { get; set; }
        public long NetLedgerMinor { get; set; }
        public long DeductionSubledgerMinor { get; set; }
        public long DeductionLedgerMinor { get; set; }
        public long EmployerSubledgerMinor { get; set; }
        public long EmployerLedgerMinor { get; set; }
        public string Status { get; set; }
    }

    public static class PayrollReconciliationPolicy
    {
        public static string Status(long netSub, long netLedger, long deductionSub, long deductionLedger, long employerSub, long employerLedger)
        {
            return netSub == netLedger && deductionSub == deductionLedger && employerSub == employerLedger ? "Match" : "Difference";
        }
    }
}
