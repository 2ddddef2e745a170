using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV158SelfTest{public static void Run(){var p=AccrualSchedulePolicy.PeriodAt(2026,12,2);if(p.Year!=2027||p.Month!=2)throw new InvalidOperationException("Schedule month rollover changed.");}}}
