/*
 * Turns the open items of a monthly financing interest run into posted accrual documents plus
 * evidence rows, then recomputes the run's state. Apply reads each item with its run month and
 * instrument details, creates a draft through the document repository, posts it through the
 * posting service, records evidence and updates the item. Item updates and evidence inserts each
 * open their own connection with no shared transaction, so each step that succeeds stays written
 * even when a later step fails.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
namespace NorvaFen.Accounting.Data
{
public sealed class SqliteFinancingInterestApplicationService
{
    // Applies the pending items of an interest run. An item's existing draft document is
    // reused; each document is posted and its evidence recorded in the same resumable pass.
    private readonly IAccountingConnectionFactory _c;
    private readonly IAccountingDocumentRepository _docs;
    private readonly SqliteAccountingPostingService _posting;
    public SqliteFinancingInterestApplicationService(IAccountingConnectionFactory c,IAccountingDocumentRepository d,SqliteAccountingPostingService p){_c=c;_docs=d;_posting=p;}
    /// <summary>
    /// Only Pending and NeedsReview items are read, in id order, so running Apply again retries
    /// failed items and leaves Applied and Skipped ones alone. A zero-amount item is marked Skipped
    /// and gets no document.
    /// </summary>
    public void Apply(long runId,long? user,DateTime utc)
    { using(var c=_c.Open()){ using(var z=c.CreateCommand()){z.CommandText="SELECT x.id,x.instrument_id,x.amount_minor,x.accounting_document_id,r.year,r.month,f.organization_id,f.stable_uid,f.kind,f.currency_code,r.source_max_principal_evidence_id,r.source_max_terms_revision_id FROM financing_interest_run_items x JOIN financing_interest_runs r ON r.id=x.run_id JOIN financing_instruments f ON f.id=x.instrument_id WHERE x.run_id=@r AND x.state IN('Pending','NeedsReview') ORDER BY x.id;";z.Parameters.AddWithValue("@r",runId);using var q=z.ExecuteReader();while(q.Read()){long item=q.GetInt64(0),instId=q.GetInt64(1),amount=q.GetInt64(2);long? doc=q.IsDBNull(3)?null:q.GetInt64(3);int y=q.GetInt32(4),m=q.GetInt32(5);long org=q.GetInt64(6);string inst=q.GetString(7),kind=q.GetString(8),cur=q.GetString(9);long mp=q.GetInt64(10),mt=q.GetInt64(11); try{ if(amount==0){Set(item,doc,"Skipped",null);continue;}
      // Borrowing instruments get BorrowingInterestAccrual documents, every other kind
      // LoanInterestAccrual. Both dates are the run month's last day: year 2024, month 2 gives
      // 2024-02-29. The document id is stored on the item before posting, so a rerun after a later
      // failure reuses this draft.
      if(doc==null){string dt=kind=="Borrowing"?"BorrowingInterestAccrual":"LoanInterestAccrual";var day=new DateTime(y,m,DateTime.DaysInMonth(y,m));var draft=new AccountingDocumentDraft{OrganizationId=org,DocumentType=dt,DocumentDateLocal=day,AccountingDateLocal=day,CurrencyCode=cur,TotalMinor=amount,SourceKind="System",Memo="Monthly financing interest accrual"};draft.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="FinancingInstrument",AmountMinor=amount,DimensionTypeCode="FinancingInstrument",DimensionValueStableUid=inst});doc=_docs.CreateDraft(draft,user,utc).Id;Set(item,doc,null,null);}
      // Posting is skipped once the document is no longer Draft, letting a rerun continue from a
      // document posted before an earlier failure. Any exception marks the item NeedsReview with
      // its message and the loop goes on to the next item.
      if(_docs.Get(doc.Value).Status=="Draft")_posting.Post(doc.Value,user,utc);Evidence(instId,doc.Value,y,m,amount,cur,mp,mt,user,utc);Set(item,doc,"Applied",null);} catch(Exception e){Set(item,doc,"NeedsReview",e.Message);}
 }}}
 // The run's state is recomputed from all of its items once the loop has finished.
 Finalize(runId,utc); }
    /// <summary>
    /// COALESCE keeps an item's first document id and, when state is null, its current state;
    /// error_text is always overwritten, so a later success clears an earlier message.
    /// </summary>
    private void Set(long item,long? doc,string? state,string? err){using(var c=_c.Open()){using var z=c.CreateCommand();z.CommandText="UPDATE financing_interest_run_items SET accounting_document_id=COALESCE(accounting_document_id,@d),state=COALESCE(@s,state),error_text=@e WHERE id=@i;";z.Parameters.AddWithValue("@d",(object?)doc??DBNull.Value);z.Parameters.AddWithValue("@s",(object?)state??DBNull.Value);z.Parameters.AddWithValue("@e",(object?)err??DBNull.Value);z.Parameters.AddWithValue("@i",item);z.ExecuteNonQuery();}}
    /// <summary>
    /// The SELECT produces a row only when the document is Posted and matches the instrument's
    /// organization and currency; otherwise nothing is inserted and no error is raised. INSERT OR
    /// IGNORE drops a row that breaks a table constraint instead of failing. The run's
    /// principal-evidence and terms-revision ids are copied onto the row.
    /// </summary>
    private void Evidence(long inst,long doc,int y,int m,long amount,string cur,long mp,long mt,long? user,DateTime utc)
    {using(var c=_c.Open()){using var z=c.CreateCommand();z.CommandText="INSERT OR IGNORE INTO financing_interest_evidence(stable_uid,organization_id,instrument_id,accounting_document_id,year,month,amount_minor,currency_code,source_max_principal_evidence_id,source_max_terms_revision_id,created_at_utc,created_by_user_id) SELECT @u,f.organization_id,f.id,@d,@y,@m,@a,@cur,@mp,@mt,@n,@by FROM financing_instruments f JOIN accounting_documents d ON d.id=@d WHERE f.id=@i AND d.status='Posted' AND d.organization_id=f.organization_id AND d.currency_code=f.currency_code;";z.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());z.Parameters.AddWithValue("@i",inst);z.Parameters.AddWithValue("@d",doc);z.Parameters.AddWithValue("@y",y);z.Parameters.AddWithValue("@m",m);z.Parameters.AddWithValue("@a",amount);z.Parameters.AddWithValue("@cur",cur);z.Parameters.AddWithValue("@mp",mp);z.Parameters.AddWithValue("@mt",mt);z.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));z.Parameters.AddWithValue("@by",(object?)user??DBNull.Value);z.ExecuteNonQuery();}}
    /// <summary>
    /// Any NeedsReview item makes the run NeedsReview; otherwise any Pending item makes it
    /// PartiallyApplied; otherwise it is Applied. applied_at_utc is set only when no item is
    /// Pending or NeedsReview, and keeps its earlier value otherwise.
    /// </summary>
    private void Finalize(long run,DateTime utc){using(var c=_c.Open()){using var z=c.CreateCommand();z.CommandText="UPDATE financing_interest_runs SET state=CASE WHEN EXISTS(SELECT 1 FROM financing_interest_run_items WHERE run_id=@r AND state='NeedsReview') THEN 'NeedsReview' WHEN EXISTS(SELECT 1 FROM financing_interest_run_items WHERE run_id=@r AND state='Pending') THEN 'PartiallyApplied' ELSE 'Applied' END,applied_at_utc=CASE WHEN NOT EXISTS(SELECT 1 FROM financing_interest_run_items WHERE run_id=@r AND state IN('Pending','NeedsReview')) THEN @n ELSE applied_at_utc END WHERE id=@r;";z.Parameters.AddWithValue("@r",run);z.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));z.ExecuteNonQuery();}}
} }
