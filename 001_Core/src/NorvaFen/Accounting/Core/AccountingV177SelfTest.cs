using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV177SelfTest{public static void Run(){if(new BorrowingInterestPaymentV1PostingRuleHandler().HandlerKey!="BorrowingInterestPaymentV1")throw new InvalidOperationException("Financing interest settlement handler key failed.");}}}
