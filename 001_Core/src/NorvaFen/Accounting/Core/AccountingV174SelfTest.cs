using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV174SelfTest{public static void Run(){if(FinancingTermsPolicy.InterestMinor(365000,1000,1,"Actual365")!=100)throw new InvalidOperationException("Daily financing interest forecast math failed.");}}}
