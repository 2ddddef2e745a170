using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV129SelfTest{public static void Run(){if(CounterpartyObligationPolicy.DemandAmount(1)!=1)throw new InvalidOperationException("Obligation policy failed.");}}}
