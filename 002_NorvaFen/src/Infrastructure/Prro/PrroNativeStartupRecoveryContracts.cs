/*
 * Runs startup recovery for one store in a fixed order and summarises it in a single report.
 * First, interrupted Sending submissions are quarantined. If that succeeds, Reserved chain
 * reservations are recovered, and submissions in outcome-bearing states are projected onto chain
 * and shift state. Finally, the store's remaining state is classified into a status that decides
 * whether native work may continue. Every stage appends items to the shared report, and a per-item
 * failure is recorded rather than thrown. The runner wraps a coordinator run in a recovery journal
 * entry, and a small policy class maps counts to status strings.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Native-source startup recovery/reconciliation coordinator.
    /// It enforces prerequisite-before-successor ordering and performs only
    /// safe local recovery. Ambiguous document transport remains NeedsReview
    /// until later authoritative commands/reconciliation prove safety.
    /// </summary>
    public sealed class PrroNativeStartupRecoveryCoordinator
    {
        private readonly PrroNativeSubmissionRepository _submissions;
        private readonly PrroNativeChainRepository _chain;
        private readonly PrroNativePreparationRecoveryService _preparation;
        private readonly PrroNativeOutcomeProjectionService _outcomes;

        public PrroNativeStartupRecoveryCoordinator(
            PrroNativeSubmissionRepository submissions,
            PrroNativeChainRepository chain,
            PrroNativePreparationRecoveryService preparation,
            PrroNativeOutcomeProjectionService outcomes)
        {
            _submissions = submissions ?? throw new ArgumentNullException("submissions");
            _chain = chain ?? throw new ArgumentNullException("chain");
            _preparation = preparation ?? throw new ArgumentNullException("preparation");
            _outcomes = outcomes ?? throw new ArgumentNullException("outcomes");
        }

        /// <summary>
        /// Returns a report rather than throwing for stage failures. Only a bad storeId, or an
        /// exception from ClassifyFinal or the repositories it calls, escapes to the caller.
        /// </summary>
        public PrroNativeStartupRecoveryReport Run(long storeId, DateTime utcNow)
        {
            // Store ids must be positive. Zero or a negative id is rejected before any repository
            // is touched.
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            var report = new PrroNativeStartupRecoveryReport { StoreId = storeId, StartedAtUtc = utcNow.ToUniversalTime() };
            var fatal = false;
            try
            {
                // Quarantine runs before every other stage. If it throws, the run is treated as
                // fatal, and no reservation or outcome work runs on top of an unknown transport
                // state.
                report.InterruptedSendingQuarantined = _submissions.QuarantineInterruptedSending(storeId, utcNow);
                if (report.InterruptedSendingQuarantined > 0)
                {
                    report.Items.Add(new PrroNativeStartupRecoveryItem
                    {
                        Stage = "TransportCrashQuarantine",
                        Changed = true,
                        NeedsReview = true,
                        Message = report.InterruptedSendingQuarantined.ToString() + " durable Sending submission(s) quarantined to TransportUnknown. Blind retry remains forbidden."
                    });
                }
            }
            catch (Exception ex) { fatal = true; report.Items.Add(Fatal("TransportCrashQuarantine", ex)); }
            // Preparation recovery runs before outcome projection, so projection sees any chain
            // state that recovery has already changed.
            if (!fatal)
            {
                RecoverPreparations(storeId, utcNow, report);
                ProjectOutcomes(storeId, utcNow, report);
            }
            // Classification runs even after a fatal quarantine failure, so the report still
            // carries counts and a BLOCKED status.
            ClassifyFinal(storeId, report, fatal);
            // The completion time comes from the wall clock, not the supplied utcNow, so it
            // reflects how long the run actually took.
            report.CompletedAtUtc = DateTime.UtcNow;
            return report;
        }

        /// <summary>
        /// Walks the unresolved chain reservations. Only reservations still in the Reserved state
        /// are passed to preparation recovery, and each produces exactly one report item, whether
        /// it succeeds or fails.
        /// </summary>
        private void RecoverPreparations(long storeId, DateTime utcNow, PrroNativeStartupRecoveryReport report)
        {
            foreach (var reservation in _chain.ListUnresolved())
            {
                // Reservations without a positive job id cannot be looked up, so they are skipped
                // without an item.
                if (reservation == null || reservation.FiscalJobId <= 0) continue;
                var submission = _submissions.GetByJob(reservation.FiscalJobId);
                // A reservation whose submission belongs to another store is skipped. One with no
                // submission row at all is not filtered out here.
                if (submission != null && submission.StoreId != storeId) continue;
                // The state check is ordinal and case-sensitive, so "reserved" would be skipped.
                if (!string.Equals(reservation.State, "Reserved", StringComparison.Ordinal)) continue;
                try
                {
                    var before = reservation.State;
                    var result = _preparation.RecoverFiscalJob(reservation.FiscalJobId, utcNow);
                    // The reservation is re-read after recovery because the result string alone
                    // does not give the new state. "Changed" means the stored state text differs
                    // from the state before. For example, Reserved to Reserved counts as no
                    // change, while Reserved to any other state increments PreparationRecoveries.
                    var after = _chain.GetByJob(reservation.FiscalJobId);
                    var changed = after != null && !string.Equals(before, after.State, StringComparison.Ordinal);
                    if (changed) report.PreparationRecoveries++;
                    // NeedsReview is inferred from the recovery message text, case-insensitively.
                    // Any result containing "NeedsReview" flags the job for the final review
                    // count.
                    report.Items.Add(new PrroNativeStartupRecoveryItem
                    {
                        FiscalJobId = reservation.FiscalJobId,
                        FiscalProfileId = reservation.FiscalProfileId,
                        Stage = "PreparationRecovery",
                        BeforeState = before,
                        AfterState = after == null ? null : after.State,
                        Changed = changed,
                        NeedsReview = result.IndexOf("NeedsReview", StringComparison.OrdinalIgnoreCase) >= 0,
                        Message = result
                    });
                }
                catch (Exception ex)
                {
                    // A failed recovery is recorded as needing review with no AfterState. The loop
                    // then continues with the next reservation.
                    report.Items.Add(new PrroNativeStartupRecoveryItem
                    {
                        FiscalJobId = reservation.FiscalJobId,
                        FiscalProfileId = reservation.FiscalProfileId,
                        Stage = "PreparationRecovery",
                        BeforeState = reservation.State,
                        NeedsReview = true,
                        Message = "Preparation recovery failed closed: " + ex.Message
                    });
                }
            }
        }

        /// <summary>
        /// Projects every submission of this store in Accepted, Rejected, TransportUnknown or
        /// NeedsReview. Each projection produces one item, and a failure is recorded rather than
        /// thrown.
        /// </summary>
        private void ProjectOutcomes(long storeId, DateTime utcNow, PrroNativeStartupRecoveryReport report)
        {
            var states = new[] { PrroNativeSubmissionStates.Accepted, PrroNativeSubmissionStates.Rejected, PrroNativeSubmissionStates.TransportUnknown, PrroNativeSubmissionStates.NeedsReview };
            foreach (var submission in _submissions.ListByStoreStates(storeId, states))
            {
                try
                {
                    var result = _outcomes.Project(submission.FiscalJobId, utcNow);
                    // A projection counts as a change when either the chain or the shift changed.
                    // The AfterState is written as "chainState/shiftState".
                    if (result.ChainChanged || result.ShiftChanged) report.OutcomeProjections++;
                    // A submission that was already in a review state stays flagged for review,
                    // even if the projection itself reports no review.
                    report.Items.Add(new PrroNativeStartupRecoveryItem
                    {
                        FiscalJobId = submission.FiscalJobId,
                        FiscalProfileId = submission.FiscalProfileId,
                        Stage = "OutcomeProjection",
                        BeforeState = submission.State,
                        AfterState = result.ChainState + "/" + result.ShiftState,
                        Changed = result.ChainChanged || result.ShiftChanged,
                        NeedsReview = result.NeedsReview || PrroNativeStartupRecoveryPolicy.IsReviewSubmissionState(submission.State),
                        Message = result.Message
                    });
                }
                catch (Exception ex)
                {
                    report.Items.Add(new PrroNativeStartupRecoveryItem
                    {
                        FiscalJobId = submission.FiscalJobId,
                        FiscalProfileId = submission.FiscalProfileId,
                        Stage = "OutcomeProjection",
                        BeforeState = submission.State,
                        NeedsReview = true,
                        Message = "Outcome projection failed closed: " + ex.Message
                    });
                }
            }
        }

        /// <summary>
        /// Computes the final counts from the current repository state plus this run's items. A job
        /// id is counted once, however many sources flag it.
        /// </summary>
        private void ClassifyFinal(long storeId, PrroNativeStartupRecoveryReport report, bool fatal)
        {
            // Pending counts submissions that are Prepared or Signed, meaning local work that has
            // not reached transport.
            var pending = _submissions.ListByStoreStates(storeId, new[] { PrroNativeSubmissionStates.Prepared, PrroNativeSubmissionStates.Signed });
            var review = _submissions.ListByStoreStates(storeId, new[] { PrroNativeSubmissionStates.TransportUnknown, PrroNativeSubmissionStates.NeedsReview });
            var unresolved = _chain.ListUnresolved();
            var reviewJobs = new HashSet<long>();
            foreach (var r in review) reviewJobs.Add(r.FiscalJobId);
            foreach (var r in unresolved)
            {
                // Only reservations in NeedsReview add to the review set. Reservations of other
                // stores are excluded, while those with no submission are kept.
                if (r.State != "NeedsReview") continue;
                var owner = _submissions.GetByJob(r.FiscalJobId);
                if (owner != null && owner.StoreId != storeId) continue;
                reviewJobs.Add(r.FiscalJobId);
            }
            // Items flagged for review but with no job id, such as the quarantine or fatal items,
            // do not enter the set.
            foreach (var item in report.Items) if (item.NeedsReview && item.FiscalJobId > 0) reviewJobs.Add(item.FiscalJobId);
            report.PendingCount = pending.Count;
            // Quarantine items carry no job id, so a run that quarantined something but flagged no
            // job still counts one review. For example, if 2 submissions are quarantined and the
            // review set is empty, the count is 0 + 1 = 1. If the set holds 3 jobs, the count is
            // 3.
            report.NeedsReviewCount = reviewJobs.Count + (report.InterruptedSendingQuarantined > 0 && reviewJobs.Count == 0 ? 1 : 0);
            // The message is chosen from the same status. Any status other than the three named
            // ones, meaning BLOCKED, gets the failure text.
            report.Status = PrroNativeStartupRecoveryPolicy.Classify(report.NeedsReviewCount, report.PendingCount, fatal);
            report.Message = report.Status == "READY" ? "Native PRRO startup recovery READY."
                : report.Status == "READY_WITH_PENDING" ? "Native PRRO startup recovery READY WITH PENDING local work; no uncertain transport state detected."
                : report.Status == "NEEDS_REVIEW" ? "Native PRRO startup recovery requires operator review before preparing/sending another document on affected PRRO."
                : "Native PRRO startup recovery BLOCKED by local recovery failure.";
        }

        /// <summary>
        /// Builds a fatal item with stage and message only. Its job id of zero keeps it out of the
        /// review-job set.
        /// </summary>
        private static PrroNativeStartupRecoveryItem Fatal(string stage, Exception ex)
        {
            return new PrroNativeStartupRecoveryItem { Stage = stage, NeedsReview = true, Message = "Fatal Native PRRO startup recovery failure: " + ex.Message };
        }
    }

    public sealed class PrroNativeStartupRecoveryItem
    {
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string Stage { get; set; }
        public string BeforeState { get; set; }
        public string AfterState { get; set; }
        public bool Changed { get; set; }
        public bool NeedsReview { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Aggregate result of one coordinator run. Items gets a fresh list in the constructor, so
    /// stages can append without a null check.
    /// </summary>
    public sealed class PrroNativeStartupRecoveryReport
    {
        public long StoreId { get; set; }
        public DateTime StartedAtUtc { get; set; }
        public DateTime CompletedAtUtc { get; set; }
        public int InterruptedSendingQuarantined { get; set; }
        public int PreparationRecoveries { get; set; }
        public int OutcomeProjections { get; set; }
        public int NeedsReviewCount { get; set; }
        public int PendingCount { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public List<PrroNativeStartupRecoveryItem> Items { get; set; }

        /// <summary>
        /// Native work may continue only on READY or READY_WITH_PENDING. A null status, as on a
        /// report never classified, also yields false.
        /// </summary>
        public bool CanContinueNativePrroWork { get { return Status == "READY" || Status == "READY_WITH_PENDING"; } }
        public PrroNativeStartupRecoveryReport() { Items = new List<PrroNativeStartupRecoveryItem>(); }
    }

    public static class PrroNativeStartupRecoveryPolicy
    {
        /// <summary>
        /// Precedence is fatal, then review, then pending. For example, (needsReview 2, pending 5,
        /// fatal false) gives NEEDS_REVIEW, and (0, 5, false) gives READY_WITH_PENDING.
        /// </summary>
        public static string Classify(int needsReview, int pending, bool fatal)
        {
            if (fatal) return "BLOCKED";
            if (needsReview > 0) return "NEEDS_REVIEW";
            if (pending > 0) return "READY_WITH_PENDING";
            return "READY";
        }

        public static bool IsPendingNonFatalSubmissionState(string state)
        {
            return state == PrroNativeSubmissionStates.Prepared || state == PrroNativeSubmissionStates.Signed;
        }

        public static bool IsReviewSubmissionState(string state)
        {
            return state == PrroNativeSubmissionStates.TransportUnknown || state == PrroNativeSubmissionStates.NeedsReview;
        }
    }

    /// <summary>
    /// Journals each coordinator run so that a crash mid-run is detectable on the next start.
    /// </summary>
    public sealed class PrroNativeStartupRecoveryRunner
    {
        private readonly PrroNativeStartupRecoveryCoordinator _coordinator;
        private readonly PrroNativeRecoveryJournalRepository _journal;

        public PrroNativeStartupRecoveryRunner(PrroNativeStartupRecoveryCoordinator coordinator, PrroNativeRecoveryJournalRepository journal)
        {
            _coordinator = coordinator ?? throw new ArgumentNullException("coordinator");
            _journal = journal ?? throw new ArgumentNullException("journal");
        }

        public PrroNativeRecoveryRunResult Run(long storeId, string appVersion, DateTime utcNow)
        {
            // Runs that were left started are marked interrupted before the new run begins, so the
            // new run's own entry is never marked.
            var interruptedRuns = _journal.MarkPreviousStartedInterrupted(storeId, utcNow);
            // BeginRun sits outside the try. If it throws, no FailRun is attempted, because there
            // is no run id yet.
            var runId = _journal.BeginRun(storeId, appVersion, utcNow);
            try
            {
                var report = _coordinator.Run(storeId, utcNow);
                _journal.CompleteRun(runId, report, DateTime.UtcNow);
                return new PrroNativeRecoveryRunResult
                {
                    RecoveryRunId = runId,
                    PreviousInterruptedRunsMarked = interruptedRuns,
                    Recovery = report,
                    Message = "Native PRRO startup recovery journaled successfully."
                };
            }
            catch (Exception ex)
            {
                // A failure while journaling the failure is swallowed, so the coordinator's
                // exception is the one that propagates.
                try { _journal.FailRun(runId, ex, DateTime.UtcNow); }
                catch { }
                // Rethrowing keeps the original stack trace. The caller receives no result object
                // in this case.
                throw;
            }
        }
    }
}
