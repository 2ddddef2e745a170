/*
 * Runs a bounded background import loop and keeps two runs for the same connection from
 * overlapping. The coordinator holds the set of connection ids that are running now. TryEnter
 * hands out a disposable lease, or null if the id is already held, and disposing the lease frees
 * the id. RunAsync calls the supplied import function batch after batch on the thread pool. Each
 * batch is checked against the cursor the previous batch ended at, and its counts are added to one
 * run result. The run stops on waiting-for-source, on reaching the known end, at the batch limit,
 * on cancellation or on error, and reports each case as a state rather than throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaFen.Accounting.Integration
{
    public sealed class NorvafenImportExecutionCoordinator
    {
        /// <summary>
        /// Keys are the connection ids that hold a lease, and the byte value is unused; TryAdd
        /// checks and inserts in one atomic step, so two callers cannot both enter the same id.
        /// </summary>
        private readonly ConcurrentDictionary<long, byte> _running = new ConcurrentDictionary<long, byte>();
        /// <summary>
        /// Non-positive ids are rejected. A null return means the id is busy, and the caller must
        /// dispose a returned lease to free the id again.
        /// </summary>
        public IDisposable TryEnter(long connectionId)
        {
            if (connectionId <= 0) throw new ArgumentOutOfRangeException("connectionId");
            if (!_running.TryAdd(connectionId, 0)) return null;
            return new Lease(this, connectionId);
        }
        public bool IsRunning(long connectionId) { return _running.ContainsKey(connectionId); }
        private void Exit(long connectionId) { byte ignored; _running.TryRemove(connectionId, out ignored); }
        private sealed class Lease : IDisposable
        {
            private NorvafenImportExecutionCoordinator _owner;
            private readonly long _connectionId;
            public Lease(NorvafenImportExecutionCoordinator owner, long connectionId)
            { _owner = owner; _connectionId = connectionId; }
            public void Dispose()
            {
                // Exchange clears the owner, so only the first Dispose removes the id. A repeated
                // or concurrent Dispose cannot free a slot that a later run has since taken for
                // the same id.
                var owner = Interlocked.Exchange(ref _owner, null);
                if (owner != null) owner.Exit(_connectionId);
            }
        }
    }

    public sealed class NorvafenBackgroundImportCycle
    {
        private readonly Func<NorvafenDatabaseImportBatchResult> _import;
        /// <summary>
        /// Limits only batches that read at least one row, within 1 to 100; empty batches do not
        /// count toward it.
        /// </summary>
        private readonly int _maximumBatches;
        public NorvafenBackgroundImportCycle(Func<NorvafenDatabaseImportBatchResult> import, int maximumBatches = 20)
        {
            _import = import ?? throw new ArgumentNullException("import");
            if (maximumBatches < 1 || maximumBatches > 100) throw new ArgumentOutOfRangeException("maximumBatches");
            _maximumBatches = maximumBatches;
        }
        public async Task<NorvafenBackgroundImportRunResult> RunAsync(
            long initialCursor,
            long knownMaximum,
            CancellationToken cancellation)
        {
            if (initialCursor < 0 || knownMaximum < 0) throw new ArgumentOutOfRangeException("initialCursor");
            var result = new NorvafenBackgroundImportRunResult
            { CursorBefore = initialCursor, CursorAfter = initialCursor,
              SourceMaximum = Math.Max(initialCursor, knownMaximum) };
            try
            {
                while (result.Batches < _maximumBatches)
                {
                    // Cancellation is only checked between batches, so a batch that is already
                    // running always finishes first.
                    cancellation.ThrowIfCancellationRequested();
                    var batch = await Task.Run(_import).ConfigureAwait(false);
                    // The check must come before the batch's values are folded in, so an
                    // inconsistent batch leaves the accumulated result untouched.
                    DemandConsistent(batch, result.CursorAfter);
                    result.CursorAfter = batch.CursorAfter;
                    result.SourceMaximum = Math.Max(result.SourceMaximum, batch.SourceOutboxMaxId);
                    result.Read += batch.ReadCount;
                    result.Received += batch.ReceivedCount;
                    result.Duplicates += batch.DuplicateCount;
                    result.Skipped += batch.SkippedCount;
                    if (batch.ReadCount > 0) result.Batches++;
                    if (batch.WaitingForSource)
                    { result.State = NorvafenBackgroundImportStates.WaitingForSource;
                      result.Message = "Магазин ще не підготував наступний пакет."; return result; }
                    // The end flag alone is not enough: if the source maximum grew to 120 while
                    // the cursor is at 100, the loop goes on.
                    if (batch.ReachedEnd && result.CursorAfter >= result.SourceMaximum)
                    { result.State = NorvafenBackgroundImportStates.Completed;
                      result.Message = "Досягнуто відомого кінця журналу."; return result; }
                    // This comes after the waiting and end checks, so only a batch that neither
                    // waits nor ends has to advance the cursor.
                    if (batch.CursorAfter <= batch.CursorBefore)
                        throw new InvalidOperationException("Курсор не просувається. Фонову синхронізацію зупинено.");
                }
                result.State = NorvafenBackgroundImportStates.Partial;
                result.Message = "Досягнуто безпечний ліміт пакетів; продовження заплановано.";
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            { result.State = NorvafenBackgroundImportStates.Stopped;
              result.Message = "Зупинено після завершення поточного пакета."; }
            catch (Exception ex)
            { result.State = NorvafenBackgroundImportStates.Failed; result.Message = ex.GetBaseException().Message; }
            return result;
        }
        private static void DemandConsistent(NorvafenDatabaseImportBatchResult batch, long expectedCursor)
        {
            // Each batch must start exactly at the expected cursor, must not move back, must stay
            // within its own source maximum, and its counts must add up. Read 10 with 7 received,
            // 2 duplicates and 1 skipped passes; 7, 2 and 0 fails.
            if (batch == null || batch.CursorBefore != expectedCursor || batch.CursorAfter < expectedCursor
                || batch.SourceOutboxMaxId < batch.CursorAfter || batch.ReadCount < 0
                || batch.ReceivedCount < 0 || batch.DuplicateCount < 0 || batch.SkippedCount < 0
                || batch.ReadCount != batch.ReceivedCount + batch.DuplicateCount + batch.SkippedCount)
                throw new InvalidOperationException("Суперечливий результат імпорту. Фонове продовження зупинено.");
        }
    }
}
