/*
 * Checks that a release-candidate gate report with Status set to Ready reports Ready as true.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV314SelfTest
    {
        public static void Run()
        {
            if (!new ReleaseCandidateGateReport { Status = "Ready" }.Ready) throw new InvalidOperationException("RC gate model failed.");
        }
    }
}
