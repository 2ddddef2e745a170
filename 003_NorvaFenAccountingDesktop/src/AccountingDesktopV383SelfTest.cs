/*
 * Checks that the acceptance report writer publishes startup evidence that verifies against its
 * hash file, and that it can do so twice in a row. It writes a report twice to the same path and
 * verifies each report and hash pair. It then confirms that the second payload replaced the first
 * and that no temp files named after the report remain. Any failed check throws, and the temp
 * folder is deleted either way.
 */
using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop;

public static class AccountingDesktopV383SelfTest
{
    public static void Run()
    {
        if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.383"))
            throw new InvalidOperationException("Current checkpoint must include v0.383 startup evidence publish retry.");

        var root = Path.Combine(Path.GetTempPath(), "NorvaFen-Accounting-V383-Evidence-" + Guid.NewGuid().ToString("N"));
        var reportPath = Path.Combine(root, "startup-last.json");
        Directory.CreateDirectory(root);
        try
        {
            var first = AccountingAcceptanceReportWriter.Write(reportPath, "{\"pass\":1}\n");
            if (!AccountingStartupEvidenceVerifier.Verify(first.ReportPath, first.HashPath))
                throw new InvalidOperationException("Initial atomic evidence publish must verify.");

            // The second write targets a file that already exists, so this covers publishing over
            // earlier evidence rather than only creating it.
            var second = AccountingAcceptanceReportWriter.Write(reportPath, "{\"pass\":2}\n");
            if (!AccountingStartupEvidenceVerifier.Verify(second.ReportPath, second.HashPath))
                throw new InvalidOperationException("Repeated atomic evidence publish must verify.");
            if (File.ReadAllText(reportPath).IndexOf("\"pass\":2", StringComparison.Ordinal) < 0)
                throw new InvalidOperationException("Repeated evidence publish must replace the prior payload.");
            // The pattern matches dot-prefixed temp names beside startup-last.json, and only the
            // top folder is searched. Any match means a publish left its temp file behind.
            if (Directory.GetFiles(root, ".startup-last.json.*.tmp", SearchOption.TopDirectoryOnly).Length != 0)
                throw new InvalidOperationException("Atomic evidence publish must not leak temp files.");
        }
        finally
        {
            try { Directory.Delete(root, true); }
            catch { }
        }
    }
}
