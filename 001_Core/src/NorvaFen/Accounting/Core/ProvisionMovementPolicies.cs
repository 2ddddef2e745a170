/*
 * Result types for provision evidence recovery and remeasurement, plus the rule that chooses a
 * movement from the current and target balances. Decide works on non-negative minor-unit balances
 * and labels the signed difference as recognition, release or no change.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class ProvisionEvidenceRecoveryReport
    {
        public int DocumentsScanned { get; set; }
        public int DocumentsRecovered { get; set; }
        public int MovementsInserted { get; set; }
        public int UsageEvidenceInserted { get; set; }
        public int SettlementEvidenceCreated { get; set; }
        public int RemainingGaps { get; set; }
        public System.Collections.Generic.List<string> Errors { get; private set; }
        /// <summary>
        /// Any remaining gap or recorded error needs attention, even if every document was
        /// recovered.
        /// </summary>
        public bool HasAttention { get { return RemainingGaps > 0 || Errors.Count > 0; } }
        public ProvisionEvidenceRecoveryReport() { Errors = new System.Collections.Generic.List<string>(); }
    }

    public sealed class ProvisionRemeasurementDecision
    {
        public long CurrentBalanceMinor { get; set; }
        public long TargetMinor { get; set; }
        public long DeltaMinor { get; set; }
        public string MovementKind { get; set; }
    }

    public static class ProvisionRemeasurementPolicy
    {
        /// <summary>
        /// Both balances must be zero or more. The delta is target minus current, computed with
        /// checked arithmetic. Example: current 10,000 and target 7,500 give delta -2,500 and
        /// "Release". Current 7,500 and target 10,000 give +2,500 and "Recognition". Equal balances
        /// give 0 and "NoChange".
        /// </summary>
        public static ProvisionRemeasurementDecision Decide(long current, long target)
        {
            if (current < 0 || target < 0) throw new InvalidOperationException("Provision balances cannot be negative.");
            var delta = checked(target - current);
            return new ProvisionRemeasurementDecision
            {
                CurrentBalanceMinor = current,
                TargetMinor = target,
                DeltaMinor = delta,
                MovementKind = delta > 0 ? "Recognition" : delta < 0 ? "Release" : "NoChange"
            };
        }
    }
}
