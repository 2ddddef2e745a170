/*
 * Checks by name that the release-candidate evidence-pack service type loads from the data
 * assembly; Type.GetType returns null otherwise.
 */
using System;
#pragma warning disable CS0618
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV312SelfTest
    {
        public static void Run()
        {
            if (Type.GetType("NorvaFen.Accounting.Data.SqliteReleaseCandidateEvidencePackService, NorvaFen.Accounting.Data") == null) throw new InvalidOperationException("RC evidence-pack service missing.");
        }
    }
}
