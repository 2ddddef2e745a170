using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV192SelfTest{public static void Run(){if(new BudgetActualLine{AccountType="Revenue",ActualMinor=10}.ActualMinor!=10)throw new InvalidOperationException("Budget actual model invalid.");}}}
