/*
 * Runs fixed checks that throw on the first failure. It checks that the compiled send gate is off
 * and that date_time wire semantics are left unconfigured. It checks that client and service calls
 * are refused by the gate no matter their arguments. It also checks that the shift status policy
 * maps each status case to the expected decision. ExpectSourceBlocked and ExpectDecision feed
 * every result into Require, which adds a common prefix to the message.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>Deterministic built-in API-sequence coverage.
    /// Only synthetic bytes ever enter this test.
    /// </summary>
    public static class PrroV066SelfTest
    {
        public static void Run()
        {
            Require(!PrroDpsTestSendContract.TransportCompiledEnabled, "The source send gate must remain disabled.");
            Require(!new UnconfiguredPrroDpsDateTimeWireProvider().IsConfigured, "Official date_time semantics must not be guessed from XML TS.");
            DirectXmlRpcCannotBypassSourceGate();
            LegacyServiceStopsBeforeStateOrSigning();
            ShiftStatusMustBeConclusive();
        }

        private static void DirectXmlRpcCannotBypassSourceGate()
        {
            // GetUninitializedObject skips the constructor, so every field is unset. A call that
            // reached any state would fail with a different exception, such as
            // NullReferenceException, which ExpectSourceBlocked does not catch. This shows the
            // gate runs first.
            var client = (PrroDpsGrpcClient)FormatterServices.GetUninitializedObject(typeof(PrroDpsGrpcClient));
            ExpectSourceBlocked(() => client.SendCheckV2Async(null, CancellationToken.None));
            ExpectSourceBlocked(() => client.PingAsync(null, CancellationToken.None));
            var envelope = new PrroDpsCheckEnvelope
            {
                FiscalNumber = "TEST-SYNTHETIC",
                DateTimeValue = 20261008120000L,
                SignedCheck = new byte[] { 0x01 },
                LocalNumber = 0,
                CheckType = 3
            };
            // The same gate must fire for a null envelope, a filled envelope, a LocalNumber of
            // int.MaxValue and an already-cancelled token. A cancellation check that ran first
            // would raise OperationCanceledException and fail the test.
            ExpectSourceBlocked(() => client.SendCheckV2Async(envelope, CancellationToken.None));
            envelope.LocalNumber = int.MaxValue;
            ExpectSourceBlocked(() => client.PingAsync(envelope, CancellationToken.None));
            ExpectSourceBlocked(() => client.SendCheckV2Async(envelope, new CancellationToken(true)));
        }

        private static void LegacyServiceStopsBeforeStateOrSigning()
        {
            var service = (PrroDpsShiftService)FormatterServices.GetUninitializedObject(typeof(PrroDpsShiftService));
            ExpectSourceBlocked(() => service.OpenShiftAsync(1, "TEST-SYNTHETIC", CancellationToken.None));
            ExpectSourceBlocked(() => service.PingAsync(1, "TEST-SYNTHETIC", CancellationToken.None));
        }

        private static void ShiftStatusMustBeConclusive()
        {
            ExpectDecision(null, "pk", PrroDpsShiftStatusDecision.Blocked);
            // A default-constructed response is expected to be blocked.
            ExpectDecision(new PrroDpsStatusResponse(), "pk", PrroDpsShiftStatusDecision.Blocked);
            // Each case changes one input from its neighbours. Here status code -2 is blocked
            // where the same closed, online status with code 1 is confirmed closed.
            ExpectDecision(Status(false, -2), "pk", PrroDpsShiftStatusDecision.Blocked);
            ExpectDecision(Status(false, 1, false), "pk", PrroDpsShiftStatusDecision.Blocked);
            // A blank signer key blocks even a status that would otherwise be confirmed closed.
            ExpectDecision(Status(false, 1, true, ""), "", PrroDpsShiftStatusDecision.Blocked);
            ExpectDecision(Status(false, 1, true, ""), "pk", PrroDpsShiftStatusDecision.ConfirmedClosed);
            // An open shift with a blank or different last signer stays blocked; only an exact
            // match ignoring case is accepted.
            ExpectDecision(Status(true, 1, true, ""), "pk", PrroDpsShiftStatusDecision.Blocked);
            ExpectDecision(Status(true, 1, true, "other"), "pk", PrroDpsShiftStatusDecision.Blocked);
            ExpectDecision(Status(true, 1, true, "PK"), "pk", PrroDpsShiftStatusDecision.AlreadyOpenBySameSigner);
            // Offline blocks even when the signer matches.
            ExpectDecision(Status(true, 1, false, "pk"), "pk", PrroDpsShiftStatusDecision.Blocked);
        }

        private static PrroDpsStatusResponse Status(bool open, int code, bool online = true, string signer = "")
            => new PrroDpsStatusResponse { OpenShift = open, StatusCode = code, Online = online, LastSigner = signer };

        private static void ExpectDecision(PrroDpsStatusResponse? status, string signer, PrroDpsShiftStatusDecision expected)
        {
            Require(PrroDpsShiftStatusPolicy.Evaluate(status, signer) == expected,
                "A non-conclusive or differently signed server status was treated as actionable.");
        }

        /// <summary>
        /// The task is awaited synchronously. Only an InvalidOperationException whose message
        /// equals DisabledReason passes. Other exception types propagate, and completing without an
        /// exception counts as a bypass.
        /// </summary>
        private static void ExpectSourceBlocked(Func<Task> action)
        {
            try { action().GetAwaiter().GetResult(); }
            catch (InvalidOperationException ex)
            {
                Require(ex.Message == PrroDpsTestSendContract.DisabledReason,
                    "Call failed for another reason instead of enforcing the source gate.");
                return;
            }
            throw new InvalidOperationException("An XML RPC/service call bypassed the source gate.");
        }

        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("PRRO v0.66 self-test: " + message);
        }
    }
}
