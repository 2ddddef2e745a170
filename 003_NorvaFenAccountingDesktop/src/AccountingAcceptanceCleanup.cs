/*
 * Deletes the disposable acceptance work directory after a run, retrying if needed, and reports
 * what happened. Run first asks ShouldDelete whether to delete at all. A retained directory is
 * reported as Passed, so keeping it is not counted as a failure. Before each delete attempt,
 * pooled SQLite connections are released, because a pooled connection can still hold the database
 * file open and block the recursive delete.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Threading;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingAcceptanceCleanupReport
    {
        public bool Attempted { get; set; }
        public bool Retained { get; set; }
        public bool Passed { get; set; }
        public string Message { get; set; }
    }

    public static class AccountingAcceptanceCleanup
    {
        /// <summary>
        /// Five tries, with waits of 100, 200, 300 and 400 ms between them, so about one second of
        /// waiting before giving up.
        /// </summary>
        private const int DeleteAttempts = 5;

        public static bool ShouldDelete(bool corePassed, bool keepDatabase)
        {
            return corePassed && !keepDatabase;
        }

        public static void ReleaseDatabaseHandles()
        {
            SqliteConnection.ClearAllPools();
        }

        public static AccountingAcceptanceCleanupReport Run(string workRoot, bool corePassed, bool keepDatabase)
        {
            // Both retention cases report Attempted false, Retained true and Passed true, and only
            // Message says which flag caused it.
            if (!ShouldDelete(corePassed, keepDatabase))
            {
                return new AccountingAcceptanceCleanupReport
                {
                    Attempted = false,
                    Retained = true,
                    Passed = true,
                    Message = keepDatabase
                        ? "Acceptance work database retained by explicit request."
                        : "Acceptance work database retained because the core gate did not pass."
                };
            }

            Exception last = null;
            for (int attempt = 1; attempt <= DeleteAttempts; attempt++)
            {
                try
                {
                    // Runs before every attempt. A directory that is already gone still counts as
                    // removed through the check below.
                    ReleaseDatabaseHandles();
                    if (Directory.Exists(workRoot))
                    {
                        Directory.Delete(workRoot, true);
                    }

                    // Checked again after Delete, so a delete that returned without removing the
                    // directory counts as a failed attempt rather than success.
                    if (!Directory.Exists(workRoot))
                    {
                        return new AccountingAcceptanceCleanupReport
                        {
                            Attempted = true,
                            Retained = false,
                            Passed = true,
                            Message = "Disposable acceptance work directory was removed after releasing SQLite pools."
                        };
                    }

                    last = new IOException("Disposable acceptance work directory still exists after cleanup.");
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Only IOException and UnauthorizedAccessException reach here and are retried;
                    // any other exception leaves Run at once.
                    last = ex;
                }

                if (attempt < DeleteAttempts)
                {
                    Thread.Sleep(100 * attempt);
                }
            }

            // Failure sets Retained true and Passed false, and Message ends with the last error's
            // text, or with "unknown cleanup error." if none was recorded.
            return new AccountingAcceptanceCleanupReport
            {
                Attempted = true,
                Retained = true,
                Passed = false,
                Message = "Acceptance cleanup failed after " + DeleteAttempts + " attempts: " + (last == null ? "unknown cleanup error." : last.Message)
            };
        }
    }
}
