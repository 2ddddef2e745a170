using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV217SelfTest{public static void Run(){var r=new PayrollHealthReport();r.Items.Add(new PayrollHealthItem{Severity="Blocker",Count=1});if(!r.HasBlockers)throw new InvalidOperationException("Payroll health blocker failed.");}}}
