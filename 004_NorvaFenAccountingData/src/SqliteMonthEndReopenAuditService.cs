/*
 * Counts month-end gaps for an organization and records reopen events against close packs. A pack
 * counts as current only while it has no reopen event, so capturing an event retires that pack for
 * both recovery counts.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteMonthEndRecoveryService
    {
    private readonly IAccountingConnectionFactory _c;
    public SqliteMonthEndRecoveryService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
    /// <summary>
    /// Counts Closed periods that have no current pack; a period whose packs all carry reopen
    /// events counts as missing one.
    /// </summary>
    public MonthEndRecoveryReport Inspect(long org){using(var c=_c.Open()){var r=new MonthEndRecoveryReport();using(var q=c.CreateCommand()){q.CommandText="SELECT COUNT(*) FROM accounting_periods p WHERE p.organization_id=@o AND p.status='Closed' AND NOT EXISTS(SELECT 1 FROM month_end_close_packs x WHERE x.organization_id=p.organization_id AND x.year=p.year AND x.month=p.month AND NOT EXISTS(SELECT 1 FROM month_end_close_pack_reopen_events e WHERE e.pack_id=x.id));";q.Parameters.AddWithValue("@o",org);r.ClosedPeriodsMissingPack=Convert.ToInt64(q.ExecuteScalar());}
    // Counts current packs that lack an export manifest; reopened packs are excluded even when
    // they have none.
    using(var q=c.CreateCommand()){q.CommandText="SELECT COUNT(*) FROM month_end_close_packs p WHERE p.organization_id=@o AND NOT EXISTS(SELECT 1 FROM month_end_close_pack_reopen_events e WHERE e.pack_id=p.id) AND NOT EXISTS(SELECT 1 FROM month_end_export_manifests m WHERE m.pack_id=p.id);";q.Parameters.AddWithValue("@o",org);r.CurrentPacksMissingManifest=Convert.ToInt64(q.ExecuteScalar());}
    return r;}}
    }
    public static class SqliteMonthEndReopenEvidenceService
    {
    /// <summary>
    /// Runs on the caller's connection and transaction, so the event is written or discarded along
    /// with the caller's work. Only the newest current pack of the period receives the event. With
    /// no current pack it writes nothing and returns 0; otherwise it returns the insert's affected
    /// row count. The reason is stored trimmed.
    /// </summary>
    public static int CaptureWithin(SqliteConnection c,SqliteTransaction tx,long org,int year,int month,string reason,long? user,DateTime utc)
    {long? pack=null;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT p.id FROM month_end_close_packs p WHERE p.organization_id=@o AND p.year=@y AND p.month=@m AND NOT EXISTS(SELECT 1 FROM month_end_close_pack_reopen_events e WHERE e.pack_id=p.id) ORDER BY p.id DESC LIMIT 1;";q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@y",year);q.Parameters.AddWithValue("@m",month);var value=q.ExecuteScalar();if(value!=null&&value!=DBNull.Value)pack=Convert.ToInt64(value);}if(!pack.HasValue)return 0;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO month_end_close_pack_reopen_events(pack_id,reason,created_at_utc,created_by_user_id)VALUES(@p,@r,@n,@b);";q.Parameters.AddWithValue("@p",pack.Value);q.Parameters.AddWithValue("@r",reason.Trim());q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@b",(object)user??DBNull.Value);return q.ExecuteNonQuery();}}
    }
}
