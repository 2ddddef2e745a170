/*
 * Runs due background imports on a timer. Start launches a single loop that first recovers
 * interrupted runs and waits ten seconds. The loop then keeps asking the settings store for due
 * plans and runs each plan under a per-connection lease. Each finished run is journaled through
 * CompleteRun and announced by StateChanged, which is posted to the synchronization context
 * captured at construction. StopAsync and Dispose share one cancellation source guarded by _sync,
 * and StopAsync also waits for the loop to end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingBackgroundImportScheduler : IDisposable
    {
        private readonly AccountingRuntimeComposition _runtime;
        private readonly TimeSpan _scanInterval;
        /// <summary>
        /// Captured once in the constructor, so StateChanged reaches the UI thread only if the
        /// scheduler is created there; when it is null, handlers run on whichever pool thread
        /// finished the run.
        /// </summary>
        private readonly SynchronizationContext _ui;
        private readonly object _sync = new object();
        private CancellationTokenSource _cancellation;
        private Task _loop;
        private bool _disposed;

        public event Action StateChanged;

        public AccountingBackgroundImportScheduler(
            AccountingRuntimeComposition runtime,
            TimeSpan? scanInterval = null)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _scanInterval = scanInterval ?? TimeSpan.FromSeconds(30);
            if (_scanInterval < TimeSpan.FromMilliseconds(100))
                throw new ArgumentOutOfRangeException(nameof(scanInterval));
            _ui = SynchronizationContext.Current;
        }

        public void Start()
        {
            lock (_sync)
            {
                if (_disposed) throw new ObjectDisposedException(GetType().Name);
                // Once a loop task exists, later calls return at once; _loop is never cleared, so
                // calling Start after StopAsync does not begin a new loop.
                if (_loop != null) return;
                _cancellation = new CancellationTokenSource();
                // LoopAsync runs synchronously up to its first await, so RecoverInterrupted
                // executes on the caller's thread while _sync is held.
                _loop = LoopAsync(_cancellation.Token);
            }
        }

        public async Task StopAsync()
        {
            Task loop;
            lock (_sync)
            {
                if (_cancellation != null) _cancellation.Cancel();
                loop = _loop;
            }
            // StopAsync before Start finds no loop and returns immediately; cancellation is the
            // normal way the loop ends, so it is swallowed here.
            if (loop != null)
            {
                try { await loop.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
        }

        public async Task RunDueOnceAsync(CancellationToken cancellation)
        {
            IList<NorvafenBackgroundImportSettingsRow> due = await Task.Run(
                () => _runtime.NorvafenBackgroundImports.ListDue(DateTime.UtcNow),
                cancellation).ConfigureAwait(false);
            foreach (NorvafenBackgroundImportSettingsRow plan in due)
            {
                cancellation.ThrowIfCancellationRequested();
                // A null lease means another import holds this connection; using skips disposal of
                // null, and a real lease stays held until CompleteRun has journaled the result.
                using (IDisposable lease = _runtime.NorvafenImportCoordinator.TryEnter(plan.ConnectionId))
                {
                    if (lease == null)
                    {
                        _runtime.NorvafenBackgroundImports.PostponeBusy(plan.ConnectionId, DateTime.UtcNow);
                        continue;
                    }
                    long runId = _runtime.NorvafenBackgroundImports.BeginRun(plan.ConnectionId, DateTime.UtcNow);
                    // A zero run id means no run was recorded, so the plan is skipped without
                    // importing.
                    if (runId == 0) continue;
                    NorvafenBackgroundImportRunResult result;
                    try
                    {
                        result = await new NorvafenBackgroundImportCycle(
                            () => _runtime.NorvafenDatabaseImport.ImportNextBatch(
                                plan.ConnectionId,
                                1000,
                                DateTime.UtcNow),
                            20).RunAsync(
                                    plan.CurrentCursor,
                                    plan.SourceMaximum,
                                    cancellation).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        // Any exception, including a cancellation raised inside the cycle, is
                        // journaled as a Failed run with the cursor unmoved; SourceMaximum never
                        // drops below the cursor, e.g. cursor 500 with maximum 400 records 500.
                        result = new NorvafenBackgroundImportRunResult
                        {
                            State = "Failed",
                            CursorBefore = plan.CurrentCursor,
                            CursorAfter = plan.CurrentCursor,
                            SourceMaximum = Math.Max(plan.CurrentCursor, plan.SourceMaximum),
                            Message = exception.GetBaseException().Message
                        };
                    }
                    _runtime.NorvafenBackgroundImports.CompleteRun(runId, result, DateTime.UtcNow);
                    NotifyChanged();
                    // Checked only after CompleteRun, so a run interrupted by cancellation is
                    // still journaled before the method returns.
                    if (cancellation.IsCancellationRequested) return;
                }
            }
        }

        private async Task LoopAsync(CancellationToken cancellation)
        {
            try
            {
                try { _runtime.NorvafenBackgroundImports.RecoverInterrupted(DateTime.UtcNow); }
                catch { }
                // Recovery errors are ignored so the loop still starts; this delay and every later
                // one end early with a cancellation that the outer filter swallows.
                await Task.Delay(TimeSpan.FromSeconds(10), cancellation).ConfigureAwait(false);
                while (!cancellation.IsCancellationRequested)
                {
                    try { await RunDueOnceAsync(cancellation).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
                    catch { }
                    await Task.Delay(_scanInterval, cancellation).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        }

        private void NotifyChanged()
        {
            // Copying the delegate first avoids calling null if the last handler unsubscribes
            // between the check and the call.
            Action handler = StateChanged;
            if (handler == null) return;
            if (_ui == null) { handler(); return; }
            _ui.Post(_ => handler(), null);
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                // Dispose only cancels; it neither waits for the loop nor disposes the
                // cancellation source, so StopAsync is the way to wait for the loop to finish.
                if (_cancellation != null) _cancellation.Cancel();
            }
        }
    }
}
