/*
 * Decides whether a fiscal job may run a remote sale or return by checking its execution-plan row
 * against a protocol contract snapshot, and sets the row to NeedsReview, Blocked, DryRunReady or
 * ExecutionReady. It also stamps the row with a SHA-256 of the plan's inputs. The service loads
 * the store's activation snapshot and copies each profile's activation state onto the matching job
 * rows. It then evaluates every row and saves the result together with the contract fingerprint.
 * DemandRemoteExecutionAllowed rebuilds that whole snapshot and throws unless the requested job is
 * ExecutionReady.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class PrroExecutionPlanPolicy
    {
        // Чиста оцінка v0.22: без мережі.
        public static void Evaluate(PrroExecutionPlanRow row, PrroProtocolContractSnapshot contract)
        {
            if (row == null) throw new ArgumentNullException("row");
            if (contract == null) throw new ArgumentNullException("contract");
            var blockers = new List<string>();

            // Any sign that a send may already have begun (status, start timestamp, external
            // request id), or a review flag on the envelope, chain or shift, sends the row to
            // NeedsReview. This check runs before the ordinary checks, so such a row is never
            // shown as merely Blocked or as ready.
            if (string.Equals(row.JobStatus, "Sending", StringComparison.Ordinal) ||
                string.Equals(row.JobStatus, "NeedsReview", StringComparison.Ordinal) ||
                row.SendStartedAt.HasValue ||
                !string.IsNullOrWhiteSpace(row.ExternalRequestId) ||
                string.Equals(row.EnvelopeState, "NeedsReview", StringComparison.Ordinal) ||
                string.Equals(row.ChainTrustState, "NeedsReview", StringComparison.Ordinal) ||
                string.Equals(row.ShiftStatus, "NeedsReview", StringComparison.Ordinal))
            {
                row.State = "NeedsReview";
                row.BlockReason = "Є ознака transport/chain/shift uncertainty. Blind retry заборонено.";
                // The plan hash is still stamped on this path, so the saved projection records
                // which inputs led to NeedsReview.
                row.PlanSha256 = BuildPlanSha256(row, contract.ContractFingerprint);
                return;
            }

            // The checks below add to a list and don't return early, so BlockReason names every
            // failed prerequisite at once.
            if (!string.Equals(row.JobStatus, "Pending", StringComparison.Ordinal))
                blockers.Add("Fiscal job не Pending (" + (row.JobStatus ?? "—") + ").");
            if (!row.PayloadSnapshotId.HasValue || !string.Equals(row.PayloadStatus, "Frozen", StringComparison.Ordinal) || !IsSha256(row.PayloadSha256))
                blockers.Add("Немає immutable Frozen payload SHA-256.");
            if (!string.Equals(row.EnvelopeState, "Ready", StringComparison.Ordinal))
                blockers.Add("Send envelope не Ready.");
            // The local number must lie between 1 and int.MaxValue - 1; a missing value, zero, a
            // negative value or int.MaxValue all block.
            if (!row.CheckLocalNumber.HasValue || row.CheckLocalNumber.Value <= 0 || row.CheckLocalNumber.Value >= int.MaxValue)
                blockers.Add("Немає перевіреного regular Check.local_number.");
            if (!IsSha256(row.EnvelopePreviousXmlSha256))
                blockers.Add("Envelope не має previous XML SHA-256.");
            if (!string.Equals(row.ChainTrustState, "Trusted", StringComparison.Ordinal) || !IsSha256(row.CurrentPreviousXmlSha256))
                blockers.Add("Поточний chain anchor не Trusted.");
            // The two anchors are compared only when both look like hashes, and case is ignored. A
            // missing hash is reported by its own check instead of as a mismatch.
            if (IsSha256(row.EnvelopePreviousXmlSha256) && IsSha256(row.CurrentPreviousXmlSha256) && !EqualsHash(row.EnvelopePreviousXmlSha256, row.CurrentPreviousXmlSha256))
                blockers.Add("Envelope застарів: previous XML anchor змінився.");
            if (IsSha256(row.PayloadSha256) && IsSha256(row.EnvelopePayloadSha256) && !EqualsHash(row.PayloadSha256, row.EnvelopePayloadSha256))
                blockers.Add("Envelope payload SHA не збігається з Frozen payload.");
            if (!IsSha256(row.EnvelopePayloadSha256))
                blockers.Add("Envelope не зафіксував payload SHA-256.");
            if (!string.Equals(row.ShiftStatus, "Open", StringComparison.Ordinal))
                blockers.Add("Native ПРРО зміна не Open.");
            if (!contract.DiagnosticsComponentsReady)
                blockers.Add("TEST runtime/KEP/TEST-only boundary не готові.");
            if (!contract.ProtocolComponentsReady)
                blockers.Add("XML/local_number protocol contract не verified.");
            if (contract.ProductionExecutionEnabled)
                blockers.Add("Production execution policy не допускається в TEST-контурі.");
            // A null revision on either side is treated as empty, so two null revisions count as
            // matching.
            if (!string.Equals(row.PayloadProtocolRevision ?? string.Empty, contract.RequiredProtocolRevision ?? string.Empty, StringComparison.Ordinal))
                blockers.Add("Payload protocol revision не збігається з contract.");
            // A profile that is ActivationReady or ExecutionReady passes this gate.
            if (!string.Equals(row.ActivationState, "ActivationReady", StringComparison.Ordinal) &&
                !string.Equals(row.ActivationState, "ExecutionReady", StringComparison.Ordinal))
                blockers.Add("Activation Gate не досяг ACTIVATION READY.");

            // The hash is computed before the outcome is chosen, so Blocked, DryRunReady and
            // ExecutionReady rows all carry a plan hash.
            row.PlanSha256 = BuildPlanSha256(row, contract.ContractFingerprint);
            if (blockers.Count > 0)
            {
                row.State = "Blocked";
                row.BlockReason = string.Join(" ", blockers);
                return;
            }
            // Once every prerequisite holds, only the contract's wiring flag decides between
            // DryRunReady and ExecutionReady.
            if (!contract.RemoteSaleReturnExecutionWired)
            {
                row.State = "DryRunReady";
                row.BlockReason = "Усі локальні/TEST protocol prerequisites узгоджені. Remote Sale/Return executor навмисно вимкнений; Sending неможливий.";
                return;
            }
            row.State = "ExecutionReady";
            row.BlockReason = "Execution plan узгоджений з поточним contract, Frozen payload, Ready envelope, trusted chain і Open shift.";
        }

        /// <summary>
        /// Joins 18 fields with "|" in a fixed order, turns nulls into empty strings, formats
        /// numbers with the invariant culture and lowercases the hash fields. Stored hex in upper
        /// or lower case therefore gives the same fingerprint. Changing the field set or its order
        /// changes every plan hash.
        /// </summary>
        public static string BuildPlanSha256(PrroExecutionPlanRow row, string contractFingerprint)
        {
            if (row == null) throw new ArgumentNullException("row");
            string canonical = string.Join("|", new string[]
            {
                row.StoreId.ToString(CultureInfo.InvariantCulture), row.FiscalJobId.ToString(CultureInfo.InvariantCulture),
                row.FiscalProfileId.ToString(CultureInfo.InvariantCulture), row.OperationType ?? string.Empty,
                row.SourceDocumentId.HasValue ? row.SourceDocumentId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                row.IdempotencyKey ?? string.Empty,
                row.PayloadSnapshotId.HasValue ? row.PayloadSnapshotId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                (row.PayloadSha256 ?? string.Empty).ToLowerInvariant(), row.PayloadProtocolRevision ?? string.Empty,
                row.XmlSchemaStatus ?? string.Empty,
                row.CheckLocalNumber.HasValue ? row.CheckLocalNumber.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                (row.EnvelopePayloadSha256 ?? string.Empty).ToLowerInvariant(), (row.EnvelopePreviousXmlSha256 ?? string.Empty).ToLowerInvariant(),
                row.ChainTrustState ?? string.Empty, (row.CurrentPreviousXmlSha256 ?? string.Empty).ToLowerInvariant(),
                row.ShiftStatus ?? string.Empty, row.ActivationState ?? string.Empty, contractFingerprint ?? string.Empty
            });
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Replace("-", string.Empty).ToLower(CultureInfo.InvariantCulture);
        }

        public static bool CanExecute(PrroExecutionPlanRow row)
        {
            return row != null && string.Equals(row.State, "ExecutionReady", StringComparison.Ordinal);
        }

        private static bool IsSha256(string value)
        {
            // Only the length and non-blankness are checked; the characters themselves are not
            // checked.
            return !string.IsNullOrWhiteSpace(value) && value.Length == 64;
        }

        private static bool EqualsHash(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class PrroExecutionPlanService
    {
        private readonly PrroProtocolActivationService _activation = new PrroProtocolActivationService();
        private readonly PrroExecutionPlanRepository _repo = new PrroExecutionPlanRepository();

        /// <summary>
        /// Reading has side effects: every call re-evaluates and saves the projection of every job
        /// in the store. ToDictionary throws if two activation profiles share a FiscalProfileId.
        /// </summary>
        public PrroExecutionPlanSnapshot GetSnapshot(long storeId)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            var activation = _activation.GetSnapshot(storeId);
            var profiles = activation.Profiles.ToDictionary(x => x.FiscalProfileId);
            var jobs = _repo.GetRows(storeId);
            foreach (var job in jobs)
            {
                PrroProtocolActivationProfileRow profile;
                // A job whose profile is absent from the activation snapshot keeps the
                // ActivationState it was loaded with.
                if (profiles.TryGetValue(job.FiscalProfileId, out profile)) job.ActivationState = profile.State;
                PrroExecutionPlanPolicy.Evaluate(job, activation.Contract);
                _repo.SaveProjection(job, activation.Contract.ContractFingerprint);
            }
            return new PrroExecutionPlanSnapshot { StoreId = storeId, Contract = activation.Contract, Jobs = jobs };
        }

        public PrroExecutionPlanRow GetJob(long storeId, long fiscalJobId)
        {
            var snapshot = GetSnapshot(storeId);
            // Returns null when the id is absent; SingleOrDefault throws if two rows share it.
            return snapshot.Jobs.SingleOrDefault(x => x.FiscalJobId == fiscalJobId);
        }

        /// <summary>
        /// Throws InvalidOperationException when the job is missing or not ExecutionReady, and puts
        /// the row's BlockReason in the message.
        /// </summary>
        public void DemandRemoteExecutionAllowed(long storeId, long fiscalJobId)
        {
            var row = GetJob(storeId, fiscalJobId);
            if (row == null) throw new InvalidOperationException("Fiscal job не знайдено в v0.22 Execution Plan.");
            if (!PrroExecutionPlanPolicy.CanExecute(row))
                throw new InvalidOperationException("Remote Sale/Return execution заблоковано v0.22 Execution Plan: " + row.BlockReason);
        }

        public List<PrroExecutionPlanEvent> GetRecentEvents(long storeId, int limit = 50)
        {
            return _repo.GetRecentEvents(storeId, limit);
        }
    }
}
