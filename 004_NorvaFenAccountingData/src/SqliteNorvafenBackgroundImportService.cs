/*
 * Stores per-connection scheduling settings and a run journal for background NorvaFen imports in
 * SQLite. Each public method opens and disposes its own connection through the injected factory,
 * so no state is kept between calls. ListDue finds due connections, and BeginRun claims one by
 * inserting a Running run row and marking its settings row Running. CompleteRun closes that run,
 * schedules the next one and counts consecutive failures. RecoverInterrupted, PostponeBusy and
 * Configure adjust the same settings rows. Times are stored as round-trip "o" UTC strings of fixed
 * width, which is why plain text comparisons such as next_run_at_utc<=@now order chronologically.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>Сховище налаштувань і журналу фонового імпорту NorvaFen.</summary>
    public sealed class SqliteNorvafenBackgroundImportService
    {
        private readonly IAccountingConnectionFactory _connections;

        public SqliteNorvafenBackgroundImportService(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException("connections");
        }

        /// <summary>
        /// Lists every NorvaFen connection, including ones with no settings row yet; the LEFT JOIN
        /// plus COALESCE defaults make those rows read as disabled, 15-minute interval, state
        /// Never, zero cursors and zero failures.
        /// </summary>
        public IList<NorvafenBackgroundImportSettingsRow> List()
        {
            var result = new List<NorvafenBackgroundImportSettingsRow>();
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                // Ordering by display name and then id keeps the order stable when two connections
                // share a name.
                command.CommandText =
@"SELECT c.id,c.display_name,c.is_enabled,c.last_probe_state,
       COALESCE(s.is_enabled,0),COALESCE(s.interval_minutes,15),
       s.next_run_at_utc,s.last_started_at_utc,s.last_finished_at_utc,
       COALESCE(s.last_state,'Never'),s.last_message,
       COALESCE(s.last_cursor_before,0),COALESCE(s.last_cursor_after,0),
       COALESCE(s.consecutive_failure_count,0),
       c.sync_cursor_outbox_id,c.source_outbox_max_id
FROM integration_connections c
LEFT JOIN accounting_norvafen_background_import_settings s ON s.connection_id=c.id
WHERE c.connection_type='NorvaFen'
ORDER BY c.display_name,c.id;";
                using (var reader = command.ExecuteReader()) while (reader.Read()) result.Add(ReadSettings(reader));
            }
            return result;
        }

        /// <summary>
        /// Unlike List, this inner join skips connections with no settings row. A connection is due
        /// only when both it and its background flag are enabled, its probe is Ready, it is not
        /// Running, and next_run_at_utc is NULL or not after now. COALESCE to '' sorts NULL
        /// next-run rows before any timestamp, and id breaks ties.
        /// </summary>
        public IList<NorvafenBackgroundImportSettingsRow> ListDue(DateTime utcNow)
        {
            var result = new List<NorvafenBackgroundImportSettingsRow>();
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
@"SELECT c.id,c.display_name,c.is_enabled,c.last_probe_state,
       s.is_enabled,s.interval_minutes,s.next_run_at_utc,
       s.last_started_at_utc,s.last_finished_at_utc,s.last_state,s.last_message,
       s.last_cursor_before,s.last_cursor_after,s.consecutive_failure_count,
       c.sync_cursor_outbox_id,c.source_outbox_max_id
FROM accounting_norvafen_background_import_settings s
JOIN integration_connections c ON c.id=s.connection_id
WHERE c.connection_type='NorvaFen' AND c.is_enabled=1
  AND c.last_probe_state='Ready' AND s.is_enabled=1
  AND s.last_state<>'Running'
  AND (s.next_run_at_utc IS NULL OR s.next_run_at_utc<=@now)
ORDER BY COALESCE(s.next_run_at_utc,''),c.id;";
                // @now must use the same "o" format as the stored values, or the string comparison
                // in the WHERE clause would not follow time order.
                command.Parameters.AddWithValue("@now", Utc(utcNow));
                using (var reader = command.ExecuteReader()) while (reader.Read()) result.Add(ReadSettings(reader));
            }
            return result;
        }

        /// <summary>
        /// Validation runs before any connection is opened: the id must be positive, and the
        /// interval must be 1 to 1440 minutes. The reason goes through DemandReason, and the
        /// returned value is what the audit row stores.
        /// </summary>
        public void Configure(long connectionId, bool enabled, int intervalMinutes, string reason, long? userId, DateTime utcNow)
        {
            if (connectionId <= 0) throw new ArgumentOutOfRangeException("connectionId");
            if (intervalMinutes < 1 || intervalMinutes > 1440) throw new InvalidOperationException("Інтервал має бути від 1 хвилини до 24 годин.");
            string cleanReason = AccountingConfigurationChangePolicy.DemandReason(reason);
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // The probe read, the settings upsert and the audit insert share one transaction
                // that is committed only at the end, so the settings change and its audit row are
                // stored together or not at all.
                long? organizationId; bool connectionEnabled; string probe;
                using (var probeCommand = connection.CreateCommand())
                {
                    probeCommand.Transaction = tx;
                    // The subquery takes the newest active organization mapping (latest
                    // effective_from, then highest id). It yields NULL when no mapping exists, and
                    // the audit row then gets a NULL organization.
                    probeCommand.CommandText =
@"SELECT (SELECT m.organization_id FROM integration_organization_map m
          WHERE m.connection_id=c.id AND m.is_active=1
          ORDER BY m.effective_from DESC,m.id DESC LIMIT 1),
         c.is_enabled,c.last_probe_state
FROM integration_connections c
WHERE c.id=@id AND c.connection_type='NorvaFen';";
                    probeCommand.Parameters.AddWithValue("@id", connectionId);
                    using (var reader = probeCommand.ExecuteReader())
                    {
                        // An unknown id, or a connection of another type, throws before anything
                        // is written.
                        if (!reader.Read()) throw new InvalidOperationException("Підключення NorvaFen не знайдено.");
                        organizationId = reader.IsDBNull(0) ? (long?)null : reader.GetInt64(0);
                        connectionEnabled = reader.GetInt32(1)!=0;
                        probe = reader.GetString(2);
                    }
                }
                // Enabling requires the same connection conditions that ListDue and BeginRun
                // check. Disabling is allowed whatever the connection state.
                if (enabled && (!connectionEnabled || probe != "Ready")) throw new InvalidOperationException("Спочатку увімкніть підключення та виконайте перевірку до стану «Готова».");
                using (var settings = connection.CreateCommand())
                {
                    // A new row starts at state Never with both cursors at 0. On conflict,
                    // last_state, cursors and messages are kept. Enabling sets next_run to now, so
                    // the next ListDue picks the row up at once, and resets the failure count.
                    // Disabling clears next_run and keeps the failure count.
                    settings.Transaction=tx; settings.CommandText =
@"INSERT INTO accounting_norvafen_background_import_settings(
 connection_id,is_enabled,interval_minutes,next_run_at_utc,last_state,
 last_cursor_before,last_cursor_after,updated_at_utc,updated_by_user_id)
VALUES(@id,@enabled,@interval,@next,'Never',0,0,@now,@user)
ON CONFLICT(connection_id) DO UPDATE SET
 is_enabled=excluded.is_enabled,
 interval_minutes=excluded.interval_minutes,
 next_run_at_utc=CASE WHEN excluded.is_enabled=1 THEN excluded.next_run_at_utc ELSE NULL END,
 consecutive_failure_count=CASE WHEN excluded.is_enabled=1 THEN 0 ELSE accounting_norvafen_background_import_settings.consecutive_failure_count END,
 updated_at_utc=excluded.updated_at_utc,
 updated_by_user_id=excluded.updated_by_user_id;";
                    settings.Parameters.AddWithValue("@id", connectionId);
                    settings.Parameters.AddWithValue("@enabled", enabled?1:0);
                    settings.Parameters.AddWithValue("@interval", intervalMinutes);
                    settings.Parameters.AddWithValue("@next", enabled?(object)Utc(utcNow):DBNull.Value);
                    settings.Parameters.AddWithValue("@now", Utc(utcNow));
                    settings.Parameters.AddWithValue("@user", userId.HasValue?(object)userId.Value:DBNull.Value);
                    settings.ExecuteNonQuery();
                }
                // The details JSON is built by hand. It holds only a literal bool and an
                // invariant-culture integer, so nothing needs escaping; for example, enabling with
                // 30 minutes gives {"enabled":true,"intervalMinutes":30}.
                InsertAudit(connection,tx,organizationId,userId,enabled?"NORVAFEN_BACKGROUND_IMPORT_ENABLE":"NORVAFEN_BACKGROUND_IMPORT_DISABLE",
                    connectionId,cleanReason,"{\"enabled\":"+(enabled?"true":"false")+",\"intervalMinutes\":"+intervalMinutes.ToString(CultureInfo.InvariantCulture)+"}",utcNow);
                tx.Commit();
            }
        }

        /// <summary>
        /// Every run row and settings row still in Running becomes Stopped with the same fixed
        /// message, in one transaction, so the journal and the settings agree. Live runs are not
        /// told apart, so a run in progress when this is called is marked Stopped too. Enabled
        /// settings get next_run set to now and are due again at once.
        /// </summary>
        public void RecoverInterrupted(DateTime utcNow)
        {
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                using (var runs = connection.CreateCommand())
                {
                    runs.Transaction=tx; runs.CommandText=
@"UPDATE accounting_norvafen_background_import_runs
SET state='Stopped',finished_at_utc=@now,
    message='Попередній запуск перервано завершенням програми.'
WHERE state='Running';";
                    runs.Parameters.AddWithValue("@now",Utc(utcNow)); runs.ExecuteNonQuery();
                }
                using (var settings = connection.CreateCommand())
                {
                    settings.Transaction=tx; settings.CommandText=
@"UPDATE accounting_norvafen_background_import_settings
SET last_state='Stopped',last_finished_at_utc=@now,
    last_message='Попередній запуск перервано завершенням програми.',
    next_run_at_utc=CASE WHEN is_enabled=1 THEN @now ELSE NULL END,
    updated_at_utc=@now
WHERE last_state='Running';";
                    settings.Parameters.AddWithValue("@now",Utc(utcNow)); settings.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Returns 0 when the connection fails the same eligibility filter ListDue uses;
        /// CompleteRun rejects ids of 0 or below. The eligibility check and both writes share one
        /// transaction, so a second caller sees last_state Running and gets 0 instead of starting a
        /// parallel run.
        /// </summary>
        public long BeginRun(long connectionId, DateTime utcNow)
        {
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                // c is the connection's current sync cursor and max its source outbox maximum,
                // both copied into the new run row.
                long c,max;
                using (var read = connection.CreateCommand())
                {
                    read.Transaction=tx; read.CommandText=
@"SELECT c.sync_cursor_outbox_id,c.source_outbox_max_id
FROM accounting_norvafen_background_import_settings s
JOIN integration_connections c ON c.id=s.connection_id
WHERE s.connection_id=@id AND s.is_enabled=1 AND s.last_state<>'Running'
  AND c.connection_type='NorvaFen' AND c.is_enabled=1 AND c.last_probe_state='Ready'
  AND (s.next_run_at_utc IS NULL OR s.next_run_at_utc<=@now);";
                    read.Parameters.AddWithValue("@id",connectionId); read.Parameters.AddWithValue("@now",Utc(utcNow));
                    using (var reader = read.ExecuteReader())
                    {
                        if (!reader.Read()) return 0;
                        c=reader.GetInt64(0); max=reader.GetInt64(1);
                    }
                }
                long runId;
                using (var insert = connection.CreateCommand())
                {
                    insert.Transaction=tx; insert.CommandText=
@"INSERT INTO accounting_norvafen_background_import_runs(
 connection_id,started_at_utc,state,cursor_before,cursor_after,source_maximum)
VALUES(@id,@now,'Running',@cursor,@cursor,@maximum);
SELECT last_insert_rowid();";
                    insert.Parameters.AddWithValue("@id",connectionId); insert.Parameters.AddWithValue("@now",Utc(utcNow));
                    insert.Parameters.AddWithValue("@cursor",c); insert.Parameters.AddWithValue("@maximum",max);
                    // ExecuteScalar returns the id from the trailing SELECT, since the INSERT
                    // produces no result set. cursor_after starts equal to cursor_before until
                    // CompleteRun records progress.
                    runId=Convert.ToInt64(insert.ExecuteScalar(),CultureInfo.InvariantCulture);
                }
                using (var update = connection.CreateCommand())
                {
                    // The settings row mirrors the run start: last_message is cleared and both
                    // cursor columns take the starting cursor.
                    update.Transaction=tx; update.CommandText=
@"UPDATE accounting_norvafen_background_import_settings
SET last_state='Running',last_started_at_utc=@now,last_message=NULL,
    last_cursor_before=@cursor,last_cursor_after=@cursor,updated_at_utc=@now
WHERE connection_id=@id;";
                    update.Parameters.AddWithValue("@id",connectionId); update.Parameters.AddWithValue("@now",Utc(utcNow));
                    update.Parameters.AddWithValue("@cursor",c); update.ExecuteNonQuery();
                }
                tx.Commit(); return runId;
            }
        }

        /// <summary>
        /// The state is checked against the allowed final values before the database is touched.
        /// The run is read only while it is still Running, joined to its connection's settings for
        /// the interval, failure count and enabled flag.
        /// </summary>
        public void CompleteRun(long runId, NorvafenBackgroundImportRunResult result, DateTime utcNow)
        {
            if (runId <= 0) throw new ArgumentOutOfRangeException("runId");
            if (result == null) throw new ArgumentNullException("result");
            DemandState(result.State);
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                long connectionId; int interval,failures; bool enabled;
                using (var read = connection.CreateCommand())
                {
                    read.Transaction=tx; read.CommandText=
@"SELECT r.connection_id,s.interval_minutes,s.consecutive_failure_count,s.is_enabled
FROM accounting_norvafen_background_import_runs r
JOIN accounting_norvafen_background_import_settings s ON s.connection_id=r.connection_id
WHERE r.id=@run AND r.state='Running';";
                    read.Parameters.AddWithValue("@run",runId);
                    using (var reader = read.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Активний фоновий запуск не знайдено.");
                        connectionId=reader.GetInt64(0); interval=reader.GetInt32(1); failures=reader.GetInt32(2); enabled=reader.GetInt32(3)!=0;
                    }
                }
                // Only Failed adds to the failure streak, and every other accepted state resets it
                // to 0. For example, a stored count of 2 plus a Failed result gives 3; if
                // background import is enabled, that disables it.
                bool failed = string.Equals(result.State,"Failed",StringComparison.Ordinal);
                failures = failed ? failures+1 : 0;
                bool disable = enabled && failed && failures>=3;
                // Partial reschedules after 1 minute, and every other state waits the configured
                // interval. With a 15-minute interval, Completed at 10:00 gives 10:15, while
                // Partial gives 10:01.
                TimeSpan delay = string.Equals(result.State,"Partial",StringComparison.Ordinal)
                    ? TimeSpan.FromMinutes(1) : TimeSpan.FromMinutes(interval);
                // No next run is stored when background import is already disabled or is being
                // auto-disabled now.
                object nextRun = enabled && !disable ? (object)Utc(utcNow.ToUniversalTime().Add(delay)) : DBNull.Value;
                string message = SafeMessage(result.Message);
                // The suffix is appended and then sanitized again, so the combined text still fits
                // 500 characters. A null result message leaves only the suffix, because
                // concatenation treats null as empty and the leading space is trimmed.
                if (disable) message = SafeMessage(message + " Фоновий режим вимкнено після трьох послідовних помилок.");
                using (var run = connection.CreateCommand())
                {
                    run.Transaction=tx; run.CommandText=
@"UPDATE accounting_norvafen_background_import_runs
SET finished_at_utc=@now,state=@state,cursor_after=@after,source_maximum=@maximum,
    batch_count=@batches,read_count=@read,received_count=@received,
    duplicate_count=@duplicates,skipped_count=@skipped,message=@message
WHERE id=@run AND state='Running';";
                    BindResult(run,runId,result,message,utcNow);
                    // The Running condition is checked again inside the transaction. If the row is
                    // not updated, the exception leaves the transaction disposed uncommitted, so
                    // nothing below is applied.
                    if (run.ExecuteNonQuery() != 1) throw new InvalidOperationException("Фоновий запуск уже завершено або змінено.");
                }
                using (var settings = connection.CreateCommand())
                {
                    // The CASE can only switch is_enabled off, never on. last_cursor_before keeps
                    // the value BeginRun set.
                    settings.Transaction=tx; settings.CommandText =
@"UPDATE accounting_norvafen_background_import_settings
SET is_enabled=CASE WHEN @disable=1 THEN 0 ELSE is_enabled END,
    next_run_at_utc=@next,last_finished_at_utc=@now,last_state=@state,
    last_message=@message,last_cursor_after=@after,
    consecutive_failure_count=@failures,updated_at_utc=@now
WHERE connection_id=@id;";
                    settings.Parameters.AddWithValue("@disable",disable?1:0);
                    settings.Parameters.AddWithValue("@next",nextRun);
                    settings.Parameters.AddWithValue("@now",Utc(utcNow));
                    settings.Parameters.AddWithValue("@state",result.State);
                    settings.Parameters.AddWithValue("@message",Db(message));
                    settings.Parameters.AddWithValue("@after",result.CursorAfter);
                    settings.Parameters.AddWithValue("@failures",failures);
                    settings.Parameters.AddWithValue("@id",connectionId);
                    settings.ExecuteNonQuery();
                }
                // Automatic disabling has no user and no organization, so both columns are written
                // as NULL.
                if (disable) InsertAudit(connection,tx,null,null,"NORVAFEN_BACKGROUND_IMPORT_AUTO_DISABLE",connectionId,
                    "Три послідовні помилки фонового імпорту","{\"failureCount\":3}",utcNow);
                // Within the same transaction, only the 1000 highest-id runs of this connection
                // are kept, and older journal rows are deleted on each completion.
                using (var prune = connection.CreateCommand())
                {
                    prune.Transaction=tx; prune.CommandText=
@"DELETE FROM accounting_norvafen_background_import_runs
WHERE connection_id=@id AND id NOT IN (
 SELECT id FROM accounting_norvafen_background_import_runs
 WHERE connection_id=@id ORDER BY id DESC LIMIT 1000
);";
                    prune.Parameters.AddWithValue("@id",connectionId); prune.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Moves the next run one minute past now without touching last_state. It is a single
        /// statement with no explicit transaction, and it changes nothing for disabled settings,
        /// Running settings or connections with no settings row.
        /// </summary>
        public void PostponeBusy(long connectionId, DateTime utcNow)
        {
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
@"UPDATE accounting_norvafen_background_import_settings
SET next_run_at_utc=@next,updated_at_utc=@now
WHERE connection_id=@id AND is_enabled=1 AND last_state<>'Running';";
                command.Parameters.AddWithValue("@next",Utc(utcNow.ToUniversalTime().AddMinutes(1)));
                command.Parameters.AddWithValue("@now",Utc(utcNow));
                command.Parameters.AddWithValue("@id",connectionId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The limit is restricted to 1..200, and results come newest first by id. A missing or
        /// unparseable start time throws; a bad finish time reads as null.
        /// </summary>
        public IList<NorvafenBackgroundImportRunRow> ListRecentRuns(long connectionId, int limit)
        {
            if (limit<1 || limit>200) throw new ArgumentOutOfRangeException("limit");
            var result = new List<NorvafenBackgroundImportRunRow>();
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
@"SELECT id,connection_id,started_at_utc,finished_at_utc,state,
cursor_before,cursor_after,source_maximum,batch_count,read_count,
received_count,duplicate_count,skipped_count,message
FROM accounting_norvafen_background_import_runs
WHERE connection_id=@id ORDER BY id DESC LIMIT @limit;";
                command.Parameters.AddWithValue("@id",connectionId); command.Parameters.AddWithValue("@limit",limit);
                using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new NorvafenBackgroundImportRunRow {
                        Id=reader.GetInt64(0),ConnectionId=reader.GetInt64(1),
                        StartedAtUtc=ReadUtcRequired(reader,2),FinishedAtUtc=ReadUtc(reader,3),
                        State=reader.GetString(4),CursorBefore=reader.GetInt64(5),
                        CursorAfter=reader.GetInt64(6),SourceMaximum=reader.GetInt64(7),
                        Batches=reader.GetInt32(8),Read=reader.GetInt64(9),
                        Received=reader.GetInt64(10),Duplicates=reader.GetInt64(11),
                        Skipped=reader.GetInt64(12),Message=reader.IsDBNull(13)?null:reader.GetString(13)});
            }
            return result;
        }

        /// <summary>
        /// Column positions must match both the List and ListDue SELECTs. Index 14
        /// (sync_cursor_outbox_id) becomes CurrentCursor and index 15 becomes SourceMaximum.
        /// </summary>
        private static NorvafenBackgroundImportSettingsRow ReadSettings(SqliteDataReader reader)
        {
            return new NorvafenBackgroundImportSettingsRow {
                ConnectionId=reader.GetInt64(0),DisplayName=reader.GetString(1),
                ConnectionEnabled=reader.GetInt32(2)!=0,ProbeState=reader.GetString(3),
                IsEnabled=reader.GetInt32(4)!=0,IntervalMinutes=reader.GetInt32(5),
                NextRunAtUtc=ReadUtc(reader,6),LastStartedAtUtc=ReadUtc(reader,7),
                LastFinishedAtUtc=ReadUtc(reader,8),LastState=reader.GetString(9),
                LastMessage=reader.IsDBNull(10)?null:reader.GetString(10),
                LastCursorBefore=reader.GetInt64(11),LastCursorAfter=reader.GetInt64(12),
                ConsecutiveFailureCount=reader.GetInt32(13),CurrentCursor=reader.GetInt64(14),
                SourceMaximum=reader.GetInt64(15)
            };
        }

        /// <summary>
        /// Parameter names must match CompleteRun's run UPDATE. The message is passed in separately
        /// because CompleteRun has already sanitized it and may have extended it.
        /// </summary>
        private static void BindResult(SqliteCommand command, long runId, NorvafenBackgroundImportRunResult result, string message, DateTime utcNow)
        {
            command.Parameters.AddWithValue("@now",Utc(utcNow)); command.Parameters.AddWithValue("@state",result.State);
            command.Parameters.AddWithValue("@after",result.CursorAfter); command.Parameters.AddWithValue("@maximum",result.SourceMaximum);
            command.Parameters.AddWithValue("@batches",result.Batches); command.Parameters.AddWithValue("@read",result.Read);
            command.Parameters.AddWithValue("@received",result.Received); command.Parameters.AddWithValue("@duplicates",result.Duplicates);
            command.Parameters.AddWithValue("@skipped",result.Skipped); command.Parameters.AddWithValue("@message",Db(message));
            command.Parameters.AddWithValue("@run",runId);
        }

        /// <summary>
        /// The comparison is exact and case-sensitive. Running and Never are not accepted, so a
        /// result cannot leave a run or settings row in those states.
        /// </summary>
        private static void DemandState(string state)
        {
            if (state!="Completed" && state!="Partial" && state!="WaitingForSource" && state!="Stopped" && state!="Failed")
                throw new InvalidOperationException("Недійсний стан фонового імпорту.");
        }

        /// <summary>
        /// The insert joins the caller's transaction, so the audit row commits or rolls back with
        /// the change it records. The entity id is stored as invariant-culture text.
        /// </summary>
        private static void InsertAudit(SqliteConnection connection, SqliteTransaction tx, long? organizationId, long? userId, string action,
            long connectionId, string reason, string details, DateTime utcNow)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction=tx; command.CommandText=
@"INSERT INTO accounting_audit_log(
 organization_id,user_id,action_code,entity_type,entity_id,reason,details_json,created_at_utc)
VALUES(@organization,@user,@action,'IntegrationConnection',@entity,@reason,@details,@now);";
                command.Parameters.AddWithValue("@organization",organizationId.HasValue?(object)organizationId.Value:DBNull.Value);
                command.Parameters.AddWithValue("@user",userId.HasValue?(object)userId.Value:DBNull.Value);
                command.Parameters.AddWithValue("@action",action);
                command.Parameters.AddWithValue("@entity",connectionId.ToString(CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@reason",reason);
                command.Parameters.AddWithValue("@details",details);
                command.Parameters.AddWithValue("@now",Utc(utcNow));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Null or whitespace becomes null, which Db stores as NULL. CR, LF and tab become spaces
        /// before trimming, and the result is cut to 500 characters; for example, "  a\r\nb "
        /// becomes "a  b".
        /// </summary>
        private static string SafeMessage(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string clean=value.Replace('\r',' ').Replace('\n',' ').Replace('\t',' ').Trim();
            return clean.Length<=500 ? clean : clean.Substring(0,500);
        }

        /// <summary>
        /// Text that does not parse yields null instead of throwing. A parsed value is normalized
        /// to UTC.
        /// </summary>
        private static DateTime? ReadUtc(SqliteDataReader reader, int index)
        {
            if (reader.IsDBNull(index)) return null;
            DateTime parsed;
            if (!DateTime.TryParse(reader.GetString(index),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out parsed)) return null;
            return parsed.ToUniversalTime();
        }

        private static DateTime ReadUtcRequired(SqliteDataReader reader, int index)
        {
            DateTime? value=ReadUtc(reader,index);
            if (!value.HasValue) throw new InvalidOperationException("Пошкоджено час журналу фонового імпорту.");
            return value.Value;
        }

        private static object Db(string value) { return value==null?(object)DBNull.Value:value; }
        /// <summary>
        /// Unspecified-kind values are treated as local time by ToUniversalTime. The output always
        /// has the fixed-width form yyyy-MM-ddTHH:mm:ss.fffffffZ.
        /// </summary>
        private static string Utc(DateTime value) { return value.ToUniversalTime().ToString("o",CultureInfo.InvariantCulture); }
    }
}
