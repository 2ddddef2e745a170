/*
 * Checks the component built for policy PP-1 with amount 100: it must carry code ProvisionPolicy,
 * amount 100, and PP-1 as its dimension value UID.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV254SelfTest
    {
        public static void Run()
        {
            var component = ProvisionDocumentLinkPolicy.BuildPolicyComponent("PP-1", 100);
            if (component.ComponentCode != "ProvisionPolicy" || component.AmountMinor != 100 || component.DimensionValueStableUid != "PP-1") throw new InvalidOperationException("Provision policy component contract failed.");
        }
    }
}
