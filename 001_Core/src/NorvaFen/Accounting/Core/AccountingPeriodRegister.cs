/*
 * Data shapes for listing accounting periods: one row per organization, year and month with
 * status, close and reopen times, reopen reason and close-run details, gathered under one
 * organization.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingPeriodRegisterRow
    {
        public long Id { get; set; }
        public long OrganizationId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public string Status { get; set; }
        public DateTime? ClosedAtUtc { get; set; }
        public DateTime? ReopenedAtUtc { get; set; }
        public string ReopenReason { get; set; }
        public int CloseRunCount { get; set; }
        public string LastCloseRunState { get; set; }
    }

    public sealed class AccountingPeriodRegister
    {
        public long OrganizationId { get; set; }
        /// <summary>
        /// Starts empty, so rows can be appended directly.
        /// </summary>
        public List<AccountingPeriodRegisterRow> Periods { get; set; }
            = new List<AccountingPeriodRegisterRow>();
    }
}
