/*
 * Sends one prepared sale or return handoff through the test transport executor and records the
 * outcome. CanExecute checks handoff state, executor registration and the protocol contract,
 * including that the contract fingerprint still matches the one saved on the handoff.
 * ExecutePreparedAsync repeats those checks, loads the prepared context and has the executor build
 * signed bytes. It validates those bytes against the context and their own SHA-256, and only then
 * durably marks the handoff as transport-started. After the mark, outcomes of the send, including
 * exceptions, are written through the results repository instead of being thrown, and the signed
 * bytes are then cleared.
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
    /// One-attempt manual DPS TEST execution for already-prepared sale/return handoffs.
    /// It never blindly resends after an uncertain result and never enables production execution.
    /// </summary>
    public sealed class PrroTestTransportExecutionService
    {
        private readonly PrroTransportHandoffRepository _handoffs = new PrroTransportHandoffRepository();
        private readonly PrroTestTransportExecutionRepository _results = new PrroTestTransportExecutionRepository();

        /// <summary>
        /// Bundles the executor registry state with the store's 300 most recent handoffs and
        /// results. A non-positive store id is rejected.
        /// </summary>
        public PrroTestTransportExecutionSnapshot GetSnapshot(long storeId)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            return new PrroTestTransportExecutionSnapshot
            {
                StoreId = storeId,
                Executor = PrroTestTransportExecutorRegistry.GetSnapshot(),
                Handoffs = _handoffs.GetRecent(storeId, 300),
                Results = _results.GetRecent(storeId, 300)
            };
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure sets the reason. For example, a
        /// fingerprint that differs only in letter case still passes, because the comparison
        /// ignores case and treats null as empty.
        /// </summary>
        public bool CanExecute(PrroTransportHandoffRow handoff, out string reason)
        {
            if (handoff == null)
            {
                reason = "Не вибрано handoff.";
                return false;
            }
            if (!handoff.IsPrepared || handoff.TransportStarted)
            {
                reason = "Потрібен Prepared handoff до transport boundary.";
                return false;
            }
            PrroTestTransportExecutorSnapshot executor = PrroTestTransportExecutorRegistry.GetSnapshot();
            if (!executor.IsConfigured)
            {
                reason = "Concrete TEST transport executor не зареєстрований.";
                return false;
            }
            if (!executor.IsTestOnlyBoundaryVerified)
            {
                reason = "Executor не має TEST-only boundary proof.";
                return false;
            }
            PrroProtocolContractSnapshot contract = PrroProtocolContractRegistry.GetSnapshot();
            // A missing contract snapshot is refused in the same way as one with production
            // execution enabled.
            if (contract == null || contract.ProductionExecutionEnabled)
            {
                reason = "Production execution must remain disabled.";
                return false;
            }
            if (!contract.RemoteSaleReturnExecutionWired || !contract.TestOnlyBoundaryVerified)
            {
                reason = "Поточний protocol contract не готовий до TEST Sale/Return execution.";
                return false;
            }
            if (!string.Equals(contract.ContractFingerprint ?? string.Empty,
                    handoff.ContractFingerprint ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase))
            {
                reason = "Contract fingerprint змінився після handoff preparation.";
                return false;
            }
            reason = "READY for one manual DPS TEST transport attempt.";
            return true;
        }

        public async Task<PrroTestTransportExecutionRecord> ExecutePreparedAsync(
            long handoffId,
            User user,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (user == null) throw new ArgumentNullException("user");
            PermissionService.Demand(user, "prro.manage", "ручний DPS TEST Sale/Return transport");
            // A missing handoff comes back as null here, and CanExecute turns it into a refusal.
            PrroTransportHandoffRow handoff = _handoffs.GetById(handoffId);
            string reason;
            if (!CanExecute(handoff, out reason))
                throw new InvalidOperationException(reason);

            IPrroTestTransportExecutor executor = PrroTestTransportExecutorRegistry.Create();
            // The prepared context can be missing even after CanExecute succeeded. In that case
            // the attempt ends before anything is signed or sent.
            PrroTestTransportExecutionContext context = _results.GetPreparedContext(handoffId);
            if (context == null)
                throw new InvalidOperationException("Prepared handoff context вже неактуальний.");
            // The fingerprint is compared again, this time against the prepared context rather
            // than the handoff row, before any signing happens.
            PrroProtocolContractSnapshot contract = PrroProtocolContractRegistry.GetSnapshot();
            if (!string.Equals(context.ContractFingerprint ?? string.Empty,
                    contract.ContractFingerprint ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Protocol contract fingerprint змінився перед request preparation.");
            }

            // No network yet: build the signed request bytes.
            cancellationToken.ThrowIfCancellationRequested();
            // Preparation happens locally. A missing or empty signed payload stops the attempt
            // before the transport mark is set.
            PrroTestPreparedTransportRequest prepared =
                await executor.PrepareAsync(context, cancellationToken).ConfigureAwait(false);
            if (prepared == null || prepared.SignedRequestBytes == null ||
                prepared.SignedRequestBytes.Length == 0)
            {
                throw new InvalidOperationException(
                    "TEST executor не сформував signed request bytes. Transport boundary не перетнуто.");
            }
            // The hash is computed here from the signed bytes, independently of anything the
            // executor reports. It overwrites the request's own hash only after
            // DemandPreparedRequest has checked that the two agree.
            string requestSha = Sha256(prepared.SignedRequestBytes);
            PrroTestTransportResultPolicy.DemandPreparedRequest(prepared, context, requestSha);
            prepared.RequestSha256 = requestSha;

            try
            {
                // One point of no return: mark only immediately before the first network byte.
                cancellationToken.ThrowIfCancellationRequested();
                // Cancellation is checked just before the mark, so a cancelled call leaves no
                // mark. If MarkTransportStarted returns false, the durable state no longer allows
                // starting and the attempt ends without sending.
                DateTime marked = DateTime.UtcNow;
                bool started = _handoffs.MarkTransportStarted(handoffId, requestSha, marked);
                if (!started)
                    throw new InvalidOperationException(
                        "Transport boundary не перетнуто: durable prerequisites змінилися після request preparation.");

                try
                {
                    // The executor's result goes to ApplyResult together with the user and the
                    // request hash, and the record it returns is this method's result.
                    PrroTestTransportResult result =
                        await executor.SendAsync(prepared, cancellationToken).ConfigureAwait(false);
                    DateTime recorded = DateTime.UtcNow;
                    return _results.ApplyResult(handoffId, user.Id, requestSha, result, recorded);
                }
                catch (Exception ex)
                {
                    // Any failure after the mark is recorded as an uncertain exception instead of
                    // being rethrown, because the request may already have reached the remote
                    // side. This includes cancellation.
                    DateTime recorded = DateTime.UtcNow;
                    return _results.RecordUncertainException(
                        handoffId, user.Id, requestSha, ex, recorded);
                }
            }
            finally
            {
                // The signed bytes are zeroed whether the send succeeded, failed, or the mark was
                // refused.
                Array.Clear(prepared.SignedRequestBytes, 0, prepared.SignedRequestBytes.Length);
            }
        }

        /// <summary>
        /// Produces lowercase hex without separators, 64 characters long, which is the form
        /// IsSha256 accepts.
        /// </summary>
        private static string Sha256(byte[] bytes)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes))
                    .Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
