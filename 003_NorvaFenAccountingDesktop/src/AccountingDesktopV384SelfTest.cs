/*
 * Checks that every default navigation entry leads to a live workspace screen. It also checks that
 * the workspace smoke command line still parses into an enabled option set with a root path and a
 * report path. A failure throws and names the offending navigation key.
 */
using System;

namespace NorvaFen.Accounting.Desktop;

public static class AccountingDesktopV384SelfTest
{
    public static void Run()
    {
        if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.384"))
            throw new InvalidOperationException("Current checkpoint must include v0.384 live workspace activation.");

        foreach (var navigationItem in AccountingNavigationRegistry.CreateDefault())
        {
            if (!AccountingWorkspaceScreenCatalog.IsLive(navigationItem.Key))
                throw new InvalidOperationException("Navigation still points to a non-live workspace screen: " + navigationItem.Key + ".");
        }

        // The arguments use the --name=value form, and only blank values are rejected below, so
        // the exact path text is not compared.
        var options = AccountingWorkspaceSmokeCommandLine.Parse(new[]
        {
            "--workspace-smoke",
            "--workspace-smoke-root=C:\\Temp\\NorvaFen-WorkspaceSmoke",
            "--workspace-smoke-report=C:\\Temp\\NorvaFen-WorkspaceSmoke.txt"
        });
        if (!options.Enabled || string.IsNullOrWhiteSpace(options.RootPath) || string.IsNullOrWhiteSpace(options.ReportPath))
            throw new InvalidOperationException("Live workspace smoke command-line contract changed.");
    }
}
