/*
 * Runs the allocation rule demand check on a populated draft; any exception it throws propagates
 * and fails Run.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV235SelfTest
    {
        public static void Run()
        {
            ManagementAllocationRulePolicy.Demand(new ManagementAllocationRuleDraft { OrganizationId = 1, RuleCode = "OH", Name = "Overhead", SourceAccountId = 1, CurrencyCode = "UAH", DriverId = 1, EffectiveFrom = new DateTime(2026, 1, 1) });
        }
    }
}
