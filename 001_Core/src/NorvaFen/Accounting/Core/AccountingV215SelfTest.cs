using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV215SelfTest{public static void Run(){if(Array.IndexOf(AccountingDefaultPostingHandlers.ExpectedHandlerKeys(),"PayrollOpeningBalanceV1")<0)throw new InvalidOperationException("Payroll opening handler missing.");}}}
