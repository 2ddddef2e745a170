/*
 * Holds a database and bookkeeping health report with its individual checks, and reduces those
 * checks to one overall result.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingHealthItem
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public bool Passed { get; set; }
        public string Message { get; set; }
    }

    public sealed class AccountingHealthReport
    {
        public string Result { get; set; }
        public int MigrationCount { get; set; }
        public string LatestMigration { get; set; }
        public int TableCount { get; set; }
        public int TriggerCount { get; set; }
        public long ApproximateDatabaseBytes { get; set; }
        public string JournalMode { get; set; }
        public int UnresolvedIntegration { get; set; }
        public int UnresolvedBank { get; set; }
        public int ReviewBlockers { get; set; }
        public int DraftDocuments { get; set; }

        public int UserCount { get; set; }
        public int OrganizationsWithoutAdministrator { get; set; }
        public int PendingDocumentApprovals { get; set; }
        public int UnbalancedPostedEntries { get; set; }
        public int AttachmentIntegrityMismatches { get; set; }
        public int PrintArtifactIntegrityMismatches { get; set; }

        public DateTime? LastVerifiedBackupUtc { get; set; }
        public List<AccountingHealthItem> Items { get; set; } = new List<AccountingHealthItem>();
    }

    public static class AccountingHealthPolicy
    {
        /// <summary>
        /// Passed items are skipped. The first failed Error item returns Failed at once; otherwise
        /// any failed Warning item gives Warning, and failures of any other severity are ignored.
        /// Example: a failed Warning followed by a failed Error gives Failed, a failed item of some
        /// other severity alone gives Healthy, and no items at all gives Healthy.
        /// </summary>
        public static string Result(IEnumerable<AccountingHealthItem> items)
        {
            bool warning = false;

            foreach (AccountingHealthItem item in items)
            {
                if (item.Passed) continue;

                if (string.Equals(item.Severity, "Error", StringComparison.Ordinal))
                    return "Failed";

                if (string.Equals(item.Severity, "Warning", StringComparison.Ordinal))
                    warning = true;
            }

            return warning ? "Warning" : "Healthy";
        }
    }
}
