using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV119SelfTest{public static void Run(){if(Array.IndexOf(AccountingDefaultPostingHandlers.ExpectedHandlerKeys(),"AccountableReimbursableExpenseV1")<0)throw new InvalidOperationException("Reimbursable expense handler missing.");}}}
