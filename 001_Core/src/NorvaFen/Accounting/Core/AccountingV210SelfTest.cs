using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV210SelfTest{public static void Run(){if(PayrollSettlementDrafts.NetPay(1,DateTime.Today,"UAH",100,"EMP","CashAccount","CASH").TotalMinor!=100)throw new InvalidOperationException("Payroll payment draft failed.");}}}
