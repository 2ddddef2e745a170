using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV156SelfTest{public static void Run(){if(AccrualSchedulePolicy.PlannedAmount(100,3,0)!=33||AccrualSchedulePolicy.PlannedAmount(100,3,2)!=34)throw new InvalidOperationException("Minor-unit remainder policy changed.");}}}
