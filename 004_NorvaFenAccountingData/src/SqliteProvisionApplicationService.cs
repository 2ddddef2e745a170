/*
 * Applies one provision run. It reads the run with its policy, creates an accounting document for
 * the delta when none is linked, and then either posts that document or finds its existing
 * journal. Evidence and a provision movement are then written in one immediate transaction. SetRun
 * records progress on the run row: Applying before the work, Applied at the end, and NeedsReview
 * with the error text on any failure, which is then rethrown. The document id is saved as soon as
 * it exists and is never replaced, so a repeated call reuses that document.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteProvisionApplicationService
    {
        private readonly IAccountingConnectionFactory _c; private readonly IAccountingDocumentRepository _docs; private readonly SqliteAccountingPostingService _posting;
        public SqliteProvisionApplicationService(IAccountingConnectionFactory c, IAccountingDocumentRepository d, SqliteAccountingPostingService p) { _c=c??throw new ArgumentNullException(nameof(c)); _docs=d??throw new ArgumentNullException(nameof(d)); _posting=p??throw new ArgumentNullException(nameof(p)); }

        public void Apply(long runId, long? user, DateTime utc)
        {
            long org, policyId, delta; long? doc; string kind, ccy, ym, state;
            using (var cn=_c.Open()) using (var q=cn.CreateCommand())
            { q.CommandText="SELECT r.organization_id,pr.policy_id,r.delta_minor,r.accounting_document_id,p.provision_kind,p.currency_code,r.period_ym,r.state FROM provision_runs r JOIN provision_policy_revisions pr ON pr.id=r.policy_revision_id JOIN provision_policies p ON p.id=pr.policy_id WHERE r.id=@r;"; q.Parameters.AddWithValue("@r",runId); using (var z=q.ExecuteReader()){ if(!z.Read()) throw new InvalidOperationException("Provision run not found."); org=z.GetInt64(0);policyId=z.GetInt64(1);delta=z.GetInt64(2);doc=z.IsDBNull(3)?(long?)null:z.GetInt64(3); kind=z.GetString(4);ccy=z.GetString(5);ym=z.GetString(6);state=z.GetString(7);} }
            // A run already marked Applied returns untouched. A zero delta is marked Applied with
            // no document or journal. Any other state, including NeedsReview, is processed again.
            if(state=="Applied") return;
            if(delta==0){ SetRun(runId,null,"Applied",null,utc); return;}
            try
            {
                SetRun(runId,doc,"Applying",null,utc);
                // period_ym is read by position: the year from characters 0 to 3 and the month
                // from 5 to 6. The document is dated on the last day of that month. The kind
                // depends on the policy kind and the sign of delta: ExpenseProvision maps to the
                // expense kinds and any other kind maps to the receivable allowance kinds. The
                // total is the absolute delta, and the new id is saved to the run at once.
                if(!doc.HasValue){ var from=new DateTime(int.Parse(ym.Substring(0,4)),int.Parse(ym.Substring(5,2)),1); var to=from.AddMonths(1).AddDays(-1); var documentKind=kind=="ExpenseProvision"?(delta>0?"ExpenseProvisionIncrease":"ExpenseProvisionRelease"):(delta>0?"ReceivableAllowanceIncrease":"ReceivableAllowanceRelease"); var draft=new AccountingDocumentDraft{OrganizationId=org,DocumentType=documentKind,DocumentDateLocal=to,AccountingDateLocal=to,CurrencyCode=ccy,TotalMinor=Math.Abs(delta),SourceKind="System",Memo="Provision monthly remeasurement"}; doc=_docs.CreateDraft(draft,user,utc).Id; SetRun(runId,doc,"Applying",null,utc);} 
                // A document no longer in Draft is treated as already posted, and its earliest
                // Posted or Reversed journal is used. Finding none throws and moves the run to
                // NeedsReview.
                long journalId; if(_docs.Get(doc.Value).Status=="Draft") journalId=_posting.Post(doc.Value,user,utc).JournalEntryId; else { using(var cn=_c.Open()) using(var q=cn.CreateCommand()){ q.CommandText="SELECT id FROM journal_entries WHERE accounting_document_id=@d AND state IN('Posted','Reversed') ORDER BY id LIMIT 1;"; q.Parameters.AddWithValue("@d",doc.Value); var found=q.ExecuteScalar(); if(found==null||found is DBNull) throw new InvalidOperationException("No posted or reversed journal exists for the provision document."); journalId=Convert.ToInt64(found); } }
                using(var cn=_c.Open()) using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(cn))
                {
                    // INSERT OR IGNORE skips a row that conflicts with a uniqueness constraint
                    // instead of failing. stable_uid is a fresh GUID on every call, so any such
                    // conflict comes from the other columns.
                    using(var q=cn.CreateCommand()){ q.Transaction=tx; q.CommandText="INSERT OR IGNORE INTO provision_posting_evidence(stable_uid,run_id,policy_id,accounting_document_id,journal_entry_id,delta_minor,currency_code,created_at_utc,created_by_user_id)VALUES(@u,@r,@p,@d,@j,@x,@c,@n,@by);"; q.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@r",runId);q.Parameters.AddWithValue("@p",policyId);q.Parameters.AddWithValue("@d",doc.Value);q.Parameters.AddWithValue("@j",journalId);q.Parameters.AddWithValue("@x",delta);q.Parameters.AddWithValue("@c",ccy);q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@by",(object)user??DBNull.Value);q.ExecuteNonQuery();}
                    // The movement date is the document's accounting date, read inside the insert.
                    // The hash input joins policy, document, journal and delta with bars, so
                    // policy 7, document 42, journal 99 and delta -1500 give "7|42|99|-1500".
                    using(var q=cn.CreateCommand()){ q.Transaction=tx; q.CommandText="INSERT OR IGNORE INTO provision_movements(stable_uid,organization_id,policy_id,movement_date_local,movement_kind,delta_minor,currency_code,accounting_document_id,journal_entry_id,movement_sha256,created_at_utc,created_by_user_id)VALUES(@u,@o,@p,(SELECT accounting_date_local FROM accounting_documents WHERE id=@d),@k,@x,@c,@d,@j,@s,@n,@by);"; q.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());q.Parameters.AddWithValue("@o",org);q.Parameters.AddWithValue("@p",policyId);q.Parameters.AddWithValue("@d",doc.Value);q.Parameters.AddWithValue("@j",journalId);q.Parameters.AddWithValue("@k",delta>0?"Recognition":"Release");q.Parameters.AddWithValue("@x",delta);q.Parameters.AddWithValue("@c",ccy);q.Parameters.AddWithValue("@s",Sha(policyId+"|"+doc+"|"+journalId+"|"+delta));q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@by",(object)user??DBNull.Value);q.ExecuteNonQuery();}
                    tx.Commit();
                }
                SetRun(runId,doc,"Applied",null,utc);
            }
            catch(Exception ex){ SetRun(runId,doc,"NeedsReview",ex.Message,utc); throw; }
        }
        /// <summary>
        /// Each call uses its own connection outside any transaction, so the state persists even if
        /// later steps fail. COALESCE keeps the first document id ever stored, and applied_at_utc
        /// changes only when the state becomes Applied.
        /// </summary>
        private void SetRun(long id,long? doc,string state,string error,DateTime utc){ using(var cn=_c.Open()) using(var q=cn.CreateCommand()) { q.CommandText="UPDATE provision_runs SET accounting_document_id=COALESCE(accounting_document_id,@d),state=@s,error_text=@e,applied_at_utc=CASE WHEN @s='Applied' THEN @n ELSE applied_at_utc END WHERE id=@id;"; q.Parameters.AddWithValue("@d",doc.HasValue?(object)doc.Value:DBNull.Value);q.Parameters.AddWithValue("@s",state);q.Parameters.AddWithValue("@e",(object)error??DBNull.Value);q.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@id",id);q.ExecuteNonQuery(); } }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
        /// </summary>
        private static string Sha(string s){ using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant(); }
    }
}
