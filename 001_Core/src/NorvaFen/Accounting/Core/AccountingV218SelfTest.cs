using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV218SelfTest{public static void Run(){var r=new PayrollReadinessReport();r.Items.Add(new PayrollReadinessItem{Passed=true});if(!r.Ready)throw new InvalidOperationException("Payroll readiness failed.");}}}
