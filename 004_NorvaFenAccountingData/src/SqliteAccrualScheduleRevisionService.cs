/*
 * Moves an accrual schedule to Cancelled or Completed after checking its installments against
 * unreversed recognition evidence. Each method first validates the reason. Then, inside one
 * transaction, it runs its guard queries, appends a revision event and updates the schedule row,
 * so a failed guard leaves neither the event nor the state change.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteAccrualScheduleRevisionService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteAccrualScheduleRevisionService(IAccountingConnectionFactory c) { _c = c ?? throw new ArgumentNullException(nameof(c)); }
        public void CancelFuture(long scheduleId,int fromYear,int fromMonth,string reason,long? user,DateTime utc)
        {
            // The reason must have at least five characters after trimming, and it is stored
            // trimmed.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 5) throw new InvalidOperationException("Cancellation requires a meaningful reason.");
            using(var cn=_c.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn))
            {
                // Blocks cancellation while any installment before the effective month is still
                // short of its planned amount. For example, an earlier installment planned at 100
                // with 60 of unreversed evidence counts and makes this throw.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COUNT(*) FROM accrual_schedule_installments i WHERE i.schedule_id=@s AND (i.year<@y OR(i.year=@y AND i.month<@m)) AND i.planned_minor>COALESCE((SELECT SUM(e.amount_minor) FROM accrual_recognition_evidence e WHERE e.installment_id=i.id AND NOT EXISTS(SELECT 1 FROM accrual_recognition_reversal_events rv WHERE rv.recognition_evidence_id=e.id)),0);";cmd.Parameters.AddWithValue("@s",scheduleId);cmd.Parameters.AddWithValue("@y",fromYear);cmd.Parameters.AddWithValue("@m",fromMonth);if(Convert.ToInt64(cmd.ExecuteScalar())!=0)throw new InvalidOperationException("Past due installments must be recognized before future cancellation.");}
                // Counts unreversed evidence on installments from the effective month onward.
                // Reversed evidence does not block, so a future period that was recognized and
                // then reversed can still be cancelled.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COUNT(*) FROM accrual_schedule_installments i JOIN accrual_recognition_evidence e ON e.installment_id=i.id WHERE i.schedule_id=@s AND (i.year>@y OR(i.year=@y AND i.month>=@m)) AND NOT EXISTS(SELECT 1 FROM accrual_recognition_reversal_events rv WHERE rv.recognition_evidence_id=e.id);";cmd.Parameters.AddWithValue("@s",scheduleId);cmd.Parameters.AddWithValue("@y",fromYear);cmd.Parameters.AddWithValue("@m",fromMonth);if(Convert.ToInt64(cmd.ExecuteScalar())!=0)throw new InvalidOperationException("Future cancellation cannot erase effective recognition evidence.");}
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO accrual_schedule_revision_events(schedule_id,event_kind,effective_year,effective_month,reason,created_at_utc,created_by_user_id)VALUES(@s,'CancelFuture',@y,@m,@r,@now,@by);";cmd.Parameters.AddWithValue("@s",scheduleId);cmd.Parameters.AddWithValue("@y",fromYear);cmd.Parameters.AddWithValue("@m",fromMonth);cmd.Parameters.AddWithValue("@r",reason.Trim());cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);cmd.ExecuteNonQuery();}
                // The state filter means only an Active schedule moves to Cancelled.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE accrual_schedules SET state='Cancelled',cancelled_at_utc=@now WHERE id=@s AND state='Active';";cmd.Parameters.AddWithValue("@s",scheduleId);cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.ExecuteNonQuery();}
                tx.Commit();
            }
        }
        /// <summary>
        /// Marks a schedule Completed once every installment, whatever its month, is covered by
        /// unreversed evidence.
        /// </summary>
        public void CompleteIfRecognized(long scheduleId,string reason,long? user,DateTime utc)
        {
            if(string.IsNullOrWhiteSpace(reason)||reason.Trim().Length<5) throw new InvalidOperationException("Completion requires a meaningful reason.");
            using(var cn=_c.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn))
            {
                // An installment whose evidence equals or exceeds its planned amount passes. Any
                // installment still short makes the count nonzero and throws.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COUNT(*) FROM accrual_schedule_installments i WHERE i.schedule_id=@s AND i.planned_minor>COALESCE((SELECT SUM(e.amount_minor) FROM accrual_recognition_evidence e WHERE e.installment_id=i.id AND NOT EXISTS(SELECT 1 FROM accrual_recognition_reversal_events rv WHERE rv.recognition_evidence_id=e.id)),0);";cmd.Parameters.AddWithValue("@s",scheduleId);if(Convert.ToInt64(cmd.ExecuteScalar())!=0)throw new InvalidOperationException("Schedule cannot complete before every installment is recognized.");}
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO accrual_schedule_revision_events(schedule_id,event_kind,reason,created_at_utc,created_by_user_id)VALUES(@s,'Complete',@r,@now,@by);";cmd.Parameters.AddWithValue("@s",scheduleId);cmd.Parameters.AddWithValue("@r",reason.Trim());cmd.Parameters.AddWithValue("@now",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);cmd.ExecuteNonQuery();}
                // Exactly one row must change. When the schedule is missing or not Active, the
                // exception fires before Commit, so the Complete event inserted above is rolled
                // back when the transaction is disposed.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE accrual_schedules SET state='Completed' WHERE id=@s AND state='Active';";cmd.Parameters.AddWithValue("@s",scheduleId);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Active accrual schedule not found.");}
                tx.Commit();
            }
        }
    }
}
