/*
 * Parsing the dependency-probe flag together with a report option must enable the probe and give a
 * report path that is not blank. Only presence is checked, not the exact path. The checkpoint must
 * also be at least 0.371.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// v0.371 Windows-safe self-test retention. Remains active so promotion stays fail-closed.
    /// </summary>
    public static class AccountingDesktopV371SelfTest
    {
        public static void Run()
        {
            var options = AccountingManagedDependencyProbeCommandLine.Parse(new[] { "--dependency-probe", "--dependency-probe-report=test.txt" });
            if (!options.Enabled || string.IsNullOrWhiteSpace(options.ReportPath))
            {
                throw new InvalidOperationException("Dependency probe command-line parsing failed.");
            }

            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.371"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.371.");
            }
        }
    }
}
