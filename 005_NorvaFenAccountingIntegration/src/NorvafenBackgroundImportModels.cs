/*
 * Plain data carriers for background import, with no behavior of their own. The settings row
 * describes one connection's schedule and last run. The run result is what one import cycle
 * returns. The run row holds the same counters as the run result, plus an id, the connection id
 * and the start and finish times.
 */
using System;

namespace NorvaFen.Accounting.Integration
{
    /// <summary>
    /// One connection's schedule and last-run summary as shown in settings; LastState holds one of
    /// the NorvafenBackgroundImportStates values.
    /// </summary>
    public sealed class NorvafenBackgroundImportSettingsRow
    {
        public long ConnectionId { get; set; }
        public string DisplayName { get; set; }
        public bool ConnectionEnabled { get; set; }
        public string ProbeState { get; set; }
        public bool IsEnabled { get; set; }
        public int IntervalMinutes { get; set; }
        public DateTime? NextRunAtUtc { get; set; }
        public DateTime? LastStartedAtUtc { get; set; }
        public DateTime? LastFinishedAtUtc { get; set; }
        public string LastState { get; set; }
        public string LastMessage { get; set; }
        public long LastCursorBefore { get; set; }
        public long LastCursorAfter { get; set; }
        public int ConsecutiveFailureCount { get; set; }
        public long CurrentCursor { get; set; }
        public long SourceMaximum { get; set; }
    }

    /// <summary>
    /// RunAsync fills this object: CursorBefore stays the initial cursor, CursorAfter is the last
    /// batch's cursor, and Read, Received, Duplicates and Skipped are sums over batches.
    /// </summary>
    public sealed class NorvafenBackgroundImportRunResult
    {
        /// <summary>
        /// Starts as Running. Every path through RunAsync that returns replaces it with a final
        /// state and sets Message.
        /// </summary>
        public string State { get; set; } = NorvafenBackgroundImportStates.Running;
        public long CursorBefore { get; set; }
        public long CursorAfter { get; set; }
        public long SourceMaximum { get; set; }
        /// <summary>
        /// Counts only batches that read rows, which matches the limit the cycle enforces.
        /// </summary>
        public int Batches { get; set; }
        public long Read { get; set; }
        public long Received { get; set; }
        public long Duplicates { get; set; }
        public long Skipped { get; set; }
        public string Message { get; set; }
    }

    public sealed class NorvafenBackgroundImportRunRow
    {
        public long Id { get; set; }
        public long ConnectionId { get; set; }
        public DateTime StartedAtUtc { get; set; }
        /// <summary>
        /// Nullable, unlike StartedAtUtc, so a row can exist before it has a finish time.
        /// </summary>
        public DateTime? FinishedAtUtc { get; set; }
        public string State { get; set; }
        public long CursorBefore { get; set; }
        public long CursorAfter { get; set; }
        public long SourceMaximum { get; set; }
        public int Batches { get; set; }
        public long Read { get; set; }
        public long Received { get; set; }
        public long Duplicates { get; set; }
        public long Skipped { get; set; }
        public string Message { get; set; }
    }
}
