using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV182SelfTest{public static void Run(){var r=new FinancingHealthReport();if(!r.Ready)throw new InvalidOperationException("Empty financing health must be ready.");}}}
