using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV171SelfTest{public static void Run(){if(FinancingTermsPolicy.InterestMinor(100000,1200,30,"Actual360")!=1000)throw new InvalidOperationException("Deterministic financing interest math changed.");}}}
