using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV124SelfTest{public static void Run(){var r=new AccountableHealthReport();r.Items.Add(new AccountableHealthItem{Severity="Blocker",Count=1});if(!r.HasBlockers)throw new InvalidOperationException("Accountable health blocker failed.");}}}
