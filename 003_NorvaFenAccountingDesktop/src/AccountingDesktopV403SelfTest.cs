/*
 * Checks a build's integration features without a database. It uses reflection to confirm that the
 * workspace presenter declares the required non-public instance methods, checks the role matrix,
 * and searches the help catalog, throwing InvalidOperationException at the first gap.
 */
using System;
using System.Linq;
using System.Reflection;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// v0.403 checks: same-PC NorvaFen registration workflow, ManageAccess-guarded internet pairing,
    /// and the related help topic.
    /// </summary>
    public static class AccountingDesktopV403SelfTest
    {
        public static void Run()
        {
            var presenter = typeof(AccountingWorkspacePresenter);
            if (presenter.GetMethod("ShowNorvafenSamePcRegistrationDialog",
                    BindingFlags.Instance | BindingFlags.NonPublic) == null)
                throw new InvalidOperationException(
                    "Same-PC NorvaFen registration workflow is missing from the integration workspace.");
            // Passes only if the guard method exists, Administrator holds ManageAccess and Auditor
            // does not. GetMethod returns null when no method of that name matches these binding
            // flags.
            if (presenter.GetMethod("DemandManageConnections",
                    BindingFlags.Instance | BindingFlags.NonPublic) == null
                || !AccountingRolePermissionPolicy.Grants("Administrator", "ManageAccess")
                || AccountingRolePermissionPolicy.Grants("Auditor", "ManageAccess"))
                throw new InvalidOperationException("NorvaFen Internet pairing is not protected by the ManageAccess permission.");

            // Finds the topic by ordinal key comparison; it must match both phrases.
            var topic = AccountingHelpCatalog.Create().FirstOrDefault(
                x => string.Equals(x.Key, "connection-for-clients", StringComparison.Ordinal));
            if (topic == null || !topic.Matches("Додати NorvaFen / магазин") || !topic.Matches("DPAPI"))
                throw new InvalidOperationException("Same-PC discovery help is missing or incomplete.");
        }
    }
}
