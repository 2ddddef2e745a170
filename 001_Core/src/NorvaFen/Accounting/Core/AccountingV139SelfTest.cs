using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV139SelfTest{public static void Run(){var w=new CounterpartySettlementWorkbench();if(w.Rows.Count!=0)throw new InvalidOperationException("Settlement workbench model failed.");}}}
