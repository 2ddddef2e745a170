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
