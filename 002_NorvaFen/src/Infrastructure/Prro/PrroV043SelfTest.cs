/*
 * Runs a fixed series of checks on the send-execution gate and on the default date_time wire
 * provider, stopping at the first failure, which throws InvalidOperationException with that
 * check's message. The gate checks build a Signed receipt and an Open shift from shared fixtures,
 * change one field, and require Assess to report CanExecute false. Each case sets the fake
 * adapter's transport flag and the fake time provider's configured flag itself, so only one input
 * is set to refuse. The fake adapter's send method throws NotSupportedException, so a call to it
 * would fail rather than transmit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV043SelfTest
    {
        public static void Run()
        {
            StockBuildBlockedByCompileGate();
            SecondGateBlocksUnconfiguredDateTime();
            OnlySignedCanExecute();
            ReceiptRequiresOpenShift();
            OpenShiftServiceRequiresClosedShiftAndLocalZero();
            ZReportStillBlocked();
            RetriedSignedSubmissionBlocked();
        }

        static void StockBuildBlockedByCompileGate()
        {
            // Receipt, shift, clock and time provider are all valid here, and the adapter reports
            // transport disabled. That flag is the only input set to refuse.
            var decision = PrroDpsTestSendExecutionGate.Assess(
                true,
                SignedReceipt(),
                OpenShift(),
                UtcNow(),
                new FakeAdapter(false),
                new FakeTime(true));
            Require(!decision.CanExecute, "Stock v0.43 became executable despite source transport gate=false.");
        }

        static void SecondGateBlocksUnconfiguredDateTime()
        {
            // The default provider must report not configured and must throw
            // InvalidOperationException on encode. ExpectFailure counts only that exception type,
            // so any other exception escapes Run instead of passing.
            var provider = new UnconfiguredPrroDpsDateTimeWireProvider();
            Require(!provider.IsConfigured, "Default date_time provider became configured.");
            ExpectFailure(
                () => provider.EncodeReviewedWireValue(new DateTime(2026, 8, 24, 18, 0, 0)),
                "Unconfigured date_time provider returned a wire value.");
        }

        static void OnlySignedCanExecute()
        {
            var receipt = SignedReceipt();
            // Only State changes, from Signed to Prepared, while adapter and time provider are
            // both enabled. The state is therefore the only reason to refuse.
            receipt.State = "Prepared";
            var decision = PrroDpsTestSendExecutionGate.Assess(
                true, receipt, OpenShift(), UtcNow(),
                new FakeAdapter(true), new FakeTime(true));
            Require(!decision.CanExecute, "Prepared submission passed execution gate.");
        }

        static void ReceiptRequiresOpenShift()
        {
            var receipt = SignedReceipt();
            // Profile id 7 matches the receipt, so the Closed state is the only difference from
            // the passing shift fixture.
            var shift = new PrroNativeShiftSnapshot
            {
                FiscalProfileId = 7,
                State = "Closed"
            };
            var decision = PrroDpsTestSendExecutionGate.Assess(
                true, receipt, shift, UtcNow(),
                new FakeAdapter(true), new FakeTime(true));
            Require(!decision.CanExecute, "Receipt passed with Closed native shift.");
        }

        static void OpenShiftServiceRequiresClosedShiftAndLocalZero()
        {
            var receipt = SignedReceipt();
            // First case: document type 108 with local number 0 against a shift that is already
            // Open must be refused. Second case: the same receipt with local number 1 against a
            // Closed shift must also be refused.
            receipt.DocumentTypeCode = 108;
            receipt.LocalNumber = 0;
            var openShift = new PrroNativeShiftSnapshot
            {
                FiscalProfileId = 7, State = "Open"
            };
            Require(!PrroDpsTestSendExecutionGate.Assess(
                    true, receipt, openShift, UtcNow(),
                    new FakeAdapter(true), new FakeTime(true)).CanExecute,
                "Duplicate open-shift service passed execution gate.");

            // Reuses the same receipt object, so between the two assessments only LocalNumber and
            // the shift change.
            receipt.LocalNumber = 1;
            var closedShift = new PrroNativeShiftSnapshot
            {
                FiscalProfileId = 7, State = "Closed"
            };
            Require(!PrroDpsTestSendExecutionGate.Assess(
                    true, receipt, closedShift, UtcNow(),
                    new FakeAdapter(true), new FakeTime(true)).CanExecute,
                "Opening service with local number != 0 passed.");
        }

        static void ZReportStillBlocked()
        {
            var receipt = SignedReceipt();
            // A document type code the gate does not handle must be refused, even though
            // everything else matches the passing fixture.
            receipt.DocumentTypeCode = 999;
            var decision = PrroDpsTestSendExecutionGate.Assess(
                true, receipt, OpenShift(), UtcNow(),
                new FakeAdapter(true), new FakeTime(true));
            Require(!decision.CanExecute, "Unimplemented Z/other document type passed v0.43.");
        }

        static void RetriedSignedSubmissionBlocked()
        {
            var receipt = SignedReceipt();
            // A single earlier send attempt must be enough to refuse, even though State is still
            // Signed.
            receipt.SendAttemptCount = 1;
            var decision = PrroDpsTestSendExecutionGate.Assess(
                true, receipt, OpenShift(), UtcNow(),
                new FakeAdapter(true), new FakeTime(true));
            Require(!decision.CanExecute, "Signed row with prior send attempt passed.");
        }

        /// <summary>
        /// Baseline passing receipt: state Signed, no send attempts, and profile 7, the same as the
        /// shift fixtures. Both hash fields are 64 hex characters, the length of a SHA-256 hex
        /// digest.
        /// </summary>
        static PrroNativeSubmissionSnapshot SignedReceipt() => new()
        {
            Id = 1, FiscalJobId = 11, StoreId = 1, FiscalProfileId = 7,
            SourceKind = "Sale", SourceId = 10,
            DocumentUid = "795E22D9-D6C8-4B0E-8FAC-F4C42CBA9ABE",
            LocalNumber = 123, DocumentTypeCode = 0, FiscalNumber = "4000002411",
            XmlSha256 = new string('a', 64),
            SignedContainerSha256 = new string('b', 64),
            State = "Signed",
            SendAttemptCount = 0
        };

        /// <summary>
        /// Opened one hour before the fixed clock, at 14:00 UTC on the same day.
        /// </summary>
        static PrroNativeShiftSnapshot OpenShift() => new()
        {
            FiscalProfileId = 7,
            State = "Open",
            OpenedAtUtc = UtcNow().AddHours(-1)
        };

        /// <summary>
        /// Fixed UTC instant, so every Assess call in this class sees the same time whatever the
        /// machine clock says.
        /// </summary>
        static DateTime UtcNow() => new(2026, 8, 24, 15, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Passes only when the action throws InvalidOperationException. If nothing is thrown, it
        /// throws with the message; other exception types propagate unchanged.
        /// </summary>
        static void ExpectFailure(Action action, string message)
        {
            bool failed = false;
            try { action(); } catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(message);
        }

        static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Always reports configured; only the transport-enabled flag varies between cases.
        /// </summary>
        sealed class FakeAdapter : IPrroDpsTestSendAdapter
        {
            readonly bool _enabled;
            public FakeAdapter(bool enabled) => _enabled = enabled;
            public bool IsConfigured => true;
            public bool IsTransportEnabled => _enabled;
            public string AdapterId => "fixture";
            public string EndpointDisplay => "cabinet.tax.gov.ua:9443";
            public Task<PrroDpsTestSendResult> SendOnceAsync(
                PrroDpsTestSendRequest request,
                CancellationToken cancellationToken) => throw new NotSupportedException();
        }

        sealed class FakeTime : IPrroDpsDateTimeWireProvider
        {
            readonly bool _configured;
            public FakeTime(bool configured) => _configured = configured;
            public bool IsConfigured => _configured;
            public string ProviderId => "fixture";
            public string ConfigurationMessage => "fixture";
            public long EncodeReviewedWireValue(DateTime documentLocalTime)
            {
                // When disabled, it throws the same exception type the default provider is
                // required to throw. When enabled, it returns a fixed value.
                if (!_configured) throw new InvalidOperationException("fixture disabled");
                return 123456789L;
            }
        }
    }
}
