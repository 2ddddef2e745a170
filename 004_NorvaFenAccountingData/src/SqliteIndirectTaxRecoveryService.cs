/*
 * Answers two recovery questions for indirect-tax recognition: how many evidence gaps an
 * organization has, and whether a posted document can be tied to an assessment that still lacks
 * recognition evidence. Each answer comes from a single read-only query on a fresh connection.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
public sealed class SqliteIndirectTaxRecoveryService
{
 private readonly IAccountingConnectionFactory _c;
 public SqliteIndirectTaxRecoveryService(IAccountingConnectionFactory c){_c=c??throw new ArgumentNullException(nameof(c));}
 public int CountEvidenceGaps(long org){using(var c=_c.Open()){using(var q=c.CreateCommand()){q.CommandText="SELECT COUNT(*) FROM indirect_tax_evidence_gaps WHERE organization_id=@o;";q.Parameters.AddWithValue("@o",org);return Convert.ToInt32(q.ExecuteScalar());}}}
 /// <summary>
 /// Returns true only when exactly one posted document matches the assessment. It must share the
 /// organization and currency, carry a total equal to the tax, have a document type that agrees
 /// with the code's direction, and hold a TaxAssessment component naming this assessment with the
 /// same amount. Two such documents give a count of 2 and therefore false, and so does existing
 /// evidence.
 /// </summary>
 public bool CanRecoverRecognition(long assessmentId){using(var c=_c.Open()){using(var q=c.CreateCommand()){q.CommandText="SELECT CASE WHEN COUNT(*)=1 THEN 1 ELSE 0 END FROM accounting_documents d JOIN indirect_tax_assessments a ON a.organization_id=d.organization_id AND a.tax_minor=d.total_minor AND a.currency_code=d.currency_code WHERE a.id=@a AND a.state='Sealed' AND d.status='Posted' AND ((d.document_type='IndirectTaxInputRecognition' AND EXISTS(SELECT 1 FROM indirect_tax_code_revisions r JOIN indirect_tax_codes c ON c.id=r.tax_code_id WHERE r.id=a.tax_code_revision_id AND c.tax_direction='Input')) OR (d.document_type='IndirectTaxOutputRecognition' AND EXISTS(SELECT 1 FROM indirect_tax_code_revisions r JOIN indirect_tax_codes c ON c.id=r.tax_code_id WHERE r.id=a.tax_code_revision_id AND c.tax_direction='Output'))) AND EXISTS(SELECT 1 FROM accounting_document_components ac WHERE ac.accounting_document_id=d.id AND ac.component_code='TaxAssessment' AND ac.dimension_value_stable_uid=CAST(a.id AS TEXT) AND ac.amount_minor=a.tax_minor) AND NOT EXISTS(SELECT 1 FROM indirect_tax_recognition_evidence e WHERE e.assessment_id=a.id);";q.Parameters.AddWithValue("@a",assessmentId);var r=q.ExecuteScalar();return r!=null&&Convert.ToInt64(r)==1;}}}
}
}
