/*
 * Verifies a failure log against a hash file whose name is the log path plus .sha256; a blank path
 * fails.
 */
namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingStartupFailureEvidenceVerifier
    {
        public static bool Verify(string failureLogPath)
        {
            if (string.IsNullOrWhiteSpace(failureLogPath)) return false;
            return AccountingStartupEvidenceVerifier.Verify(
                failureLogPath,
                failureLogPath + ".sha256");
        }
    }
}
