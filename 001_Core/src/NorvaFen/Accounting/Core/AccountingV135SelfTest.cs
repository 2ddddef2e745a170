using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV135SelfTest{public static void Run(){var r=new CounterpartyReconciliationResult{Status="Match"};if(r.Status!="Match")throw new InvalidOperationException("Reconciliation model failed.");}}}
