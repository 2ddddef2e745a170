using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV125SelfTest{public static void Run(){var s=new AccountableWorkbenchSnapshot{AsOfLocal=DateTime.Today};if(s.Rows.Count!=0)throw new InvalidOperationException("Workbench initialization failed.");}}}
