/*
 * Decides, for each native fiscal profile, what may be dispatched next, and guards shift and
 * report service jobs, per-profile execution leases and a cashier gate for sagas. GetSnapshot
 * loads the store's settings and profiles and runs Evaluate on each. The Prepare methods and
 * TryAcquireProfile go through DemandProfile, so each works from a freshly evaluated snapshot.
 * EvaluateSaga finds each fiscal profile's store in the database and reuses the same snapshot. The
 * store's Block or Observe setting decides whether a problem stops the cashier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class PrroExecutionReadinessPolicy
    {
        /// <summary>
        /// The checks run in priority order and the first match wins: busy lease, then review,
        /// queue error, shift transition, pending service job, runnable fiscal job, and finally
        /// idle. For example, one Sending job plus a pending OpenShift gives NeedsReview. A row
        /// with a null Shift is left unchanged.
        /// </summary>
        public static void Evaluate(PrroNativeProfileExecutionRow row)
        {
            if (row == null || row.Shift == null) return;
            if (row.LeaseBusy)
            {
                row.DispatchKind = "Busy"; row.DispatchMessage = "ПРРО зайнятий іншим локальним execution lease."; return;
            }
            if (row.Shift.NeedsReview || row.Fiscal.NeedsReview > 0 ||
                row.Fiscal.Sending > 0 || (row.ServiceJob != null && row.ServiceJob.Status == "NeedsReview"))
            {
                row.DispatchKind = "NeedsReview"; row.DispatchMessage = "Потрібна ручна звірка. Автоматичний dispatch заборонений."; return;
            }
            if (row.Fiscal.Error > 0 || (row.ServiceJob != null && row.ServiceJob.Status == "Error"))
            {
                row.DispatchKind = "QueueAttention"; row.DispatchMessage = "У черзі є підтверджена помилка; потрібне рішення оператора."; return;
            }
            if (row.Shift.Status == "Opening" || row.Shift.Status == "Closing")
            {
                row.DispatchKind = "ShiftTransition"; row.DispatchMessage = "Зміна переходить між станами; нові fiscal jobs не стартують."; return;
            }
            // A pending service job that doesn't fit the shift state falls through to the fiscal
            // check; for example, OpenShift while the shift is Open is never ServiceReady.
            if (row.ServiceJob != null && row.ServiceJob.Status == "Pending")
            {
                if (row.ServiceJob.OperationType == "OpenShift" && row.Shift.Status == "Closed") { row.DispatchKind = "ServiceReady"; row.DispatchMessage = "Готовий service job: відкрити зміну."; return; }
                if (row.ServiceJob.OperationType == "XReport" && row.Shift.IsOpen) { row.DispatchKind = "ServiceReady"; row.DispatchMessage = "Готовий service job: X-звіт."; return; }
                // A Z report becomes ready only when no blocking fiscal jobs remain, which matches
                // the rule in PrepareZReport.
                if (row.ServiceJob.OperationType == "ZReport" && row.Shift.IsOpen && row.Fiscal.Blocking == 0) { row.DispatchKind = "ServiceReady"; row.DispatchMessage = "Готовий service job: Z-звіт."; return; }
            }
            if (row.Fiscal.HasRunnable)
            {
                if (!row.Shift.IsOpen) { row.DispatchKind = "ShiftClosed"; row.DispatchMessage = "Fiscal jobs очікують, але зміна Native ПРРО закрита."; return; }
                row.DispatchKind = "FiscalReady"; row.DispatchMessage = "ПРРО готовий до одного fiscal job. Parallel dispatch цього профілю заборонений lease-ом.";
                return;
            }
            row.DispatchKind = "Idle";
            row.DispatchMessage = row.Shift.IsOpen ? "Черга порожня; зміна відкрита." : "Черга порожня; зміна закрита.";
        }
    }

    public sealed class PrroExecutionReadinessService
    {
        private readonly PrroExecutionReadinessRepository _repo = new PrroExecutionReadinessRepository();

        public PrroNativeExecutionSnapshot GetSnapshot(long storeId)
        {
            var snapshot = new PrroNativeExecutionSnapshot { StoreId = storeId, Settings = _repo.GetSettings(storeId), Profiles = _repo.GetProfiles(storeId) };
            foreach (var profile in snapshot.Profiles) PrroExecutionReadinessPolicy.Evaluate(profile);
            return snapshot;
        }

        public void SaveSettings(long storeId, bool blockCashier, bool simulatorEnabled, int leaseSeconds = 90)
        {
            // A true blockCashier is stored as "Block" and false as "Observe"; the lease length
            // defaults to 90 seconds.
            _repo.SaveSettings(new PrroNativeExecutionSettings { StoreId = storeId, CashierPreflightMode = blockCashier ? "Block" : "Observe", SimulatorEnabled = simulatorEnabled, LeaseSeconds = leaseSeconds });
        }

        public long PrepareOpenShift(long storeId, long profileId)
        {
            var row = DemandProfile(storeId, profileId);
            // The shift must be exactly Closed, and no fiscal jobs may need attention, before an
            // OpenShift job is queued.
            if (row.Shift.Status != "Closed") throw new InvalidOperationException("Відкрити зміну можна лише зі стану Closed.");
            if (row.Fiscal.Attention > 0) throw new InvalidOperationException("Спочатку розберіть Sending/Error/NeedsReview fiscal jobs.");
            return _repo.EnqueueServiceJob(storeId, profileId, "OpenShift", true);
        }

        public long PrepareXReport(long storeId, long profileId)
        {
            var row = DemandProfile(storeId, profileId);
            if (!row.Shift.IsOpen) throw new InvalidOperationException("X-звіт дозволений лише при відкритій зміні.");
            return _repo.EnqueueServiceJob(storeId, profileId, "XReport", true);
        }

        public long PrepareZReport(long storeId, long profileId)
        {
            var row = DemandProfile(storeId, profileId);
            if (!row.Shift.IsOpen) throw new InvalidOperationException("Z-звіт дозволений лише при відкритій зміні.");
            if (row.Fiscal.Blocking > 0) throw new InvalidOperationException("Z-звіт заблокований: є незавершені fiscal jobs.");
            return _repo.EnqueueServiceJob(storeId, profileId, "ZReport", true);
        }

        public bool TryAcquireProfile(long storeId, long profileId, string ownerToken)
        {
            // The settings are read first, so the lease length comes from the store's
            // LeaseSeconds. DemandProfile throws for a profile that isn't operational before any
            // lease is attempted. The result is whatever the repository returns, and
            // ReleaseProfile must use the same owner token.
            var settings = _repo.GetSettings(storeId);
            DemandProfile(storeId, profileId);
            return _repo.TryAcquireLease(profileId, ownerToken, TimeSpan.FromSeconds(settings.LeaseSeconds));
        }

        public void ReleaseProfile(long profileId, string ownerToken)
        {
            _repo.ReleaseLease(profileId, ownerToken);
        }

        public PrroNativeRecoveryResult Recover()
        {
            return _repo.Recover();
        }

        public PrroNativeSimulatorResult RunPureSimulator(int profiles)
        {
            return PrroExecutionSimulator.Run(profiles);
        }

        public PrroNativeSagaExecutionGate EvaluateSaga(long sagaId)
        {
            // With no fiscal profiles, the gate reports not applicable and allowed.
            var profiles = _repo.GetSagaFiscalProfileIds(sagaId);
            if (profiles.Count == 0)
                return new PrroNativeSagaExecutionGate { Applicable = false, Allowed = true, Message = "Fiscal jobs ще не створені." };
            long? storeId = null;
            var block = false; var attention = false; var names = new List<string>();
            foreach (var profileId in profiles)
            {
                bool exists = false;
                // A profile counts only if it exists with provider type NorvaFenPRRO; its store id
                // is kept for the snapshot and settings.
                using (var conn = Database.OpenConnection()) using (var cmd = conn.CreateCommand()) { cmd.CommandText = "SELECT store_id FROM fiscal_profiles WHERE id=@id AND provider_type='NorvaFenPRRO' LIMIT 1;"; cmd.Parameters.AddWithValue("@id", profileId); var value = cmd.ExecuteScalar(); if (value != null && value != DBNull.Value) { storeId = Convert.ToInt64(value); exists = true; } }
                if (!exists) { block = true; attention = true; names.Add("Профіль #" + profileId + " не знайдено."); continue; }
                // The snapshot is rebuilt once per profile, even when several profiles belong to
                // the same store.
                var snapshot = GetSnapshot(storeId.Value);
                var row = snapshot.Profiles.FirstOrDefault(x => x.FiscalProfileId == profileId);
                if (row == null) { block = true; attention = true; names.Add("Профіль #" + profileId + " неопераційний."); continue; }
                // A review or attention job sets both block and attention; a closed shift sets
                // only block.
                if (row.Shift.NeedsReview || row.Fiscal.Attention > 0) { block = true; attention = true; names.Add(row.Shift.FiscalProfileName + ": потрібна звірка."); }
                else if (!row.Shift.IsOpen) { block = true; names.Add(row.Shift.FiscalProfileName + ": зміна закрита."); }
            }
            // The settings come from the store of the last profile found; if none was found,
            // default settings are used.
            var settings = storeId.HasValue ? _repo.GetSettings(storeId.Value) : new PrroNativeExecutionSettings();
            // Allowed is false only when something blocked and the settings block the cashier, so
            // in Observe mode the gate allows and only the message differs. For example, one
            // closed shift in Block mode gives Allowed false and a message ending "Block-mode
            // активний."
            return new PrroNativeSagaExecutionGate { Applicable = true, Allowed = !block || !settings.BlocksCashier, RequiresAttention = attention, FiscalProfileIds = profiles, Message = names.Count == 0 ? "Усі Native ПРРО зміни відкриті." : string.Join(" ", names) + (settings.BlocksCashier ? " Block-mode активний." : " Observe-mode: cashier не блокується.") };
        }

        private PrroNativeProfileExecutionRow DemandProfile(long storeId, long profileId)
        {
            var row = GetSnapshot(storeId).Profiles.SingleOrDefault(x => x.FiscalProfileId == profileId);
            if (row == null) throw new InvalidOperationException("Операційний Native ПРРО профіль не знайдено.");
            return row;
        }
    }
}
