using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV191SelfTest{public static void Run(){var r=new BudgetApprovalResult{ContentSha256=new string('a',64),LineCount=1};if(r.ContentSha256.Length!=64||r.LineCount!=1)throw new InvalidOperationException("Budget approval model invalid.");}}}
