using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV197SelfTest{public static void Run(){if(new BudgetRollupLine{PlanRevenueMinor=100,PlanExpenseMinor=60}.PlanNetMinor!=40)throw new InvalidOperationException("Budget rollup invalid.");}}}
