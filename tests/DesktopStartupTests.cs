/*
 * Each test parses a mode's arguments, runs that mode against a new temporary folder, and checks
 * the report it writes. Results that depend on the platform are split on OnWindows. Off-Windows
 * runs are expected to fail at the runtime preflight, and self-test errors are excused there only
 * when a WPF assembly fails to load. The path test redirects the data root through an environment
 * variable and restores it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using NorvaFen.Accounting.Desktop;
using Xunit;

namespace NorvaFen.Tests
{
    /// <summary>
    /// The accounting program's headless modes, each entered the way App.OnStartup enters it: the
    /// mode's command-line parser, then its runner. Off Windows the runtime preflight refuses the
    /// normal start (Windows, x86, .NET 4.8), and Mono serves no WPF assemblies.
    /// </summary>
    public class DesktopStartupTests
    {
        /// <summary>
        /// Selects between the Windows expectation, a pass, and the off-Windows one, a preflight
        /// failure.
        /// </summary>
        private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        /// <summary>
        /// These assembly names may fail to load off Windows; they excuse self-test errors and
        /// probe references that stay unresolved.
        /// </summary>
        private static readonly string[] WpfAssemblies = { "PresentationCore", "PresentationFramework", "WindowsBase", "System.Xaml" };

        private static string NewRoot()
        {
            // A GUID-named folder under the system temp path, so no two runs share files.
            string root = Path.Combine(Path.GetTempPath(), "norvafen-startup-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        private static bool IsMissingWpf(string error)
        {
            // True only for a load failure naming one of the WPF assemblies; a null error is never
            // excused.
            return error != null && error.Contains("Could not load") && WpfAssemblies.Any(error.Contains);
        }

        [Fact]
        public void EachModeTakesOnlyItsOwnSwitches()
        {
            // The arguments hold an upper-case switch, a quoted root and an unknown switch. The
            // smoke parser still enables, strips the quotes and turns the root into a full path,
            // while every other mode's parser stays disabled.
            string[] args = { "--STARTUP-SMOKE", "--startup-smoke-root=\"rooted\"", "--unknown" };
            AccountingStartupSmokeOptions smoke = AccountingStartupSmokeCommandLine.Parse(args);
            Assert.True(smoke.Enabled);
            Assert.Equal(Path.GetFullPath("rooted"), smoke.Root);
            Assert.False(AccountingAcceptanceCommandLine.Parse(args).Enabled);
            Assert.False(AccountingWorkspaceSmokeCommandLine.Parse(args).Enabled);
            Assert.False(AccountingManagedDependencyProbeCommandLine.Parse(args).Enabled);
            Assert.False(AccountingDesignPreviewCommandLine.Parse(args).Enabled);

            // When --report repeats, the last value wins, and null arguments give a disabled mode.
            // The workspace root loses its quotes but, unlike the smoke root, is kept as written
            // rather than made into a full path.
            var acceptance = AccountingAcceptanceCommandLine.Parse(new[] { "--acceptance", "--keep-acceptance-db", "--report=r1.txt", "--report=r2.txt" });
            Assert.True(acceptance.Enabled && acceptance.KeepDatabase);
            Assert.Equal(Path.GetFullPath("r2.txt"), acceptance.ReportPath);
            Assert.False(AccountingStartupSmokeCommandLine.Parse(null).Enabled);
            Assert.Equal("ws root", AccountingWorkspaceSmokeCommandLine.Parse(new[] { "--workspace-smoke-root=\"ws root\"" }).RootPath);
            // A runner without its switch, or the startup smoke without a root, refuses before touching any folder.
            Assert.Throws<InvalidOperationException>(() => AccountingStartupSmokeRunner.Run(new AccountingStartupSmokeOptions { Enabled = true }));
            Assert.Throws<InvalidOperationException>(() => AccountingManagedDependencyProbeRunner.Run(new AccountingManagedDependencyProbeOptions()));
        }

        [Fact]
        public void NormalStartPathsPassPreflightAndStrayPathsAreRefused()
        {
            string root = NewRoot();
            // The data root comes from NORVAFEN_ACCOUNTING_DATA_ROOT, and the finally block
            // restores the earlier value even if the preflight throws.
            string old = Environment.GetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT");
            Environment.SetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT", root);
            try
            {
                // The same arguments App.OnStartup hands to the path preflight.
                AccountingStartupPathReport report = AccountingStartupPathPreflight.Run(AccountingAppPaths.DataRoot, AccountingAppPaths.DatabasePath, AccountingAppPaths.BackupRoot);
                AccountingStartupPathPreflight.DemandPassed(report);
                // The database resolves to Accounting.db directly inside the redirected root.
                Assert.Equal(Path.Combine(root, "Accounting.db"), report.DatabasePath);
            }
            finally { Environment.SetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT", old); }

            // The folder root + "-other" starts with the same text as the root, yet a database
            // there must fail DATABASE_IN_DATA_ROOT, so the containment check cannot be a plain
            // string prefix. A database file not named Accounting.db fails DATABASE_FILE_NAME, and
            // the whole report fails with it.
            var outside = AccountingStartupPathPreflight.Run(root, Path.Combine(root + "-other", "Accounting.db"), Path.Combine(root, "Backups"));
            Assert.Contains(outside.Items, i => i.Code == "DATABASE_IN_DATA_ROOT" && !i.Passed);
            Assert.Throws<InvalidOperationException>(() => AccountingStartupPathPreflight.DemandPassed(outside));
            var renamed = AccountingStartupPathPreflight.Run(root, Path.Combine(root, "Other.db"), Path.Combine(root, "Backups"));
            Assert.Contains(renamed.Items, i => i.Code == "DATABASE_FILE_NAME" && !i.Passed);
            Assert.False(renamed.Passed);
        }

        [Fact]
        public void StartupSmokeModeRunsTheNormalStartOnAFreshFolder()
        {
            // The data subfolder does not exist yet, so the runner must create it. The report and
            // its hash file must verify on every platform.
            string root = Path.Combine(NewRoot(), "data");
            var options = AccountingStartupSmokeCommandLine.Parse(new[] { "--startup-smoke", "--startup-smoke-root=" + root });
            AccountingStartupSmokeRunResult result = AccountingStartupSmokeRunner.Run(options);
            string text = File.ReadAllText(result.ReportPath);
            Assert.True(AccountingStartupEvidenceVerifier.Verify(result.ReportPath, result.HashPath));
            if (OnWindows)
            {
                // On Windows the run passes and reports that it created the database for the first
                // time.
                Assert.True(result.Passed, text);
                Assert.Contains("FIRST_DATABASE_CREATION: true", text);
                return;
            }
            // Off Windows the start fails at the runtime preflight and still writes exactly one
            // log under Diagnostics.
            Assert.False(result.Passed);
            Assert.Contains("ERROR: Normal startup runtime preflight failed.", text);
            Assert.Single(Directory.GetFiles(Path.Combine(root, "Diagnostics"), "*.log"));
            // The refused start left its run marker; the next start reports it and the lock is free again.
            AccountingStartupSmokeRunResult second = AccountingStartupSmokeRunner.Run(options);
            Assert.DoesNotContain("single-instance", File.ReadAllText(second.ReportPath));
            Assert.True(AccountingStartupRunMarker.Begin(root, DateTime.UtcNow).PreviousMarkerFound);
        }

        [Fact]
        public void WorkspaceSmokeModeRunsOnAFreshFolder()
        {
            string root = Path.Combine(NewRoot(), "ws");
            var options = AccountingWorkspaceSmokeCommandLine.Parse(new[] { "--workspace-smoke", "--workspace-smoke-root=" + root });
            AccountingWorkspaceSmokeResult result = AccountingWorkspaceSmokeRunner.Run(options);
            string text = File.ReadAllText(result.ReportPath);
            // Off Windows the report names RUNTIME_PREFLIGHT as the step that failed. On either
            // platform, the last line is the OVERALL verdict that matches Passed.
            if (OnWindows) Assert.True(result.Passed, text);
            else Assert.Contains("at RUNTIME_PREFLIGHT", text);
            Assert.EndsWith("OVERALL: " + (result.Passed ? "PASS" : "FAIL"), text.Trim());
        }

        [Fact]
        public void AcceptanceModeChecksTheDatabaseAndWritesHashedReports()
        {
            string root = NewRoot();
            var options = AccountingAcceptanceCommandLine.Parse(new[] { "--acceptance", "--acceptance-root=" + root });
            AccountingAcceptanceRunResult result = AccountingAcceptanceRunner.Run(options);
            string text = File.ReadAllText(result.ReportPath);
            // Each section is matched after a newline, so it must begin a line and read PASS on
            // every platform.
            foreach (string section in new[] { "DATABASE", "DATABASE FINGERPRINT", "DATABASE DETERMINISM", "BUILD IDENTITY", "RECOVERY SNAPSHOT", "CLEANUP" })
                Assert.Contains("\n" + section + ": PASS", text);
            // The returned hash must equal one recomputed from the report text, and the JSON
            // report must carry the same hash.
            Assert.Equal(AccountingAcceptanceReportWriter.Sha256Text(text), result.ReportSha256);
            Assert.Contains(result.ReportSha256, File.ReadAllText(result.JsonPath));
            // The work database is removed after a passed run and kept for diagnosis otherwise.
            Assert.Equal(result.Passed, !File.Exists(result.DatabasePath));
            // "FAILURE CODES: " is 15 characters, so Substring(15) leaves the comma-separated
            // codes. Off Windows, every code must be one of the preflight, payload or self-test
            // codes listed below.
            string codes = text.Split('\n').Single(l => l.StartsWith("FAILURE CODES: ")).Substring(15).Trim();
            if (OnWindows) Assert.True(result.Passed, text);
            else Assert.All(codes.Split(','), code => Assert.Contains(code, new[] { "PREFLIGHT_OS_WINDOWS", "PREFLIGHT_NET_FRAMEWORK_48", "PREFLIGHT_PROCESS_X86", "PREFLIGHT_SQLITE_NATIVE_X86", "PREFLIGHT_MANAGED_DEPENDENCY_CLOSURE", "RUNTIME_PAYLOAD", "SELF_TESTS" }));
        }

        [Fact]
        public void SelfTestSuitePassesEveryCaseOffTheWindowsUi()
        {
            // Every catalog case must yield a result, and a failure is tolerated only off Windows
            // when its error is a WPF load failure.
            AccountingSelfTestSuiteReport report = AccountingSelfTestRunner.RunAll();
            Assert.Equal(AccountingSelfTestCatalog.Create().Count, report.Results.Count);
            var failed = report.Results.Where(r => !r.Passed && !(!OnWindows && IsMissingWpf(r.Error))).ToList();
            Assert.True(failed.Count == 0, string.Join("\n\n", failed.Select(r => r.Id + ": " + r.Error)));
        }

        [Fact]
        public void DependencyProbeModeResolvesTheProgramsClosureAndWritesItsReport()
        {
            string report = Path.Combine(NewRoot(), "probe.txt");
            // The switch is upper-case and the report path is quoted; the runner must write to the
            // unquoted path, since that is the one read back.
            var options = AccountingManagedDependencyProbeCommandLine.Parse(new[] { "--DEPENDENCY-PROBE", "--dependency-probe-report=\"" + report + "\"" });
            Assert.True(options.Enabled);
            AccountingManagedDependencyProbeResult result = AccountingManagedDependencyProbeRunner.Run(options);
            string text = File.ReadAllText(report);
            Assert.True(File.Exists(result.HashPath));
            // The data assembly must resolve from the program folder, and the report's hash file
            // must exist.
            Assert.Contains(result.Closure.References, r => r.Reference.StartsWith("NorvaFen.Accounting.Data,") && r.Resolver == "program folder");
            // Mono serves no WPF assemblies; they are the only references that may stay open here.
            foreach (var open in result.Closure.References.FindAll(r => !r.Resolved))
                Assert.Contains(open.Reference.Split(',')[0], WpfAssemblies);
            // Passed must mean exactly that no references remain unresolved, and the report ends
            // with the matching OVERALL line.
            Assert.Equal(result.Closure.UnresolvedCount == 0, result.Passed);
            Assert.EndsWith("OVERALL: " + (result.Passed ? "PASS" : "FAIL"), text.Trim());
        }

        [Fact]
        public void DesignPreviewDeletesOnlyItsOwnTempFolders()
        {
            // The switch is matched regardless of case.
            Assert.True(AccountingDesignPreviewCommandLine.Parse(new[] { "--Design-Preview" }).Enabled);
            string temp = Path.GetTempPath();
            // A folder in temp named with the design-preview prefix is disposable. Temp itself, a
            // path whose .. segments climb above temp, a differently named folder and a blank path
            // are all refused.
            Assert.True(AccountingDesignPreviewRunner.IsDisposableRoot(Path.Combine(temp, "NorvaFen-Accounting-DesignPreview-v0.402-abc")));
            Assert.False(AccountingDesignPreviewRunner.IsDisposableRoot(temp));
            Assert.False(AccountingDesignPreviewRunner.IsDisposableRoot(Path.Combine(temp, "other", "..", "..", "NorvaFen-Accounting-DesignPreview-v0.402-abc")));
            Assert.False(AccountingDesignPreviewRunner.IsDisposableRoot(Path.Combine(temp, "NorvaFen-Accounting-Other")));
            Assert.False(AccountingDesignPreviewRunner.IsDisposableRoot(" "));
        }
    }
}
