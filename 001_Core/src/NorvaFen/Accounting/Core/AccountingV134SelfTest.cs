using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV134SelfTest{public static void Run(){var r=new CounterpartyAgingReport();if(r.Rows.Count!=0)throw new InvalidOperationException("Aging report model failed.");}}}
