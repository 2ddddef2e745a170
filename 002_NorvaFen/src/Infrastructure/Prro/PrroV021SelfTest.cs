/*
 * Checks how PrroProtocolContractRegistry builds a snapshot from the shared runtime, XML emitter
 * and local-number rule registries, and how PrroProtocolActivationPolicy turns that snapshot and a
 * profile row into an activation state. The three registries are process-wide state, so they are
 * reset before the checks and again in finally, which leaves the defaults in place even when an
 * assertion throws. The steps build on each other: first the defaults, then a configured runtime
 * without the TEST-only interface, then one with it, then a verified emitter and number rule. A
 * fresh snapshot is taken after each registration. Every fake runtime call throws
 * NotSupportedException, so none of these checks can reach a remote service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV021SelfTest
    {
        public static void Run()
        {
            // Resetting first stops factories left by an earlier self-test from changing the
            // default-state assertions below.
            PrroDpsTestRuntimeRegistry.ResetForTests();
            PrroSaleReturnXmlEmitterRegistry.ResetForTests();
            PrroRegularLocalNumberRuleRegistry.ResetForTests();
            try
            {
                // With nothing registered, every capability flag on the snapshot is expected to be
                // false.
                PrroProtocolContractSnapshot rest = PrroProtocolContractRegistry.GetSnapshot();
                Require(rest.RuntimeConfigured == false, "Default DPS TEST runtime unexpectedly configured.");
                Require(rest.XmlEmitterVerified == false, "Default Sale/Return XML emitter must remain unverified.");
                Require(rest.RegularLocalNumberRuleVerified == false, "Default regular local-number rule must remain unverified.");
                Require(rest.RemoteSaleReturnExecutionWired == false, "v0.21 must not wire Sale/Return remote execution.");
                Require(rest.ProductionExecutionEnabled == false, "Production execution must remain disabled.");

                // v0.23.1 hard guard: a configured runtime without the
                // TEST-only marker must not unlock activation.
                PrroDpsTestRuntimeRegistry.Register(() => new UnsafeConfiguredRuntime());
                // UnsafeConfiguredRuntime implements only IPrroDpsTestExecutionRuntime. The
                // snapshot should therefore report it as configured but not as TEST-only verified.
                PrroProtocolContractSnapshot unsafeRuntime = PrroProtocolContractRegistry.GetSnapshot();
                Require(unsafeRuntime.RuntimeConfigured,
                    "Unsafe fake should report configured for the guard test.");
                Require(!unsafeRuntime.TestOnlyBoundaryVerified,
                    "Configured runtime without TEST-only marker bypassed the activation guard.");
                // The later registration is expected to take effect. SafeConfiguredRuntime also
                // implements IPrroDpsTestEndpointBoundRuntime and returns true from
                // IsTestOnlyBoundaryVerified.
                PrroDpsTestRuntimeRegistry.Register(() => new SafeConfiguredRuntime());
                PrroProtocolContractSnapshot boundary = PrroProtocolContractRegistry.GetSnapshot();
                Require(boundary.TestOnlyBoundaryVerified,
                    "TEST-only marker was not detected.");
                Require(boundary.SignerConfigured,
                    "Configured safe runtime should expose signer identity.");

                // The boundary is verified but the emitter and number rule are still unverified,
                // so the policy must stop at DiagnosticsReady and not reach ActivationReady.
                PrroProtocolActivationProfileRow row = BaseRow();
                PrroProtocolActivationPolicy.Evaluate(row, boundary);
                Require(row.State == "DiagnosticsReady",
                    "Unverified protocol should stop at DiagnosticsReady.");

                // Future protocol components satisfy only activation-ready.
                PrroSaleReturnXmlEmitterRegistry.Register(() => new VerifiedEmitter());
                PrroRegularLocalNumberRuleRegistry.Register(() => new VerifiedNumberRule());

                // With the emitter and rule verified, the protocol components count as ready.
                // ExecutionComponentsReady must still stay false.
                PrroProtocolContractSnapshot protocolOnly =
                    PrroProtocolContractRegistry.GetSnapshot();
                Require(protocolOnly.ProtocolComponentsReady,
                    "Verified protocol components not recognized.");
                Require(!protocolOnly.ExecutionComponentsReady,
                    "Executor hard-off gate was bypassed.");

                // BaseRow has zero pending, attention and unready counts, so the only input that
                // decides the state here is the snapshot.
                PrroProtocolActivationProfileRow ready = BaseRow();
                PrroProtocolActivationPolicy.Evaluate(ready, protocolOnly);
                Require(ready.State == "ActivationReady",
                    "All prerequisites with executor disabled should be ActivationReady.");

                PrroProtocolActivationProfileRow attention = BaseRow();
                // The snapshot is the same one that gave ActivationReady, yet one attention job is
                // expected to force NeedsReview.
                attention.AttentionFiscalJobs = 1;
                PrroProtocolActivationPolicy.Evaluate(attention, protocolOnly);
                Require(attention.State == "NeedsReview",
                    "Attention fiscal job must dominate activation state.");

                PrroProtocolActivationProfileRow blocked = BaseRow();
                // One pending job with one unready envelope and zero Ready envelopes is expected
                // to drop the state back to DiagnosticsReady.
                blocked.UnreadyPendingEnvelopes = 1;
                blocked.PendingFiscalJobs = 1;
                PrroProtocolActivationPolicy.Evaluate(blocked, protocolOnly);
                Require(blocked.State == "DiagnosticsReady",
                    "Pending job without Ready envelope must block activation.");
            }
            finally
            {
                // This runs even after a failed Require, so later self-tests always start from the
                // default registries.
                PrroDpsTestRuntimeRegistry.ResetForTests();
                PrroSaleReturnXmlEmitterRegistry.ResetForTests();
                PrroRegularLocalNumberRuleRegistry.ResetForTests();
            }
        }

        /// <summary>
        /// A new row is built for each case because Evaluate writes State into the row it is given;
        /// reusing one row would carry results from case to case.
        /// </summary>
        private static PrroProtocolActivationProfileRow BaseRow()
        {
            return new PrroProtocolActivationProfileRow
            {
                StoreId = 1,
                FiscalProfileId = 1,
                FiscalProfileName = "TEST",
                LegalEntityId = 1,
                LegalEntityName = "FOP",
                FiscalNumber = "4000000001",
                ProfileEnabled = true,
                LegalEntityActive = true,
                ShiftStatus = "Open",
                ChainTrustState = "Trusted",
                PendingFiscalJobs = 0,
                ReadyEnvelopes = 0,
                UnreadyPendingEnvelopes = 0,
                AttentionFiscalJobs = 0
            };
        }

        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        // v0.23.1 fixtures/self-test only. Never registered in production.

        private sealed class UnsafeConfiguredRuntime : IPrroDpsTestExecutionRuntime
        {
            public bool IsConfigured { get { return true; } }
            public string ConfigurationMessage { get { return "unsafe fake"; } }
            public string SignerPublicKeyId { get { return "unsafe-key"; } }
            public Task<PrroDpsStatusResponse> GetStatusAsync(long storeId, string fiscalNumber, CancellationToken cancellationToken) { throw new NotSupportedException(); }
            public Task<PrroDpsRroInfoResponse> GetInfoAsync(long storeId, string fiscalNumber, CancellationToken cancellationToken) { throw new NotSupportedException(); }
            public Task<PrroDpsCheckResponse> GetLastCheckAsync(long storeId, string fiscalNumber, CancellationToken cancellationToken) { throw new NotSupportedException(); }
            public Task<PrroPingResult> PingAsync(long storeId, string fiscalNumber, CancellationToken cancellationToken) { throw new NotSupportedException(); }
            public Task<PrroShiftActionResult> OpenShiftAsync(long storeId, string fiscalNumber, CancellationToken cancellationToken) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Matches the unsafe runtime except for the extra IPrroDpsTestEndpointBoundRuntime
        /// interface and its two members, which is the difference the snapshot guard looks for.
        /// </summary>
        private sealed class SafeConfiguredRuntime :
            IPrroDpsTestExecutionRuntime, IPrroDpsTestEndpointBoundRuntime
        {
            public bool IsConfigured { get { return true; } }
            public string ConfigurationMessage { get { return "safe fake"; } }
            public string SignerPublicKeyId { get { return "safe-key"; } }
            public bool IsTestOnlyBoundaryVerified { get { return true; } }
            public string EndpointDisplay { get { return "TEST fixture"; } }
            public Task<PrroDpsStatusResponse> GetStatusAsync(long storeId, string fiscalNumber, CancellationToken cancellationToken) { throw new NotSupportedException(); }
            public Task<PrroDpsRroInfoResponse> GetInfoAsync(long storeId, string fiscalNumber, CancellationToken cancellationToken) { throw new NotSupportedException(); }
            public Task<PrroDpsCheckResponse> GetLastCheckAsync(long storeId, string fiscalNumber, CancellationToken cancellationToken) { throw new NotSupportedException(); }
            public Task<PrroPingResult> PingAsync(long storeId, string fiscalNumber, CancellationToken cancellationToken) { throw new NotSupportedException(); }
            public Task<PrroShiftActionResult> OpenShiftAsync(long storeId, string fiscalNumber, CancellationToken cancellationToken) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Reports verified with the same revision string as the number rule. The one-byte result
        /// of BuildXml is never inspected by these checks.
        /// </summary>
        private sealed class VerifiedEmitter : IPrroSaleReturnXmlEmitter
        {
            public bool IsVerified { get { return true; } }
            public string ProtocolRevision { get { return "SZZD_RRO_2.1.7"; } }
            public byte[] BuildXml(PrroFiscalPayloadSnapshot snapshot) { return new byte[] { 0x01 }; }
        }

        private sealed class VerifiedNumberRule : IPrroRegularLocalNumberRule
        {
            public bool IsVerified { get { return true; } }
            public string ProtocolRevision { get { return "SZZD_RRO_2.1.7"; } }
            public string RuleId { get { return "TEST_VERIFIED_RULE"; } }
            public string VerificationMessage { get { return "fixture"; } }
        }
    }
}
