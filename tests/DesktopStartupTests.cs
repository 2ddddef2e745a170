using System;
using System.IO;
using NorvaFen.Accounting.Desktop;
using Xunit;

namespace NorvaFen.Tests
{
    public class DesktopStartupTests
    {
        private static readonly string[] WpfAssemblies = { "PresentationCore", "PresentationFramework", "WindowsBase", "System.Xaml" };

        private static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "norvafen-startup-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        [Fact]
        public void NormalStartPathsPassPreflightAndStrayPathsAreRefused()
        {
            string root = NewRoot();
            string old = Environment.GetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT");
            Environment.SetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT", root);
            try
            {
                // The same arguments App.OnStartup hands to the path preflight.
                AccountingStartupPathReport report = AccountingStartupPathPreflight.Run(AccountingAppPaths.DataRoot, AccountingAppPaths.DatabasePath, AccountingAppPaths.BackupRoot);
                AccountingStartupPathPreflight.DemandPassed(report);
                Assert.Equal(Path.Combine(root, "Accounting.db"), report.DatabasePath);
            }
            finally { Environment.SetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT", old); }

            var outside = AccountingStartupPathPreflight.Run(root, Path.Combine(root + "-other", "Accounting.db"), Path.Combine(root, "Backups"));
            Assert.Contains(outside.Items, i => i.Code == "DATABASE_IN_DATA_ROOT" && !i.Passed);
            Assert.Throws<InvalidOperationException>(() => AccountingStartupPathPreflight.DemandPassed(outside));
            var renamed = AccountingStartupPathPreflight.Run(root, Path.Combine(root, "Other.db"), Path.Combine(root, "Backups"));
            Assert.Contains(renamed.Items, i => i.Code == "DATABASE_FILE_NAME" && !i.Passed);
            Assert.False(renamed.Passed);
        }

        [Fact]
        public void DependencyProbeModeResolvesTheProgramsClosureAndWritesItsReport()
        {
            string report = Path.Combine(NewRoot(), "probe.txt");
            var options = AccountingManagedDependencyProbeCommandLine.Parse(new[] { "--DEPENDENCY-PROBE", "--dependency-probe-report=\"" + report + "\"" });
            Assert.True(options.Enabled);
            AccountingManagedDependencyProbeResult result = AccountingManagedDependencyProbeRunner.Run(options);
            string text = File.ReadAllText(report);
            Assert.True(File.Exists(result.HashPath));
            Assert.Contains(result.Closure.References, r => r.Reference.StartsWith("NorvaFen.Accounting.Core,") && r.Resolver == "program folder");
            // Mono serves no WPF assemblies; they are the only references that may stay open here.
            foreach (var open in result.Closure.References.FindAll(r => !r.Resolved))
                Assert.Contains(open.Reference.Split(',')[0], WpfAssemblies);
            Assert.Equal(result.Closure.UnresolvedCount == 0, result.Passed);
            Assert.EndsWith("OVERALL: " + (result.Passed ? "PASS" : "FAIL"), text.Trim());
        }
    }
}
