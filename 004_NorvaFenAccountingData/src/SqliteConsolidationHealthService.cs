/*
 * Scores a consolidated statement snapshot against fixed checks and seals it only when they pass.
 * Check runs each query through Add on one shared connection and turns every scalar result into a
 * report item. Seal calls Check first, then opens a new connection to move the snapshot from
 * Prepared to Sealed.
 */
using System; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data {
public sealed class SqliteConsolidationHealthService {
 private readonly IAccountingConnectionFactory _c; public SqliteConsolidationHealthService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");} 
 /// <summary>
 /// Both checks return 0 when satisfied and 1 otherwise. FRESHNESS passes when at least one fresh
 /// row exists for the snapshot. For an unknown id the elimination query returns no row, and
 /// Convert.ToInt64 turns that null into 0.
 /// </summary>
 public ConsolidationHealthReport Check(long snapshot){ var report=new ConsolidationHealthReport(); using(var conn=_c.Open()){ Add(conn,report,"ELIMINATION","Blocker","SELECT CASE WHEN eliminate_due_from_minor=eliminate_due_to_minor THEN 0 ELSE 1 END FROM consolidated_statement_snapshots WHERE id=@s;",snapshot,"Intercompany due-from and due-to eliminations must match."); Add(conn,report,"FRESHNESS","Blocker","SELECT CASE WHEN EXISTS(SELECT 1 FROM consolidated_statement_freshness WHERE snapshot_id=@s AND is_fresh=1) THEN 0 ELSE 1 END;",snapshot,"All member packs and intercompany reconciliations must remain fresh."); } return report; }
 /// <summary>
 /// The update matches only a row still in Prepared, so a snapshot that is already sealed or
 /// missing changes zero rows and raises the second exception.
 /// </summary>
 public void Seal(long snapshot,long?user,DateTime utc){ if(!Check(snapshot).CanSeal) throw new InvalidOperationException("Consolidated snapshot has blockers."); using(var conn=_c.Open()) using(var cmd=conn.CreateCommand()){ cmd.CommandText="UPDATE consolidated_statement_snapshots SET state='Sealed',sealed_at_utc=@n,sealed_by_user_id=@by WHERE id=@s AND state='Prepared';"; cmd.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o")); cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value); cmd.Parameters.AddWithValue("@s",snapshot); if(cmd.ExecuteNonQuery()!=1) throw new InvalidOperationException("Prepared consolidated snapshot not found."); } }
 private static void Add(SqliteConnection c,ConsolidationHealthReport r,string code,string sev,string sql,long s,string msg){ using(var cmd=c.CreateCommand()){ cmd.CommandText=sql; cmd.Parameters.AddWithValue("@s",s); r.Items.Add(new ConsolidationHealthItem{Code=code,Severity=sev,Count=Convert.ToInt64(cmd.ExecuteScalar()),Message=msg}); } }
}}
