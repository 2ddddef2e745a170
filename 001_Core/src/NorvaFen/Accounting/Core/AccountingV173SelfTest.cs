using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV173SelfTest{public static void Run(){if(FinancingPrincipalPolicy.DeltaFor("BorrowingPrincipalPayment",100)!=-100)throw new InvalidOperationException("Financing principal delta policy failed.");}}}
