using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV203SelfTest{public static void Run(){if(AccountRoleCatalog.DemandKnown("PayrollEmployeePayable")!="PayrollEmployeePayable")throw new InvalidOperationException("Payroll account role missing.");}}}
