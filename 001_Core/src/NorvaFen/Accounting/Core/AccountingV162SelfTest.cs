using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV162SelfTest{public static void Run(){if(new AccruedExpenseSettlementV1PostingRuleHandler().HandlerKey==new AccruedRevenueSettlementV1PostingRuleHandler().HandlerKey)throw new InvalidOperationException("Settlement handlers must be distinct.");}}}
