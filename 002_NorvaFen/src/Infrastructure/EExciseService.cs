/*
 * Coordinates read-only calls to the eExcise sandbox and records foundation-sync runs through
 * EExciseRepository. Each operation gets a fresh IEExciseReadClient from the injected factory and
 * disposes it when done. Right after creating a client, each operation checks the client's
 * contract hash through DemandPinnedClient. Every public operation except ProbeVersionAsync first
 * calls AssertRemoteWritesLocked on the repository. SyncFoundationAsync opens a run with BeginSync
 * and fills an EExciseSyncSnapshot request by request. It then either commits the snapshot, or
 * closes the run as Cancelled or Failed with a short error code. The optional token-fingerprint
 * delegate lets the sync and the signing review tie their results to the token that was in use.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class EExciseService
    {
        private readonly EExciseRepository _repository;
        /// <summary>
        /// Called once per operation, and each client lives only inside that operation's using
        /// block, so no client state is carried from one call to the next.
        /// </summary>
        private readonly Func<IEExciseReadClient> _clientFactory;
        /// <summary>
        /// Optional. When it is null, SyncFoundationAsync commits a null fingerprint and
        /// ReadSigningReviewAsync always fails with XTRACE_AED_REVIEW_TOKEN_CHANGED.
        /// </summary>
        private readonly Func<string> _tokenFingerprintFactory;

        public EExciseService(EExciseRepository repository, Func<IEExciseReadClient> clientFactory, Func<string> tokenFingerprintFactory = null)
        {
            _repository = repository ?? throw new ArgumentNullException("repository");
            _clientFactory = clientFactory ?? throw new ArgumentNullException("clientFactory");
            _tokenFingerprintFactory = tokenFingerprintFactory;
        }

        public static EExciseService CreateDefault(EExciseSettingsService settings = null)
        {
            EExciseSettingsService tokenStore = settings ?? new EExciseSettingsService();
            // The client lambda closes over tokenStore and calls LoadToken each time a client is
            // built. The fingerprint delegate reloads the token on each call. A token saved
            // between operations is therefore used by the next one.
            return new EExciseService(new EExciseRepository(), () => new EExciseSandboxClient(tokenStore.LoadToken(), 30), tokenStore.GetTokenFingerprint);
        }

        public async Task<string> ProbeVersionAsync(CancellationToken cancellationToken)
        {
            using (IEExciseReadClient client = _clientFactory())
            {
                DemandPinnedClient(client);
                string version = await client.GetVersionAsync(cancellationToken).ConfigureAwait(false);
                // The reply is compared case-insensitively with the pinned 1.1.0. Any other reply,
                // including null, throws with the received version in the message.
                if (!string.Equals(version, "1.1.0", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Версія Sandbox XTrace змінилася з 1.1.0 на " + version + ". Потрібно оновити pinned-контракт до продовження інтеграції.");
                return version;
            }
        }

        public async Task<EExciseSyncSnapshot> SyncFoundationAsync(string requestedEconomicOperatorId, CancellationToken cancellationToken)
        {
            // Entitlement and the remote-write lock are checked before BeginSync, so a refusal
            // here leaves no sync run behind.
            DesktopEntitlement.DemandBusinessWrite();
            _repository.AssertRemoteWritesLocked();
            EExciseSettings settings = _repository.GetSettings();
            // A blank argument falls back to the operator saved in settings, which may itself be
            // blank. A non-blank argument is normalised by EExciseContract.GuidValue first.
            string requested = string.IsNullOrWhiteSpace(requestedEconomicOperatorId) ? settings.SelectedEconomicOperatorId
                : EExciseContract.GuidValue(requestedEconomicOperatorId, "Економічний оператор");
            // From here on, the run identified by runUid ends either in CommitFoundationSync or in
            // FinishSync from one of the catch blocks. This includes the case where the commit
            // itself throws.
            string runUid = _repository.BeginSync(requested);
            // Created before the try so that the catch blocks can pass FinishSync whatever was
            // fetched before the failure.
            EExciseSyncSnapshot snapshot = new EExciseSyncSnapshot();
            try
            {
                using (IEExciseReadClient client = _clientFactory())
                {
                    DemandPinnedClient(client);
                    snapshot.ApiVersion = await client.GetVersionAsync(cancellationToken).ConfigureAwait(false);
                    // Unlike ProbeVersionAsync, the message here is a bare code, so SafeErrorCode
                    // stores CONTRACT_VERSION_CHANGED itself as the failure code.
                    if (!string.Equals(snapshot.ApiVersion, "1.1.0", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("CONTRACT_VERSION_CHANGED");
                    var operators = await client.GetEconomicOperatorsAsync(cancellationToken).ConfigureAwait(false);
                    snapshot.EconomicOperators = operators.ToList();
                    string selected = requested;
                    // With nothing requested and exactly one operator returned, that operator is
                    // chosen. With zero or several operators, selected stays blank and all
                    // operator-scoped reads below are skipped.
                    if (string.IsNullOrWhiteSpace(selected) && snapshot.EconomicOperators.Count == 1) selected = snapshot.EconomicOperators[0].Id;
                    // A requested id missing from the returned list aborts the sync before any
                    // operator-scoped read. The match ignores case.
                    if (!string.IsNullOrWhiteSpace(selected) && !snapshot.EconomicOperators.Any(x => string.Equals(x.Id, selected, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidOperationException("SELECTED_EO_NOT_AVAILABLE");
                    snapshot.SelectedEconomicOperatorId = selected;
                    string selectedObject = null;
                    if (!string.IsNullOrWhiteSpace(selected))
                    {
                        var permissions = await client.GetPermissionsAsync(selected, cancellationToken).ConfigureAwait(false);
                        snapshot.Permissions = permissions.ToList();
                        var details = await client.GetEconomicOperatorDetailsAsync(selected, cancellationToken).ConfigureAwait(false);
                        snapshot.OperatorDetails = details;
                        // A blank id in the details is accepted. Only a non-blank id that differs
                        // from the selected operator is rejected.
                        if (!string.IsNullOrWhiteSpace(snapshot.OperatorDetails.Id) && !string.Equals(snapshot.OperatorDetails.Id, selected, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("EO_DETAILS_ID_MISMATCH");
                        var objects = await client.GetObjectsAsync(selected, cancellationToken).ConfigureAwait(false);
                        snapshot.Objects = objects.ToList();
                        var directories = await client.GetFoundationDirectoriesAsync(selected, cancellationToken).ConfigureAwait(false);
                        snapshot.DirectoryItems = directories.ToList();
                        var counterparties = await client.GetCounterpartiesAsync(selected, cancellationToken).ConfigureAwait(false);
                        snapshot.Counterparties = counterparties.ToList();
                        // The saved object survives only if the same operator is still selected
                        // and the object appears among the objects just read. Otherwise null is
                        // committed as the selected object.
                        selectedObject = string.Equals(selected, settings.SelectedEconomicOperatorId, StringComparison.OrdinalIgnoreCase)
                            ? settings.SelectedObjectId : null;
                        if (!string.IsNullOrWhiteSpace(selectedObject) && !snapshot.Objects.Any(x => string.Equals(x.Id, selectedObject, StringComparison.OrdinalIgnoreCase)))
                            selectedObject = null;
                    }
                    snapshot.CompletedAtUtc = DateTime.UtcNow;
                    // A fingerprint is taken only when the operator-scoped branch ran and filled
                    // OperatorDetails. Otherwise null is committed.
                    string tokenFingerprint = !string.IsNullOrWhiteSpace(snapshot.SelectedEconomicOperatorId) && snapshot.OperatorDetails != null ? _tokenFingerprintFactory?.Invoke() : null;
                    // This is the last cancellation check before the commit, so a cancellation
                    // that arrives during the final request ends as Cancelled instead of being
                    // stored.
                    cancellationToken.ThrowIfCancellationRequested();
                    _repository.CommitFoundationSync(runUid, snapshot, selectedObject, tokenFingerprint);
                    return snapshot;
                }
            }
            catch (OperationCanceledException)
            {
                // This handler must come before the general one, which would otherwise also catch
                // cancellations. The run is closed as Cancelled and the original exception is
                // rethrown.
                _repository.RecordReadFailure("CANCELLED");
                _repository.FinishSync(runUid, "Cancelled", snapshot, "CANCELLED");
                throw;
            }
            catch (Exception exception)
            {
                // For example, a message of SELECTED_EO_NOT_AVAILABLE is stored as is. A message
                // with lowercase letters or spaces is stored as the exception's type name.
                string code = SafeErrorCode(exception);
                _repository.RecordReadFailure(code);
                _repository.FinishSync(runUid, "Failed", snapshot, code);
                throw;
            }
        }

        public async Task<EExciseMarkLookup> LookupMarkAsync(string economicOperatorId, string uniqueIdentifier, CancellationToken cancellationToken)
        {
            _repository.AssertRemoteWritesLocked();
            // The operator id goes through GuidValue, but the unique identifier is passed to the
            // client unchanged. The same holds for the UGI code in LookupUgiAsync.
            string operatorId = EExciseContract.GuidValue(economicOperatorId, "Економічний оператор");
            using (IEExciseReadClient client = _clientFactory())
            {
                DemandPinnedClient(client);
                return await client.GetMarkAsync(operatorId, uniqueIdentifier, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<EExciseUgiLookup> LookupUgiAsync(string economicOperatorId, string ugiCode, CancellationToken cancellationToken)
        {
            _repository.AssertRemoteWritesLocked();
            string operatorId = EExciseContract.GuidValue(economicOperatorId, "Економічний оператор");
            using (IEExciseReadClient client = _clientFactory())
            {
                DemandPinnedClient(client);
                return await client.GetUgiAsync(operatorId, ugiCode, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<System.Collections.Generic.IReadOnlyList<EExciseDocumentSummary>> ReadDocumentsAsync(string economicOperatorId, EExciseDocumentFilter filter, CancellationToken cancellationToken)
        {
            _repository.AssertRemoteWritesLocked();
            using (IEExciseReadClient client = _clientFactory())
            {
                DemandPinnedClient(client);
                // Unlike the lookups, this passes the operator id and filter to the client without
                // GuidValue normalisation.
                return await client.GetDocumentsAsync(economicOperatorId, filter, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<EExciseDocumentInspection> InspectDocumentAsync(string economicOperatorId, string documentId, CancellationToken cancellationToken)
        {
            _repository.AssertRemoteWritesLocked();
            using (IEExciseReadClient client = _clientFactory())
            {
                DemandPinnedClient(client);
                EExciseDocumentDetails document = await client.GetDocumentAsync(economicOperatorId, documentId, cancellationToken).ConfigureAwait(false);
                // Both reads use the same client, one after the other. The cancellation check
                // below keeps a late cancellation from still returning a result.
                var history = await client.GetDocumentHistoryAsync(economicOperatorId, documentId, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                return new EExciseDocumentInspection { Document = document, History = history };
            }
        }

        public async Task<EExciseValidationInspection> ReadDocumentValidationAsync(string economicOperatorId, string documentId, CancellationToken cancellationToken)
        {
            _repository.AssertRemoteWritesLocked();
            using (IEExciseReadClient client = _clientFactory())
            {
                DemandPinnedClient(client);
                EExciseDocumentDetails document = await client.GetDocumentAsync(economicOperatorId, documentId, cancellationToken).ConfigureAwait(false);
                // The validation request needs the document number, so the document has to be read
                // first.
                EExciseDocumentValidation validation = await client.GetDocumentValidationAsync(
                    economicOperatorId, documentId, document.Number, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                return new EExciseValidationInspection { Document = document, Result = validation };
            }
        }

        public async Task<EExciseAedSigningReview> ReadSigningReviewAsync(User user, string economicOperatorId, string documentId, string expectedNumber, EExciseAedSigningParty party, CancellationToken cancellationToken)
        {
            // Cancellation, the eexcise.manage permission, the write lock, both ids, the party and
            // the token fingerprint are all checked before a client is created. A refused call
            // therefore sends no request.
            cancellationToken.ThrowIfCancellationRequested();
            NorvaFen.Security.PermissionService.Demand(user, "eexcise.manage", "перевірка АЕД перед підписанням");
            _repository.AssertRemoteWritesLocked();
            string operatorId = EExciseContract.GuidValue(economicOperatorId, "Економічний оператор");
            string id = EExciseContract.GuidValue(documentId, "АЕД");
            // Rejects integers cast to EExciseAedSigningParty that match no defined member.
            if (!Enum.IsDefined(typeof(EExciseAedSigningParty), party)) throw new ArgumentOutOfRangeException("party");
            string fingerprint = _tokenFingerprintFactory?.Invoke();
            // With no stored token or no fingerprint delegate, the review cannot start.
            if (string.IsNullOrWhiteSpace(fingerprint)) throw new InvalidOperationException("XTRACE_AED_REVIEW_TOKEN_CHANGED");
            using (IEExciseReadClient client = _clientFactory())
            {
                DemandPinnedClient(client);
                // The document is read before and after validation so that
                // EExciseAedSigningReviewPolicy.Review receives both copies.
                EExciseDocumentDetails before = await client.GetDocumentAsync(operatorId, id, cancellationToken).ConfigureAwait(false);
                EExciseDocumentValidation validation = null;
                try
                {
                    validation = await client.GetDocumentValidationAsync(operatorId, id, before.Number, cancellationToken).ConfigureAwait(false);
                }
                catch (EExciseSandboxReadException exception) when (exception.StatusCode == HttpStatusCode.NotFound) { }
                EExciseDocumentDetails after = await client.GetDocumentAsync(operatorId, id, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // The fingerprint is taken again at the end. If the stored token changed during
                // the reads, the review is refused with the same code used for a missing token.
                if (!string.Equals(fingerprint, _tokenFingerprintFactory?.Invoke(), StringComparison.Ordinal))
                    throw new InvalidOperationException("XTRACE_AED_REVIEW_TOKEN_CHANGED");
                return EExciseAedSigningReviewPolicy.Review(operatorId, id, expectedNumber, party, before, after, validation, DateTime.UtcNow);
            }
        }

        private static void DemandPinnedClient(IEExciseReadClient client)
        {
            // The check fails, before any request is sent, for a null client or for a
            // ContractSha256 that does not match the pinned hash case-insensitively.
            if (client == null || !string.Equals(client.ContractSha256, "ecb85e3ca174155019603ee54a9c0b8294d96a3126273c088a4f47c2ac4f88ed", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("CONTRACT_SHA256_MISMATCH");
        }

        private static string SafeErrorCode(Exception exception)
        {
            string message = (exception == null ? null : exception.Message) ?? string.Empty;
            // A message counts as a code only if it has 1 to 80 characters, each an uppercase
            // letter, a digit or an underscore. An empty message falls through to the type name,
            // and a null exception gives READ_FAILED.
            if (message.All(x => char.IsUpper(x) || char.IsDigit(x) || x == '_') && message.Length > 0 && message.Length <= 80) return message;
            return exception == null ? "READ_FAILED" : exception.GetType().Name;
        }
    }
}
