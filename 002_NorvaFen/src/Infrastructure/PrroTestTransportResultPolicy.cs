/*
 * Classifies a test transport result as Accepted, RejectedNoSave or NeedsReview, and validates a
 * prepared request against its durable context. Normalize falls back to NeedsReview unless every
 * condition for one of the other two outcomes holds, and status -3 always yields NeedsReview.
 * DemandPreparedRequest throws on the first mismatch it finds in identifiers, fingerprint or hash.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class PrroTestTransportResultPolicy
    {
        public const int DpsOk = 1;
        public const int DpsErrorSave = -3;

        public static string Normalize(PrroTestTransportResult result)
        {
            if (result == null) return "NeedsReview";
            if (result.DpsStatusCode.GetValueOrDefault() == DpsErrorSave)
                return "NeedsReview";
            // Accepted requires all five of these: classification exactly Accepted, status 1, a
            // non-blank external request id, a verified chain proof, and a 64-hex accepted XML
            // hash. A missing status reads as 0 here and fails.
            if (string.Equals(result.Classification,
                    "Accepted", StringComparison.Ordinal) &&
                result.DpsStatusCode.GetValueOrDefault() == DpsOk &&
                !string.IsNullOrWhiteSpace(result.ExternalRequestId) &&
                result.ChainProofVerified &&
                PrroTransportHandoffPolicy.IsSha256(result.AcceptedXmlSha256))
            {
                return "Accepted";
            }
            // RejectedNoSave requires a status that is present and is neither 1 nor -3, plus an
            // explicit flag that nothing was saved remotely. For example, status -1 with that flag
            // false yields NeedsReview.
            if (string.Equals(result.Classification,
                    "RejectedNoSave",
                    StringComparison.Ordinal) &&
                result.DpsStatusCode.HasValue &&
                result.DpsStatusCode.Value != DpsOk &&
                result.DpsStatusCode.Value != DpsErrorSave &&
                result.RemoteSaveDefinitivelyFalse)
            {
                return "RejectedNoSave";
            }
            return "NeedsReview";
        }

        public static void DemandPreparedRequest(
            PrroTestPreparedTransportRequest request,
            PrroTestTransportExecutionContext context,
            string computedSha256)
        {
            if (request == null)
                throw new InvalidOperationException("TEST executor не підготував signed request.");
            if (context == null) throw new ArgumentNullException("context");
            if (request.HandoffId != context.HandoffId ||
                request.FiscalJobId != context.FiscalJobId ||
                request.FiscalProfileId != context.FiscalProfileId)
            {
                throw new InvalidOperationException(
                    "Prepared TEST request не відповідає durable handoff/job/profile.");
            }
            if (!string.Equals(request.ContractFingerprint ?? string.Empty,
                    context.ContractFingerprint ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Prepared TEST request має інший protocol contract fingerprint.");
            }
            // A computed hash that is not 64 hex characters is rejected. A blank hash from the
            // executor is allowed, but a non-blank one must match the computed hash, ignoring
            // case.
            PrroTransportHandoffPolicy.DemandRequestHash(computedSha256);
            if (!string.IsNullOrWhiteSpace(request.RequestSha256) &&
                !string.Equals(request.RequestSha256, computedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "TEST executor повернув request SHA, який не збігається з незалежно обчисленим SHA-256 signed bytes.");
            }
        }
    }
}
