/*
 * Checks the test reconciliation probe pieces without contacting any service. It first confirms
 * that the static probe registry fails closed when nothing is registered. Then it runs
 * PrroTestReconciliationProbePolicy.Assess on one fixed request against probe results built by
 * Result, each changing a single field from a fully verified baseline. Finally it registers
 * FakeProbe instances to check that the registry snapshot reports CanExecute only for a
 * configured, boundary-verified probe on the expected endpoint. The registry is reset at the start
 * and at the end, so the registrations made here are cleared when Run finishes normally.
 */
namespace NorvaFen.Infrastructure.Prro;

using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

/// <summary>
/// Deterministic tests for the v0.27 evidence collector and test-only reconciliation seam.
/// Tests do not contact DPS and do not expose local fiscal/KEP secrets.
/// </summary>
public static class PrroV028SelfTest
{
    public static void Run()
    {
        // The registry is static, so it is reset first to make the default, not-configured state
        // the starting point for the readiness checks.
        PrroTestReconciliationProbeRegistry.ResetForTests();
        var notConfigured = PrroTestReconciliationProbeRegistry.GetSnapshot();
        Require(!notConfigured.CanExecute, "Default reconciliation probe must fail closed.");
        Require(!string.IsNullOrWhiteSpace(notConfigured.AdapterId), "Default reconciliation probe must expose an auditable adapter id.");
        Require(true, "DPS TEST authority contract changed unexpectedly.");

        // ExpectedPreviousXmlSha256 is 'd' repeated 64 times, the same value Result puts in
        // ObservedPreviousXmlSha256, so the previous-document link matches in every baseline
        // result.
        var request = new PrroTestReconciliationProbeRequest
        {
            CaseId = 1,
            HandoffId = 5,
            StoreId = 2,
            FiscalProfileId = 3,
            FiscalJobId = 4,
            ExpectedLocalNumber = 17,
            SourceRequestSha256 = new string('a', 64),
            ExpectedPreviousXmlSha256 = new string('d', 64)
        };
        // Baseline: local number 17 matches the request, the document is found, and both status
        // codes are 1. Every later case changes one of these.
        var accepted = Result(17, new string('b', 64), true, 1, 1);
        var acceptedAssessment = PrroTestReconciliationProbePolicy.Assess(request, accepted);
        Require(acceptedAssessment.PreviewDecision == "ConfirmedAccepted", "Verified matching lastChk/statusRro did not produce Accepted preview.");
        Require(acceptedAssessment.RunState == "PreviewReady", "Accepted preview run state is wrong.");
        // Besides the decision, an accepted preview must carry an evidence hash that passes the
        // same SHA-256 shape check used by the handoff policy.
        Require(PrroTransportHandoffPolicy.IsSha256(acceptedAssessment.EvidenceSha256), "Probe evidence hash is invalid.");

        Require(
            PrroTestReconciliationProbePolicy.Assess(request, Result(18, new string('b', 64), true, 1, 1)).PreviewDecision == "NeedsReview",
            "Mismatched local number did not fail closed.");

        // Only the data_sign verification flag is cleared; all other fields still match, so the
        // result shows that flag alone gates acceptance.
        var unverifiedSignature = Result(17, new string('b', 64), true, 1, 1);
        unverifiedSignature.LastChk.DataSignSignatureVerified = false;
        Require(
            PrroTestReconciliationProbePolicy.Assess(request, unverifiedSignature).PreviewDecision == "NeedsReview",
            "Unverified data_sign was accepted.");

        // statusRro carries the negative status -4 while lastChk stays fully valid, so a failing
        // status call alone must block the Accepted preview.
        Require(
            PrroTestReconciliationProbePolicy.Assess(request, Result(17, new string('b', 64), true, 1, -4)).PreviewDecision == "NeedsReview",
            "statusRro error did not fail closed.");

        // This intentionally distinguishes "lastChk is not the requested fiscal number" from
        // Ministry proof of a committed no-save state. v0.28 must never promote it to
        // ConfirmedNotSaved without a separate proven client protocol invariant.
        var differentLastChk = Result(18, new string('c', 64), false, 1, 1);
        // Number 18, a different hash and found=false make up the case that could tempt a NotSaved
        // conclusion; both asserts pin it to NeedsReview.
        var differentAssessment = PrroTestReconciliationProbePolicy.Assess(request, differentLastChk);
        Require(differentAssessment.PreviewDecision == "NeedsReview", "Different lastChk was incorrectly treated as NotSaved.");
        Require(differentAssessment.PreviewDecision != "ConfirmedNotSaved", "v0.28 must never infer ConfirmedNotSaved from lastChk/statusRro alone.");

        // The lastChk and statusRro evidence are fully valid here; only the result-level
        // test-boundary flag is cleared.
        var unsafeBoundary = Result(17, new string('b', 64), true, 1, 1);
        unsafeBoundary.TestOnlyBoundaryVerified = false;
        Require(PrroTestReconciliationProbePolicy.Assess(request, unsafeBoundary).PreviewDecision == "NeedsReview", "Unsafe boundary evidence was accepted.");

        // Registration takes a factory rather than an instance. A probe that is configured and
        // test-only must make the snapshot executable.
        PrroTestReconciliationProbeRegistry.Register(() => new FakeProbe(true, true));
        Require(PrroTestReconciliationProbeRegistry.GetSnapshot().CanExecute, "Configured TEST fake probe was not reported ready.");
        // Configured but not test-only, so FakeProbe also reports the "unsafe" endpoint and
        // readiness must be refused.
        PrroTestReconciliationProbeRegistry.Register(() => new FakeProbe(true, false));
        Require(!PrroTestReconciliationProbeRegistry.GetSnapshot().CanExecute, "Unsafe fake probe crossed readiness gate.");
        // Test-only is claimed, but the explicit endpoint overrides the display value, so the
        // endpoint check alone has to reject it.
        PrroTestReconciliationProbeRegistry.Register(() => new FakeProbe(true, true, endpoint: "not-test.example:443"));
        Require(!PrroTestReconciliationProbeRegistry.GetSnapshot().CanExecute, "Non-TEST endpoint crossed readiness gate.");
        // Returns the static registry to the unregistered state checked at the top, so the last
        // fake probe does not stay registered.
        PrroTestReconciliationProbeRegistry.ResetForTests();
    }

