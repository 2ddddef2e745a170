using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV165SelfTest{public static void Run(){if(AccrualSchedulePolicy.PlannedAmount(10001,3,2)!=3335)throw new InvalidOperationException("Remainder must stay in final installment.");}}}
