/*
 * Checks one employee's gross input for a payroll run. Employee id must be positive; zero gross is
 * accepted, negative gross is not.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class PayrollRunInput
    {
        public long EmployeeId { get; set; }
        public long GrossInputMinor { get; set; }
        public string Memo { get; set; }
    }

    public static class PayrollRunPolicy
    {
        public static void DemandInput(PayrollRunInput x)
        {
            if (x == null || x.EmployeeId <= 0 || x.GrossInputMinor < 0) throw new InvalidOperationException("Payroll run input invalid.");
        }
    }
}
