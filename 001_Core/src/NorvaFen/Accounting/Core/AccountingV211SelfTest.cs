using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV211SelfTest{public static void Run(){if(PayrollLiabilitySettlementDrafts.Build(1,DateTime.Today,"UAH",50,"EmployeeDeduction","BankAccount","B").DocumentType!="PayrollEmployeeDeductionSettlement")throw new InvalidOperationException("Payroll liability draft failed.");}}}
