/*
 * Builds a read-only eligibility report for a store, fiscal profile and optional fiscal job. It
 * gathers physical-evidence readiness, the acceptance matrix counts and, when a job is given and
 * its workflow allows, that job's local-integrity readiness, all from the shared service bundle.
 * It then records whether the compile-time TEST transport gate and the date/time wire provider are
 * both still off. Each failed check appends a human-readable blocker, while the final eligibility
 * flag comes from a separate policy over five booleans. The method changes neither gate and only
 * reports.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>v0.65: source-gate eligibility evidence; never opens transport.</summary>
    public sealed class PrroNativeTestEnablementEligibilityService
    {
        private readonly PrroNativeLocalServiceBundle _services;
        private readonly PrroNativeAcceptanceMatrixService _acceptance;

        public PrroNativeTestEnablementEligibilityService(PrroNativeLocalServiceBundle services)
        {
            if (services == null) throw new ArgumentNullException("services");
            _services = services;
            // The acceptance matrix service is built over the same bundle, so both assessments
            // read from the same services.
            _acceptance = new PrroNativeAcceptanceMatrixService(services);
        }

        public PrroNativeTestEnablementEligibilityReport Assess(
            long storeId, long fiscalProfileId, long? fiscalJobId,
            bool hasPrroManagePermission, DateTime utcNow)
        {
            // CapturedAtUtc goes through ToUniversalTime, so a caller passing local or
            // Unspecified-kind time is converted as if it were local time.
            var report = new PrroNativeTestEnablementEligibilityReport
            {
                CapturedAtUtc = utcNow.ToUniversalTime(),
                StoreId = storeId,
                FiscalProfileId = fiscalProfileId,
                FiscalJobId = fiscalJobId
            };
            report.PhysicalEvidence = _services.PhysicalEvidence.AssessFutureTestSendEvidence(fiscalProfileId);
            report.PhysicalEvidenceReady = report.PhysicalEvidence.Ready;
            report.Acceptance = _acceptance.Assess(storeId, fiscalProfileId, fiscalJobId,
                hasPrroManagePermission, utcNow);
            // Both counts must be zero; for example, 0 blocked and 1 needs-review still yields
            // false and adds the acceptance blocker below.
            report.AcceptanceHasNoRealBlocker =
                report.Acceptance.BlockedCount == 0 && report.Acceptance.NeedsReviewCount == 0;
            if (fiscalJobId.HasValue)
            {
                var snapshot = _services.LocalWorkflow.GetSnapshot(fiscalJobId.Value);
                // Readiness is only assessed when the workflow snapshot allows it; otherwise
                // SelectedJobReadiness keeps its initial value and local integrity is recorded as
                // not ready.
                if (snapshot.MayAssessReadiness)
                {
                    report.SelectedJobReadiness = _services.Readiness.Assess(
                        fiscalJobId.Value, hasPrroManagePermission, utcNow);
                    report.SelectedJobLocalIntegrityReady = report.SelectedJobReadiness.LocalIntegrityReady;
                }
                else
                {
                    report.SelectedJobLocalIntegrityReady = false;
                    report.Blockers.Add("Selected fiscal job is not in clean SignedNeedsReadiness stage.");
                }
            }
            else
            {
                report.SelectedJobLocalIntegrityReady = false;
                report.Blockers.Add("A representative clean Signed fiscal job is required for local-integrity proof.");
            }
            // These two flags are inverted on purpose: the check passes only while transport is
            // compiled off and the provider is unconfigured, so an already enabled gate counts as
            // a blocker.
            report.TransportStillHardDisabled = !PrroDpsTestSendContract.TransportCompiledEnabled;
            report.DateTimeProviderStillUnconfigured = !_services.DateTimeWireProvider.IsConfigured;
            if (!report.PhysicalEvidenceReady) report.Blockers.Add(report.PhysicalEvidence.Message);
            if (!report.AcceptanceHasNoRealBlocker) report.Blockers.Add("Acceptance matrix contains a real BLOCKED/NEEDS_REVIEW item.");
            if (!report.TransportStillHardDisabled) report.Blockers.Add("TEST transport is already enabled; v0.65 eligibility proof must run while the source gate is still disabled.");
            if (!report.DateTimeProviderStillUnconfigured) report.Blockers.Add("Stock date_time provider is already configured; enablement sequencing must be reviewed.");
            // Eligibility is decided only from the five flags; the Blockers list is informational
            // and is not passed to the policy, so a blocker added without a matching flag does not
            // change the outcome.
            report.EligibleForReviewedTestEnablement = PrroNativeTestEnablementEligibilityPolicy.CanConsiderSourceEnablement(
                report.PhysicalEvidenceReady,
                report.AcceptanceHasNoRealBlocker,
                report.SelectedJobLocalIntegrityReady,
                report.TransportStillHardDisabled,
                report.DateTimeProviderStillUnconfigured);
            report.Message = report.EligibleForReviewedTestEnablement
                ? "ELIGIBLE FOR REVIEW ONLY: physical evidence and local integrity are complete. Transport is STILL disabled; a separate reviewed source change is required before any TEST send."
                : "NOT ELIGIBLE: keep TEST send source gate disabled.";
            return report;
        }
    }
}
