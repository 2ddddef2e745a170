/*
 * Moves bank statement lines through proposal, decision, posting and health checking against a
 * SQLite accounting store. The proposal service suggests classifications for an open line from
 * IBAN identity rows. The decision service appends a numbered decision and moves the line's state.
 * The posting service links a draft document, posts it, captures evidence and records the batch's
 * states with numbered events. The health service counts rows per organization that fall short of
 * the expected end states, and the state-changing writes here run inside immediate transactions so
 * that a state change and its event commit together.
 */
using System; using System.Collections.Generic; using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Drives one bank application batch from DraftLinked or NeedsReview into Posting and then
    /// Posted, or into NeedsReview on failure; each move runs in its own transaction and writes an
    /// event row.
    /// </summary>
    public sealed class SqliteBankApplicationPostingService
    {
        private readonly IAccountingConnectionFactory _c;
        private readonly SqliteBankApplicationDraftService _drafts;
        private readonly IAccountingDocumentRepository _docs;
        private readonly SqliteAccountingPostingService _posting;
        private readonly SqliteBankStatementRepository _bank;
        private readonly SqliteBankApplicationEvidenceService _evidence;
        /// <summary>
        /// The evidence service is built from the same connection factory instead of being
        /// injected.
        /// </summary>
        public SqliteBankApplicationPostingService(IAccountingConnectionFactory c,SqliteBankApplicationDraftService drafts,IAccountingDocumentRepository docs,SqliteAccountingPostingService posting,SqliteBankStatementRepository bank){_c=c??throw new ArgumentNullException(nameof(c));_drafts=drafts??throw new ArgumentNullException(nameof(drafts));_docs=docs??throw new ArgumentNullException(nameof(docs));_posting=posting??throw new ArgumentNullException(nameof(posting));_bank=bank??throw new ArgumentNullException(nameof(bank));_evidence=new SqliteBankApplicationEvidenceService(_c);}
        /// <summary>
        /// Returns the linked accounting document id and can be called again for the same batch: a
        /// document that is already Posted is finalized without being posted a second time.
        /// </summary>
        public long Apply(long batchId,long? userId,DateTime utcNow)
        {
            // The draft link is ensured first so that a document id exists before its status is
            // checked.
            long document=_drafts.EnsureDraftLinked(batchId,userId,utcNow);
            // A Posted document means an earlier run posted but did not finish the batch
            // bookkeeping, so only finalization runs; any status other than Draft or Posted throws
            // before any batch state is changed.
            var snapshot=_docs.Get(document); if(snapshot.Status=="Posted"){RecoverFinalize(batchId,document,userId,utcNow); return document;} if(snapshot.Status!="Draft") throw new InvalidOperationException("Bank application document is neither Draft nor Posted.");
            // MarkPosting throws unless the batch is DraftLinked or NeedsReview, so a batch
            // already in Posting or Posted cannot enter posting again; the flag records whether
            // the document post itself succeeded.
            MarkPosting(batchId,document,userId,utcNow); bool posted=false;
            // Any failure marks the batch NeedsReview with the exception message and is rethrown;
            // the bank line is also marked NeedsReview only if the document was not yet posted,
            // and errors from that marking are swallowed so the original exception propagates.
            try
            {
                // Evidence is captured after the document posts and before the bank line is
                // confirmed.
                _posting.Post(document,userId,utcNow); posted=true; _evidence.Capture(batchId,utcNow);
                var line=LineId(batchId); _bank.ConfirmPosted(line,utcNow); MarkPosted(batchId,document,userId,"Posting completed.",utcNow,"Posted"); return document;
            }
            catch(Exception ex){MarkNeedsReview(batchId,ex.Message,userId,utcNow);if(!posted)try{_bank.MarkNeedsReview(LineId(batchId),"Bank application failed: "+ex.Message,utcNow);}catch{} throw;}
        }
        /// <summary>
        /// Captures evidence, then stops if the batch is already Posted; otherwise a Matched bank
        /// line is confirmed, an already Posted line is accepted as is, and any other line state
        /// throws.
        /// </summary>
        private void RecoverFinalize(long batchId,long documentId,long? userId,DateTime now)
        {
            _evidence.Capture(batchId,now);
            // Returning here means repeated calls for a finished batch write no further events.
            if(BatchState(batchId)=="Posted") return;
            long line=LineId(batchId);
            var snapshot=_bank.GetLine(line);
            if(snapshot.State=="Matched") _bank.ConfirmPosted(line,now);
            else if(snapshot.State!="Posted") throw new InvalidOperationException("Posted bank document has incompatible statement-line state: "+snapshot.State+".");
            // Passing a kind other than Posted makes MarkPosted write two events, PostingRecovered
            // and then Posted.
            MarkPosted(batchId,documentId,userId,"Recovered after document had already reached Posted.",now,"PostingRecovered");
        }
        /// <summary>
        /// Increments attempt_count and clears last_error; the update must touch exactly one row,
        /// otherwise the transaction is never committed and the start event is discarded.
        /// </summary>
        private void MarkPosting(long id,long doc,long? user,DateTime now){using var c=_c.Open();using var tx=SqliteAccountingConnectionFactory.BeginImmediate(c);using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE bank_application_batches SET state='Posting',attempt_count=attempt_count+1,last_error=NULL,updated_at_utc=@now WHERE id=@id AND state IN('DraftLinked','NeedsReview');";cmd.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@id",id);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Bank application could not enter Posting.");}Event(c,tx,id,"PostingStarted",doc,null,user,now);tx.Commit();}
        /// <summary>
        /// The update's row count is not checked, so the events are written whatever the batch
        /// state was; when kind is not Posted a second Posted event follows, so a recovery adds
        /// events n+1 and n+2 and the log still ends in Posted.
        /// </summary>
        private void MarkPosted(long id,long doc,long? user,string message,DateTime now,string kind="Posted"){using var c=_c.Open();using var tx=SqliteAccountingConnectionFactory.BeginImmediate(c);using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE bank_application_batches SET state='Posted',last_error=NULL,completed_at_utc=@now,updated_at_utc=@now WHERE id=@id AND state IN('Posting','NeedsReview','DraftLinked');";cmd.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@id",id);cmd.ExecuteNonQuery();}Event(c,tx,id,kind,doc,message,user,now);if(kind!="Posted")Event(c,tx,id,"Posted",doc,"Recovered final Posted state.",user,now);tx.Commit();}
        /// <summary>
        /// A null error is stored as a fallback text in last_error, while the event message stays
        /// null; the event carries no document id and the row count is not checked.
        /// </summary>
        private void MarkNeedsReview(long id,string error,long? user,DateTime now){using var c=_c.Open();using var tx=SqliteAccountingConnectionFactory.BeginImmediate(c);using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE bank_application_batches SET state='NeedsReview',last_error=@e,updated_at_utc=@now WHERE id=@id AND state IN('Prepared','DraftLinked','Posting','NeedsReview');";cmd.Parameters.AddWithValue("@e",error??"Unknown bank application failure.");cmd.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@id",id);cmd.ExecuteNonQuery();}Event(c,tx,id,"NeedsReview",null,error,user,now);tx.Commit();}
        /// <summary>
        /// A missing row yields null from ExecuteScalar, which Convert.ToString turns into an empty
        /// string, so it is reported as not found.
        /// </summary>
        private string BatchState(long id){using var c=_c.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT state FROM bank_application_batches WHERE id=@id;";cmd.Parameters.AddWithValue("@id",id);var v=Convert.ToString(cmd.ExecuteScalar());if(string.IsNullOrWhiteSpace(v))throw new InvalidOperationException("Bank batch not found.");return v;}
        /// <summary>
        /// Only a missing row gives null here; a NULL column value comes back as DBNull, which
        /// Convert.ToInt64 rejects with an InvalidCastException.
        /// </summary>
        private long LineId(long id){using var c=_c.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT bank_statement_line_id FROM bank_application_batches WHERE id=@id;";cmd.Parameters.AddWithValue("@id",id);var v=cmd.ExecuteScalar();if(v==null)throw new InvalidOperationException("Bank batch not found.");return Convert.ToInt64(v);}
        /// <summary>
        /// The per-batch event number is computed inside the insert as the highest existing number
        /// plus one, so the first event is 1; it runs inside the caller's immediate transaction,
        /// which holds SQLite's write lock while the number is taken. Blank messages are stored as
        /// NULL.
        /// </summary>
        private static void Event(SqliteConnection c,SqliteTransaction tx,long batch,string kind,long? doc,string msg,long? user,DateTime now){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO bank_application_events(bank_application_batch_id,event_no,event_kind,accounting_document_id,message,created_at_utc,created_by_user_id) SELECT @b,COALESCE(MAX(event_no),0)+1,@k,@d,@m,@now,@u FROM bank_application_events WHERE bank_application_batch_id=@b;";cmd.Parameters.AddWithValue("@b",batch);cmd.Parameters.AddWithValue("@k",kind);cmd.Parameters.AddWithValue("@d",doc.HasValue?doc.Value:(object)DBNull.Value);cmd.Parameters.AddWithValue("@m",string.IsNullOrWhiteSpace(msg)?(object)DBNull.Value:msg);cmd.Parameters.AddWithValue("@now",now.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@u",user.HasValue?user.Value:(object)DBNull.Value);cmd.ExecuteNonQuery();}
    }

    /// <summary>
    /// Builds a fixed list of five checks for one organization, each with a severity and a row
    /// count.
    /// </summary>
    public sealed class SqliteBankHealthService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBankHealthService(IAccountingConnectionFactory c)
        {
            _c=c??throw new ArgumentNullException(nameof(c));
        }
        /// <summary>
        /// Every check is added even when its count is zero, so callers must look at Count rather
        /// than at the list length.
        /// </summary>
        public BankHealthReport Check(long org)
        {
            var r=new BankHealthReport();
            using(var c=_c.Open())
            {
                // Lines belong to an organization only through their import, so every line check
                // joins bank_statement_imports.
                Add(r,"BANK_SOURCE_EVIDENCE","Blocker",Count(c,"SELECT COUNT(*) FROM bank_statement_lines l JOIN bank_statement_imports i ON i.id=l.import_id WHERE i.organization_id=@o AND NOT EXISTS(SELECT 1 FROM bank_transaction_evidence e WHERE e.bank_statement_line_id=l.id);",org),
                    "Imported bank line lacks immutable transaction evidence.");
                // Counts every batch in a non-final state; Posted batches are not counted.
                Add(r,"BANK_APPLICATION","Blocker",Count(c,"SELECT COUNT(*) FROM bank_application_batches WHERE organization_id=@o AND state IN('Prepared','DraftLinked','Posting','NeedsReview');",org),
                    "Bank application batch is unfinished or requires review.");
                Add(r,"BANK_POSTED_EVIDENCE","Blocker",Count(c,"SELECT COUNT(*) FROM bank_statement_lines l JOIN bank_statement_imports i ON i.id=l.import_id WHERE i.organization_id=@o AND l.state='Posted' AND NOT EXISTS(SELECT 1 FROM bank_application_evidence e WHERE e.bank_statement_line_id=l.id);",org),
                    "Posted bank line lacks verified journal evidence.");
                // The inner join on the document means lines without an accounting_document_id are
                // not counted here.
                Add(r,"BANK_DOCUMENT_STATE","Blocker",Count(c,"SELECT COUNT(*) FROM bank_statement_lines l JOIN bank_statement_imports i ON i.id=l.import_id JOIN accounting_documents d ON d.id=l.accounting_document_id WHERE i.organization_id=@o AND l.state='Posted' AND d.status<>'Posted';",org),
                    "Posted bank line points to a non-Posted accounting document.");
                // The latest run per bank account is the one with the highest id, and it counts
                // only if its status is Mismatch, so older mismatched runs are ignored.
                Add(r,"BANK_RECON_LATEST","Warning",Count(c,"SELECT COUNT(*) FROM bank_reconciliation_runs r WHERE r.organization_id=@o AND r.id=(SELECT MAX(x.id) FROM bank_reconciliation_runs x WHERE x.organization_id=r.organization_id AND x.bank_account_id=r.bank_account_id) AND r.status='Mismatch';",org),
                    "Latest bank reconciliation run is Mismatch.");
            }
            return r;
        }
        private static long Count(SqliteConnection c,string sql,long o){using var cmd=c.CreateCommand();cmd.CommandText=sql;cmd.Parameters.AddWithValue("@o",o);return Convert.ToInt64(cmd.ExecuteScalar());}
        private static void Add(BankHealthReport r,string code,string sev,long count,string msg){r.Issues.Add(new BankHealthIssue{Code=code,Severity=sev,Count=count,Message=msg});}
    }
    /// <summary>
    /// Appends match decisions to a bank line's history and moves the line's state to match the
    /// decision kind.
    /// </summary>
    public sealed class SqliteBankMatchDecisionService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBankMatchDecisionService(IAccountingConnectionFactory c)
        {
            _c=c??throw new ArgumentNullException(nameof(c));
        }
        /// <summary>
        /// Validation runs first; the line read, the checks, the sequence number, the insert and
        /// the line update then share one immediate transaction, and the new decision row id is
        /// returned.
        /// </summary>
        public long Append(BankMatchDecisionDraft x,long? userId,DateTime utcNow)
        {
            BankMatchDecisionPolicy.Demand(x);
            using var c=_c.Open();
            using var tx=SqliteAccountingConnectionFactory.BeginImmediate(c);
            string state,direction;
            long amount;
            using(var cmd=c.CreateCommand())
            {
                cmd.Transaction=tx;
                cmd.CommandText="SELECT state,amount_minor,direction FROM bank_statement_lines WHERE id=@id LIMIT 1;";
                cmd.Parameters.AddWithValue("@id",x.BankStatementLineId);
                using var r=cmd.ExecuteReader();
                if(!r.Read())throw new InvalidOperationException("Bank line not found.");
                state=r.GetString(0);amount=r.GetInt64(1);direction=r.GetString(2);
            }
            // A Posted line is refused before anything is written.
            if(state=="Posted")throw new InvalidOperationException("Posted bank line cannot receive a new match decision before exact reversal.");
            if(x.Classification=="AcquiringSettlement")
            {
                // For example, an income line with a net amount of 9700 and a fee of 300 needs a
                // gross of 10000; checked arithmetic throws on overflow, and a missing fee or
                // gross makes .Value throw.
                if(direction!="Income"||checked(amount+x.AcquiringFeeMinor!.Value)!=x.AcquiringGrossMinor!.Value)throw new InvalidOperationException("Acquiring decision must satisfy Gross = BankNet + Fee for income line.");
            }
            long seq;
            using(var cmd=c.CreateCommand())
            {
                // Sequence numbers are per line, with the first being 1, and they are read under
                // the same transaction as the insert.
                cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(MAX(sequence_no),0)+1 FROM bank_match_decisions WHERE bank_statement_line_id=@id;";cmd.Parameters.AddWithValue("@id",x.BankStatementLineId);seq=Convert.ToInt64(cmd.ExecuteScalar());
            }
            using(var cmd=c.CreateCommand())
            {
                cmd.Transaction=tx;
                cmd.CommandText=
                "INSERT INTO bank_match_decisions(stable_uid,bank_statement_line_id,sequence_no,decision_kind,classification,proposal_fingerprint_sha256,counterparty_id,target_bank_account_id,acquiring_gross_minor,acquiring_fee_minor,reason,decided_at_utc,decided_by_user_id) VALUES(@uid,@line,@seq,@kind,@class,@fp,@cp,@target,@gross,@fee,@reason,@now,@u);SELECT last_insert_rowid();";
                // Each decision gets a fresh upper-case GUID as its stable uid.
                cmd.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());
                cmd.Parameters.AddWithValue("@line",x.BankStatementLineId);cmd.Parameters.AddWithValue("@seq",seq);cmd.Parameters.AddWithValue("@kind",x.DecisionKind);
                cmd.Parameters.AddWithValue("@class",Db(x.Classification));cmd.Parameters.AddWithValue("@fp",Db(x.ProposalFingerprintSha256));
                cmd.Parameters.AddWithValue("@cp",x.CounterpartyId.HasValue?x.CounterpartyId.Value:(object)DBNull.Value);
                cmd.Parameters.AddWithValue("@target",x.TargetBankAccountId.HasValue?x.TargetBankAccountId.Value:(object)DBNull.Value);
                cmd.Parameters.AddWithValue("@gross",x.AcquiringGrossMinor.HasValue?x.AcquiringGrossMinor.Value:(object)DBNull.Value);
                cmd.Parameters.AddWithValue("@fee",x.AcquiringFeeMinor.HasValue?x.AcquiringFeeMinor.Value:(object)DBNull.Value);
                cmd.Parameters.AddWithValue("@reason",x.Reason.Trim());cmd.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@u",userId.HasValue?userId.Value:(object)DBNull.Value);
                long id=Convert.ToInt64(cmd.ExecuteScalar());
                using(var mutable=c.CreateCommand())
                {
                    mutable.Transaction=tx;
                    // Only Imported, Matched or NeedsReview lines change state; the decision row
                    // is still inserted when the line is in any other state. Ignore becomes
                    // Ignored, NeedsReview keeps the trimmed reason as last_error, and every other
                    // kind resets the line to Imported with the error cleared.
                    mutable.CommandText="UPDATE bank_statement_lines SET state=@state,last_error=@error,updated_at_utc=@now WHERE id=@id AND state IN('Imported','Matched','NeedsReview');";
                    mutable.Parameters.AddWithValue("@state",x.DecisionKind=="Ignore"?"Ignored":x.DecisionKind=="NeedsReview"?"NeedsReview":"Imported");
                    mutable.Parameters.AddWithValue("@error",x.DecisionKind=="NeedsReview"?x.Reason.Trim():(object)DBNull.Value);
                    mutable.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));mutable.Parameters.AddWithValue("@id",x.BankStatementLineId);mutable.ExecuteNonQuery();
                }
                // The decision and the line update commit together or not at all.
                tx.Commit();return id;
            }
        }
        /// <summary>
        /// Blank strings are stored as NULL, and all others are trimmed.
        /// </summary>
        private static object Db(string? x)=>string.IsNullOrWhiteSpace(x)?(object)DBNull.Value:x.Trim();
    }
    /// <summary>
    /// Builds ranked classification candidates for one bank line from exact IBAN evidence.
    /// </summary>
    public sealed class SqliteBankMatchProposalService
    {
        private readonly IAccountingConnectionFactory _c;
        public SqliteBankMatchProposalService(IAccountingConnectionFactory c)
        {
            _c=c??throw new ArgumentNullException(nameof(c));
        }
        /// <summary>
        /// Lines not in Imported or NeedsReview get an empty list; otherwise a score-0 manual
        /// fallback is always the last entry, after any score-100 identity matches.
        /// </summary>
        public IList<BankMatchProposal> Propose(BankStatementLineSnapshot line)
        {
            if(line==null)throw new ArgumentNullException(nameof(line));
            var result=new List<BankMatchProposal>();
            if(line.State!="Imported"&&line.State!="NeedsReview")return result;
            using var c=_c.Open();
            if(!string.IsNullOrWhiteSpace(line.CounterpartyIban))
            {
                // The normalized IBAN is used for both lookups, against the organization's own
                // accounts and against counterparty identities.
                string iban=CounterpartyBankIdentityPolicy.NormalizeIban(line.CounterpartyIban);
                using(var cmd=c.CreateCommand())
                {
                    cmd.CommandText="SELECT id,stable_uid FROM bank_accounts WHERE organization_id=@o AND iban=@iban AND is_active=1 LIMIT 1;";
                    cmd.Parameters.AddWithValue("@o",line.OrganizationId);cmd.Parameters.AddWithValue("@iban",iban);
                    using var r=cmd.ExecuteReader();
                    // Finding the line's own account is not a transfer; a match is proposed only
                    // when the IBAN belongs to a different active account.
                    if(r.Read()&&r.GetInt64(0)!=line.BankAccountId){var p=new BankMatchProposal{Classification="InternalTransfer",Score=100,TargetBankAccountId=r.GetInt64(0),TargetBankAccountStableUid=r.GetString(1),Explanation="Exact counterparty IBAN equals another active bank account of this organization."};p.FingerprintSha256=BankMatchProposalPolicy.Fingerprint(line,p);result.Add(p);}
                }
                using(var cmd=c.CreateCommand())
                {
                    // If several active identities share the IBAN, LIMIT 1 picks one without a
                    // defined order.
                    cmd.CommandText="SELECT i.counterparty_id,c.stable_uid,c.counterparty_type FROM counterparty_bank_identities i JOIN counterparties c ON c.id=i.counterparty_id WHERE i.organization_id=@o AND i.iban_normalized=@iban AND i.is_active=1 AND c.is_active=1 LIMIT 1;";
                    cmd.Parameters.AddWithValue("@o",line.OrganizationId);cmd.Parameters.AddWithValue("@iban",iban);
                    using var r=cmd.ExecuteReader();
                    if(r.Read())
                    {string type=r.GetString(2);string cls=line.Direction=="Expense"?"SupplierPayment":"CustomerPayment";
                        // Expense lines need a Supplier-side counterparty and all other lines a
                        // Customer-side one; Both and Other fit either direction, and a mismatch
                        // gives no proposal.
                        bool same=line.Direction=="Expense"?(type=="Supplier"||type=="Both"||type=="Other"):(type=="Customer"||type=="Both"||type=="Other");
                        if(same){var p=new BankMatchProposal{Classification=cls,Score=100,CounterpartyId=r.GetInt64(0),CounterpartyStableUid=r.GetString(1),Explanation="Exact active IBAN identity matched an active counterparty."};p.FingerprintSha256=BankMatchProposalPolicy.Fingerprint(line,p);result.Add(p);}      
                    }
                }
            }
            // Any direction other than Income falls back to OtherExpense.
            var fallback=new BankMatchProposal{Classification=line.Direction=="Income"?"OtherIncome":"OtherExpense",Score=0,Explanation="Manual fallback only; no identity evidence sufficient for automatic acceptance."};
            fallback.FingerprintSha256=BankMatchProposalPolicy.Fingerprint(line,fallback);result.Add(fallback);
            return result;
        }
    }
}
