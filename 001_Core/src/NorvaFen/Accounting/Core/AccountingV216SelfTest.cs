using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV216SelfTest{public static void Run(){if(PayrollReconciliationPolicy.Status(1,1,2,2,3,3)!="Match"||PayrollReconciliationPolicy.Status(1,0,2,2,3,3)!="Difference")throw new InvalidOperationException("Payroll reconciliation policy failed.");}}}
