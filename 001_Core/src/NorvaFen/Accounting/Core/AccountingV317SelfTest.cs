/*
 * Checks the release-candidate integrity stack: the gate service must load by name from the data
 * assembly, and the evidence pack type must exist.
 */
using System;
#pragma warning disable CS0618
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV317SelfTest
    {
        public static void Run()
        {
            if (Type.GetType("NorvaFen.Accounting.Data.SqliteReleaseCandidateGateService, NorvaFen.Accounting.Data") == null || typeof(ReleaseCandidateEvidencePack) == null) throw new InvalidOperationException("Release Candidate integrity stack missing.");
        }
    }
}
