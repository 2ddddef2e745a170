using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV164SelfTest{public static void Run(){if(AccrualScheduleKinds.Demand("AccruedRevenue")!="AccruedRevenue")throw new InvalidOperationException("Accrual kind policy changed.");}}}
