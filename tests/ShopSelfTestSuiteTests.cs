/*
 * Runs every self-test suite through SelfTestService and fails on any failure not in the
 * KnownFailing list. The constructor points the data and licence directories at a fresh temporary
 * root, sets up the database and answers the trial check with an active trial. Dispose undoes
 * those steps in reverse order and deletes the root. The test also requires each listed name to
 * appear in backticks in the repository's README.md, which Readme finds by walking up from the
 * test binaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    /// <summary>
    /// Settings → Maintenance → "Run self-test": every *SelfTest suite of the shop, run by
    /// SelfTestService as the settings screen runs it, under the code's own QA trial decision.
    /// Only the suites README.md names as left failing may fail.
    /// </summary>
    [Collection("Shop data directory")]
    public class ShopSelfTestSuiteTests : IDisposable
    {
        /// <summary>The suites README.md names as left failing, with the reason there (WPF, Windows, another version's checks).</summary>
        private static readonly string[] KnownFailing =
        {
            "BatchExpirySelfTest", "StockTransferWorkflowSelfTest", "TrialUiSelfTest", "ReceiptTemplateSelfTest", "PrroV054SelfTest",
            "ReceiptPrintingSelfTest", "ReplenishmentSelfTest", "TrialEntitlementSelfTest",
            "MiniT400DebtSelfTest", "DirectorPayrollSelfTest"
        };

        /// <summary>
        /// The GUID makes each run's root unique.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "norvafen-selftests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both are undone in Dispose, the trial decision first.
        /// </summary>
        private readonly IDisposable _database, _trial;

        public ShopSelfTestSuiteTests()
        {
            Directory.CreateDirectory(_root);
            // The environment variables are process-wide and are cleared in Dispose.
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", Path.Combine(_root, "data"));
            Environment.SetEnvironmentVariable("NORVAFEN_LICENSE_DIRECTORY", Path.Combine(_root, "license"));
            AppPaths.EnsureDataLayoutAndMigrateLegacy();
            _database = Database.InitializeAutomatedTestDatabaseForCurrentContext(Path.Combine(_root, "host.db"));
            // The answer is an active trial with seven days left, measured from now.
            _trial = DesktopEntitlement.UseQaDecision(() => new TrialAccessDecision
            {
                State = TrialAccessState.TrialActive, ExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(7), Remaining = TimeSpan.FromDays(7)
            });
        }

        public void Dispose()
        {
            _trial.Dispose(); _database.Dispose();
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", null);
            Environment.SetEnvironmentVariable("NORVAFEN_LICENSE_DIRECTORY", null);
            // Pooled SQLite connections can keep the database file open, so the pools are cleared
            // before the folder is deleted.
            SqliteConnection.ClearAllPools();
            // A failed delete is ignored so it can't fail the test.
            try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static string Readme()
        {
            // Walks up from the binaries' folder to the first folder holding both README.md and a
            // tests folder.
            for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
                if (File.Exists(Path.Combine(folder.FullName, "README.md")) && Directory.Exists(Path.Combine(folder.FullName, "tests")))
                    return File.ReadAllText(Path.Combine(folder.FullName, "README.md"));
            throw new FileNotFoundException("README.md");
        }

        [Fact]
        public void EverySelfTestSuitePassesBarThoseTheReadmeNames()
        {
            SelfTestReport report = new SelfTestService().Run();
            // More than 80 results must come back; the failure message shows the full report.
            Assert.True(report.Results.Count > 80, report.ToDisplayText());
            string readme = Readme();
            // Each name in the list must appear in README.md in backticks.
            Assert.All(KnownFailing, name => Assert.Contains("`" + name + "`", readme));
            // Any failure not on the list is collected with its message.
            string[] unexpected = report.Results.Where(x => !x.Passed && !KnownFailing.Contains(x.Name)).Select(x => x.Name + ": " + x.Message).ToArray();
            Assert.True(unexpected.Length == 0, string.Join(Environment.NewLine, unexpected));
        }
    }
}
