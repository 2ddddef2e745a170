/*
 * Integrity checks on a statement pack. Each item passes when its difference is zero, and the
 * report passes unless some Blocker item fails.
 */
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class FinancialStatementIntegrityItem
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public long DifferenceMinor { get; set; }
        public string Message { get; set; }

        public bool Passed
        {
            get { return DifferenceMinor == 0L; }
        }
    }

    public sealed class FinancialStatementIntegrityReport
    {
        public long PackId { get; set; }

        public bool Passed
        {
            get
            {
                foreach (FinancialStatementIntegrityItem item in Items)
                {
                    // Severity is compared case-sensitively. A failed item of any other severity
                    // never fails the report, and an empty Items list passes.
                    if (item.Severity == "Blocker" &&
                        !item.Passed)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public List<FinancialStatementIntegrityItem> Items { get; set; } =
            new List<FinancialStatementIntegrityItem>();
    }
}
