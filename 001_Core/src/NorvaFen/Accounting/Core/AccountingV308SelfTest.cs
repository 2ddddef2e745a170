/*
 * Builds a release-candidate database fingerprint with checkpoint 0.308 and checks that it reads
 * back unchanged.
 */
using System;
namespace NorvaFen.Accounting.Core
{
    public static class AccountingV308SelfTest
    {
        public static void Run()
        {
            if (new ReleaseCandidateDatabaseFingerprint { Checkpoint = "0.308" }.Checkpoint != "0.308") throw new InvalidOperationException("RC fingerprint model failed.");
        }
    }
}
