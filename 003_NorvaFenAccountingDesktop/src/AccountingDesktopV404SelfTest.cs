/*
 * Builds a throwaway database in a temp folder and runs checks against a fixed clock. It checks
 * that an inbox event received twice counts as the same event, both when its local document time
 * carries full tick precision and when a stored time was truncated to milliseconds. It also checks
 * that a configured background-import schedule is due, is disabled after three failed runs in a
 * row while a journal of those runs is kept, and that recovery turns a run left open into a
 * Stopped run. Any mismatch throws InvalidOperationException, and the folder is deleted
 * afterwards.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Data;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Desktop
{
    public static class AccountingDesktopV404SelfTest
    {
        public static void Run()
        {
            var path = Path.Combine(
                Path.GetTempPath(),
                "NorvaFen-Accounting-V404SelfTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            try
            {
                var now = new DateTime(2026, 9, 24, 8, 0, 0, DateTimeKind.Utc);
                var runtime = AccountingRuntimeComposition.Create(Path.Combine(path, "Accounting.db"));
                // Migration ids are compared ordinally, so any latest id that sorts at or after
                // the required one passes.
                if (string.CompareOrdinal(
                        runtime.Migrations.ApplyPending(now).LatestMigrationId,
                        "0325_v0.402.4.sql") < 0)
                    throw new InvalidOperationException("Background-import migration is not present.");

                long sourceId;
                using (var connection = runtime.Connections.Open())
                using (var command = connection.CreateCommand())
                {
                    // The connection starts with cursor 0 and a source maximum of 400, the same
                    // figures the failed-run results below report.
                    command.CommandText = @"INSERT INTO integration_connections(
 stable_uid,connection_type,display_name,is_enabled,last_probe_state,
 sync_cursor_outbox_id,source_outbox_max_id,created_at_utc,updated_at_utc)
VALUES(@uid,'NorvaFen','Background self-test',1,'Ready',0,400,@now,@now);
SELECT last_insert_rowid();";
                    command.Parameters.AddWithValue("@uid", Guid.NewGuid().ToString("D"));
                    command.Parameters.AddWithValue("@now", now.ToString("o"));
                    sourceId = Convert.ToInt64(command.ExecuteScalar());
                }

                // AddTicks(1234567) adds 0.1234567 seconds, so the local time carries digits below
                // the millisecond that a millisecond-precision format would lose.
                var messageLocalTime = new DateTime(2026, 9, 24, 11, 12, 13, DateTimeKind.Unspecified)
                    .AddTicks(1234567);
                var envelope = new IntegrationEventEnvelope
                {
                    EventId = Guid.NewGuid(),
                    EventType = "BACKGROUND_REPLAY_TEST",
                    SchemaVersion = 1,
                    SourceSystem = "NorvaFen",
                    SourceInstallationId = Guid.NewGuid(),
                    SourceEntityType = "ReplayTest",
                    SourceEntityId = "1",
                    SourceEntityVersion = 1,
                    OrganizationExternalKey = Guid.NewGuid().ToString("D"),
                    OccurredAtUtc = now,
                    DocumentLocalTime = messageLocalTime,
                    PayloadJson = "{\"backgroundReplay\":true}",
                    PayloadSha256 = IntegrationEventHashPolicy.ComputePayloadSha256(
                        "{\"backgroundReplay\":true}")
                };
                var first = runtime.IntegrationInbox.Receive(sourceId, envelope, now);
                // The replay carries the identical envelope one millisecond later; it must not
                // insert and must be reported as a duplicate of the same event.
                var replay = runtime.IntegrationInbox.Receive(
                    sourceId,
                    envelope,
                    now.AddMilliseconds(1));
                if (!first.Inserted || replay.Inserted || !replay.DuplicateSameEvent)
                    throw new InvalidOperationException("Full-precision local time broke idempotent replay.");
                // Verify the comparison is tolerant for already stored rows without a schema migration.
                var tolerant = typeof(SqliteIntegrationInboxRepository).GetMethod(
                    "SameLocalTime",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                // Keeping only the Millisecond part leaves 123 ms and drops the remaining 4567
                // ticks, which is the shape of a value stored at millisecond precision.
                var legacyLocalTime = new DateTime(
                    messageLocalTime.Year,
                    messageLocalTime.Month,
                    messageLocalTime.Day,
                    messageLocalTime.Hour,
                    messageLocalTime.Minute,
                    messageLocalTime.Second,
                    messageLocalTime.Millisecond,
                    DateTimeKind.Unspecified);
                if (tolerant == null || !(bool)tolerant.Invoke(null, new object[] { legacyLocalTime, messageLocalTime }))
                    throw new InvalidOperationException("Legacy millisecond local-time precision broke idempotent replay.");

                runtime.NorvafenBackgroundImports.Configure(
                    sourceId,
                    enabled: true,
                    intervalMinutes: 15,
                    reason: "Фоновий імпорт self-test",
                    userId: null,
                    utcNow: now);
                var row = runtime.NorvafenBackgroundImports.List().Single(x => x.ConnectionId == sourceId);
                // The test requires the schedule to be due at the very instant it was configured.
                if (!row.IsEnabled || row.IntervalMinutes != 15 ||
                    !runtime.NorvafenBackgroundImports.ListDue(now).Any(x => x.ConnectionId == sourceId))
                    throw new InvalidOperationException("Background-import schedule was not configured as due.");

                long run = runtime.NorvafenBackgroundImports.BeginRun(sourceId, now);
                if (run <= 0) throw new InvalidOperationException("Background run was not started.");
                runtime.NorvafenBackgroundImports.CompleteRun(
                    run,
                    Failed(0, 400, "failure one"),
                    now.AddSeconds(1));
                // RequeueNow sets next_run_at_utc to the next run's instant, so the plan is due
                // again before each further BeginRun.
                RequeueNow(runtime, sourceId, now.AddSeconds(2));
                runtime.NorvafenBackgroundImports.CompleteRun(
                    runtime.NorvafenBackgroundImports.BeginRun(sourceId, now.AddSeconds(2)),
                    Failed(0, 400, "failure two"),
                    now.AddSeconds(3));
                RequeueNow(runtime, sourceId, now.AddSeconds(4));
                runtime.NorvafenBackgroundImports.CompleteRun(
                    runtime.NorvafenBackgroundImports.BeginRun(sourceId, now.AddSeconds(4)),
                    Failed(0, 400, "failure three"),
                    now.AddSeconds(5));
                row = runtime.NorvafenBackgroundImports.List().Single(x => x.ConnectionId == sourceId);
                // Three Failed results in a row must disable the schedule, leave the failure count
                // at 3 and keep all three runs in the journal.
                if (row.IsEnabled || row.ConsecutiveFailureCount != 3 || row.LastState != "Failed" ||
                    runtime.NorvafenBackgroundImports.ListRecentRuns(sourceId, 10).Count != 3)
                    throw new InvalidOperationException("Three-failure auto-disable or durable background run journal failed.");

                runtime.NorvafenBackgroundImports.Configure(
                    sourceId,
                    enabled: true,
                    intervalMinutes: 30,
                    reason: "Повторне ввімкнення після перевірки",
                    userId: null,
                    utcNow: now.AddSeconds(6));
                // This run is deliberately left open, so RecoverInterrupted has an unfinished run
                // to close.
                if (runtime.NorvafenBackgroundImports.BeginRun(sourceId, now.AddSeconds(6)) <= 0)
                    throw new InvalidOperationException("Recovered run was not started.");
                runtime.NorvafenBackgroundImports.RecoverInterrupted(now.AddSeconds(7));
                row = runtime.NorvafenBackgroundImports.List().Single(x => x.ConnectionId == sourceId);
                // Recovery must mark the open run Stopped, both on the schedule row and as the
                // newest journal entry, while the schedule stays enabled after the re-enable
                // above.
                if (!row.IsEnabled || row.LastState != "Stopped" ||
                    !runtime.NorvafenBackgroundImports.ListRecentRuns(sourceId, 1)
                        .Any(x => x.State == "Stopped"))
                    throw new InvalidOperationException("Interrupted background run was not recovered safely.");
            }
            finally
            {
                // Pooled SQLite connections keep the database file open, so clearing them lets
                // Directory.Delete remove the folder; cleanup errors are swallowed so they cannot
                // replace an exception from the test itself.
                try { SqliteConnection.ClearAllPools(); } catch { }
                try { Directory.Delete(path, recursive: true); } catch { }
            }
        }

        /// <summary>
        /// Builds a Failed result whose cursor did not move, the same shape the scheduler journals
        /// for a failed cycle.
        /// </summary>
        private static NorvafenBackgroundImportRunResult Failed(long cursor, long maximum, string message)
        {
            return new NorvafenBackgroundImportRunResult
            {
                State = "Failed",
                CursorBefore = cursor,
                CursorAfter = cursor,
                SourceMaximum = maximum,
                Message = message
            };
        }

        private static void RequeueNow(AccountingRuntimeComposition runtime, long sourceId, DateTime utcNow)
        {
            using (var connection = runtime.Connections.Open())
            using (var command = connection.CreateCommand())
            {
                // Writes the schedule column directly, bypassing the background-import store, in
                // the same round-trip "o" format used for the other timestamps.
                command.CommandText = "UPDATE accounting_norvafen_background_import_settings SET next_run_at_utc=@now WHERE connection_id=@id;";
                command.Parameters.AddWithValue("@now", utcNow.ToString("o"));
                command.Parameters.AddWithValue("@id", sourceId);
                command.ExecuteNonQuery();
            }
        }
    }
}
