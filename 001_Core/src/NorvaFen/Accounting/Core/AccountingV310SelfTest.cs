/*
 * Builds a passed RestoreCandidate proof and checks that its Passed flag reads back true.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV310SelfTest
    {
        public static void Run()
        {
            if (!new ReleaseCandidateProof { Kind = "RestoreCandidate", Passed = true }.Passed) throw new InvalidOperationException("RC restore proof model failed.");
        }
    }
}
