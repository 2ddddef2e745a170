using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV130SelfTest{public static void Run(){if(CounterpartySettlementSourcePolicy.DemandKind("ReceivableCredit")!="ReceivableCredit")throw new InvalidOperationException("Settlement source policy failed.");}}}
