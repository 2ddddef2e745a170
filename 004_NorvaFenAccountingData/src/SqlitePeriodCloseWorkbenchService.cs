/*
 * Assembles a read-only month-end snapshot for one organization and calendar month by running five
 * queries in turn over one connection, each filling its own part of a shared
 * PeriodCloseWorkbenchSnapshot. Every query binds the identity already stored on that snapshot, so
 * it must be set before the loaders run. A loader that finds no row returns quietly and leaves its
 * part of the snapshot at its defaults. Stored timestamps are parsed from text and converted to
 * UTC.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    // Read-only over already-materialized company-standard evidence artifacts. It never regenerates PDFs and never suppresses missing/stale checks.
    public sealed class SqlitePeriodCloseWorkbenchService
    {
        private readonly IAccountingConnectionFactory _connections;

        public SqlitePeriodCloseWorkbenchService(IAccountingConnectionFactory connections)
        {
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
        }

        public PeriodCloseWorkbenchSnapshot Load(long organizationId, int year, int month)
        {
            // Bounds are inclusive: year 2000 through 2200 and month 1 through 12. A zero or
            // negative organization id is also rejected, and all of this happens before any
            // connection is opened.
            if (organizationId <= 0 || year < 2000 || year > 2200 || month < 1 || month > 12)
                throw new InvalidOperationException("Month-end workbench identity is invalid.");

            // PeriodState stays "Missing" unless LoadPeriod finds a row. Every other field keeps
            // its default when its query finds nothing.
            var result = new PeriodCloseWorkbenchSnapshot
            {
                OrganizationId = organizationId,
                Year = year,
                Month = month,
                PeriodState = "Missing"
            };

            using (var connection = _connections.Open())
            {
                // The loaders do not use each other's results; they share only the snapshot's
                // identity and this connection, which is disposed after the last one.
                LoadPeriod(connection, result);
                LoadLatestCloseRun(connection, result);
                LoadClosePack(connection, result);
                LoadFinancialPack(connection, result);
                LoadAcceptance(connection, result);
            }
            return result;
        }

        private static void LoadPeriod(SqliteConnection connection, PeriodCloseWorkbenchSnapshot result)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
@"SELECT id,status,closed_at_utc,reopened_at_utc,reopen_reason
FROM accounting_periods
WHERE organization_id=@organization AND year=@year AND month=@month
LIMIT 1;";
                Identity(command, result);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    result.PeriodId = reader.GetInt64(0);
                    result.PeriodState = reader.GetString(1);
                    result.ClosedAtUtc = Utc(reader, 2);
                    result.ReopenedAtUtc = Utc(reader, 3);
                    result.ReopenReason = reader.IsDBNull(4) ? null : reader.GetString(4);
                }
            }
        }

        private static void LoadLatestCloseRun(SqliteConnection connection, PeriodCloseWorkbenchSnapshot result)
        {
            using (var command = connection.CreateCommand())
            {
                // The highest id is taken as the latest run for the month; earlier runs and their
                // checks are not read.
                command.CommandText =
@"SELECT id,state,message,completed_at_utc
FROM period_close_runs
WHERE organization_id=@organization AND year=@year AND month=@month
ORDER BY id DESC LIMIT 1;";
                Identity(command, result);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    result.CloseRunId = reader.GetInt64(0);
                    result.CloseRunState = reader.GetString(1);
                    result.CloseRunMessage = reader.IsDBNull(2) ? null : reader.GetString(2);
                    result.CloseRunCompletedAtUtc = Utc(reader, 3);
                }
            }

            // CloseRunId is set only when the first query returned a row, so check items are read
            // for that latest run alone.
            if (!result.CloseRunId.HasValue) return;
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
@"SELECT check_code,severity,result,message
FROM period_close_check_items WHERE run_id=@run ORDER BY id;";
                command.Parameters.AddWithValue("@run", result.CloseRunId.Value);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Checks.Add(new PeriodCloseWorkbenchCheck
                        {
                            Code = reader.GetString(0),
                            Severity = reader.GetString(1),
                            Result = reader.GetString(2),
                            Message = reader.GetString(3)
                        });
                    }
                }
            }
        }

        private static void LoadClosePack(SqliteConnection connection, PeriodCloseWorkbenchSnapshot result)
        {
            using (var command = connection.CreateCommand())
            {
                // The LEFT JOIN keeps a pack that has no status row. Its evidence state then reads
                // as an empty string instead of the pack being skipped.
                command.CommandText =
@"SELECT p.id,COALESCE(s.evidence_state,''),p.pack_sha256,p.check_count,p.warning_fail_count
FROM month_end_close_packs p
LEFT JOIN month_end_close_pack_status s ON s.pack_id=p.id
WHERE p.organization_id=@organization AND p.year=@year AND p.month=@month
ORDER BY p.id DESC LIMIT 1;";
                Identity(command, result);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    result.ClosePackId = reader.GetInt64(0);
                    result.CloseEvidenceState = reader.GetString(1);
                    result.ClosePackSha256 = reader.GetString(2);
                    result.ClosePackCheckCount = reader.GetInt32(3);
                    result.ClosePackWarningFailCount = reader.GetInt32(4);
                }
            }
        }

        private static void LoadFinancialPack(SqliteConnection connection, PeriodCloseWorkbenchSnapshot result)
        {
            using (var command = connection.CreateCommand())
            {
                // Column four is the state of the pack's newest close run, or '' when there is
                // none. Column five is 1 only when both watermarks stored on the pack still equal
                // the organization's current highest journal entry id and line id dated on or
                // before the period's last day. That day is found by taking the first of the
                // month, moving one month ahead and stepping back one day, so month 2 of a leap
                // year ends on the 29th. A later posting dated in or before the period raises a
                // maximum and makes the pack stale; an empty journal compares as 0.
                command.CommandText =
@"SELECT p.id,p.state,COALESCE(s.content_sha256,''),
COALESCE((SELECT r.state FROM financial_close_runs r WHERE r.pack_id=p.id ORDER BY r.id DESC LIMIT 1),''),
CASE WHEN p.source_max_journal_entry_id=(SELECT COALESCE(MAX(e.id),0) FROM journal_entries e WHERE e.organization_id=p.organization_id AND date(e.entry_date_local)<=date(printf('%04d-%02d-01',p.year,p.month),'start of month','+1 month','-1 day'))
 AND p.source_max_journal_line_id=(SELECT COALESCE(MAX(l.id),0) FROM journal_entry_lines l JOIN journal_entries e ON e.id=l.journal_entry_id WHERE e.organization_id=p.organization_id AND date(e.entry_date_local)<=date(printf('%04d-%02d-01',p.year,p.month),'start of month','+1 month','-1 day')) THEN 1 ELSE 0 END
FROM financial_statement_packs p
LEFT JOIN financial_statement_seals s ON s.pack_id=p.id
WHERE p.organization_id=@organization AND p.year=@year AND p.month=@month
ORDER BY p.id DESC LIMIT 1;";
                Identity(command, result);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    result.FinancialPackId = reader.GetInt64(0);
                    result.FinancialPackState = reader.GetString(1);
                    result.FinancialSealSha256 = reader.GetString(2);
                    result.FinancialCloseState = reader.GetString(3);
                    result.FinancialPackIsFresh = reader.GetInt32(4) == 1;
                }
            }
        }

        private static void LoadAcceptance(SqliteConnection connection, PeriodCloseWorkbenchSnapshot result)
        {
            using (var command = connection.CreateCommand())
            {
                // A run with no freshness row counts as not fresh through the COALESCE to 0. The
                // check and artifact counts come from correlated counts, so they read 0 rather
                // than missing when a run has no child rows.
                command.CommandText =
@"SELECT a.id,a.state,COALESCE(f.is_fresh,0),COALESCE(a.run_sha256,''),
a.blocker_fail_count,a.warning_fail_count,
(SELECT COUNT(*) FROM business_month_acceptance_checks c WHERE c.run_id=a.id),
(SELECT COUNT(*) FROM business_month_acceptance_artifacts x WHERE x.run_id=a.id)
FROM business_month_acceptance_runs a
LEFT JOIN business_month_acceptance_freshness f ON f.run_id=a.id
WHERE a.organization_id=@organization AND a.year=@year AND a.month=@month
ORDER BY a.id DESC LIMIT 1;";
                Identity(command, result);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    result.AcceptanceRunId = reader.GetInt64(0);
                    result.AcceptanceState = reader.GetString(1);
                    result.AcceptanceIsFresh = reader.GetInt32(2) == 1;
                    result.AcceptanceSha256 = reader.GetString(3);
                    result.AcceptanceBlockerFailCount = reader.GetInt32(4);
                    result.AcceptanceWarningFailCount = reader.GetInt32(5);
                    result.AcceptanceCheckCount = reader.GetInt32(6);
                    result.AcceptanceArtifactCount = reader.GetInt32(7);
                }
            }
        }

        /// <summary>
        /// Each command gets its own copy of these three parameters, taken from the snapshot rather
        /// than from Load's arguments.
        /// </summary>
        private static void Identity(SqliteCommand query, PeriodCloseWorkbenchSnapshot result)
        {
            query.Parameters.AddWithValue("@organization", result.OrganizationId);
            query.Parameters.AddWithValue("@year", result.Year);
            query.Parameters.AddWithValue("@month", result.Month);
        }

        /// <summary>
        /// RoundtripKind keeps a trailing Z or offset in effect before the conversion. Text with no
        /// zone marker parses as Unspecified, and ToUniversalTime then treats it as local time.
        /// </summary>
        private static DateTime? Utc(SqliteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal)
                ? (DateTime?)null
                : DateTime.Parse(reader.GetString(ordinal), null, DateTimeStyles.RoundtripKind).ToUniversalTime();
        }
    }
}
