/*
 * Works out, for each fiscal profile of a store, whether a local OpenShift, X-report or Z-report
 * service job may be prepared. It also sets a day state and a reason text.
 * PrroDayOperationsPolicy.Evaluate writes these onto a PrroDayProfileRow. PrroDayOperationsService
 * refreshes the fiscal chain projection, loads and evaluates the rows, and uses the flags to gate
 * calls into PrroExecutionReadinessService. Single prepare calls throw when blocked and take a
 * fresh snapshot each time. Bulk calls take one snapshot for the whole loop and record skips and
 * exceptions in a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Pure local day-operation decision layer. It deliberately has no direct
    /// ПРРО/network dependency: UI can immediately explain why Z is
    /// blocked and can only prepare another local service job.
    /// </summary>
    public static class PrroDayOperationsPolicy
    {
        public static void Evaluate(PrroDayProfileRow row)
        {
            // A null row is ignored without any error.
            if (row == null) return;
            var reasons = new List<string>();
            // Status strings are compared ordinally, so a value that differs only in case does not
            // match.
            bool reviewState = string.Equals(row.ShiftStatus, "NeedsReview", StringComparison.Ordinal);
            bool transientState = string.Equals(row.ShiftStatus, "Opening", StringComparison.Ordinal)
                                  || string.Equals(row.ShiftStatus, "Closing", StringComparison.Ordinal);
            bool serviceReview = string.Equals(row.ActiveServiceStatus, "NeedsReview", StringComparison.Ordinal);
            bool serviceError = string.Equals(row.ActiveServiceStatus, "Error", StringComparison.Ordinal);
            // Sending jobs count as attention along with errors and reviews, so an in-flight
            // fiscal send blocks all three preparations.
            bool fiscalAttention = row.SendingFiscalJobs > 0 || row.ErrorFiscalJobs > 0 || row.NeedsReviewFiscalJobs > 0;
            bool preparationAttention = row.PreparationBlocked > 0 || row.PreparationNeedsReview > 0;
            // Any attention condition blocks every preparation, including OpenShift. Example: one
            // ErrorFiscalJobs on a closed shift gives CanPrepareOpenShift false and DayState
            // "Attention".
            bool attention = reviewState || serviceReview || serviceError || fiscalAttention || preparationAttention;

            row.CanPrepareOpenShift = row.IsShiftClosed && !row.HasActiveService && !attention;
            row.CanPrepareXReport = row.IsShiftOpen && !row.HasActiveService && !attention;
            // Z also needs every counter at zero. PreparationWaiting and AcquiringAttention block
            // Z but do not raise attention, so X stays possible. Example: PreparationWaiting = 2
            // on an open shift with no active service gives CanPrepareXReport true,
            // CanPrepareZReport false and DayState "OpenWorking".
            row.CanPrepareZReport = row.IsShiftOpen && !row.HasActiveService && !attention &&
                                    row.UnfinishedFiscalJobs == 0 && row.PendingWithoutFrozenPayload == 0 &&
                                    row.PendingWithoutReadyEnvelope == 0 && row.OpenSagas == 0 &&
                                    row.PreparationWaiting == 0 && row.PreparationBlocked == 0 &&
                                    row.PreparationNeedsReview == 0 &&
                                    row.AcquiringAttention == 0;

            if (reviewState) reasons.Add("стан зміни NeedsReview");
            if (row.SendingFiscalJobs > 0) reasons.Add("є fiscal Sending");
            if (row.NeedsReviewFiscalJobs > 0) reasons.Add("є fiscal NeedsReview");
            if (row.ErrorFiscalJobs > 0) reasons.Add("є fiscal Error");
            if (serviceReview) reasons.Add("service job NeedsReview");
            if (serviceError) reasons.Add("service job Error");
            if (row.PendingWithoutFrozenPayload > 0)
                reasons.Add("Pending без Frozen payload: " + row.PendingWithoutFrozenPayload);
            if (row.PendingWithoutReadyEnvelope > 0)
                reasons.Add("Pending без Ready Check envelope: " + row.PendingWithoutReadyEnvelope);
            if (row.UnfinishedFiscalJobs > 0) reasons.Add("незавершених fiscal jobs: " + row.UnfinishedFiscalJobs);
            if (row.OpenSagas > 0) reasons.Add("незавершених saga: " + row.OpenSagas);
            if (row.PreparationWaiting > 0) reasons.Add("payload preparation очікує: " + row.PreparationWaiting);
            if (row.PreparationBlocked > 0) reasons.Add("payload preparation blocked: " + row.PreparationBlocked);
            if (row.PreparationNeedsReview > 0) reasons.Add("payload preparation NeedsReview: " + row.PreparationNeedsReview);
            if (row.AcquiringAttention > 0) reasons.Add("незавершених acquiring jobs: " + row.AcquiringAttention);
            // An active service in NeedsReview or Error is already listed above, so here it is
            // named only when it is in some other state.
            if (row.HasActiveService && !serviceReview && !serviceError)
                reasons.Add("активний service job: " + row.ServiceDisplay);

            // Order matters: attention wins over the Opening/Closing transition, and a closed
            // shift is classified before Z readiness is considered.
            if (attention) row.DayState = "Attention";
            else if (transientState) row.DayState = "Transition";
            else if (row.IsShiftClosed) row.DayState = row.HasUnfinishedWork ? "ClosedWithWork" : "ClosedIdle";
            else if (row.CanPrepareZReport) row.DayState = "ReadyForZ";
            else row.DayState = "OpenWorking";

            // The first matching message wins. The joined reasons are used only when no summary
            // message applies, so a closed shift that may reopen gets the OpenShift hint instead
            // of its reasons.
            if (row.CanPrepareZReport)
                row.BlockReason = "Локальний day-close preflight чистий. Можна підготувати Z service job; зовнішній виклик не виконується.";
            else if (row.IsShiftClosed && !row.HasUnfinishedWork && !row.HasAttention)
                row.BlockReason = "Зміна закрита, незавершених Native документів немає.";
            else if (row.IsShiftClosed && row.CanPrepareOpenShift)
                row.BlockReason = "Є локальна робота при закритій зміні. Можна підготувати OpenShift service job.";
            else if (reasons.Count > 0) row.BlockReason = string.Join("; ", reasons) + ".";
            else row.BlockReason = "Поточний стан не дозволяє підготувати Z.";
        }
    }

    public sealed class PrroDayOperationsService
    {
        private readonly PrroDayOperationsRepository _repo = new PrroDayOperationsRepository();
        private readonly PrroExecutionReadinessService _execution = new PrroExecutionReadinessService();
        private readonly PrroFiscalChainService _chain = new PrroFiscalChainService();

        public PrroDayOperationsSnapshot GetSnapshot(long storeId)
        {
            // The projection is refreshed before the rows are loaded, so the counters read below
            // come after the refresh.
            _chain.RefreshProjection(storeId);
            var snapshot = new PrroDayOperationsSnapshot { StoreId = storeId, Profiles = _repo.GetProfiles(storeId) };
            foreach (var profile in snapshot.Profiles)
                PrroDayOperationsPolicy.Evaluate(profile);
            return snapshot;
        }

        public long PrepareOpenShift(long storeId, long profileId)
        {
            var profile = DemandProfile(storeId, profileId);
            // The exception carries the BlockReason that Evaluate produced for this profile.
            if (!profile.CanPrepareOpenShift)
                throw new InvalidOperationException("OpenShift preparation blocked: " + profile.BlockReason);
            return _execution.PrepareOpenShift(storeId, profileId);
        }

        public long PrepareXReport(long storeId, long profileId)
        {
            var profile = DemandProfile(storeId, profileId);
            if (!profile.CanPrepareXReport)
                throw new InvalidOperationException("X-report preparation blocked: " + profile.BlockReason);
            return _execution.PrepareXReport(storeId, profileId);
        }

        public long PrepareZReport(long storeId, long profileId)
        {
            var profile = DemandProfile(storeId, profileId);
            if (!profile.CanPrepareZReport)
                throw new InvalidOperationException("Z-report preparation blocked: " + profile.BlockReason);
            return _execution.PrepareZReport(storeId, profileId);
        }

        public PrroDayBulkPreparationResult PrepareOpenForProfilesWithWork(long storeId)
        {
            // Only closed shifts with unfinished work are considered. Idle closed profiles are not
            // counted in Considered.
            var profiles = GetSnapshot(storeId).Profiles.Where(x => x.IsShiftClosed && x.HasUnfinishedWork).ToList();
            // In both bulk methods every considered profile ends up either Prepared or Skipped, so
            // Considered = Prepared + Skipped.
            var result = new PrroDayBulkPreparationResult { Considered = profiles.Count };
            foreach (var p in profiles)
            {
                if (!p.CanPrepareOpenShift)
                {
                    result.Skipped++; result.Messages.Add(p.FiscalProfileName + ": " + p.BlockReason); continue;
                }
                // A failure for one profile is recorded as skipped with its exception message, and
                // the loop moves on. Prepared counts only calls that succeeded.
                try { _execution.PrepareOpenShift(storeId, p.FiscalProfileId); result.Prepared++; result.Messages.Add(p.FiscalProfileName + ": OpenShift service job prepared locally."); }
                catch (Exception ex) { result.Skipped++; result.Messages.Add(p.FiscalProfileName + ": " + ex.Message); }
            }
            return result;
        }

        public PrroDayBulkPreparationResult PrepareZForEligibleOpenProfiles(long storeId)
        {
            // Every open shift is considered, and profiles that are not Z-eligible are skipped
            // with their BlockReason.
            var profiles = GetSnapshot(storeId).Profiles.Where(x => x.IsShiftOpen).ToList();
            var result = new PrroDayBulkPreparationResult { Considered = profiles.Count };
            foreach (var p in profiles)
            {
                if (!p.CanPrepareZReport)
                {
                    result.Skipped++; result.Messages.Add(p.FiscalProfileName + ": " + p.BlockReason); continue;
                }
                try { _execution.PrepareZReport(storeId, p.FiscalProfileId); result.Prepared++; result.Messages.Add(p.FiscalProfileName + ": Z service job prepared locally."); }
                catch (Exception ex) { result.Skipped++; result.Messages.Add(p.FiscalProfileName + ": " + ex.Message); }
            }
            return result;
        }

        /// <summary>
        /// Recovery passes straight through to the execution service, with no day-policy check.
        /// </summary>
        public PrroNativeRecoveryResult RecoverLocalExecutionState() => _execution.Recover();

        /// <summary>
        /// SingleOrDefault throws if two rows share the profile id. An unknown id raises
        /// InvalidOperationException with a fixed message.
        /// </summary>
        private PrroDayProfileRow DemandProfile(long storeId, long profileId)
            => GetSnapshot(storeId).Profiles.SingleOrDefault(x => x.FiscalProfileId == profileId)
               ?? throw new InvalidOperationException("Native ПРРО профіль не знайдено в операційному day snapshot.");
    }
}
