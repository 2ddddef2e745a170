/*
 * Lists every accounting period of an organization, newest first, through a single SELECT. Each
 * row carries the period's status and its close and reopen times. It also carries the evidence of
 * the period's highest-id close pack and of that pack's export manifest.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteMonthEndWorkbenchService
    {
    private readonly IAccountingConnectionFactory _c;
    public SqliteMonthEndWorkbenchService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
    /// <summary>
    /// The pack join takes the highest pack id for the period, whether or not that pack was
    /// reopened. A missing pack, status or manifest gives a null id and empty strings. Stored
    /// timestamps are parsed and then converted to UTC.
    /// </summary>
    public System.Collections.Generic.List<MonthEndAuditRow> Load(long org)
    {var rows=new System.Collections.Generic.List<MonthEndAuditRow>();using(var c=_c.Open())using(var q=c.CreateCommand()){q.CommandText="SELECT p.year,p.month,p.status,cp.id,COALESCE(s.evidence_state,''),COALESCE(cp.pack_sha256,''),m.id,COALESCE(m.manifest_sha256,''),p.closed_at_utc,p.reopened_at_utc FROM accounting_periods p LEFT JOIN month_end_close_packs cp ON cp.id=(SELECT MAX(x.id) FROM month_end_close_packs x WHERE x.organization_id=p.organization_id AND x.year=p.year AND x.month=p.month) LEFT JOIN month_end_close_pack_status s ON s.pack_id=cp.id LEFT JOIN month_end_export_manifests m ON m.pack_id=cp.id WHERE p.organization_id=@o ORDER BY p.year DESC,p.month DESC;";q.Parameters.AddWithValue("@o",org);using(var r=q.ExecuteReader())while(r.Read())rows.Add(new MonthEndAuditRow{Year=r.GetInt32(0),Month=r.GetInt32(1),PeriodState=r.GetString(2),ClosePackId=r.IsDBNull(3)?(long?)null:r.GetInt64(3),CloseEvidenceState=r.GetString(4),ClosePackSha256=r.GetString(5),ManifestId=r.IsDBNull(6)?(long?)null:r.GetInt64(6),ManifestSha256=r.GetString(7),ClosedAtUtc=r.IsDBNull(8)?(DateTime?)null:DateTime.Parse(r.GetString(8)).ToUniversalTime(),ReopenedAtUtc=r.IsDBNull(9)?(DateTime?)null:DateTime.Parse(r.GetString(9)).ToUniversalTime()});}return rows;}
    }
}
