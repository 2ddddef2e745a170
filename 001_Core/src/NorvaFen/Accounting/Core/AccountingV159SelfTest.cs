using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV159SelfTest{public static void Run(){if(new PrepaidExpenseRecognitionV1PostingRuleHandler().HandlerKey!="PrepaidExpenseRecognitionV1")throw new InvalidOperationException("Accrual handler registry identity changed.");}}}
