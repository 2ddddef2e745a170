using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV140SelfTest{public static void Run(){var r=new CounterpartySettlementReadinessReport();r.Items.Add(new CounterpartySettlementReadinessItem{Passed=true});if(!r.Ready)throw new InvalidOperationException("Settlement readiness model failed.");}}}
