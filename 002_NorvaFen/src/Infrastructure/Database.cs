/*
 * Opens SQLite connections to the shop database: the configured file, or a per-async-flow test
 * file held in an AsyncLocal. Every connection opened through Open is handed to
 * EntitlementSqlGuard with the business-write check and an optional completion policy. The public
 * openers differ only in that policy delegate. OpenUnguarded sets the connection options and
 * registers two SQL functions and a busy timeout. The checkpoint helpers run wal_checkpoint on a
 * guarded connection, and the test helpers swap the path inside a disposable scope that restores
 * the previous value.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// The shop's SQLite file. Every business connection carries the trial/licence write guard; a
    /// test context (AsyncLocal) points the current flow at its own file.
    /// </summary>
    public static partial class Database
    {
        /// <summary>
        /// The value flows into tasks and awaits started by the flow that set it, so parallel tests
        /// each see their own path. A value set inside a child flow does not reach its caller.
        /// </summary>
        private static readonly AsyncLocal<string> TestDatabasePath = new AsyncLocal<string>();

        public static bool IsAutomatedTestContext => !string.IsNullOrEmpty(TestDatabasePath.Value);

        public static bool IsDatabasePathOverridden => IsAutomatedTestContext;

        /// <summary>
        /// A test path, when set, wins over the configured one; with no test scope this is
        /// AppPaths.DatabasePath.
        /// </summary>
        public static string EffectiveDatabasePath => TestDatabasePath.Value ?? AppPaths.DatabasePath;

        public sealed class CheckpointResult
        {
            public long Busy { get; set; }
            public long Log { get; set; }
            public long Checkpointed { get; set; }
        }

        /// <summary>
        /// Passes null as the completion policy, so only the CanBusinessWrite delegate and no
        /// completion writer reach the guard.
        /// </summary>
        public static SqliteConnection OpenConnection()
        {
            return Open(null);
        }

        /// <summary>Login only: may record last_login_at, nothing else, whatever the trial state.</summary>
        public static SqliteConnection OpenAuthenticationMetadataConnection()
        {
            return Open(EntitlementCompletionPolicy.Authentication);
        }

        public static SqliteConnection OpenCashShiftCompletionConnection()
        {
            return Open(EntitlementCompletionPolicy.CashShiftClose);
        }

        public static SqliteConnection OpenCheckboxFiscalCompletionConnection()
        {
            return Open(EntitlementCompletionPolicy.CheckboxFiscalReceipt);
        }

        public static SqliteConnection OpenCheckboxLegacyShiftRecoveryConnection()
        {
            return Open(EntitlementCompletionPolicy.CheckboxLegacyShiftRecovery);
        }

        public static SqliteConnection OpenMiniFiscalCompletionConnection()
        {
            return Open(EntitlementCompletionPolicy.MiniFiscalReceipt);
        }

        /// <summary>
        /// The connection is opened before the guard attaches. If Attach throws, the open
        /// connection is disposed and the exception is rethrown unchanged, so a caller never
        /// receives a connection without the guard.
        /// </summary>
        private static SqliteConnection Open(Func<int, string, string, string, bool> completionWrite)
        {
            SqliteConnection connection = OpenUnguarded(EffectiveDatabasePath);
            try
            {
                EntitlementSqlGuard.Attach(connection, DesktopEntitlement.CanBusinessWrite, null, completionWrite);
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        private static SqliteConnection OpenUnguarded(string path)
        {
            // GetFullPath first resolves a relative path against the current directory. The
            // directory is created so that ReadWriteCreate can make a new file on first start. A
            // path at a drive root has no directory name and skips creation.
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // With pooling off, disposing a connection really closes the file. ForeignKeys turns
            // on constraint enforcement for this connection, and DefaultTimeout is the command
            // timeout in seconds.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private,
                Pooling = false,
                ForeignKeys = true,
                DefaultTimeout = 30
            };
            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            // The third argument marks the function deterministic. It returns 1 or 0 because
            // SQLite has no boolean type, so SQL can test it directly in a WHERE clause.
            connection.CreateFunction("normalized_contains_ci", (string source, string query) => SearchTextMatcher.NormalizedContains(source, query) ? 1 : 0, true);
            // Registering like replaces SQLite's built-in LIKE operator on this connection. SQLite
            // evaluates X LIKE Y as like(Y, X), which is why the pattern comes first: for name
            // LIKE '%milk%' the lambda receives ('%milk%', name).
            connection.CreateFunction("like", (string pattern, string value) => SearchTextMatcher.Like(pattern, value), true);
            using (var command = connection.CreateCommand())
            {
                // busy_timeout is in milliseconds. A statement that meets a lock held by another
                // connection keeps retrying for up to 10 seconds before failing as busy.
                command.CommandText = "PRAGMA busy_timeout=10000;";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>BEGIN IMMEDIATE: the write lock is taken at once, so two tills never deadlock on upgrade.</summary>
        public static SqliteTransaction BeginWriteTransaction(SqliteConnection connection)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            // false is the deferred flag, so the transaction starts immediate rather than
            // deferred.
            return connection.BeginTransaction(false);
        }

        public static CheckpointResult CheckpointWal()
        {
            return Checkpoint("FULL");
        }

        public static void CheckpointWalAndTruncate()
        {
            // Opening a missing file would create it, with its directory, through ReadWriteCreate.
            // Returning first avoids making an empty database just to truncate its log.
            if (!File.Exists(EffectiveDatabasePath)) return;
            Checkpoint("TRUNCATE");
        }

        private static CheckpointResult Checkpoint(string mode)
        {
            // Goes through OpenConnection, so the checkpoint runs on a guarded connection to the
            // effective path, including a test file.
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA wal_checkpoint(" + mode + ");";
                using (var reader = command.ExecuteReader())
                {
                    var result = new CheckpointResult();
                    if (reader.Read())
                    {
                        result.Busy = reader.GetInt64(0);
                        result.Log = reader.GetInt64(1);
                        result.Checkpointed = reader.GetInt64(2);
                    }
                    return result;
                }
            }
        }

        /// <summary>Points the current async flow at a test database file until disposed.</summary>
        public static IDisposable UseAutomatedTestDatabaseForCurrentContext(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Test database path is required.", nameof(path));
            // The earlier value is kept so that nested scopes unwind in order. With scope A and
            // then scope B, disposing B restores A's path, and disposing A restores no override.
            string previous = TestDatabasePath.Value;
            // GetFullPath never yields an empty string here, so IsAutomatedTestContext becomes
            // true for this flow.
            TestDatabasePath.Value = Path.GetFullPath(path);
            return new TestScope(previous);
        }

        public static IDisposable InitializeAutomatedTestDatabaseForCurrentContext(string path)
        {
            // The scope is set before Initialize runs, so the schema is built in the test file
            // rather than the configured database. If Initialize fails, the scope is disposed so
            // the flow is not left pointing at a half-made file.
            IDisposable scope = UseAutomatedTestDatabaseForCurrentContext(path);
            try
            {
                Initialize();
                return scope;
            }
            catch
            {
                scope.Dispose();
                throw;
            }
        }

        /// <summary>Initializes the database of a QA data folder; refuses the real one.</summary>
        public static void InitializeAutomatedQaDataDirectory()
        {
            // Initialize works on whatever location AppPaths reports. Without the QA override that
            // would be the normal data folder, so the call is refused.
            if (!AppPaths.IsQaDataDirectoryOverridden)
                throw new InvalidOperationException("QA initialization requires NORVAFEN_QA_DATA_DIRECTORY.");
            Initialize();
        }

        private sealed class TestScope : IDisposable
        {
            private readonly string _previous;
            private bool _disposed;
            internal TestScope(string previous) { _previous = previous; }
            public void Dispose()
            {
                // A second Dispose returns here and so cannot overwrite a value set after the
                // first one.
                if (_disposed) return;
                TestDatabasePath.Value = _previous;
                _disposed = true;
            }
        }
    }
}
