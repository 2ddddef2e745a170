/*
 * Turns a posted document's counterparty journal lines into settlement rows. Obligations come from
 * receivable debits and payable credits; sources come from receivable credits and payable debits.
 * Each public method opens its own connection and transaction and loads the document header. It
 * then runs one classification query over the document's posted lines and inserts one row per
 * classified line, resolving a due date for obligations. The returned number is rows actually
 * written.
 */
using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteCounterpartySettlementProjectionService
    {
        private const string ObligationQuery=
            "SELECT l.id,l.debit_minor,l.credit_minor,\n"
            +"CASE\n"
            +" WHEN l.account_id=(SELECT b.account_id FROM account_role_bindings b WHERE b.organization_id=@org AND b.role_code='CustomerReceivable' AND b.effective_from<=@date AND (b.effective_to IS NULL OR b.effective_to>=@date) ORDER BY b.effective_from DESC LIMIT 1) AND l.debit_minor>0 THEN 'Receivable'\n"
            +" WHEN l.account_id=(SELECT b.account_id FROM account_role_bindings b WHERE b.organization_id=@org AND b.role_code='SupplierPayable' AND b.effective_from<=@date AND (b.effective_to IS NULL OR b.effective_to>=@date) ORDER BY b.effective_from DESC LIMIT 1) AND l.credit_minor>0 THEN 'Payable'\n"
            +" ELSE NULL END kind\n"
            +"FROM journal_entries e\n"
            +"JOIN journal_entry_lines l ON l.journal_entry_id=e.id\n"
            +"WHERE e.accounting_document_id=@document AND e.state='Posted'\n"
            +" AND EXISTS(\n"
            +"  SELECT 1 FROM journal_line_dimensions ld\n"
            +"  JOIN analytic_dimension_types dt ON dt.id=ld.dimension_type_id AND dt.code='Counterparty'\n"
            +"  JOIN analytic_dimension_values dv ON dv.id=ld.dimension_value_id\n"
            +"  JOIN counterparties cp ON cp.stable_uid=dv.stable_uid\n"
            +"  WHERE ld.journal_entry_line_id=l.id AND cp.id=@counterparty\n"
            +" );";

        /// <summary>
        /// Mirrors ObligationQuery with the directions swapped: receivable credits become
        /// 'ReceivableCredit' and payable debits become 'PayableDebit'. Both queries share binding
        /// selection, filters and parameters.
        /// </summary>
        private const string SourceQuery=
            "SELECT l.id,l.debit_minor,l.credit_minor,\n"
            +"CASE\n"
            +" WHEN l.account_id=(SELECT b.account_id FROM account_role_bindings b WHERE b.organization_id=@org AND b.role_code='CustomerReceivable' AND b.effective_from<=@date AND (b.effective_to IS NULL OR b.effective_to>=@date) ORDER BY b.effective_from DESC LIMIT 1) AND l.credit_minor>0 THEN 'ReceivableCredit'\n"
            +" WHEN l.account_id=(SELECT b.account_id FROM account_role_bindings b WHERE b.organization_id=@org AND b.role_code='SupplierPayable' AND b.effective_from<=@date AND (b.effective_to IS NULL OR b.effective_to>=@date) ORDER BY b.effective_from DESC LIMIT 1) AND l.debit_minor>0 THEN 'PayableDebit'\n"
            +" ELSE NULL END kind\n"
            +"FROM journal_entries e\n"
            +"JOIN journal_entry_lines l ON l.journal_entry_id=e.id\n"
            +"WHERE e.accounting_document_id=@document AND e.state='Posted'\n"
            +" AND EXISTS(\n"
            +"  SELECT 1 FROM journal_line_dimensions ld\n"
            +"  JOIN analytic_dimension_types dt ON dt.id=ld.dimension_type_id AND dt.code='Counterparty'\n"
            +"  JOIN analytic_dimension_values dv ON dv.id=ld.dimension_value_id\n"
            +"  JOIN counterparties cp ON cp.stable_uid=dv.stable_uid\n"
            +"  WHERE ld.journal_entry_line_id=l.id AND cp.id=@counterparty\n"
            +" );";

        private readonly IAccountingConnectionFactory _connections;
        public SqliteCounterpartySettlementProjectionService(
            IAccountingConnectionFactory connections) =>
            _connections=connections ?? throw new ArgumentNullException(nameof(connections));

        /// <summary>
        /// All reads and inserts run in one transaction that commits only after the reader loop, so
        /// an exception midway leaves nothing written. The result sums what each insert reported.
        /// </summary>
        public int ProjectObligations(long documentId,DateTime utcNow)
        {
            using var connection=_connections.Open();
            using var tx=SqliteAccountingConnectionFactory.BeginImmediate(connection);
            var document=LoadDocument(connection,tx,documentId);
            // With no counterparty there is nothing to project. The transaction is committed and 0
            // returned before BindQuery, which needs a non-null CounterpartyId.
            if(document.CounterpartyId is null)return CommitZero(tx);
            var inserted=0;
            using(var query=connection.CreateCommand())
            {
                query.Transaction=tx; query.CommandText=ObligationQuery;
                BindQuery(query,document,documentId);
                using var reader=query.ExecuteReader();
                while(reader.Read())
                {
                    // Lines on other accounts, or on a role account in the opposite direction,
                    // come back with a NULL kind and are skipped.
                    if(reader.IsDBNull(3))continue;
                    var kind=reader.GetString(3);
                    // The kind fixes the side: 'Receivable' was tagged only when debit_minor>0, so
                    // it takes the debit; 'Payable' takes the credit. A receivable line with debit
                    // 500 and credit 0 gives amount 500.
                    var amount=kind=="Receivable"?reader.GetInt64(1):reader.GetInt64(2);
                    inserted+=InsertObligation(connection,tx,document,
                        reader.GetInt64(0),kind,amount,utcNow);
                }
            }
            tx.Commit();
            return inserted;
        }

        /// <summary>
        /// Same flow as ProjectObligations using SourceQuery and InsertSource, with no due date
        /// resolved.
        /// </summary>
        public int ProjectSources(long documentId,DateTime utcNow)
        {
            using var connection=_connections.Open();
            using var tx=SqliteAccountingConnectionFactory.BeginImmediate(connection);
            var document=LoadDocument(connection,tx,documentId);
            if(document.CounterpartyId is null)return CommitZero(tx);
            var inserted=0;
            using(var query=connection.CreateCommand())
            {
                query.Transaction=tx;
                query.CommandText=SourceQuery;
                BindQuery(query,document,documentId);
                using var reader=query.ExecuteReader();
                while(reader.Read())
                {
                    if(reader.IsDBNull(3))continue;
                    var kind=reader.GetString(3);
                    // ReceivableCredit was tagged on credit_minor>0, so it takes column 2;
                    // PayableDebit takes the debit in column 1.
                    var amount=kind=="ReceivableCredit"
                        ?reader.GetInt64(2):reader.GetInt64(1);
                    inserted+=InsertSource(connection,tx,document,
                        reader.GetInt64(0),kind,amount,utcNow);
                }
            }
            tx.Commit();
            return inserted;
        }

        /// <summary>
        /// Reads the header within the caller's transaction. It throws when the id is absent or the
        /// status is anything but Posted or Reversed.
        /// </summary>
        private static SettlementDocument LoadDocument(
            SqliteConnection connection,SqliteTransaction tx,long documentId)
        {
            using var q=connection.CreateCommand();
            q.Transaction=tx;
            q.CommandText=
            "SELECT organization_id,counterparty_id,contract_id,accounting_date_local,currency_code,status\n"
            +"FROM accounting_documents WHERE id=@id;";
            q.Parameters.AddWithValue("@id",documentId);
            using var r=q.ExecuteReader();
            if(!r.Read())throw new InvalidOperationException("Document not found.");
            var status=r.GetString(5);
            if(status!="Posted"&&status!="Reversed")
                throw new InvalidOperationException(
                    "Only Posted/Reversed documents can project settlement evidence.");
            return new SettlementDocument
            {
                Id=documentId,
                OrganizationId=r.GetInt64(0),
                CounterpartyId=r.IsDBNull(1)?(long?)null:r.GetInt64(1),
                ContractId=r.IsDBNull(2)?(long?)null:r.GetInt64(2),
                AccountingDateLocal=r.GetString(3),
                CurrencyCode=r.GetString(4)
            };
        }

        private static void BindQuery(SqliteCommand q,
            SettlementDocument document,long documentId)
        {
            q.Parameters.AddWithValue("@org",document.OrganizationId);
            q.Parameters.AddWithValue("@date",document.AccountingDateLocal);
            q.Parameters.AddWithValue("@document",documentId);
            q.Parameters.AddWithValue("@counterparty",document.CounterpartyId!.Value);
        }

        /// <summary>
        /// Each row gets a fresh uppercase GUID as stable_uid and a due date from ResolveDue. Under
        /// INSERT OR IGNORE a row rejected by a table constraint is skipped and ExecuteNonQuery
        /// returns 0, so the caller's count stays at rows actually added.
        /// </summary>
        private static int InsertObligation(
            SqliteConnection connection,SqliteTransaction tx,
            SettlementDocument document,long journalLineId,
            string kind,long amount,DateTime utcNow)
        {
            using var q=connection.CreateCommand();
            q.Transaction=tx;
            q.CommandText=
            "INSERT OR IGNORE INTO counterparty_settlement_obligations(\n"
            +"stable_uid,organization_id,counterparty_id,contract_id,obligation_kind,source_document_id,\n"
            +"source_journal_entry_line_id,amount_minor,currency_code,due_date_local,created_at_utc)\n"
            +"VALUES(@uid,@org,@counterparty,@contract,@kind,@document,@line,@amount,@currency,@due,@now);";
            q.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());
            BindCommon(q,document,journalLineId,kind,amount,utcNow);
            q.Parameters.AddWithValue("@due",
                ResolveDue(connection,tx,document,kind));
            return q.ExecuteNonQuery();
        }

        /// <summary>
        /// Same as InsertObligation for the sources table, except the accounting date is stored as
        /// source_date_local and no due date is looked up.
        /// </summary>
        private static int InsertSource(
            SqliteConnection connection,SqliteTransaction tx,
            SettlementDocument document,long journalLineId,
            string kind,long amount,DateTime utcNow)
        {
            using var q=connection.CreateCommand();
            q.Transaction=tx;
            q.CommandText=
            "INSERT OR IGNORE INTO counterparty_settlement_sources(\n"
            +"stable_uid,organization_id,counterparty_id,contract_id,source_kind,source_document_id,\n"
            +"source_journal_entry_line_id,amount_minor,currency_code,source_date_local,created_at_utc)\n"
            +"VALUES(@uid,@org,@counterparty,@contract,@kind,@document,@line,@amount,@currency,@date,@now);";
            q.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D").ToUpperInvariant());
            BindCommon(q,document,journalLineId,kind,amount,utcNow);
            return q.ExecuteNonQuery();
        }

        /// <summary>
        /// A missing contract is bound as DBNull so the column stays NULL. The timestamp is
        /// converted to UTC and written in round-trip format.
        /// </summary>
        private static void BindCommon(SqliteCommand q,
            SettlementDocument document,long journalLineId,
            string kind,long amount,DateTime utcNow)
        {
            q.Parameters.AddWithValue("@org",document.OrganizationId);
            q.Parameters.AddWithValue("@counterparty",document.CounterpartyId!.Value);
            q.Parameters.AddWithValue("@contract",
                document.ContractId.HasValue?document.ContractId.Value:(object)DBNull.Value);
            q.Parameters.AddWithValue("@kind",kind);
            q.Parameters.AddWithValue("@document",document.Id);
            q.Parameters.AddWithValue("@line",journalLineId);
            q.Parameters.AddWithValue("@amount",amount);
            q.Parameters.AddWithValue("@currency",document.CurrencyCode);
            q.Parameters.AddWithValue("@date",document.AccountingDateLocal);
            q.Parameters.AddWithValue("@now",utcNow.ToUniversalTime().ToString("o"));
        }

        private static string ResolveDue(
            SqliteConnection connection,SqliteTransaction tx,
            SettlementDocument document,string kind)
        {
            using var q=connection.CreateCommand();
            q.Transaction=tx;
            q.CommandText=
            "SELECT COALESCE(\n"
            +" (SELECT due_date_local FROM counterparty_document_terms WHERE accounting_document_id=@document),\n"
            +" date(@date,'+'||COALESCE((SELECT CASE WHEN @kind='Receivable' THEN receivable_due_days ELSE payable_due_days END\n"
            +" FROM counterparty_settlement_profiles WHERE organization_id=@org AND counterparty_id=@counterparty\n"
            +" AND currency_code=@currency AND is_active=1),0)||' day'));";
            q.Parameters.AddWithValue("@document",document.Id);
            q.Parameters.AddWithValue("@date",document.AccountingDateLocal);
            q.Parameters.AddWithValue("@kind",kind);
            q.Parameters.AddWithValue("@org",document.OrganizationId);
            q.Parameters.AddWithValue("@counterparty",document.CounterpartyId!.Value);
            q.Parameters.AddWithValue("@currency",document.CurrencyCode);
            return Convert.ToString(q.ExecuteScalar())!;
        }

        /// <summary>
        /// Commits on the early exit so the transaction ends the same way as a full run.
        /// </summary>
        private static int CommitZero(SqliteTransaction tx)
        {tx.Commit();return 0;}

        private sealed class SettlementDocument
        {
            public long Id{get;set;}
            public long OrganizationId{get;set;}
            public long? CounterpartyId{get;set;}
            public long? ContractId{get;set;}
            public string AccountingDateLocal{get;set;}=string.Empty;
            public string CurrencyCode{get;set;}=string.Empty;
        }
    }
}
