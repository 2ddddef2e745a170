/*
 * Collects the evidence for a test-enablement decision and reduces it to one yes-or-no answer
 * through the policy, which requires all five readiness conditions at once.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroNativeTestEnablementEligibilityReport
    {
        public DateTime CapturedAtUtc { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public long? FiscalJobId { get; set; }
        public bool PhysicalEvidenceReady { get; set; }
        public bool AcceptanceHasNoRealBlocker { get; set; }
        public bool SelectedJobLocalIntegrityReady { get; set; }
        /// <summary>
        /// Both "still disabled" and "still unconfigured" flags must be true to count as eligible.
        /// </summary>
        public bool TransportStillHardDisabled { get; set; }
        public bool DateTimeProviderStillUnconfigured { get; set; }
        public bool EligibleForReviewedTestEnablement { get; set; }
        public PrroNativePhysicalEvidenceReadiness PhysicalEvidence { get; set; }
        public PrroNativeAcceptanceReport Acceptance { get; set; }
        public PrroNativeCompositeSendReadinessReport SelectedJobReadiness { get; set; }
        public List<string> Blockers { get; set; }
        public string Message { get; set; }
        public PrroNativeTestEnablementEligibilityReport() { Blockers = new List<string>(); }
    }

    public static class PrroNativeTestEnablementEligibilityPolicy
    {
        /// <summary>
        /// Plain conjunction of the five flags: a single false flag, such as transport no longer
        /// being disabled, makes the result false.
        /// </summary>
        public static bool CanConsiderSourceEnablement(bool physicalEvidenceReady, bool noRealAcceptanceBlocker, bool selectedJobLocalIntegrityReady, bool transportStillDisabled, bool dateTimeStillUnconfigured)
        {
            return physicalEvidenceReady && noRealAcceptanceBlocker && selectedJobLocalIntegrityReady && transportStillDisabled && dateTimeStillUnconfigured;
        }
    }
}
