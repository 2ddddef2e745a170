using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV168SelfTest{public static void Run(){var r=new AccrualReadinessReport();if(!r.Ready)throw new InvalidOperationException("Empty readiness report must be ready.");}}}
