/*
 * Reads every business-month acceptance run for one organization into workbench rows, newest
 * period first. A single query joins each run to its optional freshness record and counts its
 * checks and artifacts with correlated subqueries. The reader then maps each result row by column
 * position into a BusinessMonthWorkbenchRow.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data{
public sealed class SqliteBusinessMonthWorkbenchService{private readonly IAccountingConnectionFactory _c;public SqliteBusinessMonthWorkbenchService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
public List<BusinessMonthWorkbenchRow> Load(long org){var result=new List<BusinessMonthWorkbenchRow>();
using(var c=_c.Open()){using var q=c.CreateCommand();
 // A run with no freshness row gets is_fresh 0, so IsFresh is false, and a null run_sha256 becomes
 // an empty string. Runs in the same year and month are ordered by id descending, so later runs
 // come first.
 q.CommandText="SELECT a.id,a.year,a.month,a.state,COALESCE(f.is_fresh,0),a.blocker_fail_count,a.warning_fail_count,(SELECT COUNT(*) FROM business_month_acceptance_checks c WHERE c.run_id=a.id),(SELECT COUNT(*) FROM business_month_acceptance_artifacts x WHERE x.run_id=a.id),COALESCE(a.run_sha256,''),a.finalized_at_utc FROM business_month_acceptance_runs a LEFT JOIN business_month_acceptance_freshness f ON f.run_id=a.id WHERE a.organization_id=@o ORDER BY a.year DESC,a.month DESC,a.id DESC;";
 q.Parameters.AddWithValue("@o",org);
 using var r=q.ExecuteReader();
 // FinalizedAtUtc stays null when the column is null. Otherwise the stored text is parsed and
 // converted to UTC.
 while(r.Read()){result.Add(new BusinessMonthWorkbenchRow{RunId=r.GetInt64(0),Year=r.GetInt32(1),Month=r.GetInt32(2),State=r.GetString(3),IsFresh=r.GetInt32(4)==1,BlockerFailCount=r.GetInt32(5),WarningFailCount=r.GetInt32(6),CheckCount=r.GetInt32(7),ArtifactCount=r.GetInt32(8),RunSha256=r.GetString(9),FinalizedAtUtc=r.IsDBNull(10)?(DateTime?)null:DateTime.Parse(r.GetString(10)).ToUniversalTime()});}}
return result;}}}
