using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV194SelfTest{public static void Run(){if(new CashBudgetVarianceLine{PlannedInflowMinor=100,PlannedOutflowMinor=20,ActualInflowMinor=120,ActualOutflowMinor=30}.VarianceMinor!=10)throw new InvalidOperationException("Cash budget variance invalid.");}}}
