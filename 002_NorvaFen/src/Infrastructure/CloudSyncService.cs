/*
 * Drives cloud sync. Enrollment saves the device token the cloud issues. Each run walks a date
 * range, builds one snapshot per day, pushes the days still pending and records each day's outcome
 * through SyncRepository. The daily run then pushes outbox events in batches and moves a cursor. A
 * static semaphore lets one run proceed at a time in the process, the first failure ends the run
 * with its message, and CloudSyncCoordinator starts the daily run on a timer.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Infrastructure.Cloud;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Sends this store's day snapshots and outbox events to NorvaFen Cloud for the director's
    /// cabinet. A day counts as delivered only when the cloud acknowledges the same date and hash;
    /// nothing is sent unless sync is enabled, the PC is enrolled and business writes are allowed.
    /// </summary>
    public sealed class CloudSyncService
    {
        private const int EventBatchSize = 200;
        /// <summary>
        /// Static, so runs from every service instance, timer and manual alike, wait for each
        /// other.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private readonly CloudSyncSettingsService _settings = new CloudSyncSettingsService();
        private readonly SyncRepository _repository = new SyncRepository();

        /// <summary>
        /// Reloads settings on every read, so a change applies to the next run.
        /// </summary>
        public bool IsEnabled => _settings.Load().Enabled && _settings.IsEnrolled() && DesktopEntitlement.CanBusinessWrite();

        public async Task<CloudEnrollmentResult> EnrollAsync(string code, CancellationToken cancellation)
        {
            DesktopEntitlement.DemandBusinessWrite();
            if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("Введіть одноразовий код із кабінету директора.");
            var identity = new NetworkIdentityService().GetSnapshot(false);
            using (var client = new CloudApiClient())
            {
                CloudEnrollmentResult result = await client.EnrollAsync(code.Trim(), identity.StoreGlobalId, identity.DeviceId, cancellation).ConfigureAwait(false);
                // The stored secrets are loaded and only the device token is replaced, so other
                // saved secrets are kept.
                var secrets = _settings.LoadSecrets();
                secrets.DeviceToken = result.DeviceToken;
                _settings.SaveSecrets(secrets);
                return result;
            }
        }

        public Task<SyncRunResult> RunOnceAsync(CancellationToken cancellation)
        {
            DateTime today = DateTime.Today;
            // Covers today only, keeps the pending check and pushes events afterwards.
            return SendAsync(today, today, false, true, cancellation);
        }

        /// <summary>
        /// Sends every day of the range; without force, days the cloud already holds with the same
        /// figures are skipped.
        /// </summary>
        public Task<SyncRunResult> BackfillRangeAsync(DateTime from, DateTime to, bool force, CancellationToken cancellation)
        {
            // Backfill never pushes events. Dates are cut to midnight so the loop steps over whole
            // days.
            return SendAsync(from.Date, to.Date, force, false, cancellation);
        }

        public static void OpenDirectorCabinet(User actor = null)
        {
            // With no actor, no access check is made. The address lookup throws when the cloud URL
            // is unset.
            if (actor != null) DirectorAccess.Demand(actor);
            Process.Start(new ProcessStartInfo(CloudApiClient.RequireServiceUrl() + "/cabinet") { UseShellExecute = true });
        }

        private async Task<SyncRunResult> SendAsync(DateTime from, DateTime to, bool force, bool events, CancellationToken cancellation)
        {
            // A blocked run returns Performed false without throwing, and its message says whether
            // the entitlement or the sync settings stopped it.
            if (!IsEnabled)
                return new SyncRunResult { Message = DesktopEntitlement.CanBusinessWrite() ? "Синхронізацію вимкнено або ПК не підключено." : DesktopEntitlement.Message(DesktopEntitlement.GetDecision()) };
            // Checked after the enabled test, so a disabled run returns its message even for a
            // reversed range.
            if (to < from) throw new ArgumentException("Кінець періоду раніше за початок.");
            // The wait can be cancelled. The try starts only after the wait succeeds, so Release
            // is never called without a held slot.
            await Gate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                // The token and identity are read once and used for every day and batch of this
                // run.
                string token = _settings.LoadSecrets().DeviceToken;
                var identity = new NetworkIdentityService().GetSnapshot(false);
                var result = new SyncRunResult { Performed = true };
                using (var client = new CloudApiClient())
                {
                    // The range is inclusive: from equal to to sends one day, and a three-day span
                    // builds three snapshots.
                    for (DateTime day = from; day <= to; day = day.AddDays(1))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        string date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        CloudSnapshot snapshot = _repository.BuildSnapshot(date, identity.StoreGlobalId, identity.DeviceId);
                        // Without force, a day is sent only when the repository reports it pending
                        // for this snapshot's hash; force sends every day.
                        if (!force && !_repository.GetDayState(date, snapshot.HistoryHash).IsPending) continue;
                        try
                        {
                            CloudSnapshotAck ack = await client.PushSnapshotAsync(token, snapshot, cancellation).ConfigureAwait(false);
                            // Only an Invalid verdict fails the day. Any other verdict is saved as
                            // delivered under the snapshot's hash.
                            if (CloudSnapshotAckPolicy.Evaluate(ack.Accepted, ack.Date, ack.Hash, date, snapshot.HistoryHash, false) == CloudSnapshotAckKind.Invalid)
                                throw new InvalidOperationException("Хмара підтвердила інші дані за " + date + ".");
                            _repository.SaveDayResult(date, snapshot.HistoryHash, null);
                            result.SnapshotsSent++;
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException))
                        {
                            // Any failure except cancellation records the error for this day and
                            // ends the run, so later days and all events wait for the next run. A
                            // cancellation propagates without saving a day result.
                            _repository.SaveDayResult(date, null, ex.Message);
                            result.Performed = false;
                            result.Message = ex.Message;
                            return result;
                        }
                    }
                    // Runs only for the daily run, and ends when GetUnsentEvents returns an empty
                    // batch or a batch fails.
                    while (events)
                    {
                        var batch = _repository.GetUnsentEvents(EventBatchSize);
                        if (batch.Count == 0) break;
                        try
                        {
                            int accepted = await client.PushEventsAsync(token, batch, cancellation).ConfigureAwait(false);
                            // A partial acceptance, such as 199 of 200, is handled like any other
                            // failure.
                            if (accepted != batch.Count) throw new InvalidOperationException("Хмара прийняла " + accepted + " з " + batch.Count + " подій.");
                            // The cursor moves to the id of the batch's last event.
                            _repository.SaveEventCursor(Convert.ToInt64(batch.Last()["id"], CultureInfo.InvariantCulture), null);
                            result.EventsSent += accepted;
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException))
                        {
                            _repository.SaveEventCursor(0, ex.Message);
                            result.Performed = false;
                            result.Message = ex.Message;
                            return result;
                        }
                    }
                }
                // Reached only when every due day and batch succeeded.
                result.Message = "Передано днів: " + result.SnapshotsSent + " · подій: " + result.EventsSent + ".";
                return result;
            }
            finally { Gate.Release(); }
        }
    }

    /// <summary>
    /// Runs cloud sync in the background every five minutes while the program is open.
    /// </summary>
    public sealed class CloudSyncCoordinator : IDisposable
    {
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private Timer _timer;
        private int _running;

        public void Start()
        {
            if (_timer != null) return;
            // Start does nothing once the timer exists. The first tick comes one minute after
            // Start, then one every five minutes.
            _timer = new Timer(_ => Tick(), null, TimeSpan.FromMinutes(1), Interval);
        }

        /// <summary>
        /// async void: every exception, cancellation included, is caught and logged here because
        /// none can reach a caller.
        /// </summary>
        private async void Tick()
        {
            // Skips a tick while the previous one still runs, since the timer fires on schedule
            // without waiting for the async work.
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            try
            {
                var service = new CloudSyncService();
                // A disabled service returns here without starting a run. The same token that
                // Dispose cancels is passed to the run.
                if (service.IsEnabled) await service.RunOnceAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex) { DiagnosticsService.WriteOperationalLog("cloud-sync", ex); }
            finally { Interlocked.Exchange(ref _running, 0); }
        }

        public void Dispose()
        {
            // Cancelling first lets a tick in progress stop at its next cancellation check, and
            // disposing the timer stops further scheduling.
            _stop.Cancel();
            _timer?.Dispose();
            _timer = null;
        }
    }
}
