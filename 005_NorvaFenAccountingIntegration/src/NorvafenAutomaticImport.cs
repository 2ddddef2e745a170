/*
 * Repeatedly runs a caller-supplied batch import until the source is drained, stays quiet past an
 * idle limit, is cancelled or returns an inconsistent result. NorvafenAutomaticImport checks each
 * batch result against its own cursor and folds the batch counts into a
 * NorvafenAutomaticImportProgress. The caller receives snapshot copies, so later changes to the
 * live state do not alter values already reported. An interlocked flag allows one RunAsync per
 * instance at a time, and a run ends with State set to Completed, WaitingForSource, Stopped or
 * Failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaFen.Accounting.Integration
{
    public sealed class NorvafenAutomaticImportProgress
    {
        public long Cursor { get; set; }
        public long SourceMaximum { get; set; }
        public long Batches { get; set; }
        public long Read { get; set; }
        public long Received { get; set; }
        public long Duplicates { get; set; }
        public long Skipped { get; set; }
        public bool Waiting { get; set; }
        public string Error { get; set; }
        public IList<string> Warnings { get; set; } = new List<string>();
        public string State { get; set; } = "Running";
        /// <summary>
        /// MemberwiseClone copies the scalar fields. Warnings gets a new list, so a snapshot does
        /// not share the list that the loop keeps adding to.
        /// </summary>
        internal NorvafenAutomaticImportProgress Snapshot()
        {
            var copy=(NorvafenAutomaticImportProgress)MemberwiseClone();copy.Warnings=new List<string>(Warnings);return copy;
        }
    }
    public sealed class NorvafenAutomaticImport
    {
        private readonly Func<NorvafenDatabaseImportBatchResult> _import;
        /// <summary>
        /// _running is 1 while a run is active and 0 otherwise, and it is only changed through
        /// Interlocked.
        /// </summary>
        private readonly TimeSpan _poll,_idleLimit; private int _running;
        /// <summary>
        /// Poll defaults to 2 s and the idle limit to 2 min. A zero or negative value for either
        /// one throws.
        /// </summary>
        public NorvafenAutomaticImport(Func<NorvafenDatabaseImportBatchResult> import,TimeSpan? poll=null,TimeSpan? idleLimit=null)
        {_import=import??throw new ArgumentNullException(nameof(import));_poll=poll??TimeSpan.FromSeconds(2);_idleLimit=idleLimit??TimeSpan.FromMinutes(2);if(_poll<=TimeSpan.Zero||_idleLimit<=TimeSpan.Zero)throw new ArgumentOutOfRangeException(nameof(poll));}
        public async Task<NorvafenAutomaticImportProgress> RunAsync(long initialCursor,long knownMaximum,IProgress<NorvafenAutomaticImportProgress> progress=null,CancellationToken cancellation=default)
        {
            if(initialCursor<0||knownMaximum<0)throw new ArgumentOutOfRangeException(nameof(initialCursor));
            // A second concurrent call fails here without touching the running run's state.
            if(Interlocked.CompareExchange(ref _running,1,0)!=0)throw new InvalidOperationException("Імпорт цього джерела вже виконується.");
            // SourceMaximum starts at the larger of the two values, so cursor 50 with a known
            // maximum of 40 gives 50. The idle stopwatch starts before the first batch.
            var state=new NorvafenAutomaticImportProgress{Cursor=initialCursor,SourceMaximum=Math.Max(initialCursor,knownMaximum)};var idle=Stopwatch.StartNew();
            try
            {
                while(true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // The synchronous import runs on the thread pool and is not cancelled once
                    // started. The token is checked only before and after each batch.
                    var item=await Task.Run(_import).ConfigureAwait(false);
                    // A batch is accepted only when it starts at the current cursor, does not move
                    // backwards and stays within its reported outbox maximum. Its counts must be
                    // non-negative, and reads must equal received plus duplicates plus skipped,
                    // e.g. 10 = 7 + 2 + 1, with the sum widened to long.
                    if(item==null||item.CursorBefore!=state.Cursor||item.CursorAfter<state.Cursor||item.SourceOutboxMaxId<item.CursorAfter||item.ReadCount<0||item.ReceivedCount<0||item.DuplicateCount<0||item.SkippedCount<0||item.ReadCount!=(long)item.ReceivedCount+item.DuplicateCount+item.SkippedCount)throw new InvalidOperationException("Суперечливий результат імпорту. Автоматичне продовження зупинено; перевірте стан джерела.");
                    state.Cursor=item.CursorAfter;state.SourceMaximum=Math.Max(state.SourceMaximum,item.SourceOutboxMaxId);state.Waiting=item.WaitingForSource;
                    state.Read+=item.ReadCount;state.Received+=item.ReceivedCount;state.Duplicates+=item.DuplicateCount;state.Skipped+=item.SkippedCount;
                    if(item.ReadCount>0)state.Batches++;
                    // Warnings are deduplicated and capped at 10 for the whole run, and later
                    // distinct warnings are dropped.
                    foreach(var warning in item.Warnings)if(state.Warnings.Count<10&&!state.Warnings.Contains(warning))state.Warnings.Add(warning);
                    progress?.Report(state.Snapshot());cancellation.ThrowIfCancellationRequested();
                    // Completion needs three things: the source is not waiting, the batch reports
                    // its end, and the cursor is at or past the highest outbox id seen.
                    if(!item.WaitingForSource&&item.ReachedEnd&&state.Cursor>=state.SourceMaximum){state.State="Completed";break;}
                    // Progress restarts the idle timer. A batch that neither advances nor reports
                    // waiting fails the run at once.
                    if(item.CursorAfter>item.CursorBefore)idle.Restart();else if(!item.WaitingForSource)throw new InvalidOperationException("Курсор не просувається. Автоматичний імпорт зупинено без повторного циклу.");
                    // Only waiting batches get here without progress, so this ends a run whose
                    // source stays quiet for the whole idle limit.
                    if(idle.Elapsed>=_idleLimit){state.State="WaitingForSource";break;}
                    // Sleeps the poll interval while the source is waiting, and otherwise 150 ms
                    // before the next batch. Cancellation during the delay ends the run as
                    // Stopped.
                    await Task.Delay(item.WaitingForSource?_poll:TimeSpan.FromMilliseconds(150),cancellation).ConfigureAwait(false);
                }
            }
            catch(OperationCanceledException) when(cancellation.IsCancellationRequested){state.State="Stopped";}
            catch(Exception exception){state.State="Failed";state.Error=exception.GetBaseException().Message;}
            finally{Interlocked.Exchange(ref _running,0);}
            // The final report and the return value are separate snapshots, both taken after the
            // running flag is cleared.
            progress?.Report(state.Snapshot());return state.Snapshot();
        }
    }
}
