/*
 * Turns each execution plan row of a store into an evidence row that pairs the plan's hashes and
 * state with the protocol contract snapshot, then fingerprints it. The fingerprint is the SHA-256
 * of a key=value text with one line per field in a fixed order, so identical field values always
 * give the same hash and any changed field changes it. The service builds evidence for every job
 * in the plan snapshot, passes each row to the repository's append-if-changed path, and returns
 * the freshly built rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Data;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class PrroExecutionEvidencePolicy
    {
        /// <summary>
        /// CapturedAt, FiscalProfileName and LegalEntityName are set here but left out of the
        /// canonical text. Rebuilding from identical plan and contract data therefore yields the
        /// same EvidenceSha256 at a later time.
        /// </summary>
        public static PrroExecutionEvidenceRow Build(PrroExecutionPlanRow plan, PrroProtocolContractSnapshot contract)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            if (contract == null) throw new ArgumentNullException("contract");
            var row = new PrroExecutionEvidenceRow
            {
                StoreId = plan.StoreId,
                FiscalJobId = plan.FiscalJobId,
                FiscalProfileId = plan.FiscalProfileId,
                FiscalProfileName = plan.FiscalProfileName,
                LegalEntityName = plan.LegalEntityName,
                FiscalNumber = plan.FiscalNumber,
                OperationType = plan.OperationType,
                SourceDocumentId = plan.SourceDocumentId,
                JobStatus = plan.JobStatus,
                PlanSha256 = plan.PlanSha256,
                ContractFingerprint = contract.ContractFingerprint,
                PayloadSha256 = plan.PayloadSha256,
                EnvelopePayloadSha256 = plan.EnvelopePayloadSha256,
                PreviousXmlSha256 = plan.EnvelopePreviousXmlSha256,
                CurrentChainSha256 = plan.CurrentPreviousXmlSha256,
                CheckLocalNumber = plan.CheckLocalNumber,
                ShiftStatus = plan.ShiftStatus,
                ActivationState = plan.ActivationState,
                ExecutionPlanState = plan.State,
                ProtocolRevision = contract.RequiredProtocolRevision,
                RuntimeTypeId = contract.RuntimeTypeId,
                TestOnlyBoundaryVerified = contract.TestOnlyBoundaryVerified,
                SignerPublicKeyId = contract.SignerPublicKeyId,
                XmlEmitterId = contract.XmlEmitterId,
                LocalNumberRuleId = contract.LocalNumberRuleId,
                RemoteExecutorWired = contract.RemoteSaleReturnExecutionWired,
                ProductionExecutionEnabled = contract.ProductionExecutionEnabled,
                BlockReason = plan.BlockReason,
                CapturedAt = DateTime.UtcNow,
                EvidenceState = MapState(plan.State)
            };
            // The hash must be computed after every other field is set, because the canonical text
            // reads from the row itself.
            row.CanonicalEvidence = BuildCanonicalText(row);
            row.EvidenceSha256 = Sha256(row.CanonicalEvidence);
            return row;
        }

        /// <summary>
        /// Key names and field order define the hash. Reordering, renaming or adding a key changes
        /// every EvidenceSha256, including the comparison against rows already stored. A null
        /// string and a missing number both become an empty value. For example, store 7 produces
        /// the line store_id=7 followed by a newline.
        /// </summary>
        public static string BuildCanonicalText(PrroExecutionEvidenceRow r)
        {
            if (r == null) throw new ArgumentNullException("r");
            var sb = new StringBuilder();
            Append(sb, "schema", "NorvaFen.PRRO.ExecutionEvidence/v0.23");
            Append(sb, "store_id", r.StoreId.ToString(CultureInfo.InvariantCulture));
            Append(sb, "fiscal_job_id", r.FiscalJobId.ToString(CultureInfo.InvariantCulture));
            Append(sb, "fiscal_profile_id", r.FiscalProfileId.ToString(CultureInfo.InvariantCulture));
            Append(sb, "fiscal_number", r.FiscalNumber);
            Append(sb, "operation_type", r.OperationType);
            Append(sb, "source_document_id", r.SourceDocumentId.HasValue ? r.SourceDocumentId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
            Append(sb, "job_status", r.JobStatus);
            Append(sb, "evidence_state", r.EvidenceState);
            // Hash fields are trimmed and lower-cased, so hex stored with different case or
            // padding gives the same evidence.
            Append(sb, "plan_sha256", Lower(r.PlanSha256));
            Append(sb, "contract_fingerprint", Lower(r.ContractFingerprint));
            Append(sb, "payload_sha256", Lower(r.PayloadSha256));
            Append(sb, "envelope_payload_sha256", Lower(r.EnvelopePayloadSha256));
            Append(sb, "previous_xml_sha256", Lower(r.PreviousXmlSha256));
            Append(sb, "current_chain_sha256", Lower(r.CurrentChainSha256));
            Append(sb, "check_local_number", r.CheckLocalNumber.HasValue ? r.CheckLocalNumber.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
            Append(sb, "shift_status", r.ShiftStatus);
            Append(sb, "activation_state", r.ActivationState);
            Append(sb, "execution_plan_state", r.ExecutionPlanState);
            Append(sb, "protocol_revision", r.ProtocolRevision);
            Append(sb, "runtime_type", r.RuntimeTypeId);
            Append(sb, "test_only_boundary_verified", r.TestOnlyBoundaryVerified ? "1" : "0");
            Append(sb, "signer_public_key_id", r.SignerPublicKeyId);
            Append(sb, "xml_emitter_id", r.XmlEmitterId);
            Append(sb, "local_number_rule_id", r.LocalNumberRuleId);
            Append(sb, "remote_executor_wired", r.RemoteExecutorWired ? "1" : "0");
            Append(sb, "production_execution_enabled", r.ProductionExecutionEnabled ? "1" : "0");
            Append(sb, "block_reason", r.BlockReason);
            return sb.ToString();
        }

        /// <summary>
        /// Compares only the fingerprints, ignoring case. Two rows whose fingerprints are both null
        /// count as the same.
        /// </summary>
        public static bool IsSameEvidence(PrroExecutionEvidenceRow left, PrroExecutionEvidenceRow right)
        {
            return left != null && right != null && string.Equals(left.EvidenceSha256, right.EvidenceSha256, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The match is ordinal and case-sensitive, so any other plan state, including null or
        /// different casing, becomes Blocked.
        /// </summary>
        private static string MapState(string state)
        {
            if (string.Equals(state, "NeedsReview", StringComparison.Ordinal)) return "NeedsReview";
            if (string.Equals(state, "ExecutionReady", StringComparison.Ordinal)) return "ExecutionReady";
            if (string.Equals(state, "DryRunReady", StringComparison.Ordinal)) return "DryRunReady";
            return "Blocked";
        }
        /// <summary>
        /// Carriage returns and newlines inside a value become spaces, so a value cannot break the
        /// one-field-per-line layout. For example, "a\nb" is written as "a b".
        /// </summary>
        private static void Append(StringBuilder sb, string key, string value) { sb.Append(key).Append('=').Append((value ?? string.Empty).Replace("\r", " ").Replace("\n", " ")).Append('\n'); }
        private static string Lower(string value) { return (value ?? string.Empty).Trim().ToLowerInvariant(); }
        /// <summary>
        /// Hashes the UTF-8 bytes and returns lowercase hex without dashes, 64 characters long.
        /// </summary>
        private static string Sha256(string value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty))).Replace("-", string.Empty).ToLowerInvariant(); }
    }

    public sealed class PrroExecutionEvidenceService
    {
        private readonly PrroExecutionPlanService _plans = new PrroExecutionPlanService();
        private readonly PrroExecutionEvidenceRepository _repo = new PrroExecutionEvidenceRepository();

        /// <summary>
        /// Rebuilds from a fresh plan snapshot on every call, and each row may append a history
        /// entry. GetJob below therefore recaptures the whole store just to read one job.
        /// </summary>
        public PrroExecutionEvidenceSnapshot Capture(long storeId)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            var plans = _plans.GetSnapshot(storeId);
            var evidence = new List<PrroExecutionEvidenceRow>();
            foreach (var plan in plans.Jobs)
            {
                var row = PrroExecutionEvidencePolicy.Build(plan, plans.Contract);
                _repo.AppendIfChanged(row);
                evidence.Add(row);
            }
            return new PrroExecutionEvidenceSnapshot { StoreId = storeId, Contract = plans.Contract, Jobs = evidence };
        }
        public PrroExecutionEvidenceRow GetJob(long storeId, long fiscalJobId)
        {
            // Returns null when the job is not in the current plans, and throws if the same job id
            // appears twice.
            return Capture(storeId).Jobs.SingleOrDefault(x => x.FiscalJobId == fiscalJobId);
        }
        /// <summary>
        /// limit defaults to 100 and is passed to the repository unchanged.
        /// </summary>
        public List<PrroExecutionEvidenceHistoryRow> GetHistory(long storeId, int limit = 100)
        {
            return _repo.GetHistory(storeId, limit);
        }
    }
}
