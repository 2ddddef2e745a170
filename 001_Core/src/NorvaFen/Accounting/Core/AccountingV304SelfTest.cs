/*
 * Checks that checkpoint "0.304" and a 64-character string both pass the release-candidate demand
 * checks.
 */
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV304SelfTest
    {
        public static void Run()
        {
            ReleaseCandidatePolicy.DemandCheckpoint("0.304");
            ReleaseCandidatePolicy.DemandSha(new string('a', 64));
        }
    }
}
