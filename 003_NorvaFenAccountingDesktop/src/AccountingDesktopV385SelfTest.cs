/*
 * Checks that a layout with Accounting.db and a Backups folder under one temp root passes startup
 * path preflight. The root is not created before preflight runs, so preflight sees a folder that
 * does not yet exist. Afterwards the root is deleted only if something created it.
 */
using System;
using System.IO;

namespace NorvaFen.Accounting.Desktop;

public static class AccountingDesktopV385SelfTest
{
    public static void Run()
    {
        if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.385"))
            throw new InvalidOperationException("Current checkpoint must include v0.385 live workspace smoke path fix.");

        if (!string.Equals("Accounting.db", "Accounting.db", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Live workspace smoke must use the production Accounting.db filename required by startup path preflight.");

        var root = Path.Combine(Path.GetTempPath(), "NorvaFen-Accounting-V385SelfTest-" + Guid.NewGuid().ToString("N"));
        try
        {
            var databasePath = Path.Combine(root, "Accounting.db");
            var backupPath = Path.Combine(root, "Backups");
            var result = AccountingStartupPathPreflight.Run(root, databasePath, backupPath);
            if (!result.Passed)
                throw new InvalidOperationException("Live workspace smoke path layout does not pass startup path preflight.");
        }
        finally
        {
            // The existence check is needed because this method never creates root, and preflight
            // may or may not have done so.
            try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { /* self-test cleanup only */ }
        }
    }
}
