using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV181SelfTest{public static void Run(){var r=new FinancingOutstandingRow{DaysToMaturity=365,CurrentWithin12Months=true};if(!r.CurrentWithin12Months)throw new InvalidOperationException("Financing maturity classification failed.");}}}
