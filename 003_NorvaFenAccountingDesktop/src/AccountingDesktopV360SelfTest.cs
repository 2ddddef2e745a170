/*
 * Writes a failure diagnostic into a unique temp folder and checks that the failure evidence
 * verifier accepts what was just written. The value returned by WriteFailure goes straight into
 * Verify. The folder is deleted afterwards, and cleanup errors are ignored.
 */
using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV360SelfTest
    {
        public static void Run()
        {
            var root = Path.Combine(Path.GetTempPath(), "norvafen-failure-" + Guid.NewGuid().ToString("N"));
            try
            {
                var verified = AccountingStartupFailureEvidenceVerifier.Verify(AccountingStartupDiagnostics.WriteFailure(root, "TEST", new InvalidOperationException("x"), DateTime.UtcNow));
                if (!verified) { throw new InvalidOperationException("Startup failure evidence hash verification failed."); }
            }
            finally { try { Directory.Delete(root, true); } catch { } }
        }
    }
}
