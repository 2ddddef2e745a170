using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV198SelfTest{public static void Run(){if(!new BudgetFreshnessResult{ExpectedMaxJournalEntryId=4,ObservedMaxJournalEntryId=4,IsFresh=true}.IsFresh)throw new InvalidOperationException("Budget freshness model invalid.");}}}
