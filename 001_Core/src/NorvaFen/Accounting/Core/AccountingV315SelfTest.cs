/*
 * Uses typeof on the release-candidate export manifest type, which must exist for this to compile.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV315SelfTest
    {
        public static void Run()
        {
            if (typeof(ReleaseCandidateExportManifest) == null) throw new InvalidOperationException("RC export manifest model missing.");
        }
    }
}
