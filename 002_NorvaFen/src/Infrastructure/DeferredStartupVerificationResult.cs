/*
 * Plain mutable holder for a deferred startup check's outcome: an integrity flag with status text,
 * an optional recovery backup, a backup warning and the elapsed duration.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class DeferredStartupVerificationResult
    {
        public bool IntegrityOk { get; set; }
        public string IntegrityStatus { get; set; }
        public BackupInfo RecoveryBackup { get; set; }
        public string BackupWarning { get; set; }
        public TimeSpan Duration { get; set; }

        public DeferredStartupVerificationResult()
        {
        }
    }
}
