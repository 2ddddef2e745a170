/*
 * Period rules: a text key per organization and month, and checks that throw
 * InvalidOperationException when a period isn't open or a reopen reason is too short.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class AccountingPeriodPolicy
    {
        /// <summary>
        /// Organization 7 with a date in month 8 of 2026 gives "7:2026-08": the day is dropped and
        /// the year and month are zero-padded to 4 and 2 digits. Ids of zero or less and a default
        /// date throw.
        /// </summary>
        public static string PeriodKey(long organizationId, DateTime accountingDateLocal)
        {
            if (organizationId <= 0) throw new ArgumentOutOfRangeException("organizationId");
            if (accountingDateLocal == default(DateTime))
                throw new InvalidOperationException("Accounting date is required.");

            return organizationId.ToString() + ":" +
                accountingDateLocal.Year.ToString("D4") + "-" +
                accountingDateLocal.Month.ToString("D2");
        }

        public static void DemandOpen(string state)
        {
            // The ordinal match is case-sensitive, so "open" and null fail as well.
            if (!string.Equals(state, "Open", StringComparison.Ordinal))
                throw new InvalidOperationException("Accounting period must be Open.");
        }

        public static void DemandReopenReason(string reason)
        {
            // The trimmed reason needs at least 5 characters, so "  abcd " trims to 4 and fails.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 5)
                throw new InvalidOperationException("Period reopen requires a meaningful reason.");
        }
    }
}
