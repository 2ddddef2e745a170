using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV163SelfTest{public static void Run(){if(AccrualSchedulePolicy.PlannedAmount(1,1,0)!=1)throw new InvalidOperationException("Single-period recognition changed.");}}}
