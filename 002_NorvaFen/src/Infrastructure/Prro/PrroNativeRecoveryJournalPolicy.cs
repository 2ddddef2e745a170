/*
 * Defines the records for a native PRRO startup recovery run and its result, plus two helpers for
 * journal text. SanitizeMessage flattens line breaks and caps the length of stored messages, and
 * IsTerminalRunState names the states in which a run counts as finished.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroNativeRecoveryRun
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string AppVersion { get; set; }
        public string State { get; set; }
        public string ResultStatus { get; set; }
        public int InterruptedSendingQuarantined { get; set; }
        public int PreparationRecoveries { get; set; }
        public int OutcomeProjections { get; set; }
        public int NeedsReviewCount { get; set; }
        public int PendingCount { get; set; }
        public DateTime StartedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        public string Message { get; set; }
    }

    public sealed class PrroNativeRecoveryRunResult
    {
        public long RecoveryRunId { get; set; }
        public int PreviousInterruptedRunsMarked { get; set; }
        public PrroNativeStartupRecoveryReport Recovery { get; set; }
        public string Message { get; set; }
    }

    public static class PrroNativeRecoveryJournalPolicy
    {
        public static string SanitizeMessage(string value)
        {
            // Each CR and each LF becomes one space before trimming, so "a\r\nb" turns into "a  b"
            // with two spaces; the result is then cut to at most 1000 characters.
            var t = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return t.Length <= 1000 ? t : t.Substring(0, 1000);
        }

        public static bool IsTerminalRunState(string value)
        {
            // The comparison is exact and case-sensitive, so any other spelling, and null, counts
            // as not terminal.
            return value == "Completed" || value == "Failed" || value == "Interrupted";
        }
    }
}
