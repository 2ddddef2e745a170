/*
 * Checks that direction Input and account role InputTaxRecoverable are both accepted and returned
 * unchanged by their demand methods.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingV262SelfTest
    {
        public static void Run()
        {
            if (IndirectTaxDirections.Demand("Input") != "Input" || AccountRoleCatalog.DemandKnown("InputTaxRecoverable") != "InputTaxRecoverable") throw new InvalidOperationException("Indirect-tax master/roles failed.");
        }
    }
}
