/*
 * Turns a reconciliation probe request and its result into an assessment. The assessment starts as
 * NeedsReview, and a fixed order of gates each returns early with its own message. Only when every
 * gate passes are the lastChk findings copied into a PrroReconciliationEvidence and handed to
 * PrroTransportReconciliationPolicy.Evaluate, and only its ConfirmedAccepted decision gives
 * RunState PreviewReady. Every exit goes through Finish, which stamps the message and a SHA-256
 * fingerprint of the request, result and decision, built from a canonical key=value text.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroTestReconciliationProbePolicy
    {
        public static PrroTestReconciliationProbeAssessment Assess(
            PrroTestReconciliationProbeRequest request,
            PrroTestReconciliationProbeResult result)
        {
            // Attached to every assessment, including early exits, where it carries only
            // ProofKind.
            PrroReconciliationEvidence evidence = new PrroReconciliationEvidence { ProofKind = PrroTestReconciliationProbeContract.ProbeKind };
            PrroTestReconciliationProbeAssessment assessment = new PrroTestReconciliationProbeAssessment
            {
                RunState = "NeedsReview",
                PreviewDecision = "NeedsReview",
                ReconciliationEvidence = evidence
            };

            // ExpectedLocalNumber must be between 1 and int.MaxValue - 1, the same range Evaluate
            // accepts. Both hashes must pass IsSha256.
            if (request == null || request.CaseId <= 0 || request.HandoffId <= 0 || request.StoreId <= 0 || request.FiscalProfileId <= 0 ||
                request.ExpectedLocalNumber <= 0 || request.ExpectedLocalNumber == int.MaxValue ||
                !PrroTransportHandoffPolicy.IsSha256(request.SourceRequestSha256) ||
                !PrroTransportHandoffPolicy.IsSha256(request.ExpectedPreviousXmlSha256))
            {
                return Finish(assessment, request, result, "Invalid or incomplete durable reconciliation request.");
            }

            if (result == null)
            {
                return Finish(assessment, request, result, "Probe returned no result.");
            }

            if (!result.TestOnlyBoundaryVerified)
            {
                return Finish(assessment, request, result, "TEST-only boundary is not verified. Evidence is rejected.");
            }

            PrroTestLastChkProbeEvidence last = result.LastChk;
            PrroTestStatusRroProbeEvidence status = result.StatusRro;

            if (last == null || status == null || !last.CallCompleted || !status.CallCompleted)
            {
                return Finish(assessment, request, result, "Both lastChk and statusRro must complete before any Accepted preview.");
            }

            // A missing status code reads as 0 and fails. Only exactly 1 on both calls passes.
            if (last.StatusCode.GetValueOrDefault() != 1 || status.StatusCode.GetValueOrDefault() != 1)
            {
                return Finish(assessment, request, result, "DPS lastChk/statusRro status is not OK.");
            }

            // An unmatched lastChk leaves the evidence unfilled, so this path can only ever
            // produce NeedsReview.
            if (!last.RemoteDocumentFound)
            {
                return Finish(assessment, request, result, "lastChk did not match the uncertain receipt. This does NOT prove NotSaved.");
            }

            if (!last.DataSignPresent || !last.DataSignSignatureVerified)
            {
                return Finish(assessment, request, result, "lastChk data_sign is missing or its signature was not verified.");
            }

            if (!last.DocumentIdentityVerified)
            {
                return Finish(assessment, request, result, "Verified lastChk XML does not match the selected Native PRRO fiscal number.");
            }

            // With RemoteDocumentFound set true, Evaluate can only return ConfirmedAccepted or
            // NeedsReview. For example, expected 42 with observed 42, a verified chain and a valid
            // hash gives ConfirmedAccepted, while observed 41 gives NeedsReview.
            evidence.RemoteDocumentFound = true;
            evidence.ChainProofVerified = last.ChainProofVerified;
            evidence.ObservedLocalNumber = last.ObservedLocalNumber;
            // Normalised to trimmed lowercase before Evaluate runs its IsSha256 check on it.
            evidence.ObservedXmlSha256 = NormalizeSha(last.ObservedXmlSha256);
            evidence.DpsId = last.DpsId;
            // Blank messages are skipped, so a clean probe may produce an empty string.
            evidence.Message = Join(last.ErrorMessage, status.ErrorMessage, result.Message);
            assessment.PreviewDecision = PrroTransportReconciliationPolicy.Evaluate(request.ExpectedLocalNumber, evidence);
            assessment.RunState = string.Equals(assessment.PreviewDecision, "ConfirmedAccepted", StringComparison.Ordinal)
                ? "PreviewReady"
                : "NeedsReview";
            string msg = string.Equals(assessment.PreviewDecision, "ConfirmedAccepted", StringComparison.Ordinal)
                ? "Verified matching lastChk evidence is sufficient for an Accepted PREVIEW only. v0.29 does not resolve the case or advance fiscal chain state."
                : "Probe evidence did not pass the v0.27 proof gate. Case remains NeedsReview.";
            return Finish(assessment, request, result, msg);
        }

        /// <summary>
        /// Must run after PreviewDecision and RunState are final, because both feed the hash.
        /// Message is not part of the hash, so changing wording leaves EvidenceSha256 unchanged.
        /// </summary>
        private static PrroTestReconciliationProbeAssessment Finish(
            PrroTestReconciliationProbeAssessment assessment,
            PrroTestReconciliationProbeRequest request,
            PrroTestReconciliationProbeResult result,
            string message)
        {
            assessment.Message = message;
            assessment.EvidenceSha256 = HashCanonical(request, result, assessment);
            return assessment;
        }

        /// <summary>
        /// Keys are written in a fixed order. A null request, result, lastChk or statusRro turns
        /// its fields into "" or "0" rather than throwing. Renaming a key, reordering lines or
        /// changing the leading "v" value changes every fingerprint.
        /// </summary>
        private static string HashCanonical(
            PrroTestReconciliationProbeRequest request,
            PrroTestReconciliationProbeResult result,
            PrroTestReconciliationProbeAssessment assessment)
        {
            PrroTestLastChkProbeEvidence last = result == null ? null : result.LastChk;
            PrroTestStatusRroProbeEvidence status = result == null ? null : result.StatusRro;
            StringBuilder source = new StringBuilder();
            // The leading tag is hashed with everything else, so changing it changes every
            // fingerprint.
            Add(source, "v", "0.29");
            Add(source, "kind", PrroTestReconciliationProbeContract.ProbeKind);

            Add(source, "case", request == null ? "" : request.CaseId.ToString());
            Add(source, "handoff", request == null ? "" : request.HandoffId.ToString());
            Add(source, "store", request == null ? "" : request.StoreId.ToString());
            Add(source, "profile", request == null ? "" : request.FiscalProfileId.ToString());
            Add(source, "job", request == null ? "" : request.FiscalJobId.ToString());
            Add(source, "expectedLocal", request == null ? "" : request.ExpectedLocalNumber.ToString());
            Add(source, "requestSha", request == null ? "" : NormalizeSha(request.SourceRequestSha256));
            Add(source, "expectedPrevXmlSha", request == null ? "" : NormalizeSha(request.ExpectedPreviousXmlSha256));
            Add(source, "adapter", result == null ? "" : result.AdapterId);
            Add(source, "endpoint", result == null ? "" : result.EndpointDisplay);
            Add(source, "testBoundary", result != null && result.TestOnlyBoundaryVerified ? "1" : "0");

            Add(source, "lastCompleted", last != null && last.CallCompleted ? "1" : "0");
            // An absent status code hashes as "" while any present code hashes as its number, so
            // null and 0 give different fingerprints.
            Add(source, "lastStatus", last != null && last.StatusCode.HasValue ? last.StatusCode.Value.ToString() : "");
            Add(source, "lastFound", last != null && last.RemoteDocumentFound ? "1" : "0");
            Add(source, "dataSignPresent", last != null && last.DataSignPresent ? "1" : "0");
            Add(source, "dataSignVerified", last != null && last.DataSignSignatureVerified ? "1" : "0");
            Add(source, "observedLocal", last != null && last.ObservedLocalNumber.HasValue ? last.ObservedLocalNumber.Value.ToString() : "");
            Add(source, "observedXmlSha", last == null ? "" : NormalizeSha(last.ObservedXmlSha256));
            Add(source, "documentIdentityVerified", last != null && last.DocumentIdentityVerified ? "1" : "0");
            Add(source, "observedFiscalNumber", last == null ? "" : last.ObservedFiscalNumber);
            Add(source, "observedPrevXmlSha", last == null ? "" : NormalizeSha(last.ObservedPreviousXmlSha256));
            Add(source, "observedDocType", last == null ? "" : last.ObservedDocumentType);
            Add(source, "observedFiscalDocNumber", last == null ? "" : last.ObservedFiscalDocumentNumber);
            Add(source, "chainVerified", last != null && last.ChainProofVerified ? "1" : "0");
            Add(source, "dpsId", last == null ? "" : last.DpsId);

            Add(source, "statusCompleted", status != null && status.CallCompleted ? "1" : "0");
            Add(source, "statusCode", status != null && status.StatusCode.HasValue ? status.StatusCode.Value.ToString() : "");
            // Tri-state flags keep unknown ("") distinct from false ("0").
            Add(source, "openShift", Bool(status == null ? null : status.OpenShift));
            Add(source, "online", Bool(status == null ? null : status.Online));
            Add(source, "lastSigner", status == null ? "" : status.LastSigner);
            Add(source, "decision", assessment == null ? "" : assessment.PreviewDecision);
            Add(source, "runState", assessment == null ? "" : assessment.RunState);

            // The text is hashed as UTF-8 and returned as 64 lowercase hex characters.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(source.ToString());
                byte[] hash = sha.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash) sb.Append(value.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Produces one "key=value\n" line per call. CR and LF inside a value become spaces, so a
        /// value like "a\nlastFound=1" stays on its own line as "a lastFound=1" and cannot add a
        /// key. A null value becomes empty.
        /// </summary>
        private static void Add(StringBuilder b, string key, string value)
        {
            b.Append(key).Append('=').Append((value ?? string.Empty).Replace("\r", " ").Replace("\n", " ")).Append('\n');
        }

        private static string Bool(bool? value)
        {
            // Gives "" for null, "1" for true and "0" for false.
            return value.HasValue ? (value.Value ? "1" : "0") : "";
        }

        private static string NormalizeSha(string value)
        {
            // Blank gives empty, and anything else is trimmed and lowercased, so " ABcd " gives
            // "abcd".
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Drops blank parts, trims the rest and separates them with " | ". With no text at all the
        /// result is empty, not null.
        /// </summary>
        private static string Join(params string[] parts)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string value in parts)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (sb.Length > 0) sb.Append(" | ");
                    sb.Append(value.Trim());
                }
            }
            return sb.ToString();
        }
    }
}
