using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV189SelfTest{public static void Run(){if(BudgetScenarioPolicy.DemandDimensionMode("CostCenterProject")!="CostCenterProject")throw new InvalidOperationException("Budget scenario policy invalid.");}}}
