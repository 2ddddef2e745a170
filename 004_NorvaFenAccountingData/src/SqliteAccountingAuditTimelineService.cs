/*
 * Builds one merged, newest-first activity timeline from seven SQLite tables: audit log, review
 * actions, period-close runs, setup runs, health runs, backup history and stocktake adjustment
 * events. List validates the filter and clamps the limit. It then opens one connection and runs an
 * Add method for each area the filter selects. Every Add method pulls at most `limit` rows from
 * its own table, using parameters bound by Params or ParamsNoOrg, and appends them to the shared
 * result. List then sorts all collected items by time and trims them back to `limit`.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using System;
using System.Collections.Generic;
using System.Data;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccountingAuditTimelineService
    {
        private readonly IAccountingConnectionFactory _connections;
        public SqliteAccountingAuditTimelineService(IAccountingConnectionFactory c) { _connections = c ?? throw new ArgumentNullException(nameof(c)); }
        /// <summary>
        /// Rejects a non-positive organization id and an inverted date range, then clamps Limit
        /// into 1..5000, so 0 becomes 1 and 10000 becomes 5000. The same clamped limit is used for
        /// each per-table query and for the final trim.
        /// </summary>
        public AccountingAuditTimeline List(AccountingAuditTimelineFilter f) { if (f == null) throw new ArgumentNullException(nameof(f)); if (f.OrganizationId.HasValue && f.OrganizationId.Value <= 0) throw new ArgumentOutOfRangeException(nameof(f.OrganizationId)); if (f.FromUtc.HasValue && f.ToUtc.HasValue && f.ToUtc.Value < f.FromUtc.Value) throw new InvalidOperationException("Audit timeline date range is invalid."); int limit = f.Limit < 1 ? 1 : f.Limit > 5000 ? 5000 : f.Limit; var r = new AccountingAuditTimeline(); using (var c = _connections.Open())
            {
                // Each area is queried independently on the same open connection. With the default
                // limit of 100 and no Area filter, up to 700 rows can be gathered before the trim.
                if (Area(f, "Audit")) AddAudit(c, f, r, limit);
                if (Area(f, "Review")) AddReview(c, f, r, limit);
                if (Area(f, "PeriodClose")) AddPeriodClose(c, f, r, limit);
                if (Area(f, "Setup")) AddSetup(c, f, r, limit);
                if (Area(f, "Health")) AddHealth(c, f, r, limit);
                if (Area(f, "Backup")) AddBackup(c, f, r, limit);
                if (Area(f, "InventoryAdjustment")) AddInventoryAdjustment(c, f, r, limit);
            }
            // The delegate compares b to a, so the list is ordered newest first. List.Sort is not
            // stable, so items with equal timestamps may come out in any order.
            r.Items.Sort(delegate (AccountingAuditTimelineItem a, AccountingAuditTimelineItem b) { return b.CreatedAtUtc.CompareTo(a.CreatedAtUtc); });
            // Trimming after the merge keeps only the newest `limit` items across all areas. Total
            // is the count kept after trimming, not the number of matching rows in the database.
            if (r.Items.Count > limit) r.Items.RemoveRange(limit, r.Items.Count - limit); r.Total = r.Items.Count; return r; }
        private static void AddAudit(SqliteConnection c, AccountingAuditTimelineFilter f, AccountingAuditTimeline r, int limit)
        {
            // Each table query takes its newest rows by id and then applies LIMIT. Date bounds are
            // compared against the stored created_at_utc text values. Title joins the action code
            // and entity type, and HasTechnicalDetails only records whether details_json is
            // non-null.
            using (var q = c.CreateCommand()) { q.CommandText = "SELECT organization_id,user_id,action_code,entity_type,entity_id,reason,details_json,created_at_utc FROM accounting_audit_log WHERE (@org IS NULL OR organization_id=@org) AND (@from IS NULL OR created_at_utc>=@from) AND (@to IS NULL OR created_at_utc<=@to) ORDER BY id DESC LIMIT @limit;"; Params(q, f, limit); using (var d = q.ExecuteReader()) while (d.Read()) r.Items.Add(new AccountingAuditTimelineItem { Area = "Audit", OrganizationId = NLong(d, 0), UserId = NLong(d, 1), ActionCode = d.GetString(2), EntityType = d.GetString(3), EntityId = d.GetString(4), Title = d.GetString(2) + " · " + d.GetString(3), ReasonOrMessage = d.IsDBNull(5) ? null : d.GetString(5), HasTechnicalDetails = !d.IsDBNull(6), CreatedAtUtc = Utc(d.GetString(7)) });
            }
        }

        private static void AddReview(SqliteConnection c, AccountingAuditTimelineFilter f, AccountingAuditTimeline r, int limit)
        {
            // Reason is read without a null check. ResultOrState always contains the arrow, and a
            // missing previous or new state becomes an empty side, so a null previous state gives
            // " → Approved"-style text.
            using (var q = c.CreateCommand()) { q.CommandText = "SELECT organization_id,user_id,action_code,entity_type,entity_id,reason,previous_state,new_state,created_at_utc FROM accounting_review_actions WHERE (@org IS NULL OR organization_id=@org) AND (@from IS NULL OR created_at_utc>=@from) AND (@to IS NULL OR created_at_utc<=@to) ORDER BY id DESC LIMIT @limit;"; Params(q, f, limit); using (var d = q.ExecuteReader()) while (d.Read()) r.Items.Add(new AccountingAuditTimelineItem { Area = "Review", OrganizationId = NLong(d, 0), UserId = NLong(d, 1), ActionCode = d.GetString(2), EntityType = d.GetString(3), EntityId = d.GetString(4), Title = "Review · " + d.GetString(2), ReasonOrMessage = d.GetString(5), ResultOrState = (d.IsDBNull(6) ? "" : d.GetString(6)) + " → " + (d.IsDBNull(7) ? "" : d.GetString(7)), CreatedAtUtc = Utc(d.GetString(8)) });
            }
        }
        private static void AddPeriodClose(SqliteConnection c, AccountingAuditTimelineFilter f, AccountingAuditTimeline r, int limit)
        {
            // Period runs are filtered and dated by started_at_utc rather than created_at_utc.
            // EntityId pads the year to four digits and the month to two, so month 3 becomes "03".
            using (var q = c.CreateCommand()) { q.CommandText = "SELECT organization_id,started_by_user_id,year,month,state,message,started_at_utc FROM period_close_runs WHERE (@org IS NULL OR organization_id=@org) AND (@from IS NULL OR started_at_utc>=@from) AND (@to IS NULL OR started_at_utc<=@to) ORDER BY id DESC LIMIT @limit;"; Params(q, f, limit); using (var d = q.ExecuteReader()) while (d.Read()) r.Items.Add(new AccountingAuditTimelineItem { Area = "PeriodClose", OrganizationId = d.GetInt64(0), UserId = NLong(d, 1), EntityType = "AccountingPeriod", EntityId = d.GetInt32(2).ToString("D4") + "-" + d.GetInt32(3).ToString("D2"), ActionCode = "PERIOD_CLOSE_RUN", Title = "Закриття періоду " + d.GetInt32(2).ToString("D4") + "-" + d.GetInt32(3).ToString("D2"), ReasonOrMessage = d.IsDBNull(5) ? null : d.GetString(5), ResultOrState = d.GetString(4), CreatedAtUtc = Utc(d.GetString(6)) });
            }
        }
        private static void AddSetup(SqliteConnection c, AccountingAuditTimelineFilter f, AccountingAuditTimeline r, int limit)
        {
            using (var q = c.CreateCommand()) { q.CommandText = "SELECT organization_id,created_by_user_id,result,created_at_utc FROM accounting_setup_runs WHERE (@org IS NULL OR organization_id=@org) AND (@from IS NULL OR created_at_utc>=@from) AND (@to IS NULL OR created_at_utc<=@to) ORDER BY id DESC LIMIT @limit;"; Params(q, f, limit); using (var d = q.ExecuteReader()) while (d.Read()) r.Items.Add(new AccountingAuditTimelineItem { Area = "Setup", OrganizationId = NLong(d, 0), UserId = NLong(d, 1), EntityType = "SetupRun", ActionCode = "SETUP_ASSESSMENT", Title = "Перевірка першого запуску", ResultOrState = d.GetString(2), CreatedAtUtc = Utc(d.GetString(3)) });
            }
        }
        private static void AddHealth(SqliteConnection c, AccountingAuditTimelineFilter f, AccountingAuditTimeline r, int limit)
        {
            // The health table has no organization column, so ParamsNoOrg binds no @org. These
            // rows are included whatever OrganizationId the filter holds, and their OrganizationId
            // stays null.
            using (var q = c.CreateCommand()) { q.CommandText = "SELECT created_by_user_id,result,message,created_at_utc FROM accounting_health_runs WHERE (@from IS NULL OR created_at_utc>=@from) AND (@to IS NULL OR created_at_utc<=@to) ORDER BY id DESC LIMIT @limit;"; ParamsNoOrg(q, f, limit); using (var d = q.ExecuteReader()) while (d.Read()) r.Items.Add(new AccountingAuditTimelineItem { Area = "Health", UserId = NLong(d, 0), EntityType = "HealthRun", ActionCode = "HEALTH_RUN", Title = "Діагностика бази", ResultOrState = d.GetString(1), ReasonOrMessage = d.IsDBNull(2) ? null : d.GetString(2), CreatedAtUtc = Utc(d.GetString(3)) });
            }
        }
        private static void AddBackup(SqliteConnection c, AccountingAuditTimelineFilter f, AccountingAuditTimeline r, int limit)
        {
            // Like health runs, backup history ignores the organization filter. ResultOrState
            // joins the integrity result with the byte size, for example "Ok · 20480 bytes".
            using (var q = c.CreateCommand()) { q.CommandText = "SELECT created_by_user_id,file_name,file_size_bytes,integrity_result,notes,created_at_utc FROM accounting_backup_history WHERE (@from IS NULL OR created_at_utc>=@from) AND (@to IS NULL OR created_at_utc<=@to) ORDER BY id DESC LIMIT @limit;"; ParamsNoOrg(q, f, limit); using (var d = q.ExecuteReader()) while (d.Read()) r.Items.Add(new AccountingAuditTimelineItem { Area = "Backup", UserId = NLong(d, 0), EntityType = "Backup", EntityId = d.GetString(1), ActionCode = "BACKUP_CREATE", Title = "Резервна копія · " + d.GetString(1), ReasonOrMessage = d.IsDBNull(4) ? null : d.GetString(4), ResultOrState = d.GetString(3) + " · " + d.GetInt64(2) + " bytes", CreatedAtUtc = Utc(d.GetString(5)) });
            }
        }
        private static void AddInventoryAdjustment(SqliteConnection c, AccountingAuditTimelineFilter f, AccountingAuditTimeline r, int limit)
        {
            // When previous_state is null, ResultOrState is only the new state with no arrow.
            // Otherwise it reads "previous → new".
            using (var q = c.CreateCommand()) { q.CommandText = "SELECT organization_id,user_id,batch_id,event_type,previous_state,new_state,message,created_at_utc FROM inventory_count_adjustment_events WHERE (@org IS NULL OR organization_id=@org) AND (@from IS NULL OR created_at_utc>=@from) AND (@to IS NULL OR created_at_utc<=@to) ORDER BY id DESC LIMIT @limit;"; Params(q, f, limit); using (var d = q.ExecuteReader()) while (d.Read()) r.Items.Add(new AccountingAuditTimelineItem { Area = "InventoryAdjustment", OrganizationId = d.GetInt64(0), UserId = NLong(d, 1), EntityType = "StocktakeAdjustmentBatch", EntityId = d.GetInt64(2).ToString(), ActionCode = d.GetString(3), Title = "Коригування інвентаризації · batch #" + d.GetInt64(2), ReasonOrMessage = d.IsDBNull(6) ? null : d.GetString(6), ResultOrState = (d.IsDBNull(4) ? "" : d.GetString(4) + " → ") + d.GetString(5), CreatedAtUtc = Utc(d.GetString(7)) });
            }
        }
        /// <summary>
        /// A null or whitespace Area selects every area, and the match is case-insensitive, so
        /// "backup" selects Backup. An unrecognised value selects nothing and yields an empty
        /// timeline with Total 0.
        /// </summary>
        private static bool Area(AccountingAuditTimelineFilter f, string a) { return string.IsNullOrWhiteSpace(f.Area) || string.Equals(f.Area, a, StringComparison.OrdinalIgnoreCase); }
        private static void Params(SqliteCommand q, AccountingAuditTimelineFilter f, int limit) { q.Parameters.AddWithValue("@org", f.OrganizationId.HasValue ? (object)f.OrganizationId.Value : DBNull.Value); ParamsNoOrg(q, f, limit); }
        /// <summary>
        /// Date bounds are converted to UTC and bound as round-trip ("o") text. Absent bounds
        /// become DBNull, which disables that side of the range through the "IS NULL OR" pattern.
        /// </summary>
        private static void ParamsNoOrg(SqliteCommand q, AccountingAuditTimelineFilter f, int limit) { q.Parameters.AddWithValue("@from", f.FromUtc.HasValue ? (object)f.FromUtc.Value.ToUniversalTime().ToString("o") : DBNull.Value); q.Parameters.AddWithValue("@to", f.ToUtc.HasValue ? (object)f.ToUtc.Value.ToUniversalTime().ToString("o") : DBNull.Value); q.Parameters.AddWithValue("@limit", limit); }
        private static long? NLong(SqliteDataReader r, int i) { return r.IsDBNull(i) ? null : (long?)r.GetInt64(i); }
        /// <summary>
        /// RoundtripKind keeps any "Z" or offset in the stored text. A value with no zone marker is
        /// treated as local time by ToUniversalTime.
        /// </summary>
        private static DateTime Utc(string s) { return DateTime.Parse(s, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(); }
    }
}
