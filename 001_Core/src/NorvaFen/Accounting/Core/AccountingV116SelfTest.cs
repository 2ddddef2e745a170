using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV116SelfTest{public static void Run(){var d=AccountableAdvanceReturnProjection.Build(1,new DateTime(2026,8,25),500,Guid.NewGuid().ToString(),"BankAccount","BANK","x");if(d.DocumentType!="AccountableAdvanceReturn")throw new InvalidOperationException("Advance return projection failed.");}}}
