using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV126SelfTest{public static void Run(){var r=new AccountableReadinessReport();r.Items.Add(new AccountableReadinessItem{Passed=true});if(!r.Ready)throw new InvalidOperationException("Readiness model failed.");}}}
