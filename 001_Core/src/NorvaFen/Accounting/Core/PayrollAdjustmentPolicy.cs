/*
 * Validation helpers for payroll amounts and adjustment drafts, each throwing
 * InvalidOperationException when a rule is broken.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public static class PayrollAccountingPolicy
    {
        /// <summary>
        /// Returns the value unchanged so a check can sit inline inside an assignment.
        /// </summary>
        public static long DemandPositive(long value, string name)
        {
            if (value <= 0L) throw new InvalidOperationException(name + " must be positive.");
            return value;
        }
    }

    public static class PayrollAdjustmentKinds
    {
        public const string Increase = "Increase";
        public const string Decrease = "Decrease";
        /// <summary>
        /// The match is exact and ordinal, so null and differently cased kinds throw.
        /// </summary>
        public static string Demand(string x) { if (x != Increase && x != Decrease) throw new InvalidOperationException("Payroll adjustment kind invalid."); return x; }
    }

    public sealed class PayrollAdjustmentDraft
    {
        public string Kind { get; set; }
        public long GrossDeltaMinor { get; set; }
        public long DeductionDeltaMinor { get; set; }
        public long EmployerContributionDeltaMinor { get; set; }
        public long NetDeltaMinor { get; set; }
        public string Reason { get; set; }
    }

    public static class PayrollAdjustmentPolicy
    {
        /// <summary>
        /// Deltas are non-negative magnitudes whose direction comes from Kind. Net must equal gross
        /// minus deductions with employer contributions left out: for example, gross 10000 and
        /// deductions 1800 need net 8200. A non-blank reason is also required.
        /// </summary>
        public static void Demand(PayrollAdjustmentDraft x)
        {
            if (x == null) throw new ArgumentNullException("x");
            PayrollAdjustmentKinds.Demand(x.Kind);
            if (x.GrossDeltaMinor < 0L || x.DeductionDeltaMinor < 0L || x.EmployerContributionDeltaMinor < 0L || x.NetDeltaMinor < 0L || x.NetDeltaMinor != x.GrossDeltaMinor - x.DeductionDeltaMinor || string.IsNullOrWhiteSpace(x.Reason))
                throw new InvalidOperationException("Payroll adjustment invalid.");
        }
    }
}
