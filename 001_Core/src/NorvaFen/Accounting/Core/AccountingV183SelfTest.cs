using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV183SelfTest{public static void Run(){var r=new FinancingReadinessReport();r.Items.Add(new FinancingReadinessItem{Passed=true});if(!r.Ready)throw new InvalidOperationException("Financing readiness aggregation failed.");}}}
