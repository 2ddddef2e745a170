using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV195SelfTest{public static void Run(){if(BudgetScenarioPolicy.DemandKind("Reforecast")!="Reforecast")throw new InvalidOperationException("Reforecast policy invalid.");}}}
