using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV200SelfTest{public static void Run(){var r=new BudgetReadinessReport();if(!r.Ready)throw new InvalidOperationException("Budget readiness default invalid.");}}}
