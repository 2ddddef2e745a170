/*
 * Checks how the transport executor registry feeds the protocol contract snapshot, and how
 * PrroTestTransportResultPolicy classifies results and validates prepared requests. A registered
 * FakeExecutor is expected to wire remote execution only when it reports TEST-only verification.
 * The executor id feeds the contract fingerprint. Results keep Accepted or RejectedNoSave only
 * when the matching proof is present; anything else becomes NeedsReview. The registry is reset at
 * the start and at the end, and the final reset is reached only when every earlier check passes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV026SelfTest
    {
        public static void Run()
        {
            // Starting from an empty executor registry makes the first assertion a check of the
            // default state.
            PrroTestTransportExecutorRegistry.ResetForTests();
            Require(!PrroProtocolContractRegistry.GetSnapshot().RemoteSaleReturnExecutionWired,
                "Unconfigured executor unexpectedly wired remote Sale/Return execution.");

            PrroTestTransportExecutorRegistry.Register(() => new FakeExecutor(true, true, "TEST-EXECUTOR-A"));
            PrroProtocolContractSnapshot snapshot = PrroProtocolContractRegistry.GetSnapshot();
            Require(snapshot.RemoteSaleReturnExecutionWired,
                "Configured TEST-only executor did not wire the remote TEST seam.");
            Require(snapshot.TransportExecutorConfigured && snapshot.TransportExecutorTestOnlyVerified,
                "Executor contract metadata lost TEST-only proof.");
            // Stored so it can be compared after a second executor with a different id is
            // registered.
            string first = snapshot.ContractFingerprint;

            PrroTestTransportExecutorRegistry.Register(() => new FakeExecutor(true, true, "TEST-EXECUTOR-B"));
            string second = PrroProtocolContractRegistry.GetSnapshot().ContractFingerprint;
            // OrdinalIgnoreCase means that only a change in value counts, not a change in letter
            // case.
            Require(!string.Equals(first, second, StringComparison.OrdinalIgnoreCase),
                "Changing executor identity did not change protocol contract fingerprint.");

            // This executor is configured but not TEST-only, so registering it must unwire remote
            // execution again.
            PrroTestTransportExecutorRegistry.Register(() => new FakeExecutor(true, false, "UNSAFE-ENDPOINT"));
            Require(!PrroProtocolContractRegistry.GetSnapshot().RemoteSaleReturnExecutionWired,
                "Executor without TEST-only proof incorrectly enabled remote execution.");

            string sha = new string('a', 64);
            // Status 1 with a request id, chain proof and accepted XML hash stays Accepted. The
            // next case changes only ChainProofVerified to false.
            Require(string.Equals(PrroTestTransportResultPolicy.Normalize(new PrroTestTransportResult { Classification = "Accepted", DpsStatusCode = 1, ExternalRequestId = "id", ChainProofVerified = true, AcceptedXmlSha256 = sha }), "Accepted", StringComparison.Ordinal),
                "Verified DPS OK result was not classified Accepted.");
            Require(string.Equals(PrroTestTransportResultPolicy.Normalize(new PrroTestTransportResult { Classification = "Accepted", DpsStatusCode = 1, ExternalRequestId = "id", ChainProofVerified = false, AcceptedXmlSha256 = sha }), "NeedsReview", StringComparison.Ordinal),
                "Accepted result without chain proof did not fail closed.");
            // Code -7 with RemoteSaveDefinitivelyFalse stays RejectedNoSave. The next two cases
            // drop that flag or switch to code -3, and both must become NeedsReview.
            Require(string.Equals(PrroTestTransportResultPolicy.Normalize(new PrroTestTransportResult { Classification = "RejectedNoSave", DpsStatusCode = -7, RemoteSaveDefinitivelyFalse = true }), "RejectedNoSave", StringComparison.Ordinal),
                "Definitive no-save rejection was not classified safely.");
            Require(string.Equals(PrroTestTransportResultPolicy.Normalize(new PrroTestTransportResult { Classification = "RejectedNoSave", DpsStatusCode = -7, RemoteSaveDefinitivelyFalse = false }), "NeedsReview", StringComparison.Ordinal),
                "Rejection without no-save proof did not become NeedsReview.");
            Require(string.Equals(PrroTestTransportResultPolicy.Normalize(new PrroTestTransportResult { Classification = "RejectedNoSave", DpsStatusCode = -3, RemoteSaveDefinitivelyFalse = true }), "NeedsReview", StringComparison.Ordinal),
                "ERROR_SAVE -3 was allowed to become retryable rejection.");

            // The context and the prepared request share handoff, job and profile ids and the
            // fingerprint. sha ('a'×64) is also the expected request hash.
            PrroTestTransportExecutionContext context = new PrroTestTransportExecutionContext { HandoffId = 7, FiscalJobId = 8, FiscalProfileId = 9, ContractFingerprint = sha };
            PrroTestPreparedTransportRequest prepared = new PrroTestPreparedTransportRequest { HandoffId = 7, FiscalJobId = 8, FiscalProfileId = 9, ContractFingerprint = sha, RequestSha256 = sha, SignedRequestBytes = new byte[] { 0x01 } };
            // The matching request must pass without throwing.
            PrroTestTransportResultPolicy.DemandPreparedRequest(prepared, context, sha);
            bool rejected = false;
            // Only RequestSha256 changes here, so the expected InvalidOperationException comes
            // from the request hash no longer matching.
            try { prepared.RequestSha256 = new string('b', 64); PrroTestTransportResultPolicy.DemandPreparedRequest(prepared, context, sha); } catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "Prepared request SHA mismatch was not rejected before transport boundary.");
            // After the reset, the snapshot must go back to not wired.
            PrroTestTransportExecutorRegistry.ResetForTests();
            Require(!PrroProtocolContractRegistry.GetSnapshot().RemoteSaleReturnExecutionWired,
                "Executor registry reset did not restore fail-closed state.");
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// PrepareAsync and SendAsync return completed tasks holding null, so only the metadata is
        /// exercised. EndpointDisplay depends on the testOnly argument.
        /// </summary>
        private sealed class FakeExecutor : IPrroTestTransportExecutor
        {
            private readonly bool _configured;
            private readonly bool _testOnly;
            private readonly string _id;
            public FakeExecutor(bool configured, bool testOnly, string id) { _configured = configured; _testOnly = testOnly; _id = id; }
            public bool IsConfigured { get { return _configured; } }
            public bool IsTestOnlyBoundaryVerified { get { return _testOnly; } }
            public string ExecutorId { get { return _id; } }
            public string EndpointDisplay { get { return _testOnly ? "cabinet.tax.gov.ua:9443" : "unsafe"; } }
            public string ConfigurationMessage { get { return "selftest"; } }
            public Task<PrroTestPreparedTransportRequest> PrepareAsync(PrroTestTransportExecutionContext context, CancellationToken cancellationToken) { return Task.FromResult<PrroTestPreparedTransportRequest>(null); }
            public Task<PrroTestTransportResult> SendAsync(PrroTestPreparedTransportRequest request, CancellationToken cancellationToken) { return Task.FromResult<PrroTestTransportResult>(null); }
        }
    }
}
