/*
 * Records consolidation groups and their member organizations in SQLite, with one insert per call
 * on a connection from the injected factory. Create runs ConsolidationPolicy.Demand on the draft
 * before opening the database. Both methods return the new row id, read by last_insert_rowid in
 * the same command batch, so Create's result can be passed to AddMember as the group.
 */
using System; using Microsoft.Data.Sqlite; using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data {
public sealed class SqliteConsolidationGroupService {
 private readonly IAccountingConnectionFactory _c; public SqliteConsolidationGroupService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");} 
 /// <summary>
 /// The stable_uid is an upper-case hyphenated GUID. Created and updated times share one round-trip
 /// ISO 8601 UTC string, and a null user is written as SQL NULL.
 /// </summary>
 public long Create(ConsolidationGroupDraft x,long?user,DateTime utc){ ConsolidationPolicy.Demand(x); using(var conn=_c.Open()) using(var cmd=conn.CreateCommand()){ cmd.CommandText="INSERT INTO consolidation_groups(stable_uid,code,name,currency_code,state,created_at_utc,created_by_user_id,updated_at_utc)VALUES(@u,@c,@n,@cur,'Active',@now,@by,@now);SELECT last_insert_rowid();"; cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant()); cmd.Parameters.AddWithValue("@c",x.Code.Trim()); cmd.Parameters.AddWithValue("@n",x.Name.Trim()); cmd.Parameters.AddWithValue("@cur",IntercompanyPolicy.Currency(x.CurrencyCode)); cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o")); cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value); return Convert.ToInt64(cmd.ExecuteScalar()); } }
 /// <summary>
 /// effective_from keeps only the calendar part of from, as yyyy-MM-dd, so any time of day is
 /// dropped.
 /// </summary>
 public long AddMember(long group,long org,DateTime from,long?user,DateTime utc){ using(var conn=_c.Open()) using(var cmd=conn.CreateCommand()){ cmd.CommandText="INSERT INTO consolidation_group_members(group_id,organization_id,effective_from,state,created_at_utc,created_by_user_id)VALUES(@g,@o,@f,'Active',@n,@by);SELECT last_insert_rowid();"; cmd.Parameters.AddWithValue("@g",group); cmd.Parameters.AddWithValue("@o",org); cmd.Parameters.AddWithValue("@f",from.Date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o")); cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value); return Convert.ToInt64(cmd.ExecuteScalar()); } }
}}
