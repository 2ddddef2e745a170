/*
 * Read-only model of one organization's month-end close state, gathered into a single snapshot for
 * a workbench view. It joins the period, the latest close run, the close evidence pack, the
 * financial pack and the acceptance run, each with its own nullable identifier and state text. The
 * individual check results sit in Checks. BlockerFailureCount is computed from that list on every
 * read rather than stored, so it always agrees with the checks the snapshot carries.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// The nullable identifiers (PeriodId, CloseRunId, ClosePackId, FinancialPackId,
    /// AcceptanceRunId) let the snapshot describe a month for which a given artifact does not
    /// exist. The matching state and hash fields are then expected to be empty.
    /// </summary>
    public sealed class PeriodCloseWorkbenchSnapshot
    {
        public long OrganizationId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public long? PeriodId { get; set; }
        public string PeriodState { get; set; }
        public DateTime? ClosedAtUtc { get; set; }
        public DateTime? ReopenedAtUtc { get; set; }
        public string ReopenReason { get; set; }
        public long? CloseRunId { get; set; }
        public string CloseRunState { get; set; }
        public string CloseRunMessage { get; set; }
        public DateTime? CloseRunCompletedAtUtc { get; set; }
        public long? ClosePackId { get; set; }
        public string CloseEvidenceState { get; set; }
        public string ClosePackSha256 { get; set; }
        public int ClosePackCheckCount { get; set; }
        public int ClosePackWarningFailCount { get; set; }
        public long? FinancialPackId { get; set; }
        public string FinancialPackState { get; set; }
        public string FinancialCloseState { get; set; }
        public string FinancialSealSha256 { get; set; }
        public bool FinancialPackIsFresh { get; set; }
        public long? AcceptanceRunId { get; set; }
        public string AcceptanceState { get; set; }
        public bool AcceptanceIsFresh { get; set; }
        public string AcceptanceSha256 { get; set; }
        public int AcceptanceBlockerFailCount { get; set; }
        public int AcceptanceWarningFailCount { get; set; }
        public int AcceptanceCheckCount { get; set; }
        public int AcceptanceArtifactCount { get; set; }
        /// <summary>
        /// Starts as an empty list, so a freshly built snapshot reports zero blocker failures
        /// instead of failing.
        /// </summary>
        public List<PeriodCloseWorkbenchCheck> Checks { get; set; } = new List<PeriodCloseWorkbenchCheck>();

        /// <summary>
        /// Counts checks whose Severity is exactly "Blocker" and whose Result is exactly "Fail",
        /// using case-sensitive string equality. Null entries are skipped, and failed "Warning"
        /// checks are not counted.
        /// </summary>
        public int BlockerFailureCount
        {
            get
            {
                var count = 0;
                foreach (var item in Checks)
                {
                    if (item != null && item.Severity == "Blocker" && item.Result == "Fail") count++;
                }

                return count;
            }
        }
    }

    public sealed class PeriodCloseWorkbenchCheck
    {
        public string Code { get; set; }
        public string Severity { get; set; }
        public string Result { get; set; }
        public string Message { get; set; }
    }
}
