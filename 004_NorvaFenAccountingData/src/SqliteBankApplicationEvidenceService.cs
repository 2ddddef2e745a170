/*
 * Records evidence that a bank application batch was posted to the ledger with the right amount,
 * all inside one immediate transaction. If an evidence row already exists, the method commits and
 * returns. Otherwise it loads the statement line, the document, and the posted journal entry that
 * is not a reversal. It then sums the debits and credits on that entry's lines tagged with the
 * bank account's BankAccount dimension and checks the net against the line amount. Only a match is
 * stored, together with a SHA-256 digest of the verified values.
 */
using System;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
namespace NorvaFen.Accounting.Data{public sealed class SqliteBankApplicationEvidenceService{private readonly IAccountingConnectionFactory _c;public SqliteBankApplicationEvidenceService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
public void Capture(long batchId,DateTime utcNow){using(var connection=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(connection)){
// Only a count of exactly 1 ends the call early; a count of 0 goes on to capture.
using(var exists=connection.CreateCommand()){exists.Transaction=tx;exists.CommandText="SELECT COUNT(*) FROM bank_application_evidence WHERE bank_application_batch_id=@b;";exists.Parameters.AddWithValue("@b",batchId);if(Convert.ToInt64(exists.ExecuteScalar())==1){tx.Commit();return;}}
long lineId,docId,entryId,amount;string direction,uid;
// Every listed condition must hold for a row to come back: the batch must be in one of the four
// states, and both the document and the entry must be 'Posted'. An unknown batchId or any unmet
// condition therefore ends up in this exception.
using(var read=connection.CreateCommand()){read.Transaction=tx;read.CommandText="SELECT b.bank_statement_line_id,b.accounting_document_id,l.direction,l.amount_minor,ba.stable_uid,j.id FROM bank_application_batches b JOIN bank_statement_lines l ON l.id=b.bank_statement_line_id JOIN bank_statement_imports i ON i.id=l.import_id JOIN bank_accounts ba ON ba.id=i.bank_account_id JOIN accounting_documents d ON d.id=b.accounting_document_id JOIN journal_entries j ON j.accounting_document_id=d.id AND j.reverses_entry_id IS NULL WHERE b.id=@b AND b.state IN('DraftLinked','Posting','NeedsReview','Posted') AND d.status='Posted' AND j.state='Posted' LIMIT 1;";read.Parameters.AddWithValue("@b",batchId);using(var r=read.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Posted bank application evidence source is incomplete.");lineId=r.GetInt64(0);docId=r.GetInt64(1);direction=r.GetString(2);amount=r.GetInt64(3);uid=r.GetString(4);entryId=r.GetInt64(5);}}
long debit=0,credit=0;
// The aggregate query always returns one row, so r.Read() is not checked. If no lines carry the
// dimension, the sums are 0 and 0, which fails verification unless the amount is 0.
using(var sum=connection.CreateCommand()){sum.Transaction=tx;sum.CommandText="SELECT COALESCE(SUM(jl.debit_minor),0),COALESCE(SUM(jl.credit_minor),0) FROM journal_entry_lines jl JOIN journal_line_dimensions jld ON jld.journal_entry_line_id=jl.id JOIN analytic_dimension_types dt ON dt.id=jld.dimension_type_id AND dt.code='BankAccount' JOIN analytic_dimension_values dv ON dv.id=jld.dimension_value_id AND dv.stable_uid=@uid WHERE jl.journal_entry_id=@e;";sum.Parameters.AddWithValue("@uid",uid);sum.Parameters.AddWithValue("@e",entryId);using(var r=sum.ExecuteReader()){r.Read();debit=r.GetInt64(0);credit=r.GetInt64(1);}}
// For an Income line with debit 12500 and credit 0, matches is 12500. Any other direction uses
// credit minus debit. checked makes an overflow throw instead of wrapping.
var matches=direction=="Income"?checked(debit-credit):checked(credit-debit);
// Throwing here skips the commit, so no evidence row is written for a mismatch.
if(matches!=amount)throw new InvalidOperationException("Bank ledger verification mismatch. Expected "+amount.ToString()+", actual "+matches.ToString()+".");
// The fields are joined with '|', for example "7|3|9|11|Income|12500|12500|0|" followed by the
// uid. The digest is stored as 64 uppercase hex characters with the dashes removed.
var payload=batchId+"|"+lineId+"|"+docId+"|"+entryId+"|"+direction+"|"+amount+"|"+debit+"|"+credit+"|"+uid;string sha;using(var sha256=SHA256.Create())sha=BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-","");
using(var write=connection.CreateCommand()){write.Transaction=tx;write.CommandText="INSERT INTO bank_application_evidence(bank_application_batch_id,bank_statement_line_id,accounting_document_id,journal_entry_id,expected_direction,expected_amount_minor,bank_debit_minor,bank_credit_minor,bank_account_stable_uid,verification_sha256,verified_at_utc) VALUES(@b,@l,@d,@e,@dir,@amount,@debit,@credit,@uid,@sha,@now);";write.Parameters.AddWithValue("@b",batchId);write.Parameters.AddWithValue("@l",lineId);write.Parameters.AddWithValue("@d",docId);write.Parameters.AddWithValue("@e",entryId);write.Parameters.AddWithValue("@dir",direction);write.Parameters.AddWithValue("@amount",amount);write.Parameters.AddWithValue("@debit",debit);write.Parameters.AddWithValue("@credit",credit);write.Parameters.AddWithValue("@uid",uid);write.Parameters.AddWithValue("@sha",sha);write.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));write.ExecuteNonQuery();}tx.Commit();}}}}
