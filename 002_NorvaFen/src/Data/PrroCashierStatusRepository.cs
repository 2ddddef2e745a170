/*
 * Keeps the latest cashier PRRO workflow outcome for each sale or return document, and reads it
 * back. Save upserts one row keyed by operation type and source document id, so a later save
 * overwrites the earlier result but keeps created_at. Get reads by the same key. Both validate the
 * operation type with NormalizeOperation before calling EnsureSchema.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using System;
using System.Globalization;

namespace NorvaFen.Data
{
    public sealed class PrroCashierStatusRepository
    {
        /// <summary>
        /// The CHECK constraint allows the same two values that NormalizeOperation accepts. Store
        /// and saga ids may be NULL.
        /// </summary>
        public void EnsureSchema()
        {
            using var connection=Database.OpenConnection();
            using var command=connection.CreateCommand();
            command.CommandText=@"
CREATE TABLE IF NOT EXISTS prro_cashier_document_status(
 operation_type TEXT NOT NULL,
 source_document_id INTEGER NOT NULL,
 store_id INTEGER NULL,
 saga_id INTEGER NULL,
 result_kind TEXT NOT NULL,
 workflow_status TEXT NULL,
 message TEXT NULL,
 created_at TEXT NOT NULL,
 updated_at TEXT NOT NULL,
 PRIMARY KEY(operation_type,source_document_id),
 CHECK(operation_type IN ('Sale','Return'))
);
CREATE INDEX IF NOT EXISTS ix_prro_cashier_status_store_updated
ON prro_cashier_document_status(store_id,updated_at,operation_type,source_document_id);
CREATE INDEX IF NOT EXISTS ix_prro_cashier_status_saga
ON prro_cashier_document_status(saga_id);
";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// A null result or a non-positive document id is skipped silently and nothing is written.
        /// </summary>
        public void Save(PrroCashierWorkflowResult result)
        {
            if(result is null)
                return;
            if(result.SourceDocumentId<=0)
                return;

            // This runs before EnsureSchema, so an unknown type throws before the database is
            // touched.
            var operation=NormalizeOperation(result.OperationType);
            EnsureSchema();
            var now=DateTime.UtcNow.ToString("o");
            using var connection=Database.OpenConnection();
            using var transaction=Database.BeginWriteTransaction(connection);
            using var command=connection.CreateCommand();
            command.Transaction=transaction;
            // On conflict every column except created_at is replaced. A result without store or
            // saga id therefore clears the stored values to NULL.
            command.CommandText=@"
INSERT INTO prro_cashier_document_status(
 operation_type,source_document_id,store_id,saga_id,result_kind,workflow_status,message,created_at,updated_at)
VALUES(@op,@source,@store,@saga,@kind,@status,@message,@now,@now)
ON CONFLICT(operation_type,source_document_id) DO UPDATE SET
 store_id=excluded.store_id,
 saga_id=excluded.saga_id,
 result_kind=excluded.result_kind,
 workflow_status=excluded.workflow_status,
 message=excluded.message,
 updated_at=excluded.updated_at;";
            command.Parameters.AddWithValue("@op",operation);
            command.Parameters.AddWithValue("@source",result.SourceDocumentId);
            command.Parameters.AddWithValue("@store",result.StoreId is null?DBNull.Value:result.StoreId.Value);
            command.Parameters.AddWithValue("@saga",result.SagaId is null?DBNull.Value:result.SagaId.Value);
            // result_kind is NOT NULL, so a blank ResultKind is stored as "Attention".
            command.Parameters.AddWithValue("@kind",string.IsNullOrWhiteSpace(result.ResultKind)?"Attention":result.ResultKind);
            // SagaStatus is stored in the workflow_status column, and a blank value becomes NULL.
            command.Parameters.AddWithValue("@status",string.IsNullOrWhiteSpace(result.SagaStatus)?DBNull.Value:result.SagaStatus);
            command.Parameters.AddWithValue("@message",string.IsNullOrWhiteSpace(result.Message)?DBNull.Value:result.Message);
            command.Parameters.AddWithValue("@now",now);
            command.ExecuteNonQuery();
            transaction.Commit();
        }

        public PrroCashierStatusRecord? Get(string operationType,long sourceDocumentId)
        {
            // This returns null for a non-positive id, matching Save, which never stores one. An
            // unknown operation type still throws.
            if(sourceDocumentId<=0)return null;
            var operation=NormalizeOperation(operationType);
            EnsureSchema();
            using var connection=Database.OpenConnection();
            using var command=connection.CreateCommand();
            command.CommandText=@"
SELECT operation_type,source_document_id,store_id,saga_id,result_kind,
       COALESCE(workflow_status,''),COALESCE(message,''),created_at,updated_at
FROM prro_cashier_document_status
WHERE operation_type=@op AND source_document_id=@source
LIMIT 1;";
            command.Parameters.AddWithValue("@op",operation);
            command.Parameters.AddWithValue("@source",sourceDocumentId);
            using var reader=command.ExecuteReader();
            if(!reader.Read())return null;
            // COALESCE in the query returns a NULL WorkflowStatus or Message as "", so callers
            // cannot tell a saved blank from one that was never set.
            return new PrroCashierStatusRecord
            {
                OperationType=reader.GetString(0),
                SourceDocumentId=reader.GetInt64(1),
                StoreId=reader.IsDBNull(2)?null:reader.GetInt64(2),
                SagaId=reader.IsDBNull(3)?null:reader.GetInt64(3),
                ResultKind=reader.GetString(4),
                WorkflowStatus=reader.GetString(5),
                Message=reader.GetString(6),
                CreatedAt=Parse(reader.GetString(7)),
                UpdatedAt=Parse(reader.GetString(8))
            };
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "sale" throws. A null value shows as a
        /// dash in the message.
        /// </summary>
        private static string NormalizeOperation(string value)
            =>string.Equals(value,"Sale",StringComparison.Ordinal)
                ?"Sale"
                :string.Equals(value,"Return",StringComparison.Ordinal)
                    ?"Return"
                    :throw new InvalidOperationException("Невідомий тип cashier PRRO документа: "+(value??"—"));
        /// <summary>
        /// Unparseable text becomes DateTime.MinValue instead of throwing.
        /// </summary>
        private static DateTime Parse(string value)=>DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out var d)?d:DateTime.MinValue;
    }
}
