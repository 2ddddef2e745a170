/*
 * Rebuilds missing provision subledger records for posted provision documents that appear in the
 * evidence-gap view. Recover takes the organization's gap documents one at a time and calls
 * RecoverDocument for each. RecoverDocument validates the document against its ProvisionPolicy
 * component and posted journal entry. For usage documents it first runs settlement projection and,
 * for receivable usage, FIFO auto-allocation. It then writes usage evidence and a provision
 * movement in one immediate transaction, reusing matching rows that already exist.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
 public sealed class SqliteProvisionEvidenceRecoveryService
 {
  /// <summary>
  /// The settlement and allocation services are built once from the same connection factory and are
  /// shared by every RecoverDocument call.
  /// </summary>
  private readonly IAccountingConnectionFactory _c;private readonly SqliteCounterpartySettlementProjectionService _settlement;private readonly SqliteCounterpartyAllocationService _allocation;
  public SqliteProvisionEvidenceRecoveryService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException("c");_settlement=new SqliteCounterpartySettlementProjectionService(c);_allocation=new SqliteCounterpartyAllocationService(c);}
  /// <summary>
  /// Documents are processed in document_id order, and each one runs on its own connections. A
  /// failure is recorded in Errors and the loop moves on, so earlier recoveries stay committed. A
  /// document counts as recovered only when it had gaps before and none after; one whose gaps were
  /// already gone counts as scanned only. RemainingGaps counts every gap row for the organization,
  /// including rows without a policy_stable_uid that the scan skipped.
  /// </summary>
  public ProvisionEvidenceRecoveryReport Recover(long organizationId,long? userId,DateTime utcNow){if(organizationId<=0)throw new InvalidOperationException("Organization required.");var ids=new List<long>();using(var c=_c.Open())using(var m=c.CreateCommand()){m.CommandText=@"SELECT document_id FROM provision_document_evidence_gaps WHERE organization_id=@o AND policy_stable_uid IS NOT NULL ORDER BY document_id;";m.Parameters.AddWithValue("@o",organizationId);using(var r=m.ExecuteReader())while(r.Read())ids.Add(r.GetInt64(0));}var rep=new ProvisionEvidenceRecoveryReport{DocumentsScanned=ids.Count};foreach(long id in ids){try{int before=GapCount(id);RecoverDocument(id,userId,utcNow);int after=GapCount(id);if(before>0&&after==0)rep.DocumentsRecovered++;}catch(Exception e){rep.Errors.Add("Document "+id+": "+e.Message);}}using(var c=_c.Open())using(var m=c.CreateCommand()){m.CommandText="SELECT COUNT(*) FROM provision_document_evidence_gaps WHERE organization_id=@o;";m.Parameters.AddWithValue("@o",organizationId);rep.RemainingGaps=Convert.ToInt32(m.ExecuteScalar());}return rep;}
  /// <summary>
  /// The document must have a ProvisionPolicy component whose amount equals the document total, and
  /// the lookup takes the first such row. The document must be Posted, have a manual-evidence type,
  /// and have a policy kind matching that type. The earliest posted journal entry by id is used.
  /// Settlement projection and auto-allocation run before and outside the final transaction. A
  /// later failure therefore leaves their effects in place. Only the evidence and movement writes
  /// are committed together. counterparty.Value is reached only for usage types, which were already
  /// checked to have a counterparty.
  /// </summary>
  public void RecoverDocument(long documentId,long? userId,DateTime utcNow){long org,policyId,journal,amount;string type,date,cur,kind,state;long? counterparty;using(var c=_c.Open())using(var m=c.CreateCommand()){m.CommandText=@"SELECT d.organization_id,d.document_type,d.accounting_date_local,d.currency_code,d.total_minor,d.counterparty_id,d.status,p.id,p.provision_kind,p.stable_uid
FROM accounting_documents d
JOIN accounting_document_components c ON c.accounting_document_id=d.id AND c.component_code='ProvisionPolicy' AND c.dimension_type_code='ProvisionPolicy'
JOIN provision_policies p ON p.stable_uid=c.dimension_value_stable_uid
WHERE d.id=@d AND c.amount_minor=d.total_minor LIMIT 1;";m.Parameters.AddWithValue("@d",documentId);using(var r=m.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("ProvisionPolicy document component is missing or invalid.");org=r.GetInt64(0);type=r.GetString(1);date=r.GetString(2);cur=r.GetString(3);amount=r.GetInt64(4);counterparty=r.IsDBNull(5)?(long?)null:r.GetInt64(5);state=r.GetString(6);policyId=r.GetInt64(7);kind=r.GetString(8);r.GetString(9);}}if(state!="Posted")throw new InvalidOperationException("Only Posted provision documents can be recovered.");if(!ProvisionDocumentLinkPolicy.IsManualEvidenceDocumentType(type))throw new InvalidOperationException("Document type is not recoverable provision evidence.");if(kind!=ProvisionDocumentLinkPolicy.ExpectedProvisionKind(type))throw new InvalidOperationException("Provision policy kind does not match document type.");using(var c=_c.Open())using(var m=c.CreateCommand()){m.CommandText="SELECT id FROM journal_entries WHERE accounting_document_id=@d AND state='Posted' ORDER BY id LIMIT 1;";m.Parameters.AddWithValue("@d",documentId);var o=m.ExecuteScalar();if(o==null||o==DBNull.Value)throw new InvalidOperationException("Posted journal entry not found for provision document.");journal=Convert.ToInt64(o);}if(ProvisionDocumentLinkPolicy.IsUsageDocumentType(type)){if(!counterparty.HasValue)throw new InvalidOperationException("Provision usage document has no counterparty.");if(type=="ExpenseProvisionUse")_settlement.ProjectObligations(documentId,utcNow);else{_settlement.ProjectSources(documentId,utcNow);long sourceId=0;using(var c=_c.Open())using(var m=c.CreateCommand()){m.CommandText="SELECT id FROM counterparty_settlement_sources WHERE source_document_id=@d AND source_kind='ReceivableCredit' ORDER BY id DESC LIMIT 1;";m.Parameters.AddWithValue("@d",documentId);var o=m.ExecuteScalar();if(o!=null&&o!=DBNull.Value)sourceId=Convert.ToInt64(o);}if(sourceId>0)new SqliteCounterpartyAutoAllocationService(_c,_allocation).ApplyFifo(sourceId,userId,utcNow);}}using(var c=_c.Open())using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){if(ProvisionDocumentLinkPolicy.IsUsageDocumentType(type))EnsureUsageEvidence(c,tx,policyId,documentId,journal,counterparty.Value,type,amount,cur,userId,utcNow);EnsureMovement(c,tx,org,policyId,documentId,journal,date,type,amount,cur,userId,utcNow);tx.Commit();}}
  /// <summary>
  /// Counts the gap rows for one document on a fresh connection, so Recover sees rows committed by
  /// RecoverDocument between its two calls.
  /// </summary>
  int GapCount(long id){using(var c=_c.Open())using(var m=c.CreateCommand()){m.CommandText="SELECT COUNT(*) FROM provision_document_evidence_gaps WHERE document_id=@d;";m.Parameters.AddWithValue("@d",id);return Convert.ToInt32(m.ExecuteScalar());}}
  /// <summary>
  /// Works idempotently: if the document already has a usage evidence row, every stored field must
  /// match the expected values. A match returns without inserting, and any difference throws and
  /// leaves the transaction uncommitted. The usage kind is ExpenseUse for ExpenseProvisionUse and
  /// ReceivableWriteOff for every other usage type. The timestamp is stored as round-trip ISO text
  /// in UTC, and a null user is stored as NULL.
  /// </summary>
  static void EnsureUsageEvidence(SqliteConnection c,SqliteTransaction tx,long policyId,long documentId,long journal,long counterpartyId,string type,long amount,string cur,long? user,DateTime now){using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="SELECT policy_id,journal_entry_id,counterparty_id,usage_kind,amount_minor,currency_code FROM provision_usage_evidence WHERE accounting_document_id=@d;";m.Parameters.AddWithValue("@d",documentId);using(var r=m.ExecuteReader())if(r.Read()){string expected=type=="ExpenseProvisionUse"?"ExpenseUse":"ReceivableWriteOff";if(r.GetInt64(0)!=policyId||r.GetInt64(1)!=journal||r.GetInt64(2)!=counterpartyId||r.GetString(3)!=expected||r.GetInt64(4)!=amount||r.GetString(5)!=cur)throw new InvalidOperationException("Existing provision usage evidence conflicts with document.");return;}}using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="INSERT INTO provision_usage_evidence(stable_uid,policy_id,accounting_document_id,journal_entry_id,counterparty_id,usage_kind,amount_minor,currency_code,created_at_utc,created_by_user_id)VALUES(@u,@p,@d,@j,@cp,@k,@a,@c,@n,@by);";m.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());m.Parameters.AddWithValue("@p",policyId);m.Parameters.AddWithValue("@d",documentId);m.Parameters.AddWithValue("@j",journal);m.Parameters.AddWithValue("@cp",counterpartyId);m.Parameters.AddWithValue("@k",type=="ExpenseProvisionUse"?"ExpenseUse":"ReceivableWriteOff");m.Parameters.AddWithValue("@a",amount);m.Parameters.AddWithValue("@c",cur);m.Parameters.AddWithValue("@n",now.ToUniversalTime().ToString("o"));m.Parameters.AddWithValue("@by",(object)user??DBNull.Value);m.ExecuteNonQuery();}}
  /// <summary>
  /// Usage documents lower the provision: with an amount of 5000, the movement is Use with delta
  /// -5000, while other types give Opening with +5000. Only non-reversing movements are compared,
  /// so an existing match is reused and a conflicting one throws. The hash input differs by kind.
  /// For policy 3, document 10, journal 7 and amount 5000, a usage document hashes "3|10|7|-5000"
  /// and an opening hashes "3|OPEN|10|5000". The movement date is the document's accounting date.
  /// </summary>
  static void EnsureMovement(SqliteConnection c,SqliteTransaction tx,long org,long policyId,long documentId,long journal,string date,string type,long amount,string cur,long? user,DateTime now){bool use=ProvisionDocumentLinkPolicy.IsUsageDocumentType(type);string kind=use?"Use":"Opening";long delta=use?-amount:amount;using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="SELECT policy_id,journal_entry_id,movement_kind,delta_minor,currency_code FROM provision_movements WHERE accounting_document_id=@d AND reverses_movement_id IS NULL;";m.Parameters.AddWithValue("@d",documentId);using(var r=m.ExecuteReader())if(r.Read()){if(r.GetInt64(0)!=policyId||r.GetInt64(1)!=journal||r.GetString(2)!=kind||r.GetInt64(3)!=delta||r.GetString(4)!=cur)throw new InvalidOperationException("Existing provision movement conflicts with document.");return;}}using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="INSERT INTO provision_movements(stable_uid,organization_id,policy_id,movement_date_local,movement_kind,delta_minor,currency_code,accounting_document_id,journal_entry_id,movement_sha256,created_at_utc,created_by_user_id)VALUES(@u,@o,@p,@date,@k,@x,@c,@d,@j,@s,@n,@by);";m.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());m.Parameters.AddWithValue("@o",org);m.Parameters.AddWithValue("@p",policyId);m.Parameters.AddWithValue("@date",date);m.Parameters.AddWithValue("@k",kind);m.Parameters.AddWithValue("@x",delta);m.Parameters.AddWithValue("@c",cur);m.Parameters.AddWithValue("@d",documentId);m.Parameters.AddWithValue("@j",journal);m.Parameters.AddWithValue("@s",Sha(use?policyId+"|"+documentId+"|"+journal+"|"+delta:policyId+"|OPEN|"+documentId+"|"+amount));m.Parameters.AddWithValue("@n",now.ToUniversalTime().ToString("o"));m.Parameters.AddWithValue("@by",(object)user??DBNull.Value);m.ExecuteNonQuery();}}
  /// <summary>
  /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters with no separators.
  /// </summary>
  static string Sha(string s){using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant();}
 }
}
