/*
 * Records a two-step monthly review of a budget scenario. Prepare runs the health check for the
 * month, refuses when it reports the scenario cannot be reviewed, and stores a Prepared run with
 * the warning count. Review later moves that run to Reviewed.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteBudgetReviewService
    {
        private readonly IAccountingConnectionFactory _c;private readonly SqliteBudgetHealthService _health;
        public SqliteBudgetReviewService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");_health=new SqliteBudgetHealthService(c);}
        /// <summary>
        /// The health check runs before the transaction opens. The insert and last_insert_rowid
        /// share one command, so the returned id is the new run's row.
        /// </summary>
        public long Prepare(long scenario,int month,long? user,DateTime utc){var h=_health.Check(scenario,month);if(!h.CanReview)throw new InvalidOperationException("Budget review has integrity errors.");using(var cn=_c.Open())using(var t=SqliteAccountingConnectionFactory.BeginImmediate(cn))using(var c=cn.CreateCommand()){c.Transaction=t;c.CommandText="INSERT INTO budget_month_review_runs(stable_uid,scenario_id,month,state,warning_count,prepared_at_utc,prepared_by_user_id)VALUES(@u,@s,@m,'Prepared',@w,@now,@by);SELECT last_insert_rowid();";c.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());c.Parameters.AddWithValue("@s",scenario);c.Parameters.AddWithValue("@m",month);c.Parameters.AddWithValue("@w",h.WarningCount);c.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));c.Parameters.AddWithValue("@by",(object)user??DBNull.Value);var id=Convert.ToInt64(c.ExecuteScalar());t.Commit();return id;}}
        /// <summary>
        /// The state guard makes this a one-way step: an unknown id or a run already Reviewed
        /// updates zero rows and throws, and the transaction is rolled back on dispose.
        /// </summary>
        public void Review(long run,long? user,DateTime utc){using(var cn=_c.Open())using(var t=SqliteAccountingConnectionFactory.BeginImmediate(cn))using(var c=cn.CreateCommand()){c.Transaction=t;c.CommandText="UPDATE budget_month_review_runs SET state='Reviewed',reviewed_at_utc=@now,reviewed_by_user_id=@by WHERE id=@id AND state='Prepared';";c.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));c.Parameters.AddWithValue("@by",(object)user??DBNull.Value);c.Parameters.AddWithValue("@id",run);if(c.ExecuteNonQuery()!=1)throw new InvalidOperationException("Prepared budget review run not found.");t.Commit();}}
    }
}
