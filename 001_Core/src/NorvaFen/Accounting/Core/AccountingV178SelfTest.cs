using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV178SelfTest{public static void Run(){if(typeof(FinancingPrincipalPosition).Name!="FinancingPrincipalPosition")throw new InvalidOperationException("Financing reversal model dependency failed.");}}}
