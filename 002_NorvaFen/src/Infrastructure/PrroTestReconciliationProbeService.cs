/*
 * Runs a manually triggered preview probe for one reconciliation case through a registered test
 * adapter and records what it observed. It also offers a read-only snapshot of the probe registry
 * and recent runs. RunPreviewAsync demands permission, passes a gate assessment and checks the
 * durable handoff anchor. It then re-checks the adapter and the gate right before calling the
 * probe, so a configuration change between steps still stops the call. Probe failures other than
 * cancellation become recorded results rather than exceptions, and the app recomputes the stored
 * boundary flag before the policy assesses it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Manual v0.28 TEST-only lastChk/statusRro reconciliation probe.
    /// It is disabled unless a concrete TEST-only adapter is registered.
    /// Preview observations are stored separately and do not authorize state-changing resolution.
    /// </summary>
    public sealed class PrroTestReconciliationProbeService
    {
        private readonly PrroTestReconciliationProbeRepository _repository = new PrroTestReconciliationProbeRepository();

        /// <summary>
        /// Combines the registry's current configuration with the store's recent probe runs, capped
        /// at 500. A non-positive store id is rejected before any lookup. The documented-endpoint
        /// flag is recomputed from the display string instead of being taken from the registry.
        /// </summary>
        public PrroTestReconciliationProbeSnapshot GetSnapshot(long storeId)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            PrroTestReconciliationProbeRegistrySnapshot registry =
                PrroTestReconciliationProbeRegistry.GetSnapshot();
            return new PrroTestReconciliationProbeSnapshot
            {
                StoreId = storeId,
                IsConfigured = registry.IsConfigured,
                IsTestOnlyBoundaryVerified = registry.IsTestOnlyBoundaryVerified,
                IsDocumentedTestEndpoint = PrroTestReconciliationProbeContract.IsDocumentedTestEndpoint(registry.EndpointDisplay),
                AdapterId = registry.AdapterId,
                EndpointDisplay = registry.EndpointDisplay,
                ConfigurationMessage = registry.ConfigurationMessage,
                Runs = _repository.GetRecent(storeId, 500)
            };
        }

        public async Task<PrroTestReconciliationProbeRunRow> RunPreviewAsync(
            PrroReconciliationCaseRow row,
            User user,
            CancellationToken cancellationToken)
        {
            if (row == null) throw new ArgumentNullException("row");
            if (user == null) throw new ArgumentNullException("user");
            // Demand fails the call for a user without prro.manage. Both gate assessments below
            // also receive PermissionService.Has for the same permission as an input.
            PermissionService.Demand(user, "prro.manage", "реальний TEST-only lastChk/statusRro запит до ДПС");

            // The first gate pass uses snapshots taken before any repository read. A blocked gate
            // stops here with its reason, and no network call is made.
            PrroTestReconciliationProbeRegistrySnapshot registryBefore =
                PrroTestReconciliationProbeRegistry.GetSnapshot();
            var eusignBefore = PrroIitEusignRuntime.GetSnapshot();
            var gateBefore = PrroDpsTestQueryGate.Assess(
                PermissionService.Has(user, "prro.manage"),
                row,
                registryBefore,
                eusignBefore);
            if (!gateBefore.CanExecute)
                throw new InvalidOperationException("DPS TEST query BLOCKED before network: " + gateBefore.Reason);

            PrroTransportHandoffRow handoff = new PrroTransportHandoffRepository().GetById(row.HandoffId);
            // The handoff must exist and match the case on id, fiscal job and fiscal profile. It
            // must also carry a well-formed previous-chain SHA-256 of 64 hex characters, which
            // becomes the expected previous hash in the request.
            if (handoff == null || handoff.Id != row.HandoffId || handoff.FiscalJobId != row.FiscalJobId ||
                handoff.FiscalProfileId != row.FiscalProfileId ||
                !PrroTransportHandoffPolicy.IsSha256(handoff.PreviousXmlSha256))
            {
                throw new InvalidOperationException(
                    "DPS TEST query blocked: durable handoff/previous-chain anchor is missing or mismatched.");
            }

            // The request carries the case identifiers plus the handoff's previous-chain hash. It
            // is passed both to the probe and to PrroTestReconciliationProbePolicy.Assess.
            PrroTestReconciliationProbeRequest request = new PrroTestReconciliationProbeRequest
            {
                CaseId = row.Id,
                HandoffId = row.HandoffId,
                StoreId = row.StoreId,
                FiscalProfileId = row.FiscalProfileId,
                FiscalJobId = row.FiscalJobId,
                ExpectedLocalNumber = row.ExpectedLocalNumber,
                SourceRequestSha256 = row.SourceRequestSha256,
                ExpectedPreviousXmlSha256 = handoff.PreviousXmlSha256
            };

            // The created adapter instance is checked directly, separately from the registry
            // snapshot that the first gate used.
            IPrroTestReconciliationProbe probe = PrroTestReconciliationProbeRegistry.Create();
            if (!probe.IsConfigured || !probe.IsTestOnlyBoundaryVerified ||
                !PrroTestReconciliationProbeContract.IsDocumentedTestEndpoint(probe.EndpointDisplay))
            {
                throw new InvalidOperationException(
                    "DPS TEST query UNCONFIGURED/UNSAFE immediately before network. No DPS call was made.");
            }

            // A second gate pass runs with fresh signing-runtime and registry snapshots
            // immediately before the call. A change since the first pass can still block the
            // request at this point.
            PrroIitEusignArmSnapshot eusignNow = PrroIitEusignRuntime.GetSnapshot();
            PrroTestReconciliationProbeRegistrySnapshot registryNow =
                PrroTestReconciliationProbeRegistry.GetSnapshot();
            var gateNow = PrroDpsTestQueryGate.Assess(
                PermissionService.Has(user, "prro.manage"),
                row,
                registryNow,
                eusignNow);
            if (!gateNow.CanExecute)
                throw new InvalidOperationException("DPS TEST query BLOCKED by final pre-network gate: " + gateNow.Reason);

            PrroTestReconciliationProbeResult raw;
            PrroTestReconciliationProbeAssessment assessment;
            try
            {
                raw = await probe.ProbeAsync(request, cancellationToken).ConfigureAwait(true);
                // A null result is replaced with a placeholder that carries the adapter's
                // identity, so the later steps always have a result to assess and record.
                if (raw == null)
                {
                    raw = new PrroTestReconciliationProbeResult
                    {
                        AdapterId = probe.AdapterId,
                        EndpointDisplay = probe.EndpointDisplay,
                        TestOnlyBoundaryVerified = probe.IsTestOnlyBoundaryVerified,
                        Message = "Probe returned null."
                    };
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates and nothing is recorded. Any other exception becomes a
                // recorded result whose message holds the exception text.
                throw;
            }
            catch (Exception ex)
            {
                raw = new PrroTestReconciliationProbeResult
                {
                    AdapterId = probe.AdapterId,
                    EndpointDisplay = probe.EndpointDisplay,
                    TestOnlyBoundaryVerified = probe.IsTestOnlyBoundaryVerified,
                    Message = "Probe exception: " + ex.Message
                };
            }

            // A blank adapter id or endpoint in the result is filled from the probe, so the stored
            // row can be attributed to an adapter.
            if (string.IsNullOrWhiteSpace(raw.AdapterId)) raw.AdapterId = probe.AdapterId;
            if (string.IsNullOrWhiteSpace(raw.EndpointDisplay)) raw.EndpointDisplay = probe.EndpointDisplay;
            // The app boundary is authoritative even if an adapter tries to report itself as verified.
            raw.TestOnlyBoundaryVerified =
                raw.TestOnlyBoundaryVerified && probe.IsTestOnlyBoundaryVerified &&
                PrroTestReconciliationProbeContract.IsDocumentedTestEndpoint(raw.EndpointDisplay);

            // Assessment and recording happen for every non-cancelled outcome, including the null
            // and exception placeholders, and the recorded row is returned.
            assessment = PrroTestReconciliationProbePolicy.Assess(request, raw);
            return _repository.Record(
                row.Id,
                row.StoreId,
                row.FiscalProfileId,
                raw,
                assessment,
                DateTime.UtcNow);
        }
    }
}
