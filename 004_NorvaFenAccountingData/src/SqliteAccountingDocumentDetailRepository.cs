/*
 * Reads one accounting document and everything attached to it from SQLite into a single
 * AccountingDocumentDetail graph. Get opens one connection from the injected factory and runs
 * every loader on it in turn. The header query creates the detail object. Each later loader, keyed
 * by the header's Id, then appends rows to a collection or sets an optional evidence property.
 * Direct lines and journal entries run nested queries for their child rows on the same connection
 * while the outer reader is still open. Stored text timestamps are parsed by two helpers: one
 * leaves local dates without a kind, and the other normalizes to UTC.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// The factory is kept for the repository's lifetime, and each Get call opens and disposes its
    /// own connection from it. A null factory is rejected at construction.
    /// </summary>
    public sealed class SqliteAccountingDocumentDetailRepository{private readonly IAccountingConnectionFactory _connections;public SqliteAccountingDocumentDetailRepository(IAccountingConnectionFactory c){_connections=c??throw new ArgumentNullException("c");}
/// <summary>
/// Ids of zero or below fail before any database access. LoadHeader must run first because it
/// throws when the document is missing and produces the object whose Id the other loaders read. The
/// later loaders each fill a separate member. The using block disposes the connection on return or
/// on any exception.
/// </summary>
public AccountingDocumentDetail Get(long documentId){if(documentId<=0)throw new ArgumentOutOfRangeException("documentId");using(SqliteConnection c=_connections.Open()){AccountingDocumentDetail d=LoadHeader(c,documentId);LoadLines(c,d);LoadPayments(c,d);LoadComponents(c,d);LoadDirectLines(c,d);LoadJournals(c,d);LoadSource(c,d);LoadApplicationEvidence(c,d);return d;}}
/// <summary>
/// The organization join is inner, so a document whose organization row is missing reports not
/// found. The details, counterparty and contract joins are LEFT joins whose absent rows become
/// nulls; for example, no contract gives a null ContractNumber. Reader ordinals must follow the
/// SELECT order, so inserting a column shifts every later index. Fields read without IsDBNull throw
/// if their column holds NULL.
/// </summary>
static AccountingDocumentDetail LoadHeader(SqliteConnection c,long id){using(SqliteCommand q=c.CreateCommand()){q.CommandText="SELECT d.id,d.stable_uid,d.organization_id,o.display_name,o.legal_name,o.legal_form,o.tax_id,o.vat_number,od.legal_address,od.director_name,od.accountant_name,d.document_type,d.document_number,d.document_date_local,d.accounting_date_local,d.status,d.currency_code,d.total_minor,d.counterparty_id,cp.display_name,cp.legal_name,cp.tax_id,ct.number,d.source_kind,d.warehouse_dimension_stable_uid,d.memo,d.posting_rule_revision_id FROM accounting_documents d JOIN organizations o ON o.id=d.organization_id LEFT JOIN organization_details od ON od.organization_id=o.id LEFT JOIN counterparties cp ON cp.id=d.counterparty_id LEFT JOIN contracts ct ON ct.id=d.contract_id WHERE d.id=@id LIMIT 1;";q.Parameters.AddWithValue("@id",id);using(SqliteDataReader r=q.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Accounting document not found.");return new AccountingDocumentDetail{Id=r.GetInt64(0),StableUid=r.GetString(1),OrganizationId=r.GetInt64(2),OrganizationName=r.GetString(3),OrganizationLegalName=r.IsDBNull(4)?null:r.GetString(4),OrganizationLegalForm=r.IsDBNull(5)?null:r.GetString(5),OrganizationTaxId=r.IsDBNull(6)?null:r.GetString(6),OrganizationVatNumber=r.IsDBNull(7)?null:r.GetString(7),OrganizationLegalAddress=r.IsDBNull(8)?null:r.GetString(8),OrganizationDirectorName=r.IsDBNull(9)?null:r.GetString(9),OrganizationAccountantName=r.IsDBNull(10)?null:r.GetString(10),DocumentType=r.GetString(11),DocumentNumber=r.GetString(12),DocumentDateLocal=Local(r.GetString(13)),AccountingDateLocal=Local(r.GetString(14)),Status=r.GetString(15),CurrencyCode=r.GetString(16),TotalMinor=r.GetInt64(17),CounterpartyId=r.IsDBNull(18)?(long?)null:r.GetInt64(18),CounterpartyName=r.IsDBNull(19)?null:r.GetString(19),CounterpartyLegalName=r.IsDBNull(20)?null:r.GetString(20),CounterpartyTaxId=r.IsDBNull(21)?null:r.GetString(21),ContractNumber=r.IsDBNull(22)?null:r.GetString(22),SourceKind=r.GetString(23),WarehouseStableUid=r.IsDBNull(24)?null:r.GetString(24),Memo=r.IsDBNull(25)?null:r.GetString(25),PostingRuleRevisionId=r.IsDBNull(26)?(long?)null:r.GetInt64(26)};}}}
/// <summary>
/// Lines come back in line_no order. The quantity is kept as the stored string, not parsed as a
/// number. Only line_total_minor is required; the other nullable columns map to null.
/// </summary>
static void LoadLines(SqliteConnection c,AccountingDocumentDetail d){using(SqliteCommand q=c.CreateCommand()){q.CommandText="SELECT line_no,external_product_key,product_name_snapshot,unit_code_snapshot,quantity_decimal,unit_price_minor,line_total_minor,cost_total_minor,memo FROM accounting_document_lines WHERE accounting_document_id=@id ORDER BY line_no;";q.Parameters.AddWithValue("@id",d.Id);using(SqliteDataReader r=q.ExecuteReader())while(r.Read())d.Lines.Add(new AccountingDocumentDetailLine{LineNo=r.GetInt32(0),ExternalProductKey=r.IsDBNull(1)?null:r.GetString(1),ProductName=r.IsDBNull(2)?null:r.GetString(2),UnitCode=r.IsDBNull(3)?null:r.GetString(3),QuantityDecimal=r.IsDBNull(4)?null:r.GetString(4),UnitPriceMinor=r.IsDBNull(5)?(long?)null:r.GetInt64(5),LineTotalMinor=r.GetInt64(6),CostTotalMinor=r.IsDBNull(7)?(long?)null:r.GetInt64(7),Memo=r.IsDBNull(8)?null:r.GetString(8)});}}
/// <summary>
/// Payment type and amount are required. A payment's dimension type and value are optional and map
/// to null.
/// </summary>
static void LoadPayments(SqliteConnection c,AccountingDocumentDetail d){using(SqliteCommand q=c.CreateCommand()){q.CommandText="SELECT line_no,payment_type,amount_minor,dimension_type_code,dimension_value_stable_uid,memo FROM accounting_document_payments WHERE accounting_document_id=@id ORDER BY line_no;";q.Parameters.AddWithValue("@id",d.Id);using(SqliteDataReader r=q.ExecuteReader())while(r.Read())d.Payments.Add(new AccountingDocumentDetailPayment{LineNo=r.GetInt32(0),PaymentType=r.GetString(1),AmountMinor=r.GetInt64(2),DimensionTypeCode=r.IsDBNull(3)?null:r.GetString(3),DimensionValueStableUid=r.IsDBNull(4)?null:r.GetString(4),Memo=r.IsDBNull(5)?null:r.GetString(5)});}}
/// <summary>
/// Components are ordered by their code, because this table has no line number.
/// </summary>
static void LoadComponents(SqliteConnection c,AccountingDocumentDetail d){using(SqliteCommand q=c.CreateCommand()){q.CommandText="SELECT component_code,amount_minor,dimension_type_code,dimension_value_stable_uid,memo FROM accounting_document_components WHERE accounting_document_id=@id ORDER BY component_code;";q.Parameters.AddWithValue("@id",d.Id);using(SqliteDataReader r=q.ExecuteReader())while(r.Read())d.Components.Add(new AccountingDocumentDetailComponent{Code=r.GetString(0),AmountMinor=r.GetInt64(1),DimensionTypeCode=r.IsDBNull(2)?null:r.GetString(2),DimensionValueStableUid=r.IsDBNull(3)?null:r.GetString(3),Memo=r.IsDBNull(4)?null:r.GetString(4)});}}
/// <summary>
/// Column 0, the direct line's own row id, is not stored on the detail. It is used only to load
/// that line's dimensions before the line is appended.
/// </summary>
static void LoadDirectLines(SqliteConnection c,AccountingDocumentDetail d){using(SqliteCommand q=c.CreateCommand()){q.CommandText="SELECT l.id,l.line_no,a.id,a.code,a.name,l.debit_minor,l.credit_minor,l.memo FROM accounting_document_direct_lines l JOIN accounts a ON a.id=l.account_id WHERE l.accounting_document_id=@id ORDER BY l.line_no;";q.Parameters.AddWithValue("@id",d.Id);using(SqliteDataReader r=q.ExecuteReader())while(r.Read()){var line=new AccountingDocumentDirectLineDetail{LineNo=r.GetInt32(1),AccountId=r.GetInt64(2),AccountCode=r.GetString(3),AccountName=r.GetString(4),DebitMinor=r.GetInt64(5),CreditMinor=r.GetInt64(6),Memo=r.IsDBNull(7)?null:r.GetString(7)};LoadDirectDimensions(c,r.GetInt64(0),line);d.DirectLines.Add(line);}}}
/// <summary>
/// Each row adds a dimension type code with its value's stable uid, in type-code order.
/// </summary>
static void LoadDirectDimensions(SqliteConnection c,long lineId,AccountingDocumentDirectLineDetail line){using(SqliteCommand q=c.CreateCommand()){q.CommandText="SELECT dimension_type_code,dimension_value_stable_uid FROM accounting_document_direct_line_dimensions WHERE direct_line_id=@id ORDER BY dimension_type_code;";q.Parameters.AddWithValue("@id",lineId);using(SqliteDataReader r=q.ExecuteReader())while(r.Read())line.Dimensions.Add(r.GetString(0),r.GetString(1));}}
/// <summary>
/// Entries are ordered by id, and each one's lines are loaded before the entry is appended.
/// ReversesEntryId is null unless the column holds an id.
/// </summary>
static void LoadJournals(SqliteConnection c,AccountingDocumentDetail d){using(SqliteCommand q=c.CreateCommand()){q.CommandText="SELECT id,stable_uid,state,entry_date_local,reverses_entry_id FROM journal_entries WHERE accounting_document_id=@id ORDER BY id;";q.Parameters.AddWithValue("@id",d.Id);using(SqliteDataReader r=q.ExecuteReader())while(r.Read()){var j=new AccountingJournalEntryDetail{Id=r.GetInt64(0),StableUid=r.GetString(1),State=r.GetString(2),EntryDateLocal=Local(r.GetString(3)),ReversesEntryId=r.IsDBNull(4)?(long?)null:r.GetInt64(4)};LoadJournalLines(c,j);d.JournalEntries.Add(j);}}}
/// <summary>
/// Unlike direct lines, only the account code and name are kept, not the account id. Each journal
/// line carries its own currency code.
/// </summary>
static void LoadJournalLines(SqliteConnection c,AccountingJournalEntryDetail j){using(SqliteCommand q=c.CreateCommand()){q.CommandText="SELECT l.id,l.line_no,a.code,a.name,l.debit_minor,l.credit_minor,l.currency_code,l.memo FROM journal_entry_lines l JOIN accounts a ON a.id=l.account_id WHERE l.journal_entry_id=@id ORDER BY l.line_no;";q.Parameters.AddWithValue("@id",j.Id);using(SqliteDataReader r=q.ExecuteReader())while(r.Read()){var line=new AccountingJournalLineDetail{LineNo=r.GetInt32(1),AccountCode=r.GetString(2),AccountName=r.GetString(3),DebitMinor=r.GetInt64(4),CreditMinor=r.GetInt64(5),CurrencyCode=r.GetString(6),Memo=r.IsDBNull(7)?null:r.GetString(7)};LoadJournalDimensions(c,r.GetInt64(0),line);j.Lines.Add(line);}}}
/// <summary>
/// Type and value ids are resolved through inner joins to the type code and value stable uid. A
/// link whose type or value row is absent is therefore not returned.
/// </summary>
static void LoadJournalDimensions(SqliteConnection c,long lineId,AccountingJournalLineDetail line){using(SqliteCommand q=c.CreateCommand()){q.CommandText="SELECT t.code,v.stable_uid FROM journal_line_dimensions d JOIN analytic_dimension_types t ON t.id=d.dimension_type_id JOIN analytic_dimension_values v ON v.id=d.dimension_value_id WHERE d.journal_entry_line_id=@id ORDER BY t.code;";q.Parameters.AddWithValue("@id",lineId);using(SqliteDataReader r=q.ExecuteReader())while(r.Read())line.Dimensions.Add(r.GetString(0),r.GetString(1));}}
/// <summary>
/// At most one row is read. With no row, Source is left as it was. The entity version is read as a
/// 32-bit integer, and the occurrence time goes through the UTC parser.
/// </summary>
static void LoadSource(SqliteConnection c,AccountingDocumentDetail d){using(SqliteCommand q=c.CreateCommand()){q.CommandText="SELECT source_system,source_installation_id,source_entity_type,source_entity_id,source_entity_version,source_event_id,occurred_at_utc,payload_sha256 FROM source_document_links WHERE accounting_document_id=@id LIMIT 1;";q.Parameters.AddWithValue("@id",d.Id);using(SqliteDataReader r=q.ExecuteReader())if(r.Read())d.Source=new AccountingSourceEvidenceDetail{SourceSystem=r.GetString(0),SourceInstallationId=r.GetString(1),SourceEntityType=r.GetString(2),SourceEntityId=r.GetString(3),SourceEntityVersion=r.GetInt32(4),SourceEventId=r.GetString(5),OccurredAtUtc=Utc(r.GetString(6)),PayloadSha256=r.GetString(7)};}}
/// <summary>
/// Like the source link, at most one row is read. All six columns are read as non-null, so a NULL
/// in any of them throws.
/// </summary>
static void LoadApplicationEvidence(SqliteConnection c,AccountingDocumentDetail d){using(SqliteCommand q=c.CreateCommand()){q.CommandText="SELECT integration_inbox_id,projected_document_type,projected_document_sha256,posting_rule_revision_id,journal_entry_id,applied_at_utc FROM integration_application_evidence WHERE accounting_document_id=@id LIMIT 1;";q.Parameters.AddWithValue("@id",d.Id);using(SqliteDataReader r=q.ExecuteReader())if(r.Read())d.ApplicationEvidence=new AccountingApplicationEvidenceDetail{IntegrationInboxId=r.GetInt64(0),ProjectedDocumentType=r.GetString(1),ProjectedDocumentSha256=r.GetString(2),PostingRuleRevisionId=r.GetInt64(3),JournalEntryId=r.GetInt64(4),AppliedAtUtc=Utc(r.GetString(5))};}}
/// <summary>
/// Parses with the current culture and then forces Unspecified kind, so a date-only string becomes
/// midnight with no time-zone meaning. Later ToUniversalTime or ToLocalTime calls therefore assume
/// local time.
/// </summary>
static DateTime Local(string v)=>DateTime.SpecifyKind(DateTime.Parse(v),DateTimeKind.Unspecified);
/// <summary>
/// RoundtripKind keeps a trailing Z as UTC. An explicit offset is converted through local time and
/// back, so 10:00+02:00 ends as 08:00 UTC. Text with no zone designator is treated as local time by
/// ToUniversalTime.
/// </summary>
static DateTime Utc(string v)=>DateTime.Parse(v,null,System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();}}
