/*
 * Holds the figures recorded for one employee's payroll calculation in a run, with its content
 * hash. It also lists the allowed evidence kinds with a check that returns its input, so it can be
 * used inline.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class PayrollCalculationEvidenceSnapshot
    {
        public long Id { get; set; }
        public long RunId { get; set; }
        public long EmployeeId { get; set; }
        public long PolicyRevisionId { get; set; }
        public long GrossMinor { get; set; }
        public long EmployeeDeductionsMinor { get; set; }
        public long EmployerContributionsMinor { get; set; }
        public long NetPayMinor { get; set; }
        public string CurrencyCode { get; set; }
        public string ContentSha256 { get; set; }
    }

    public static class PayrollEvidenceKinds
    {
        public const string Posting = "Posting";
        public const string Settlement = "Settlement";
        public const string Opening = "Opening";

        public static string Demand(string x)
        {
            // The comparison is ordinal and case-sensitive. A null or differently cased kind
            // throws.
            if (x != Posting && x != Settlement && x != Opening) throw new InvalidOperationException("Payroll evidence kind invalid.");
            return x;
        }
    }
}
