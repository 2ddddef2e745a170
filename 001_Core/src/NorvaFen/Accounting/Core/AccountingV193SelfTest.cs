using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV193SelfTest{public static void Run(){if(new BudgetVarianceLine{AccountType="Expense",PlanMinor=100,ActualMinor=80}.FavorableVarianceMinor!=20)throw new InvalidOperationException("Budget variance direction invalid.");}}}
