/*
 * Reverses a posted journal entry exactly inside one SQLite transaction. It loads and checks the
 * original, requires the original's accounting period to be Open, writes a mirrored entry with
 * debits and credits swapped and dimensions copied, and writes opposite inventory and fixed-asset
 * movements for the same document. The reversal entry is created as Draft and is posted only after
 * its lines, dimensions and movements exist; after that, the original entry and its document move
 * from Posted to Reversed. Linked financing, payroll, intercompany, provision, indirect-tax,
 * stocktake and bank records are then captured or flagged, and an audit row is written last. Every
 * step shares one connection and transaction, so an exception before Commit leaves nothing
 * written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Holds only the connection factory. Each Reverse call opens its own connection and
    /// transaction, and every other member is a static helper that receives that connection and
    /// transaction as arguments.
    /// </summary>
    public sealed class SqliteInventoryAwareReversalService
    { private readonly IAccountingConnectionFactory _connections;
 /// <summary>
 /// A null factory is rejected here, so Reverse never has to check it.
 /// </summary>
 public SqliteInventoryAwareReversalService(IAccountingConnectionFactory connections)
 { _connections = connections ?? throw new ArgumentNullException("connections"); }
 /// <summary>
 /// Returns the ids of the original and new journal entries, plus the number of inventory,
 /// fixed-asset, financing and payroll reversal rows written. Throws ArgumentOutOfRangeException
 /// for an id of zero or less. Throws InvalidOperationException when a state, period or row-count
 /// check fails; the transaction is then disposed without Commit and rolls back.
 /// </summary>
 public AccountingExactReversalResult Reverse(long postedJournalEntryId,string reason,long? userId,DateTime utcNow)
 { if (postedJournalEntryId<=0) throw new ArgumentOutOfRangeException("postedJournalEntryId");
   // The reason is checked and normalized before any connection is opened. The normalized text is
   // what the financing capture and the audit row receive.
   string normalized=InventoryReversalPolicy.DemandReason(reason);
   using (SqliteConnection c=_connections.Open())
   using (SqliteTransaction tx=SqliteAccountingConnectionFactory.BeginImmediate(c))
   { Original o=LoadOriginal(c,tx,postedJournalEntryId);
     // The period comes from the original entry's date, because the reversal header reuses that
     // date rather than utcNow.
     DemandOpenPeriod(c,tx,o.OrganizationId,o.EntryDateLocal);
     // The header is inserted as Draft so that lines and dimensions can be attached before
     // PostReversalJournal moves it to Posted.
     long rev=InsertReversalJournalHeader(c,tx,o,postedJournalEntryId,utcNow);
     // Lines must exist before dimensions are copied, because dimensions are matched to the new
     // lines by line number.
     CopyJournalLines(c,tx,postedJournalEntryId,rev);
     CopyJournalDimensions(c,tx,postedJournalEntryId,rev);
     // Inventory and fixed-asset movements are both selected by the original's document id, not by
     // its journal entry id.
     int invCount=InsertInventoryReversals(c,tx,o,utcNow);
     int fixedCount=InsertFixedAssetReversals(c,tx,o,utcNow);
     PostReversalJournal(c,tx,rev,utcNow);
     // Cash ledger evidence is written for the reversal entry only after that entry has been
     // posted.
     new SqliteCashLedgerEvidenceWriter().InsertForPostedEntry(c,tx,rev,utcNow);
     // The original entry and its document are marked Reversed only after the reversal is posted.
     // Each update demands exactly one row still in Posted, so anything else throws here.
     MarkOriginalJournalReversed(c,tx,postedJournalEntryId,utcNow);
     MarkDocumentReversed(c,tx,o.AccountingDocumentId,userId,utcNow);
     // The awareness captures run after the document is Reversed and receive the new reversal
     // entry id. Only the financing and payroll counts go into the result.
     int financingCount=SqliteFinancingReversalAwarenessService.CaptureWithin(c,tx,o.AccountingDocumentId,rev,normalized,userId,utcNow);
     int payrollCount=SqlitePayrollReversalAwarenessService.CaptureWithin(c,tx,o.AccountingDocumentId,rev,userId,utcNow);
     SqliteIntercompanyReversalAwarenessService.CaptureWithin(c,tx,o.AccountingDocumentId,rev,userId,utcNow);
     SqliteProvisionReversalAwarenessService.CaptureWithin(c,tx,o.AccountingDocumentId,rev,userId,utcNow);
     SqliteIndirectTaxReversalAwarenessService.CaptureWithin(c,tx,o.AccountingDocumentId,rev,userId,utcNow);
     // Stocktake and bank records tied to the same document are reopened for review.
     MarkStocktakeAdjustmentNeedsReview(c,tx,o.AccountingDocumentId,utcNow);
     MarkBankApplicationReversed(c,tx,o.AccountingDocumentId,userId,utcNow);
     // Written after every insert, so the counts it records are the ones actually written.
     InsertAudit(c,tx,o.OrganizationId,userId,o.AccountingDocumentId,postedJournalEntryId,rev,invCount,fixedCount,normalized,utcNow);
     // Nothing becomes durable until this Commit.
     tx.Commit();
     return new AccountingExactReversalResult{AccountingDocumentId=o.AccountingDocumentId,OriginalJournalEntryId=postedJournalEntryId,ReversalJournalEntryId=rev,InventoryReversalMovementCount=invCount,FixedAssetReversalMovementCount=fixedCount,FinancingReversalEvidenceCount=financingCount,PayrollReversalEvidenceCount=payrollCount}; } }
 /// <summary>
 /// Runs three statements against the same document. Posted bank statement lines become NeedsReview
 /// with an explanatory last_error, posted application batches become Reversed, and a Reversed
 /// event is appended per batch. No row counts are checked, so a document with no bank links passes
 /// through unchanged.
 /// </summary>
 private static void MarkBankApplicationReversed(SqliteConnection connection,SqliteTransaction tx,long accountingDocumentId,long? userId,DateTime utcNow)
 { using (SqliteCommand line=connection.CreateCommand())
   { line.Transaction=tx; line.CommandText="UPDATE bank_statement_lines SET state='NeedsReview',last_error='Linked accounting document was exactly reversed; bank classification must be reviewed again.',updated_at_utc=@now WHERE accounting_document_id=@document AND state='Posted';"; line.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o")); line.Parameters.AddWithValue("@document",accountingDocumentId); line.ExecuteNonQuery(); }
   // Must run before the event insert below, which finds its batches by state 'Reversed'.
   using (SqliteCommand batch=connection.CreateCommand())
   { batch.Transaction=tx; batch.CommandText="UPDATE bank_application_batches SET state='Reversed',last_error=NULL,updated_at_utc=@now WHERE accounting_document_id=@document AND state='Posted';"; batch.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o")); batch.Parameters.AddWithValue("@document",accountingDocumentId); batch.ExecuteNonQuery(); }
   // event_no continues each batch's own sequence: a batch whose highest event_no is 3 gets 4, and
   // a batch with no events gets 1. The NOT EXISTS filter means a batch that already has a
   // Reversed event gets no second one. A null userId is stored as DBNull.
   using (SqliteCommand audit=connection.CreateCommand())
   { audit.Transaction=tx; audit.CommandText="INSERT INTO bank_application_events(bank_application_batch_id,event_no,event_kind,accounting_document_id,message,created_at_utc,created_by_user_id) SELECT b.id,COALESCE((SELECT MAX(e.event_no) FROM bank_application_events e WHERE e.bank_application_batch_id=b.id),0)+1,'Reversed',@document,'Exact reversal reopened bank reconciliation.',@now,@user FROM bank_application_batches b WHERE b.accounting_document_id=@document AND b.state='Reversed' AND NOT EXISTS(SELECT 1 FROM bank_application_events e WHERE e.bank_application_batch_id=b.id AND e.event_kind='Reversed');"; audit.Parameters.AddWithValue("@document",accountingDocumentId); audit.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o")); audit.Parameters.AddWithValue("@user",userId.HasValue?(object)userId.Value:System.DBNull.Value); audit.ExecuteNonQuery(); } }
    /// <summary>
    /// Sets every count-adjustment batch whose shortage or surplus document is this document to
    /// NeedsReview, whatever its current status. Finding no matching batch is not an error.
    /// </summary>
    private static void MarkStocktakeAdjustmentNeedsReview(SqliteConnection connection, SqliteTransaction tx, long accountingDocumentId, DateTime utcNow)
    { using (SqliteCommand command=connection.CreateCommand())
      { command.Transaction=tx; command.CommandText=@"UPDATE inventory_count_adjustment_batches
SET status='NeedsReview',
    last_error='A posted stocktake adjustment document was exactly reversed; physical variance is unresolved again.',
    updated_at_utc=@now
WHERE shortage_document_id=@document
   OR surplus_document_id=@document;";
        command.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));
        command.Parameters.AddWithValue("@document",accountingDocumentId); command.ExecuteNonQuery(); } }
    private static Original LoadOriginal(SqliteConnection connection,SqliteTransaction tx,long entryId)
    { using (SqliteCommand command=connection.CreateCommand())
      { command.Transaction=tx;
        // The reverses_entry_id IS NULL filter makes a reversal entry unloadable, so asking to
        // reverse a reversal reports "not found".
        command.CommandText=@"SELECT
e.accounting_document_id,e.organization_id,e.entry_date_local,e.state,d.status
FROM journal_entries e
JOIN accounting_documents d ON d.id=e.accounting_document_id
WHERE e.id=@id
  AND e.reverses_entry_id IS NULL
LIMIT 1;";
        command.Parameters.AddWithValue("@id",entryId);
        using (SqliteDataReader r=command.ExecuteReader())
        { if (!r.Read()) throw new InvalidOperationException("Original JournalEntry not found.");
          // Both the entry state and the joined document status must read Posted; an entry already
          // Reversed or a document in any other status fails here.
          string entryState=r.GetString(3),documentState=r.GetString(4);
          if (entryState!="Posted" || documentState!="Posted") throw new InvalidOperationException("Exact reversal requires Posted JournalEntry and Posted AccountingDocument.");
          // The stored local date is parsed with the same fixed format that Normalize writes, and
          // its kind is kept Unspecified.
          return new Original{AccountingDocumentId=r.GetInt64(0),OrganizationId=r.GetInt64(1),EntryDateLocal=ParseLocal(r.GetString(2))}; } } }
    /// <summary>
    /// Looks up the organization's period by the calendar year and month of the original entry
    /// date. An entry dated in month 3 of some year needs the row for that year with month 3.
    /// </summary>
    private static void DemandOpenPeriod(SqliteConnection connection,SqliteTransaction tx,long organizationId,DateTime date)
    { using (SqliteCommand command=connection.CreateCommand())
      { command.Transaction=tx;
        command.CommandText=@"SELECT status
FROM accounting_periods
WHERE organization_id=@organization
  AND year=@year
  AND month=@month
LIMIT 1;";
        command.Parameters.AddWithValue("@organization",organizationId);
        command.Parameters.AddWithValue("@year",date.Year);
        command.Parameters.AddWithValue("@month",date.Month);
        // A missing period row makes ExecuteScalar return null, which Convert.ToString turns into
        // an empty string. An absent period is therefore rejected the same way as one that is not
        // Open.
        if (Convert.ToString(command.ExecuteScalar())!="Open") throw new InvalidOperationException("Exact reversal requires the original accounting period to be Open."); } }
    /// <summary>
    /// Returns the new entry's rowid, read by the trailing SELECT last_insert_rowid() in the same
    /// command, directly after the insert.
    /// </summary>
    private static long InsertReversalJournalHeader(SqliteConnection connection,SqliteTransaction tx,Original original,long originalEntryId,DateTime utcNow)
    { using (SqliteCommand command=connection.CreateCommand())
      { command.Transaction=tx;
        command.CommandText=@"INSERT INTO journal_entries(
stable_uid,accounting_document_id,organization_id,entry_date_local,state,
reverses_entry_id,created_at_utc)
VALUES(@uid,@document,@organization,@date,'Draft',@original,@now);
SELECT last_insert_rowid();";
        // A fresh upper-case GUID gives the reversal its own stable_uid, distinct from the
        // original's.
        command.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());
        command.Parameters.AddWithValue("@document",original.AccountingDocumentId);
        command.Parameters.AddWithValue("@organization",original.OrganizationId);
        // Written through Normalize, so the reversal's date text has the same format that
        // ParseLocal read from the original.
        command.Parameters.AddWithValue("@date",Normalize(original.EntryDateLocal));
        // reverses_entry_id links the reversal to the original. It also keeps LoadOriginal from
        // accepting this new entry later.
        command.Parameters.AddWithValue("@original",originalEntryId);
        command.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));
        return Convert.ToInt64(command.ExecuteScalar()); } }
    private static void CopyJournalLines(SqliteConnection connection,SqliteTransaction tx,long originalEntryId,long reversalId)
    { using (SqliteCommand command=connection.CreateCommand())
      { command.Transaction=tx;
        // Copies each original line with debit_minor and credit_minor swapped and with the same
        // line_no, account and currency, so the reversal nets the original to zero. A line with
        // debit 1500 and credit 0 becomes debit 0 and credit 1500. Memo "Rent" on entry 42 becomes
        // "Exact reversal of entry #42 | Rent", and a null or empty memo becomes just the prefix.
        command.CommandText=@"INSERT INTO journal_entry_lines(
journal_entry_id,line_no,account_id,debit_minor,credit_minor,currency_code,memo)
SELECT
@reversal,line_no,account_id,credit_minor,debit_minor,currency_code,
CASE
 WHEN memo IS NULL OR memo='' THEN @memo
 ELSE @memo || ' | ' || memo
END
FROM journal_entry_lines
WHERE journal_entry_id=@original
ORDER BY line_no;";
        command.Parameters.AddWithValue("@reversal",reversalId);
        command.Parameters.AddWithValue("@original",originalEntryId);
        command.Parameters.AddWithValue("@memo","Exact reversal of entry #"+originalEntryId.ToString());
        // ExecuteNonQuery returns the number of copied lines. Fewer than two throws, and because
        // the header is in the same transaction, the header is rolled back too.
        if (command.ExecuteNonQuery()<2) throw new InvalidOperationException("Exact reversal requires at least two journal lines."); } }
    /// <summary>
    /// Copies every dimension tag of each original line onto the reversal line with the same
    /// line_no. Lines without dimensions add nothing, and inserting zero rows is accepted.
    /// </summary>
    private static void CopyJournalDimensions(SqliteConnection connection,SqliteTransaction tx,long originalEntryId,long reversalId)
    { using (SqliteCommand command=connection.CreateCommand())
      { command.Transaction=tx;
        command.CommandText=@"INSERT INTO journal_line_dimensions(
journal_entry_line_id,dimension_type_id,dimension_value_id)
SELECT
new_line.id,old_dim.dimension_type_id,old_dim.dimension_value_id
FROM journal_entry_lines old_line
JOIN journal_line_dimensions old_dim
  ON old_dim.journal_entry_line_id=old_line.id
JOIN journal_entry_lines new_line
  ON new_line.journal_entry_id=@reversal
 AND new_line.line_no=old_line.line_no
WHERE old_line.journal_entry_id=@original;";
        command.Parameters.AddWithValue("@reversal",reversalId);
        command.Parameters.AddWithValue("@original",originalEntryId);
        command.ExecuteNonQuery(); } }
    /// <summary>
    /// Writes one Reversal movement for each movement of the document that is not itself a
    /// reversal, and returns how many it wrote.
    /// </summary>
    private static int InsertInventoryReversals(SqliteConnection connection,SqliteTransaction tx,Original original,DateTime utcNow)
    { var rows=new List<InventoryRow>();
      // All rows are read into a list, and the reader is closed before any insert runs on the same
      // connection. Ordering by id makes the reversals go in the same order as the originals.
      using (SqliteCommand command=connection.CreateCommand())
      { command.Transaction=tx;
        command.CommandText=@"SELECT
id,accounting_document_line_id,product_dimension_value_id,
warehouse_dimension_value_id,movement_date_local,direction,
quantity_microunits,cost_total_minor,movement_fingerprint_sha256
FROM inventory_movements
WHERE accounting_document_id=@document
  AND reverses_inventory_movement_id IS NULL
ORDER BY id;";
        command.Parameters.AddWithValue("@document",original.AccountingDocumentId);
        using (SqliteDataReader r=command.ExecuteReader()) while (r.Read()) rows.Add(new InventoryRow{Id=r.GetInt64(0),DocumentLineId=r.GetInt64(1),ProductId=r.GetInt64(2),WarehouseId=r.GetInt64(3),MovementDateLocal=r.GetString(4),Direction=r.GetString(5),Quantity=r.GetInt64(6),Cost=r.GetInt64(7),Fingerprint=r.GetString(8)}); }
      foreach (InventoryRow row in rows)
      { using (SqliteCommand command=connection.CreateCommand())
        { command.Transaction=tx;
          // Quantity and cost are copied unchanged, and only the direction is flipped through
          // InventoryDirections.Opposite. The date is the original movement's date, not the
          // reversal time.
          command.CommandText=@"INSERT INTO inventory_movements(
organization_id,accounting_document_id,accounting_document_line_id,
product_dimension_value_id,warehouse_dimension_value_id,movement_date_local,
movement_kind,direction,quantity_microunits,cost_total_minor,
reverses_inventory_movement_id,movement_fingerprint_sha256,created_at_utc)
VALUES(
@organization,@document,@line,@product,@warehouse,@date,
'Reversal',@direction,@quantity,@cost,@original,@sha,@now);";
          command.Parameters.AddWithValue("@organization",original.OrganizationId);
          command.Parameters.AddWithValue("@document",original.AccountingDocumentId);
          command.Parameters.AddWithValue("@line",row.DocumentLineId);
          command.Parameters.AddWithValue("@product",row.ProductId);
          command.Parameters.AddWithValue("@warehouse",row.WarehouseId);
          command.Parameters.AddWithValue("@date",row.MovementDateLocal);
          command.Parameters.AddWithValue("@direction",InventoryDirections.Opposite(row.Direction));
          command.Parameters.AddWithValue("@quantity",row.Quantity);
          command.Parameters.AddWithValue("@cost",row.Cost);
          // reverses_inventory_movement_id points back at the original. It also keeps this new row
          // out of the IS NULL filter above on any later read.
          command.Parameters.AddWithValue("@original",row.Id);
          // The reversal fingerprint is derived by InventoryReversalPolicy from the original
          // movement's id and fingerprint.
          command.Parameters.AddWithValue("@sha",InventoryReversalPolicy.ComputeFingerprint(row.Id,row.Fingerprint));
          command.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));
          command.ExecuteNonQuery(); } }
      return rows.Count; }
    /// <summary>
    /// Unlike inventory, fixed-asset reversals negate both deltas instead of flipping a direction.
    /// A movement with gross 100000 and accumulated depreciation -20000 is reversed as -100000 and
    /// 20000. The fingerprint gets the prefix "REV-", and the memo names the original kind.
    /// </summary>
    private static int InsertFixedAssetReversals(SqliteConnection connection,SqliteTransaction tx,Original original,DateTime utcNow)
    { var rows=new List<FixedAssetReversalRow>();
      using (SqliteCommand command=connection.CreateCommand())
      { command.Transaction=tx; command.CommandText="SELECT m.id,m.fixed_asset_id,m.movement_date_local,m.movement_kind,m.gross_cost_delta_minor,m.accumulated_depreciation_delta_minor,m.projection_fingerprint FROM fixed_asset_movements m WHERE m.accounting_document_id=@d AND m.reverses_movement_id IS NULL ORDER BY m.id;"; command.Parameters.AddWithValue("@d",original.AccountingDocumentId);
        using (SqliteDataReader r=command.ExecuteReader()) while (r.Read()) rows.Add(new FixedAssetReversalRow{Id=r.GetInt64(0),AssetId=r.GetInt64(1),Date=r.GetString(2),Kind=r.GetString(3),Gross=r.GetInt64(4),Accum=r.GetInt64(5),Fingerprint=r.GetString(6)}); }
      foreach (FixedAssetReversalRow row in rows)
      { using (SqliteCommand command=connection.CreateCommand())
        { command.Transaction=tx; command.CommandText="INSERT INTO fixed_asset_movements(stable_uid,organization_id,fixed_asset_id,accounting_document_id,movement_date_local,movement_kind,gross_cost_delta_minor,accumulated_depreciation_delta_minor,reverses_movement_id,projection_fingerprint,memo,created_at_utc) VALUES(@uid,@o,@a,@d,@date,'Reversal',@g,@acc,@original,@sha,@memo,@now);"; command.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant()); command.Parameters.AddWithValue("@o",original.OrganizationId); command.Parameters.AddWithValue("@a",row.AssetId); command.Parameters.AddWithValue("@d",original.AccountingDocumentId); command.Parameters.AddWithValue("@date",row.Date); command.Parameters.AddWithValue("@g",-row.Gross); command.Parameters.AddWithValue("@acc",-row.Accum); command.Parameters.AddWithValue("@original",row.Id); command.Parameters.AddWithValue("@sha","REV-"+row.Fingerprint); command.Parameters.AddWithValue("@memo","Exact reversal of FixedAsset "+row.Kind); command.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o")); command.ExecuteNonQuery(); }
        // The movement kind also decides the asset's status afterwards. Undoing a Disposal returns
        // the asset to Active and clears its disposal date. Undoing Commissioning or
        // OpeningBalance returns it to Acquired and keeps the disposal date. Any other kind leaves
        // the fixed_assets row untouched.
        if (row.Kind=="Disposal") UpdateAssetAfterReversal(connection,tx,row.AssetId,"Active",true,utcNow);
        else if (row.Kind=="Commissioning" || row.Kind=="OpeningBalance") UpdateAssetAfterReversal(connection,tx,row.AssetId,"Acquired",false,utcNow); }
      return rows.Count; }
    private static void UpdateAssetAfterReversal(SqliteConnection c, SqliteTransaction tx, long asset, string status, bool clearDisposal, DateTime now)
    { using (SqliteCommand command=c.CreateCommand()) { command.Transaction=tx; command.CommandText="UPDATE fixed_assets SET status=@s,disposal_date_local=CASE WHEN @clear=1 THEN NULL ELSE disposal_date_local END,updated_at_utc=@now WHERE id=@id;"; command.Parameters.AddWithValue("@s",status); command.Parameters.AddWithValue("@clear",clearDisposal?1:0); command.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o")); command.Parameters.AddWithValue("@id",asset); if (command.ExecuteNonQuery()!=1) throw new InvalidOperationException("FixedAsset lifecycle reversal failed."); } }
    /// <summary>
    /// The state='Draft' guard and the demand for exactly one updated row mean only a Draft entry
    /// can be posted here.
    /// </summary>
    private static void PostReversalJournal(SqliteConnection connection,SqliteTransaction tx,long reversalId,DateTime utcNow)
    { using (SqliteCommand command=connection.CreateCommand())
      { command.Transaction=tx;
        command.CommandText=@"UPDATE journal_entries
SET state='Posted',posted_at_utc=@now
WHERE id=@id AND state='Draft';";
        command.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));
        command.Parameters.AddWithValue("@id",reversalId);
        if (command.ExecuteNonQuery()!=1) throw new InvalidOperationException("Reversal JournalEntry Draft -> Posted failed."); } }
    /// <summary>
    /// Moves the original from Posted to Reversed and stamps reversed_at_utc. A row no longer in
    /// Posted updates nothing, and this throws.
    /// </summary>
    private static void MarkOriginalJournalReversed(SqliteConnection connection,SqliteTransaction tx,long originalId,DateTime utcNow)
    { using (SqliteCommand command=connection.CreateCommand())
      { command.Transaction=tx;
        command.CommandText=@"UPDATE journal_entries
SET state='Reversed',reversed_at_utc=@now
WHERE id=@id AND state='Posted';";
        command.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));
        command.Parameters.AddWithValue("@id",originalId);
        if (command.ExecuteNonQuery()!=1) throw new InvalidOperationException("Original JournalEntry Posted -> Reversed failed."); } }
    /// <summary>
    /// Applies the same one-row guard to the document. A null userId stores reversed_by_user_id as
    /// NULL.
    /// </summary>
    private static void MarkDocumentReversed(SqliteConnection connection,SqliteTransaction tx,long documentId,long? userId,DateTime utcNow)
    { using (SqliteCommand command=connection.CreateCommand())
      { command.Transaction=tx;
        command.CommandText=@"UPDATE accounting_documents
SET status='Reversed',reversed_at_utc=@now,reversed_by_user_id=@user
WHERE id=@id AND status='Posted';";
        command.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));
        command.Parameters.AddWithValue("@user",userId.HasValue ? (object)userId.Value : DBNull.Value);
        command.Parameters.AddWithValue("@id",documentId);
        if (command.ExecuteNonQuery()!=1) throw new InvalidOperationException("AccountingDocument Posted -> Reversed failed."); } }
    /// <summary>
    /// action_code and entity_type are fixed values. entity_id is the document id written as
    /// invariant text.
    /// </summary>
    private static void InsertAudit(SqliteConnection connection,SqliteTransaction tx,long organizationId,long? userId,long documentId,long originalJournal,long reversalJournal,int inventoryCount,int fixedAssetCount,string reason,DateTime utcNow)
    { using (SqliteCommand command=connection.CreateCommand())
      { command.Transaction=tx;
        command.CommandText=@"INSERT INTO accounting_audit_log(
organization_id,user_id,action_code,entity_type,entity_id,reason,details_json,created_at_utc)
VALUES(@organization,@user,'DOCUMENT_EXACT_REVERSAL','AccountingDocument',@entity,@reason,@details,@now);";
        command.Parameters.AddWithValue("@organization",organizationId);
        command.Parameters.AddWithValue("@user",userId.HasValue ? (object)userId.Value : DBNull.Value);
        command.Parameters.AddWithValue("@entity",documentId.ToString(CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@reason",reason);
        // Builds details_json by concatenating four integers, for example
        // {"originalJournalEntryId":42,"reversalJournalEntryId":57,"inventoryReversalMovementCount":2,"fixedAssetReversalMovementCount":0}.
        command.Parameters.AddWithValue("@details","{\"originalJournalEntryId\":"+originalJournal.ToString()+",\"reversalJournalEntryId\":"+reversalJournal.ToString()+",\"inventoryReversalMovementCount\":"+inventoryCount.ToString()+",\"fixedAssetReversalMovementCount\":"+fixedAssetCount.ToString()+"}");
        command.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));
        command.ExecuteNonQuery(); } }
    /// <summary>
    /// Writes local date text to the millisecond with no offset, after setting the kind to
    /// Unspecified.
    /// </summary>
    private static string Normalize(DateTime value)
    { return DateTime.SpecifyKind(value,DateTimeKind.Unspecified).ToString("yyyy-MM-ddTHH:mm:ss.fff",CultureInfo.InvariantCulture); }
    /// <summary>
    /// ParseExact throws FormatException if the stored text does not match this exact format, for
    /// example when it lacks the three fractional-second digits.
    /// </summary>
    private static DateTime ParseLocal(string value)
    { return DateTime.SpecifyKind(DateTime.ParseExact(value,"yyyy-MM-ddTHH:mm:ss.fff",CultureInfo.InvariantCulture),DateTimeKind.Unspecified); }
    /// <summary>
    /// Carries only the fields that later steps need from LoadOriginal.
    /// </summary>
    private sealed class Original
    { public long AccountingDocumentId { get; set; } public long OrganizationId { get; set; } public DateTime EntryDateLocal { get; set; } }
    /// <summary>
    /// Date is kept as the stored text, so it is written back unchanged into the reversal movement.
    /// </summary>
    private sealed class FixedAssetReversalRow
    { public long Id { get; set; } public long AssetId { get; set; } public string Date { get; set; } public string Kind { get; set; } public long Gross { get; set; } public long Accum { get; set; } public string Fingerprint { get; set; } }
    /// <summary>
    /// One buffered row from inventory_movements. MovementDateLocal also stays as text and is
    /// copied unchanged into the reversal.
    /// </summary>
    private sealed class InventoryRow
    { public long Id { get; set; } public long DocumentLineId { get; set; } public long ProductId { get; set; } public long WarehouseId { get; set; } public string MovementDateLocal { get; set; } public string Direction { get; set; } public long Quantity { get; set; } public long Cost { get; set; } public string Fingerprint { get; set; } }
}
}
