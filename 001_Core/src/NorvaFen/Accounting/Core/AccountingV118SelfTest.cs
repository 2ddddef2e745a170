using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV118SelfTest{public static void Run(){if(Array.IndexOf(AccountingDefaultPostingHandlers.ExpectedHandlerKeys(),"AccountableExpenseReportV1")<0)throw new InvalidOperationException("Expense report handler missing.");}}}
