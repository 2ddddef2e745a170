/*
 * Adds a cash-flow category row for an organization and returns its new id. The activity type must
 * pass CashFlowPolicy.IsActivity before anything is opened.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data;

public sealed class SqliteCashFlowPolicyService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteCashFlowPolicyService(IAccountingConnectionFactory c)
 {
 _c=c??throw new ArgumentNullException(nameof(c));
 }
 public long CreateCategory(long org,string uid,string code,string name,string activity,int order,DateTime utc,long? user)
 {
 if(!CashFlowPolicy.IsActivity(activity))throw new InvalidOperationException("Unsupported cash-flow activity.");
 using SqliteConnection cn=_c.Open();using SqliteCommand q=cn.CreateCommand();
 q.CommandText="INSERT INTO cash_flow_categories(stable_uid,organization_id,code,name,activity_type,sort_order,created_at_utc,created_by_user_id)VALUES(@u,@o,@c,@n,@a,@s,@now,@by);SELECT last_insert_rowid();";
 // A null user is bound as DBNull.
 q.Parameters.AddWithValue("@u",uid);q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@c",code);q.Parameters.AddWithValue("@n",name);q.Parameters.AddWithValue("@a",activity);q.Parameters.AddWithValue("@s",order);q.Parameters.AddWithValue("@now",utc.ToString("o"));q.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);return Convert.ToInt64(q.ExecuteScalar());
 }
}
