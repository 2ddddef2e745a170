/*
 * Checks a golden provision amount and the link from a document to its provision policy.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV261SelfTest
    {
        public static void Run()
        {
            // 100000 at 5000 basis points, which is half, must give exactly 50000.
            if (ProvisionMeasurementMath.AtRate(100000, 5000) != 50000) throw new InvalidOperationException("Golden provision calculation changed.");
            // The snapshot carries one PP component covering its full total of 100; the returned
            // link must carry UID PP.
            var link = ProvisionDocumentLinkPolicy.RequirePolicyComponent(new AccountingDocumentSnapshot { DocumentType = "ExpenseProvisionOpeningBalance", TotalMinor = 100, Components = { ProvisionDocumentLinkPolicy.BuildPolicyComponent("PP", 100) } });
            if (link.DimensionValueStableUid != "PP") throw new InvalidOperationException("Provision immutable document linkage failed.");
        }
    }
}
