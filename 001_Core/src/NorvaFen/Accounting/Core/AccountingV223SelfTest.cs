using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV223SelfTest{public static void Run(){if(IntercompanyPolicy.Amount(1)!=1)throw new InvalidOperationException("Intercompany amount policy failed.");}}}
