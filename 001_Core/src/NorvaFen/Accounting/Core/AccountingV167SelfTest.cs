using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV167SelfTest{public static void Run(){var r=new AccrualHealthReport();if(!r.IsHealthy)throw new InvalidOperationException("Empty accrual health report must be healthy.");}}}
