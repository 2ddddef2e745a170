using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV121SelfTest{public static void Run(){if(AccountableSettlementPolicy.Kind("AccountableAdvanceIssue","AccountableExpenseReport")!="AdvanceExpense")throw new InvalidOperationException("Settlement pair policy failed.");}}}
