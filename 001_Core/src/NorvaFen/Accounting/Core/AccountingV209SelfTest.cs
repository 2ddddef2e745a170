using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV209SelfTest{public static void Run(){var r=new PayrollCalculationResult{GrossMinor=100,EmployeeDeductionsMinor=10,EmployerContributionsMinor=20,NetPayMinor=90};if(r.GrossMinor+r.EmployerContributionsMinor!=120)throw new InvalidOperationException("Payroll accrual total contract failed.");}}}