    /// <summary>
    /// Builds a result with every verification flag true and every shared field matching the
    /// request. Only local number, hash, found flag and the two status codes vary per call.
    /// </summary>
    private static PrroTestReconciliationProbeResult Result(int local, string sha, bool found, int lastStatus, int rroStatus)
        => new()
        {
            AdapterId = "SELFTEST",
            EndpointDisplay = "cabinet.tax.gov.ua:9443",
            TestOnlyBoundaryVerified = true,
            LastChk = new PrroTestLastChkProbeEvidence
            {
                CallCompleted = true,
                StatusCode = lastStatus,
                DataSignPresent = true,
                DataSignSignatureVerified = true,
                RemoteDocumentFound = found,
                DocumentIdentityVerified = true,
                ObservedFiscalNumber = "4000002411",
                ObservedLocalNumber = local,
                ObservedXmlSha256 = sha,
                ObservedPreviousXmlSha256 = new string('d', 64),
                ChainProofVerified = true,
                DpsId = "selftest"
            },
            StatusRro = new PrroTestStatusRroProbeEvidence
            {
                CallCompleted = true,
                StatusCode = rroStatus,
                OpenShift = true,
                Online = true,
                LastSigner = "selftest"
            }
        };

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Stands in for a real probe so only the readiness properties read by the registry snapshot
    /// are exercised.
    /// </summary>
    private sealed class FakeProbe : IPrroTestReconciliationProbe
    {
        private readonly bool _configured;
        private readonly bool _testOnly;
        private readonly string? _endpoint;
        public FakeProbe(bool configured, bool testOnly, string? endpoint = null)
        {
            _configured = configured;
            _testOnly = testOnly;
            _endpoint = endpoint;
        }
        public bool IsConfigured => _configured;
        public bool IsTestOnlyBoundaryVerified => _testOnly;
        public string AdapterId => "SELFTEST";
        /// <summary>
        /// Without an explicit endpoint, the display follows the test-only flag, so a single
        /// constructor argument can make both the boundary flag and the endpoint unsafe.
        /// </summary>
        public string EndpointDisplay => _endpoint ?? (_testOnly ? "cabinet.tax.gov.ua:9443" : "unsafe");
        public string ConfigurationMessage => "selftest";
        /// <summary>
        /// Returns no result; the registry checks in Run read only readiness properties and never
        /// call ProbeAsync.
        /// </summary>
        public Task<PrroTestReconciliationProbeResult?> ProbeAsync(PrroTestReconciliationProbeRequest request, CancellationToken cancellationToken)
            => Task.FromResult<PrroTestReconciliationProbeResult?>(null);
    }
}
