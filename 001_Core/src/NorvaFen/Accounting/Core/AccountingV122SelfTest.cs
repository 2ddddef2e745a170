using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV122SelfTest{public static void Run(){var r=new AccountableOutstandingReport();r.Rows.Add(new AccountableOutstandingRow{AdvanceOutstandingMinor=100});if(r.Rows.Count!=1)throw new InvalidOperationException("Outstanding model failed.");}}}
