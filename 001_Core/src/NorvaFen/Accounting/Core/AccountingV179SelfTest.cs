using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV179SelfTest{public static void Run(){var r=new FinancingOutstandingRow{DaysToMaturity=30,PrincipalOutstandingMinor=1};if(r.PrincipalOutstandingMinor!=1)throw new InvalidOperationException("Financing outstanding read model failed.");}}}
