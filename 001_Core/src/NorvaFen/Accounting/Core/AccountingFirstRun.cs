/*
 * Describes a first-run setup request and the per-step report it produces, and decides from those
 * steps whether daily work may start.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingFirstRunRequest
    {
        public long? OrganizationId { get; set; }
        public DateTime AccountingDateLocal { get; set; }
        public bool UseNorvafenIntegration { get; set; }
        public long? IntegrationConnectionId { get; set; }
        public string SourceOrganizationKey { get; set; }
        public bool RequireBankAccount { get; set; }
        public bool OpeningBalanceConfirmed { get; set; }
    }

    public sealed class AccountingFirstRunStep
    {
        public string Code { get; set; }
        public string Title { get; set; }
        public string Severity { get; set; }
        public string Result { get; set; }
        public string Message { get; set; }
    }

    public sealed class AccountingFirstRunReport
    {
        public bool CanStartDailyWork { get; set; }
        public long? SetupRunId { get; set; }
        public List<AccountingFirstRunStep> Steps { get; set; } = new List<AccountingFirstRunStep>();
    }

    public static class AccountingFirstRunPolicy
    {
        /// <summary>
        /// Returns false at the first step whose Severity is exactly Required and whose Result is
        /// not exactly Pass. Steps of other severities are ignored, and an empty sequence passes.
        /// Comparisons are case-sensitive, so a Result of pass, or a null Result, fails a required
        /// step.
        /// </summary>
        public static bool RequiredPassed(IEnumerable<AccountingFirstRunStep> steps)
        {
            foreach (AccountingFirstRunStep step in steps)
                if (string.Equals(step.Severity, "Required", StringComparison.Ordinal)
                    && (!string.Equals(step.Result, "Pass", StringComparison.Ordinal)))
                    return false;

            return true;
        }
    }
}
