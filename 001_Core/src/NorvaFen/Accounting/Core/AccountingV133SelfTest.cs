using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV133SelfTest{public static void Run(){var s=new CounterpartySettlementReversalSummary();if(s.ObligationReversals!=0)throw new InvalidOperationException("Reversal summary failed.");}}}
