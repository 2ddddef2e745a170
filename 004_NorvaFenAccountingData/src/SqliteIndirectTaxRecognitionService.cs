/*
 * Turns a sealed indirect-tax assessment into an accounting document draft and later records
 * recognition evidence with a matching tax movement. BuildDraft reads the assessment with its tax
 * code direction and contra role and hands a draft to the document repository. RecordEvidence
 * takes the resulting document and journal ids and writes an evidence row and a movement in one
 * immediate transaction. The evidence row marks an assessment as recognized, because BuildDraft
 * refuses any assessment that already has one.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
public sealed class SqliteIndirectTaxRecognitionService
{
 private readonly IAccountingConnectionFactory _c; private readonly IAccountingDocumentRepository _d; private readonly SqliteAccountingPostingService _p;
 public SqliteIndirectTaxRecognitionService(IAccountingConnectionFactory c,IAccountingDocumentRepository d,SqliteAccountingPostingService p){_c=c??throw new ArgumentNullException(nameof(c));_d=d??throw new ArgumentNullException(nameof(d));_p=p??throw new ArgumentNullException(nameof(p));}
 /// <summary>
 /// Returns the id of the draft created by the document repository; nothing here posts the
 /// document.
 /// </summary>
 public long BuildDraft(long assessmentId,long?user,DateTime utc){
 // Only an assessment in state 'Sealed' with no recognition evidence row qualifies. The joins
 // through the code revision supply the tax direction and the contra role code.
 using(var c=_c.Open()){using(var q=c.CreateCommand()){q.CommandText="SELECT a.organization_id,a.assessment_date_local,a.currency_code,a.tax_minor,c.tax_direction,r.contra_role_code FROM indirect_tax_assessments a JOIN indirect_tax_code_revisions r ON r.id=a.tax_code_revision_id JOIN indirect_tax_codes c ON c.id=r.tax_code_id WHERE a.id=@id AND a.state='Sealed' AND NOT EXISTS(SELECT 1 FROM indirect_tax_recognition_evidence e WHERE e.assessment_id=a.id);";q.Parameters.AddWithValue("@id",assessmentId);using(var r=q.ExecuteReader()){
 // A direction of "Input" yields an input recognition document, and any other value yields an
 // output one. The document date and accounting date both come from the assessment date, and the
 // total is the assessment's tax amount.
 if(!r.Read())throw new InvalidOperationException("Assessment is not ready for recognition.");var direction=r.GetString(4);var draft=new AccountingDocumentDraft{OrganizationId=r.GetInt64(0),DocumentType=direction=="Input"?"IndirectTaxInputRecognition":"IndirectTaxOutputRecognition",DocumentDateLocal=DateTime.Parse(r.GetString(1)),AccountingDateLocal=DateTime.Parse(r.GetString(1)),CurrencyCode=r.GetString(2),TotalMinor=r.GetInt64(3),SourceKind="System",Memo="Indirect tax recognition"};
 // Each of the two components carries the full tax amount. One is tagged with the contra role and
 // the other with the assessment id as invariant text, the form CanRecoverRecognition compares
 // against CAST(a.id AS TEXT).
 draft.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="TaxContraRole",AmountMinor=draft.TotalMinor,DimensionTypeCode="Custom",DimensionValueStableUid=r.GetString(5)});draft.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="TaxAssessment",AmountMinor=draft.TotalMinor,DimensionTypeCode="Custom",DimensionValueStableUid=assessmentId.ToString(CultureInfo.InvariantCulture)});return _d.CreateDraft(draft,user,utc).Id;}}}}
 public long RecordEvidence(long assessmentId,long documentId,long journalId,long?user,DateTime utc){
 // Unlike BuildDraft, this read does not check the assessment state or existing evidence; it only
 // requires the assessment row to exist.
 using(var c=_c.Open()){using(var tx=SqliteAccountingConnectionFactory.BeginImmediate(c)){string direction,cur,date;long org,tax;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT c.tax_direction,a.currency_code,a.assessment_date_local,a.organization_id,a.tax_minor FROM indirect_tax_assessments a JOIN indirect_tax_code_revisions r ON r.id=a.tax_code_revision_id JOIN indirect_tax_codes c ON c.id=r.tax_code_id WHERE a.id=@a;";q.Parameters.AddWithValue("@a",assessmentId);using(var r=q.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Assessment missing.");direction=r.GetString(0);cur=r.GetString(1);date=r.GetString(2);org=r.GetInt64(3);tax=r.GetInt64(4);}}
 // The value returned to the caller is the rowid of this evidence insert, not the rowid of the
 // movement written next.
 long movementId;using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO indirect_tax_recognition_evidence(stable_uid,assessment_id,organization_id,accounting_document_id,journal_entry_id,direction,tax_minor,currency_code,created_at_utc,created_by_user_id)VALUES(@u,@a,@o,@d,@j,@dir,@t,@cur,@n,@by);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());cmd.Parameters.AddWithValue("@a",assessmentId);cmd.Parameters.AddWithValue("@o",org);cmd.Parameters.AddWithValue("@d",documentId);cmd.Parameters.AddWithValue("@j",journalId);cmd.Parameters.AddWithValue("@dir",direction);cmd.Parameters.AddWithValue("@t",tax);cmd.Parameters.AddWithValue("@cur",cur);cmd.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));cmd.Parameters.AddWithValue("@by",(object)user??DBNull.Value);movementId=Convert.ToInt64(cmd.ExecuteScalar());}
 // Only one delta is set, chosen by direction: an Input assessment with tax 1500 gives input_delta
 // 1500 and output_delta 0, and a direction other than Input or Output gives zero on both. Both
 // inserts commit together, so a failure here also leaves no evidence row behind.
 using(var movement=c.CreateCommand()){movement.Transaction=tx;movement.CommandText="INSERT INTO indirect_tax_movements(stable_uid,organization_id,movement_date_local,movement_kind,input_delta_minor,output_delta_minor,currency_code,accounting_document_id,journal_entry_id,created_at_utc,created_by_user_id)VALUES(@u,@o,@d,'Recognition',@i,@out,@cur,@doc,@j,@n,@by);";movement.Parameters.AddWithValue("@u",Guid.NewGuid().ToString("D").ToUpperInvariant());movement.Parameters.AddWithValue("@o",org);movement.Parameters.AddWithValue("@d",date);movement.Parameters.AddWithValue("@i",direction=="Input"?tax:0L);movement.Parameters.AddWithValue("@out",direction=="Output"?tax:0L);movement.Parameters.AddWithValue("@cur",cur);movement.Parameters.AddWithValue("@doc",documentId);movement.Parameters.AddWithValue("@j",journalId);movement.Parameters.AddWithValue("@n",utc.ToUniversalTime().ToString("o"));movement.Parameters.AddWithValue("@by",(object)user??DBNull.Value);movement.ExecuteNonQuery();}tx.Commit();return movementId;}}}
}
}
