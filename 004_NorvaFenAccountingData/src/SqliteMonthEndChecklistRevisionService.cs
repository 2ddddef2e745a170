/*
 * Edits and approves month-end checklist revisions. AddTask appends a validated task to a revision
 * only while it is in Draft. Approve reads the draft and its tasks in a fixed order, seals that
 * content with a SHA-256 hash and moves the revision to Approved in one immediate transaction,
 * returning the hash. After approval, AddTask no longer accepts tasks for that revision.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteMonthEndChecklistRevisionService
    {
        readonly IAccountingConnectionFactory _c;
        public SqliteMonthEndChecklistRevisionService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");}
        public void AddTask(long revision,MonthEndChecklistTaskDraft d)
        {
            // A null draft, a non-positive revision id or a blank title all throw the same error
            // before any connection is opened.
            if(d==null||revision<=0||string.IsNullOrWhiteSpace(d.Title))throw new InvalidOperationException("Month-end checklist task is invalid.");
            // Severity must match one of the three values exactly after trimming; the comparison
            // is case-sensitive, so 'warning' fails.
            var sev=(d.Severity??"").Trim();if(sev!="Blocker"&&sev!="Warning"&&sev!="Info")throw new InvalidOperationException("Month-end checklist severity is invalid.");
            // The insert checks the revision state in the same statement, so tasks are only
            // added to a revision that is still Draft.
            using(var c=_c.Open())using(var q=c.CreateCommand()){q.CommandText="INSERT INTO month_end_checklist_revision_tasks(revision_id,task_code,title,requirement_kind,severity,sort_order,is_required,instructions)SELECT @r,@c,@t,@k,@s,@o,@req,@i WHERE EXISTS(SELECT 1 FROM month_end_checklist_revisions WHERE id=@r AND state='Draft');";q.Parameters.AddWithValue("@r",revision);q.Parameters.AddWithValue("@c",MonthEndControlPolicy.DemandCode(d.TaskCode));q.Parameters.AddWithValue("@t",d.Title.Trim());q.Parameters.AddWithValue("@k",MonthEndRequirementKinds.Demand(d.RequirementKind));q.Parameters.AddWithValue("@s",sev);q.Parameters.AddWithValue("@o",d.SortOrder);q.Parameters.AddWithValue("@req",d.Required?1:0);q.Parameters.AddWithValue("@i",(d.Instructions??"").Trim());if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("Draft month-end checklist revision not found.");}
        }
        public string Approve(long revision,long? user,DateTime utc)
        {
            using(var c=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){
                var rows=new List<string>();
                // Tasks are ordered by sort_order, then task_code, so the hash does not depend on
                // insertion order. A null effective_to or instructions becomes an empty string,
                // and each row's eleven fields are joined with '|'.
                using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT r.template_id,r.revision_no,r.effective_from,COALESCE(r.effective_to,''),t.task_code,t.title,t.requirement_kind,t.severity,t.sort_order,t.is_required,COALESCE(t.instructions,'') FROM month_end_checklist_revisions r JOIN month_end_checklist_revision_tasks t ON t.revision_id=r.id WHERE r.id=@r AND r.state='Draft' ORDER BY t.sort_order,t.task_code;";q.Parameters.AddWithValue("@r",revision);using(var rd=q.ExecuteReader())while(rd.Read())rows.Add(string.Join("|",new object[]{rd.GetInt64(0),rd.GetInt32(1),rd.GetString(2),rd.GetString(3),rd.GetString(4),rd.GetString(5),rd.GetString(6),rd.GetString(7),rd.GetInt32(8),rd.GetInt32(9),rd.GetString(10)}));}
                // Because of the inner join, a revision that is missing, not Draft, or without
                // tasks yields zero rows.
                if(rows.Count==0)throw new InvalidOperationException("Draft month-end checklist revision with tasks not found.");
                // Rows are joined with newlines before hashing, so any change to a task or to the
                // revision's template, number or effective dates changes the hash.
                var sha=Sha(string.Join("\n",rows));
                // The Draft condition is repeated so the state change applies only while the
                // revision is still Draft; zero updated rows throw before Commit.
                using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="UPDATE month_end_checklist_revisions SET state='Approved',configuration_sha256=@s,approved_at_utc=@n,approved_by_user_id=@b WHERE id=@r AND state='Draft';";q.Parameters.AddWithValue("@s",sha);q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@b",user??(object)DBNull.Value);q.Parameters.AddWithValue("@r",revision);if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("Month-end checklist revision approval race.");}
                tx.Commit();return sha;
            }
        }
        /// <summary>
        /// Lower-case hex of the SHA-256 digest of the UTF-8 bytes, 64 characters long.
        /// </summary>
        static string Sha(string x){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(x))).Replace("-","").ToLowerInvariant();}
    }
}
