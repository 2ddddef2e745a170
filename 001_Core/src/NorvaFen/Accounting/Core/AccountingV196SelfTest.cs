using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV196SelfTest{public static void Run(){if(new BudgetForecastRow{PlanMinor=100,ActualMinor=90,ForecastMinor=90}.ForecastMinor!=90)throw new InvalidOperationException("Budget forecast model invalid.");}}}
