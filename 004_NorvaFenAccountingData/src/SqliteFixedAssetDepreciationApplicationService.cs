/*
 * Applies a prepared depreciation run by turning each pending run line into a posted accounting
 * document, one line at a time. Apply marks the run Applying and repeatedly asks Next for the
 * first unfinished line. It creates and links a draft when the line has none, then posts through
 * SqliteAccountingPostingService. Each step opens its own connection, so a line already linked to
 * an unposted draft is posted on a later call rather than given a second document.
 */
using System;
using Microsoft.Data.Sqlite;
namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteFixedAssetDepreciationApplicationService
    {
        private readonly IAccountingConnectionFactory _c;private readonly IAccountingDocumentRepository _docs;private readonly SqliteAccountingPostingService _posting;
        public SqliteFixedAssetDepreciationApplicationService(IAccountingConnectionFactory c,IAccountingDocumentRepository docs,SqliteAccountingPostingService posting){_c=c;_docs=docs;_posting=posting;}
        /// <summary>
        /// The loop ends only when Next finds nothing left, which relies on posting moving each
        /// document to Posted. On any exception the run becomes PartiallyApplied if at least one
        /// line was posted, otherwise NeedsReview, and the exception is rethrown.
        /// </summary>
        public int Apply(long runId,long? userId,DateTime utcNow)
        { MarkRun(runId,"Applying",utcNow); int n=0; try{ while(true){ var row=Next(runId); if(row==null) break; if(row.AccountingDocumentId.HasValue){_posting.Post(row.AccountingDocumentId.Value,userId,utcNow);n++;continue;} var draft=new Core.AccountingDocumentDraft{OrganizationId=row.OrganizationId,DocumentType="FixedAssetDepreciation",DocumentDateLocal=row.Date,AccountingDateLocal=row.Date,CurrencyCode=row.Currency,TotalMinor=row.Amount,SourceKind="System",Memo="Monthly FixedAsset depreciation run "+runId};draft.Components.Add(new Core.AccountingDocumentComponentDraft{ComponentCode="DepreciationAmount",AmountMinor=row.Amount,DimensionTypeCode="FixedAsset",DimensionValueStableUid=row.AssetUid}); var doc=_docs.CreateDraft(draft,userId,utcNow);Link(row.Id,doc.Id);_posting.Post(doc.Id,userId,utcNow);n++; } MarkRun(runId,"Applied",utcNow);return n;}catch{MarkRun(runId,n>0?"PartiallyApplied":"NeedsReview",utcNow);throw;}
        }
        /// <summary>
        /// A line is pending when its amount is positive and it has no document or its document is
        /// not Posted. Ordering by line_no keeps the sequence repeatable. The document date is the
        /// last day of the run month, so year 2024 and month 2 give 29 February 2024.
        /// </summary>
        private Row Next(long run){ using(var c=_c.Open())using(var x=c.CreateCommand()){x.CommandText="SELECT l.id,r.organization_id,r.year,r.month,a.currency_code,a.stable_uid,l.depreciation_minor,l.accounting_document_id FROM fixed_asset_depreciation_run_lines l JOIN fixed_asset_depreciation_runs r ON r.id=l.run_id JOIN fixed_assets a ON a.id=l.fixed_asset_id WHERE l.run_id=@r AND l.depreciation_minor>0 AND (l.accounting_document_id IS NULL OR EXISTS(SELECT 1 FROM accounting_documents d WHERE d.id=l.accounting_document_id AND d.status<>'Posted')) ORDER BY l.line_no LIMIT 1;";x.Parameters.AddWithValue("@r",run);using(var d=x.ExecuteReader()){if(!d.Read())return null;return new Row{Id=d.GetInt64(0),OrganizationId=d.GetInt64(1),Date=new DateTime(d.GetInt32(2),d.GetInt32(3),DateTime.DaysInMonth(d.GetInt32(2),d.GetInt32(3))),Currency=d.GetString(4),AssetUid=d.GetString(5),Amount=d.GetInt64(6),AccountingDocumentId=d.IsDBNull(7)?(long?)null:d.GetInt64(7)};}}}
        /// <summary>
        /// The IS NULL guard means only one document can be linked per line. If another call links
        /// it first, no row changes and Apply fails.
        /// </summary>
        private void Link(long line,long doc){using(var c=_c.Open())using(var x=c.CreateCommand()){x.CommandText="UPDATE fixed_asset_depreciation_run_lines SET accounting_document_id=@d WHERE id=@id AND accounting_document_id IS NULL;";x.Parameters.AddWithValue("@d",doc);x.Parameters.AddWithValue("@id",line);if(x.ExecuteNonQuery()!=1)throw new InvalidOperationException("Depreciation line link compare-and-set failed.");}}
        /// <summary>
        /// applying_at_utc keeps its first value across repeated Applying marks. A missing or
        /// Cancelled run updates no row and throws, so Apply never starts on it.
        /// </summary>
        private void MarkRun(long run,string state,DateTime now){using(var c=_c.Open())using(var x=c.CreateCommand()){x.CommandText="UPDATE fixed_asset_depreciation_runs SET state=@s,applying_at_utc=CASE WHEN @s='Applying' THEN COALESCE(applying_at_utc,@now) ELSE applying_at_utc END,applied_at_utc=CASE WHEN @s='Applied' THEN @now ELSE applied_at_utc END WHERE id=@id AND state<>'Cancelled';";x.Parameters.AddWithValue("@s",state);x.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));x.Parameters.AddWithValue("@id",run);if(x.ExecuteNonQuery()!=1)throw new InvalidOperationException("Depreciation run state update failed.");}}
        private sealed class Row{public long Id,OrganizationId,Amount;public long? AccountingDocumentId;public DateTime Date;public string Currency,AssetUid;}
    }
}
