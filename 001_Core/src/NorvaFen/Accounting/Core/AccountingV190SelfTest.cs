using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV190SelfTest{public static void Run(){if(BudgetLinePolicy.DemandPlan(123L)!=123L||BudgetLinePolicy.DemandMonth(12)!=12)throw new InvalidOperationException("Budget line policy invalid.");}}}
