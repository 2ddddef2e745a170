/*
 * Validates financing terms revisions and computes simple interest on principal over a number of
 * days on an Actual/365 or Actual/360 basis. FinancingDayCountBasis maps a basis name to the year
 * length used as the divisor. Both Demand and InterestMinor rely on it throwing for unknown names.
 * FinancingReconciliationResult carries subledger and ledger totals and derives their differences.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class FinancingReconciliationResult
    {
        public long RunId { get; set; }
        public string Kind { get; set; }
        public string CurrencyCode { get; set; }
        public long PrincipalSubledgerMinor { get; set; }
        public long PrincipalLedgerMinor { get; set; }
        public long InterestSubledgerMinor { get; set; }
        public long InterestLedgerMinor { get; set; }
        /// <summary>
        /// Positive when the ledger exceeds the subledger and negative when it falls short.
        /// </summary>
        public long PrincipalDifferenceMinor => PrincipalLedgerMinor - PrincipalSubledgerMinor;
        public long InterestDifferenceMinor => InterestLedgerMinor - InterestSubledgerMinor;
        public string Status { get; set; }
    }

    public static class FinancingDayCountBasis
    {
        public const string Actual365 = "Actual365";
        public const string Actual360 = "Actual360";

        /// <summary>
        /// Accepts only the two exact constants; any other string, including null or different
        /// casing, throws.
        /// </summary>
        public static int Days(string v)
        {
            if (v == Actual365) { return 365; }
            if (v == Actual360) { return 360; }
            throw new InvalidOperationException("Unsupported financing day-count basis.");
        }
    }

    public sealed class FinancingTermsRevisionDraft
    {
        public long InstrumentId { get; set; }
        public DateTime EffectiveFromLocal { get; set; }
        public DateTime? EffectiveToLocal { get; set; }
        public int AnnualRateBps { get; set; }
        public string DayCountBasis { get; set; }
        public string Reason { get; set; }
    }

    public static class FinancingTermsPolicy
    {
        public static void Demand(FinancingTermsRevisionDraft d)
        {
            // The default DateTime value counts as a missing start date.
            if (d == null || d.InstrumentId <= 0 || d.EffectiveFromLocal == default(DateTime)) { throw new InvalidOperationException("Financing terms identity is incomplete."); }
            // An end date equal to the start is allowed, and a revision with no end date is
            // open-ended.
            if (d.EffectiveToLocal.HasValue && d.EffectiveToLocal.Value < d.EffectiveFromLocal) { throw new InvalidOperationException("Terms effective range is invalid."); }
            // The rate is in basis points, so 1000000 is the upper bound, which is 10000% a year.
            if (d.AnnualRateBps < 0 || d.AnnualRateBps > 1000000) { throw new InvalidOperationException("Annual rate basis points are outside supported range."); }
            // Called only for the exception it throws on an unsupported basis; the returned day
            // count is discarded.
            FinancingDayCountBasis.Days(d.DayCountBasis);
            // The reason needs at least three characters after trimming.
            if (string.IsNullOrWhiteSpace(d.Reason) || d.Reason.Trim().Length < 3) { throw new InvalidOperationException("Terms revision reason is required."); }
        }

        public static long InterestMinor(long principalMinor, int annualRateBps, int days, string basis)
        {
            if (principalMinor < 0 || annualRateBps < 0 || days < 0) { throw new ArgumentOutOfRangeException(); }
            // A zero in any factor returns before the basis is checked, so an unsupported basis
            // does not throw in that case.
            if (principalMinor == 0 || annualRateBps == 0 || days == 0) { return 0; }
            // Computed in decimal and rounded half away from zero. Example: 1000000 minor at 500
            // bps for 30 days on Actual365 gives 1000000*500*30/3650000 = 4109.589..., which is
            // returned as 4110.
            return (long)decimal.Round((decimal)principalMinor * (decimal)annualRateBps * (decimal)days / (10000m * FinancingDayCountBasis.Days(basis)), 0, MidpointRounding.AwayFromZero);
        }
    }
}
