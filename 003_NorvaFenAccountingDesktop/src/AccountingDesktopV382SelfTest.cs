/*
 * Checks that acceptance cleanup can remove a work folder holding a SQLite database that was just
 * opened and closed through a pooled connection. It creates a throwaway temp folder with one table
 * in a database and closes the connection. It then asks AccountingAcceptanceCleanup.Run to remove
 * the folder. The check fails unless the report says cleanup was attempted, passed and retained
 * nothing, and the folder is gone.
 */
using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Desktop;

public static class AccountingDesktopV382SelfTest
{
    public static void Run()
    {
        if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.382"))
            throw new InvalidOperationException("Current checkpoint must include v0.382 Windows acceptance cleanup fix.");

        var root = Path.Combine(Path.GetTempPath(), "NorvaFen-Accounting-V382-Cleanup-" + Guid.NewGuid().ToString("N"));
        var databasePath = Path.Combine(root, "pooled.db");
        Directory.CreateDirectory(root);
        try
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath
            };
            // With connection pooling, disposing the connection may leave the database file held
            // by the pool, which is the case the cleanup has to handle.
            using (var connection = new SqliteConnection(builder.ToString()))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "CREATE TABLE cleanup_probe(id INTEGER PRIMARY KEY);";
                command.ExecuteNonQuery();
            }

            var report = AccountingAcceptanceCleanup.Run(root, true, false);
            if (!report.Attempted || !report.Passed || report.Retained || Directory.Exists(root))
                throw new InvalidOperationException("Acceptance cleanup must release pooled SQLite handles and remove disposable work data.");
        }
        finally
        {
            // Handles are released again before the fallback delete, so a check that throws early
            // does not leave pooled handles blocking removal of the temp folder.
            AccountingAcceptanceCleanup.ReleaseDatabaseHandles();
            if (Directory.Exists(root))
            {
                try { Directory.Delete(root, true); }
                catch { }
            }
        }
    }
}
