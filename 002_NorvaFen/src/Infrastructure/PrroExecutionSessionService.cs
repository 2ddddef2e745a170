/*
 * Decides whether each fiscal job may be armed for a short-lived TEST execution session, and
 * manages arming and cancelling. GetSnapshot captures the store's evidence and copies it into
 * candidate rows. It evaluates each row, reconciles stored sessions against it at a single time
 * and attaches the active session. Arm rebuilds that snapshot, returns a session that is already
 * armed, and otherwise arms with DefaultTtl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    // Чиста політика v0.23: узгодженість evidence/plan/contract і блокувальні факти.
    public static class PrroExecutionSessionPolicy
    {
        /// <summary>
        /// Five minutes; Arm uses this as the session lifetime.
        /// </summary>
        public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);

        public static void Evaluate(PrroExecutionSessionCandidateRow row)
        {
            if (row == null) throw new ArgumentNullException("row");
            // Sending or review states go to NeedsReview before any other check. After that, each
            // check returns at its first failure, so BlockReason holds a single reason.
            if (string.Equals(row.JobStatus, "Sending", StringComparison.Ordinal) ||
                string.Equals(row.JobStatus, "NeedsReview", StringComparison.Ordinal) ||
                string.Equals(row.EvidenceState, "NeedsReview", StringComparison.Ordinal))
            {
                row.EligibilityState = "NeedsReview";
                row.BlockReason = "Є transport/evidence uncertainty. TEST session не можна arm/re-arm; потрібна ручна звірка.";
                return;
            }
            if (!string.Equals(row.JobStatus, "Pending", StringComparison.Ordinal))
            {
                Block(row, "Fiscal job не Pending (" + (row.JobStatus ?? "—") + ")."); return;
            }
            if (!string.Equals(row.EvidenceState, "ExecutionReady", StringComparison.Ordinal))
            {
                Block(row, "Immutable evidence не EXECUTION READY (" + (row.EvidenceState ?? "—") + ")."); return;
            }
            // All three fingerprints must be non-blank and 64 characters long.
            if (!IsSha256(row.EvidenceSha256) || !IsSha256(row.PlanSha256) || !IsSha256(row.ContractFingerprint))
            {
                Block(row, "Evidence/plan/contract SHA-256 неповні."); return;
            }
            if (!row.TestOnlyBoundaryVerified)
            {
                Block(row, "TEST-only endpoint boundary не verified."); return;
            }
            if (!row.RemoteExecutorWired)
            {
                Block(row, "Remote Sale/Return TEST executor навмисно вимкнений."); return;
            }
            if (row.ProductionExecutionEnabled)
            {
                Block(row, "Production execution policy увімкнена — TEST arm fail-closed."); return;
            }
            row.EligibilityState = "Armable";
            row.BlockReason = "Усі immutable TEST prerequisites збігаються. Arm дає право рівно на один майбутній transport handoff протягом короткого TTL; саме arm мережу не викликає.";
        }

        /// <summary>
        /// A session counts as current only if it is armed and ExpiresAt is strictly later than
        /// utcNow. All three hashes must also match the row, ignoring case, and the row must still
        /// be armable. So a change to the evidence, plan or contract voids a session before its TTL
        /// ends.
        /// </summary>
        public static bool IsCurrent(PrroExecutionSessionRow session, PrroExecutionSessionCandidateRow row, DateTime utcNow)
        {
            if (session == null || row == null || !session.IsArmed || session.ExpiresAt <= utcNow) return false;
            return string.Equals(session.EvidenceSha256, row.EvidenceSha256, StringComparison.OrdinalIgnoreCase)
                && string.Equals(session.PlanSha256, row.PlanSha256, StringComparison.OrdinalIgnoreCase)
                && string.Equals(session.ContractFingerprint, row.ContractFingerprint, StringComparison.OrdinalIgnoreCase)
                && row.IsArmable;
        }

        private static void Block(PrroExecutionSessionCandidateRow row, string reason)
        {
            row.EligibilityState = "Blocked"; row.BlockReason = reason;
        }

        private static bool IsSha256(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length == 64;
        }
    }

    public sealed class PrroExecutionSessionService
    {
        private readonly PrroExecutionEvidenceService _evidence = new PrroExecutionEvidenceService();
        private readonly PrroExecutionSessionRepository _repo = new PrroExecutionSessionRepository();

        public PrroExecutionSessionSnapshot GetSnapshot(long storeId)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            var base0 = _evidence.Capture(storeId);
            // One timestamp serves every row, so all reconciliations in this snapshot use the same
            // moment.
            var now = DateTime.UtcNow;
            var list = new List<PrroExecutionSessionCandidateRow>();
            foreach (var e in base0.Jobs)
            {
                var row = new PrroExecutionSessionCandidateRow {
                    StoreId = storeId, FiscalJobId = e.FiscalJobId, FiscalProfileId = e.FiscalProfileId, FiscalProfileName = e.FiscalProfileName, LegalEntityName = e.LegalEntityName, FiscalNumber = e.FiscalNumber, OperationType = e.OperationType, SourceDocumentId = e.SourceDocumentId,
                    JobStatus = e.JobStatus, EvidenceState = e.EvidenceState, EvidenceSha256 = e.EvidenceSha256, PlanSha256 = e.PlanSha256, ContractFingerprint = e.ContractFingerprint,
                    TestOnlyBoundaryVerified = e.TestOnlyBoundaryVerified, RemoteExecutorWired = e.RemoteExecutorWired, ProductionExecutionEnabled = e.ProductionExecutionEnabled
                };
                PrroExecutionSessionPolicy.Evaluate(row);
                // Reconcile runs before GetActive, so the attached session reflects this
                // evaluation.
                _repo.Reconcile(row, now);
                row.ActiveSession = _repo.GetActive(row.FiscalJobId);
                list.Add(row);
            }
            return new PrroExecutionSessionSnapshot { StoreId = storeId, Contract = base0.Contract, Jobs = list };
        }

        public PrroExecutionSessionRow Arm(long storeId, long fiscalJobId, long userId)
        {
            var snap = GetSnapshot(storeId);
            var row = snap.Jobs.SingleOrDefault(x => x.FiscalJobId == fiscalJobId);
            if (row == null) throw new InvalidOperationException("Fiscal job не знайдено в TEST execution session gate.");
            // An armed session is returned as is, so repeated Arm calls don't create a second one;
            // this check comes before the armability check.
            if (row.HasArmedSession) return row.ActiveSession;
            if (!row.IsArmable) throw new InvalidOperationException("TEST execution session заблокована: " + row.BlockReason);
            var now = DateTime.UtcNow;
            return _repo.Arm(row, userId, now, PrroExecutionSessionPolicy.DefaultTtl);
        }

        public bool Cancel(long storeId, long fiscalJobId, long userId)
        {
            // Passes the request straight to the repository, stamped with the current UTC time.
            return _repo.Cancel(storeId, fiscalJobId, userId, DateTime.UtcNow);
        }

        public List<PrroExecutionSessionEvent> GetRecentEvents(long storeId, int limit = 100)
        {
            return _repo.GetRecentEvents(storeId, limit);
        }
    }
}
