using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV199SelfTest{public static void Run(){var r=new BudgetHealthReport();r.Issues.Add(new BudgetHealthIssue{Severity="Warning"});if(!r.CanReview||r.WarningCount!=1)throw new InvalidOperationException("Budget health semantics invalid.");}}}
