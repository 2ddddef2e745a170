/*
 * Prepares accounting outbox events for posted historical documents in two phases. Preview checks
 * six document tables. For each it counts rows up to a max-id watermark that have a live identity
 * but no accounting event at their current revision, and rows whose identity is missing or
 * unusable. It then hashes a canonical text of these numbers. Execute rebuilds the preview with
 * the approved watermarks and date and stops unless the hashes match. It then backs up the
 * database, commits a Running run row, and in one write transaction enqueues events, checks the
 * count, hashes the new outbox rows, completes the run and writes an audit entry. Any failure
 * after the run row exists marks it Failed and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Accounting
{
    /// <summary>
    /// Holds no state of its own: every method opens connections through Database, so the preview
    /// object handed from Preview to Execute is the only link between the two phases.
    /// </summary>
    public sealed class AccountingHistoryPreparationService
    {
        /// <summary>
        /// Each call makes a new PreviewId and reads fresh watermarks. The optional date is cut to
        /// midnight, so only its calendar day limits the rows.
        /// </summary>
        public AccountingHistoryPreview Preview(DateTime? fromDateLocal = null)
        {
            using (SqliteConnection connection = Database.OpenConnection())
                return BuildPreview(connection, null, fromDateLocal?.Date);
        }

        /// <summary>
        /// The caller must pass back the preview it showed, unchanged. The guards run before any
        /// database access: null, a preview with no id or hash, a preview whose CanExecute flag is
        /// false, then a missing user.
        /// </summary>
        public AccountingHistoryPreparationResult Execute(
            AccountingHistoryPreview approvedPreview,
            long userId)
        {
            if (approvedPreview == null)
                throw new ArgumentNullException("approvedPreview");
            // A preview without an id or hash cannot have come from BuildPreview, so there is
            // nothing to compare against.
            if (approvedPreview.PreviewId == Guid.Empty ||
                string.IsNullOrWhiteSpace(approvedPreview.PreviewSha256))
            {
                throw new InvalidOperationException(
                    "Спочатку сформуйте preview історії для Бухгалтерії.");
            }
            if (!approvedPreview.CanExecute)
            {
                throw new InvalidOperationException(
                    "У проведених документах є проблеми стабільної ідентичності. Підготовку історії заблоковано.");
            }
            if (userId <= 0)
                throw new InvalidOperationException("Не визначено користувача для журналу підготовки історії.");

            // Rebuilt with the approved preview as fixedWatermarks. PreviewId, the date and all
            // six max ids are reused, and only identity and counts are re-read. An equal hash
            // therefore means identity and every count inside the same window are unchanged.
            AccountingHistoryPreview current;
            using (SqliteConnection connection = Database.OpenConnection())
            {
                current = BuildPreview(
                    connection,
                    approvedPreview,
                    approvedPreview.FromDateLocal);
            }
            // Both hashes are lowercase hex from Sha256, so an ordinal comparison is exact.
            if (!string.Equals(
                    current.PreviewSha256,
                    approvedPreview.PreviewSha256,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Дані змінилися після preview. Оновіть попередній перегляд і підтвердьте операцію ще раз.");
            }

            // The backup is taken before any write. If it or its path is null, the run row stores
            // NULL as its backup path.
            BackupInfo backup = new BackupService().CreatePreImportBackup();
            DateTime startedAt = DateTime.UtcNow;
            // StartRun commits on its own connection, so the Running row survives even when the
            // main transaction below rolls back. The catch block then finds that row by runId.
            long runId = StartRun(approvedPreview, userId, backup?.FilePath, startedAt);
            try
            {
                using (SqliteConnection connection = Database.OpenConnection())
                using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
                {
                    // Checked again inside the write transaction: the identity must still match
                    // the preview and outbox capture must be switched on.
                    DemandCaptureEnabled(connection, tx, approvedPreview);
                    // Highest outbox id before anything is enqueued. Every accounting-contract row
                    // with a larger id is hashed afterwards as this run's output. For example, if
                    // this is 500 and three events are added, the rows with ids above 500 feed
                    // ComputeResultSha256.
                    long afterOutboxId = ScalarLong(
                        connection,
                        tx,
                        "SELECT COALESCE(MAX(id),0) FROM sync_outbox;");
                    // Grows only when a writer call returns true. A call that returns false leaves
                    // it unchanged, and the count check further down then fails.
                    int created = 0;

                    // Each of the six loops passes the same table, entity type, event type,
                    // predicate and watermark as the matching CountMissing call in BuildPreview.
                    // That keeps candidates and previewed counts in step, and changing one side
                    // alone makes the count check throw.
                    foreach (long id in ReadCandidateIds(connection, tx,
                        "sales", "Sale", "SALE_POSTED",
                        WithDate("d.status='Posted'", "COALESCE(d.posted_at,d.created_at)", approvedPreview.FromDateLocal),
                        approvedPreview.MaxSaleId,
                        approvedPreview.SourceInstallationId))
                    {
                        if (AccountingOutboxWriter.EnqueueSalePosted(connection, tx, id)) created++;
                    }
                    foreach (long id in ReadCandidateIds(connection, tx,
                        "sale_returns", "SaleReturn", "SALE_RETURN_POSTED",
                        WithDate("d.status='Posted'", "COALESCE(d.posted_at,d.created_at)", approvedPreview.FromDateLocal),
                        approvedPreview.MaxReturnId,
                        approvedPreview.SourceInstallationId))
                    {
                        if (AccountingOutboxWriter.EnqueueSaleReturnPosted(connection, tx, id)) created++;
                    }
                    foreach (long id in ReadCandidateIds(connection, tx,
                        "purchase_sessions", "PurchaseSession", "PURCHASE_SESSION_POSTED",
                        WithDate("d.status='Posted'", "COALESCE(d.posted_at,d.created_at)", approvedPreview.FromDateLocal),
                        approvedPreview.MaxPurchaseSessionId,
                        approvedPreview.SourceInstallationId))
                    {
                        if (AccountingOutboxWriter.EnqueuePurchaseSessionPosted(connection, tx, id)) created++;
                    }
                    // Supplier payments have no status filter ('1=1') and are dated by created_at
                    // alone.
                    foreach (long id in ReadCandidateIds(connection, tx,
                        "supplier_payments", "SupplierPayment", "SUPPLIER_PAYMENT_POSTED",
                        WithDate("1=1", "d.created_at", approvedPreview.FromDateLocal),
                        approvedPreview.MaxSupplierPaymentId,
                        approvedPreview.SourceInstallationId))
                    {
                        if (AccountingOutboxWriter.EnqueueSupplierPaymentPosted(connection, tx, id)) created++;
                    }
                    // Only rows of type DebtPayment are taken from the customer debt table.
                    foreach (long id in ReadCandidateIds(connection, tx,
                        "customer_debt_transactions", "DebtTransaction", "CUSTOMER_DEBT_PAYMENT_POSTED",
                        WithDate("d.transaction_type='DebtPayment'", "d.created_at", approvedPreview.FromDateLocal),
                        approvedPreview.MaxDebtTransactionId,
                        approvedPreview.SourceInstallationId))
                    {
                        if (AccountingOutboxWriter.EnqueueCustomerDebtPaymentPosted(connection, tx, id)) created++;
                    }
                    // Cash movements of type Sale, Return or DebtPayment are left out, and so are
                    // CashOut rows that reference a SupplierPayment. These kinds match the sale,
                    // return, debt-payment and supplier-payment loops above.
                    foreach (long id in ReadCandidateIds(connection, tx,
                        "cash_movements", "CashMovement", "CASH_MOVEMENT_POSTED",
                        WithDate(
                            "NOT (d.movement_type IN ('Sale','Return','DebtPayment') OR (d.movement_type='CashOut' AND COALESCE(d.reference_type,'')='SupplierPayment'))",
                            "d.created_at",
                            approvedPreview.FromDateLocal),
                        approvedPreview.MaxCashMovementId,
                        approvedPreview.SourceInstallationId))
                    {
                        if (AccountingOutboxWriter.EnqueueCashMovementPosted(connection, tx, id)) created++;
                    }

                    // The preview's TotalCount must equal the events actually inserted. Throwing
                    // here, before Commit, lets the transaction be disposed without commit,
                    // dropping every enqueued event, and the catch marks the run Failed.
                    if (created != approvedPreview.TotalCount)
                    {
                        throw new InvalidOperationException(
                            "Кількість створених подій не збігається з підтвердженим preview. Транзакцію скасовано.");
                    }

                    // Computed inside the same transaction before commit. It covers the
                    // accounting-contract outbox rows above afterOutboxId as this transaction sees
                    // them.
                    string createdSha = ComputeResultSha256(connection, tx, afterOutboxId);
                    DateTime completedAt = DateTime.UtcNow;
                    // CompleteRun and WriteAudit share tx, so the run becomes Completed and
                    // audited only if the events commit with them.
                    CompleteRun(connection, tx, runId, createdSha, completedAt);
                    WriteAudit(connection, tx, userId, runId, created, createdSha, completedAt);
                    tx.Commit();

                    return new AccountingHistoryPreparationResult
                    {
                        RunId = runId,
                        CreatedEventCount = created,
                        ResultSha256 = createdSha,
                        BackupPath = backup?.FilePath,
                        CompletedAtUtc = completedAt
                    };
                }
            }
            catch (Exception ex)
            {
                // GetBaseException supplies the innermost message for the run row. The original
                // exception is then rethrown unchanged by the bare throw.
                MarkFailed(runId, ex.GetBaseException().Message);
                throw;
            }
        }

        /// <summary>
        /// When fixedWatermarks is null, every watermark is read fresh through MaxId. Otherwise
        /// PreviewId, FromDateLocal and the six max ids are copied from it, and fromDateLocal is
        /// used only if the fixed date is null. ReadIdentity throws first when the stored identity
        /// is unusable, so no preview exists without a valid identity.
        /// </summary>
        private static AccountingHistoryPreview BuildPreview(
            SqliteConnection connection,
            AccountingHistoryPreview fixedWatermarks,
            DateTime? fromDateLocal)
        {
            var identity = ReadIdentity(connection);
            // PreviewId and CreatedAtUtc are not part of CanonicalPreview, so neither affects the
            // hash comparison in Execute.
            var preview = new AccountingHistoryPreview
            {
                PreviewId = fixedWatermarks?.PreviewId ?? Guid.NewGuid(),
                SourceInstallationId = identity.Item1,
                StoreGlobalId = identity.Item2,
                CreatedAtUtc = DateTime.UtcNow,
                FromDateLocal = fixedWatermarks?.FromDateLocal ?? fromDateLocal?.Date,
                MaxSaleId = fixedWatermarks?.MaxSaleId ?? MaxId(connection, "sales"),
                MaxReturnId = fixedWatermarks?.MaxReturnId ?? MaxId(connection, "sale_returns"),
                MaxPurchaseSessionId = fixedWatermarks?.MaxPurchaseSessionId ?? MaxId(connection, "purchase_sessions"),
                MaxSupplierPaymentId = fixedWatermarks?.MaxSupplierPaymentId ?? MaxId(connection, "supplier_payments"),
                MaxDebtTransactionId = fixedWatermarks?.MaxDebtTransactionId ?? MaxId(connection, "customer_debt_transactions"),
                MaxCashMovementId = fixedWatermarks?.MaxCashMovementId ?? MaxId(connection, "cash_movements")
            };

            // Each count is exactly the number of ids the matching ReadCandidateIds call in
            // Execute would return for the same window.
            preview.SaleCount = CountMissing(connection, "sales", "Sale", "SALE_POSTED",
                WithDate("d.status='Posted'", "COALESCE(d.posted_at,d.created_at)", preview.FromDateLocal),
                preview.MaxSaleId, preview.SourceInstallationId);
            preview.ReturnCount = CountMissing(connection, "sale_returns", "SaleReturn", "SALE_RETURN_POSTED",
                WithDate("d.status='Posted'", "COALESCE(d.posted_at,d.created_at)", preview.FromDateLocal),
                preview.MaxReturnId, preview.SourceInstallationId);
            preview.PurchaseCount = CountMissing(connection, "purchase_sessions", "PurchaseSession", "PURCHASE_SESSION_POSTED",
                WithDate("d.status='Posted'", "COALESCE(d.posted_at,d.created_at)", preview.FromDateLocal),
                preview.MaxPurchaseSessionId, preview.SourceInstallationId);
            preview.SupplierPaymentCount = CountMissing(connection, "supplier_payments", "SupplierPayment", "SUPPLIER_PAYMENT_POSTED",
                WithDate("1=1", "d.created_at", preview.FromDateLocal),
                preview.MaxSupplierPaymentId, preview.SourceInstallationId);
            preview.DebtPaymentCount = CountMissing(connection, "customer_debt_transactions", "DebtTransaction", "CUSTOMER_DEBT_PAYMENT_POSTED",
                WithDate("d.transaction_type='DebtPayment'", "d.created_at", preview.FromDateLocal),
                preview.MaxDebtTransactionId, preview.SourceInstallationId);
            preview.CashMovementCount = CountMissing(connection, "cash_movements", "CashMovement", "CASH_MOVEMENT_POSTED",
                WithDate(
                    "NOT (d.movement_type IN ('Sale','Return','DebtPayment') OR (d.movement_type='CashOut' AND COALESCE(d.reference_type,'')='SupplierPayment'))",
                    "d.created_at", preview.FromDateLocal),
                preview.MaxCashMovementId, preview.SourceInstallationId);
            // Counts rows inside each window that have no live identity or a revision below 1.
            // CountMissing's inner join skips these rows, so they never get events, but the sum
            // still enters the hash.
            preview.IdentityProblemCount =
                CountIdentityProblems(connection, "sales", "Sale", WithDate("d.status='Posted'", "COALESCE(d.posted_at,d.created_at)", preview.FromDateLocal), preview.MaxSaleId) +
                CountIdentityProblems(connection, "sale_returns", "SaleReturn", WithDate("d.status='Posted'", "COALESCE(d.posted_at,d.created_at)", preview.FromDateLocal), preview.MaxReturnId) +
                CountIdentityProblems(connection, "purchase_sessions", "PurchaseSession", WithDate("d.status='Posted'", "COALESCE(d.posted_at,d.created_at)", preview.FromDateLocal), preview.MaxPurchaseSessionId) +
                CountIdentityProblems(connection, "supplier_payments", "SupplierPayment", WithDate("1=1", "d.created_at", preview.FromDateLocal), preview.MaxSupplierPaymentId) +
                CountIdentityProblems(connection, "customer_debt_transactions", "DebtTransaction", WithDate("d.transaction_type='DebtPayment'", "d.created_at", preview.FromDateLocal), preview.MaxDebtTransactionId) +
                CountIdentityProblems(connection, "cash_movements", "CashMovement", WithDate(
                    "NOT (d.movement_type IN ('Sale','Return','DebtPayment') OR (d.movement_type='CashOut' AND COALESCE(d.reference_type,'')='SupplierPayment'))",
                    "d.created_at", preview.FromDateLocal), preview.MaxCashMovementId);
            // Set last, after every field the canonical text reads has been filled.
            preview.PreviewSha256 = Sha256(CanonicalPreview(preview));
            return preview;
        }

        /// <summary>
        /// A row is counted when four things hold. Its id is at or below maxId, it passes the
        /// predicate, and it has a live identity row. Finally, no accounting event exists for the
        /// same installation, entity type, id compared as text, and the identity's current
        /// revision. For example, sale 42 at revision 3 whose only event has version 2 is counted
        /// again.
        /// </summary>
        private static int CountMissing(
            SqliteConnection connection,
            string table,
            string entityType,
            string eventType,
            string predicate,
            long maxId,
            Guid sourceInstallationId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Table name and predicate become part of the SQL text, while every value is bound
                // as a parameter.
                command.CommandText =
                    "SELECT COUNT(*)\n" +
                    "FROM " + table + " d\n" +
                    "JOIN sync_entity_identity i ON i.entity_type=@entityType AND i.local_id=d.id AND i.deleted_at IS NULL\n" +
                    "WHERE d.id<=@maxId AND (" + predicate + ")\n" +
                    "AND NOT EXISTS(\n" +
                    "  SELECT 1 FROM sync_outbox o\n" +
                    "  WHERE o.contract_name=@contract AND o.event_type=@eventType\n" +
                    "    AND o.source_installation_id=@sourceInstallationId\n" +
                    "    AND o.source_entity_type=@entityType\n" +
                    "    AND o.source_entity_id=CAST(d.id AS TEXT)\n" +
                    "    AND o.source_entity_version=i.revision\n" +
                    ");";
                AddCandidateParameters(command, entityType, eventType, maxId, sourceInstallationId);
                // The checked cast throws OverflowException if a count exceeds the int range,
                // instead of wrapping.
                return checked((int)Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The LEFT JOIN keeps documents with no matching identity, leaving global_id NULL. Because
        /// deleted identities are excluded in the join condition, a document whose only identity is
        /// deleted is counted too.
        /// </summary>
        private static int CountIdentityProblems(
            SqliteConnection connection,
            string table,
            string entityType,
            string predicate,
            long maxId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT COUNT(*)\n" +
                    "FROM " + table + " d\n" +
                    "LEFT JOIN sync_entity_identity i ON i.entity_type=@entityType AND i.local_id=d.id AND i.deleted_at IS NULL\n" +
                    "WHERE d.id<=@maxId AND (" + predicate + ")\n" +
                    "  AND (i.global_id IS NULL OR i.revision<1);";
                command.Parameters.AddWithValue("@entityType", entityType);
                command.Parameters.AddWithValue("@maxId", maxId);
                return checked((int)Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Same selection as CountMissing, but run inside tx and ordered by id, so events are
        /// enqueued in ascending id order. All ids are read into a list first, so the reader is
        /// closed before the caller writes on the same connection.
        /// </summary>
        private static IList<long> ReadCandidateIds(
            SqliteConnection connection,
            SqliteTransaction tx,
            string table,
            string entityType,
            string eventType,
            string predicate,
            long maxId,
            Guid sourceInstallationId)
        {
            var ids = new List<long>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Bound to tx so the read sees the same transaction that the enqueue calls write
                // into.
                command.Transaction = tx;
                command.CommandText =
                    "SELECT d.id\n" +
                    "FROM " + table + " d\n" +
                    "JOIN sync_entity_identity i ON i.entity_type=@entityType AND i.local_id=d.id AND i.deleted_at IS NULL\n" +
                    "WHERE d.id<=@maxId AND (" + predicate + ")\n" +
                    "AND NOT EXISTS(\n" +
                    "  SELECT 1 FROM sync_outbox o\n" +
                    "  WHERE o.contract_name=@contract AND o.event_type=@eventType\n" +
                    "    AND o.source_installation_id=@sourceInstallationId\n" +
                    "    AND o.source_entity_type=@entityType\n" +
                    "    AND o.source_entity_id=CAST(d.id AS TEXT)\n" +
                    "    AND o.source_entity_version=i.revision\n" +
                    ")\n" +
                    "ORDER BY d.id;";
                AddCandidateParameters(command, entityType, eventType, maxId, sourceInstallationId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        ids.Add(reader.GetInt64(0));
                }
            }
            return ids;
        }

        /// <summary>
        /// Shared by CountMissing and ReadCandidateIds so both bind identical values.
        /// </summary>
        private static void AddCandidateParameters(
            SqliteCommand command,
            string entityType,
            string eventType,
            long maxId,
            Guid sourceInstallationId)
        {
            command.Parameters.AddWithValue("@entityType", entityType);
            command.Parameters.AddWithValue("@eventType", eventType);
            command.Parameters.AddWithValue("@maxId", maxId);
            // Same contract name that ComputeResultSha256 filters on.
            command.Parameters.AddWithValue(
                "@contract",
                "norvafen.accounting-event");
            // Bound in "D" format (lowercase, hyphenated), so outbox rows must hold the id in that
            // exact text form to match.
            command.Parameters.AddWithValue(
                "@sourceInstallationId",
                sourceInstallationId.ToString("D"));
        }

        /// <summary>
        /// Reads both app_meta values and the lowest-local_id live Store global_id in a single row,
        /// with NULL for anything missing. Both values must parse as non-empty GUIDs, and the store
        /// id must equal that Store global_id. Item1 is the source installation id and Item2 the
        /// store id.
        /// </summary>
        private static Tuple<Guid, Guid> ReadIdentity(SqliteConnection connection)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT\n" +
                    "  (SELECT value FROM app_meta WHERE key='accounting_source_installation_id'),\n" +
                    "  (SELECT value FROM app_meta WHERE key='accounting_store_global_id'),\n" +
                    "  (SELECT global_id FROM sync_entity_identity\n" +
                    "   WHERE entity_type='Store' AND deleted_at IS NULL ORDER BY local_id LIMIT 1);";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException("Accounting identity не знайдено.");
                    Guid source;
                    if (reader.IsDBNull(0) || !Guid.TryParse(reader.GetString(0), out source) || source == Guid.Empty)
                        throw new InvalidOperationException("Accounting SourceInstallationId некоректний.");
                    Guid store;
                    if (reader.IsDBNull(1) || !Guid.TryParse(reader.GetString(1), out store) || store == Guid.Empty)
                        throw new InvalidOperationException("Accounting StoreGlobalId некоректний.");
                    // ToString("D") gives lowercase text, and OrdinalIgnoreCase lets an uppercase
                    // stored global_id still match.
                    if (reader.IsDBNull(2) || !string.Equals(
                            store.ToString("D"),
                            reader.GetString(2),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Accounting StoreGlobalId не відповідає поточному магазину.");
                    }
                    return Tuple.Create(source, store);
                }
            }
        }

        /// <summary>
        /// Guards the write phase. The identity must equal the one in the preview, and the app_meta
        /// value accounting_outbox_capture must be exactly the string "1". A missing row or NULL
        /// value fails the check.
        /// </summary>
        private static void DemandCaptureEnabled(
            SqliteConnection connection,
            SqliteTransaction tx,
            AccountingHistoryPreview preview)
        {
            var currentIdentity = ReadIdentity(connection);
            if (currentIdentity.Item1 != preview.SourceInstallationId ||
                currentIdentity.Item2 != preview.StoreGlobalId)
            {
                throw new InvalidOperationException("Accounting identity змінилася після preview.");
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    "SELECT value FROM app_meta WHERE key='accounting_outbox_capture';";
                string value = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (!string.Equals(value, "1", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Локальне формування Accounting outbox вимкнене.");
                }
            }
        }

        /// <summary>
        /// Uses its own connection and commits at once, so the Running row is lasting before the
        /// main transaction starts. The new row id comes from last_insert_rowid() in the same
        /// command and transaction.
        /// </summary>
        private static long StartRun(
            AccountingHistoryPreview preview,
            long userId,
            string backupPath,
            DateTime startedAt)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    "INSERT INTO accounting_history_backfill_runs(\n" +
                    "preview_id,source_installation_id,store_global_id,state,from_date_local,\n" +
                    "sale_count,return_count,purchase_count,supplier_payment_count,debt_payment_count,cash_movement_count,\n" +
                    "max_sale_id,max_return_id,max_purchase_session_id,max_supplier_payment_id,max_debt_transaction_id,max_cash_movement_id,\n" +
                    "preview_sha256,backup_path,started_by,started_at)\n" +
                    "VALUES(@preview,@source,@store,'Running',@fromDate,@sales,@returns,@purchases,@suppliers,@debts,@cash,\n" +
                    "@maxSale,@maxReturn,@maxPurchase,@maxSupplier,@maxDebt,@maxCash,@sha,@backup,@user,@started);\n" +
                    "SELECT last_insert_rowid();";
                AddRunParameters(command, preview);
                // An empty or whitespace backup path is stored as NULL.
                command.Parameters.AddWithValue("@backup",
                    string.IsNullOrWhiteSpace(backupPath) ? (object)DBNull.Value : backupPath);
                command.Parameters.AddWithValue("@user", userId);
                // startedAt comes from DateTime.UtcNow, so the round-trip "O" format ends in Z.
                command.Parameters.AddWithValue("@started", startedAt.ToString("O", CultureInfo.InvariantCulture));
                long id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// Binds the preview's ids, date, six counts, six watermarks and hash.
        /// </summary>
        private static void AddRunParameters(SqliteCommand command, AccountingHistoryPreview p)
        {
            command.Parameters.AddWithValue("@preview", p.PreviewId.ToString("D"));
            command.Parameters.AddWithValue("@source", p.SourceInstallationId.ToString("D"));
            command.Parameters.AddWithValue("@store", p.StoreGlobalId.ToString("D"));
            // The date is stored as yyyy-MM-dd, or as NULL when the whole history was previewed.
            command.Parameters.AddWithValue("@fromDate",
                p.FromDateLocal.HasValue
                    ? (object)p.FromDateLocal.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : DBNull.Value);
            command.Parameters.AddWithValue("@sales", p.SaleCount);
            command.Parameters.AddWithValue("@returns", p.ReturnCount);
            command.Parameters.AddWithValue("@purchases", p.PurchaseCount);
            command.Parameters.AddWithValue("@suppliers", p.SupplierPaymentCount);
            command.Parameters.AddWithValue("@debts", p.DebtPaymentCount);
            command.Parameters.AddWithValue("@cash", p.CashMovementCount);
            command.Parameters.AddWithValue("@maxSale", p.MaxSaleId);
            command.Parameters.AddWithValue("@maxReturn", p.MaxReturnId);
            command.Parameters.AddWithValue("@maxPurchase", p.MaxPurchaseSessionId);
            command.Parameters.AddWithValue("@maxSupplier", p.MaxSupplierPaymentId);
            command.Parameters.AddWithValue("@maxDebt", p.MaxDebtTransactionId);
            command.Parameters.AddWithValue("@maxCash", p.MaxCashMovementId);
            command.Parameters.AddWithValue("@sha", p.PreviewSha256);
        }

        /// <summary>
        /// Only a row still in Running is updated. If zero rows change, it throws, the write
        /// transaction is disposed without commit, and the catch in Execute runs.
        /// </summary>
        private static void CompleteRun(
            SqliteConnection connection,
            SqliteTransaction tx,
            long runId,
            string resultSha,
            DateTime completedAt)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    "UPDATE accounting_history_backfill_runs\n" +
                    "SET state='Completed',result_sha256=@sha,completed_at=@completed,error_message=NULL\n" +
                    "WHERE id=@id AND state='Running';";
                command.Parameters.AddWithValue("@sha", resultSha);
                command.Parameters.AddWithValue("@completed", completedAt.ToString("O", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@id", runId);
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Журнал підготовки історії змінився паралельно.");
            }
        }

        /// <summary>
        /// Runs on a fresh connection, after the using blocks in Execute have already disposed the
        /// failed transaction. Only a Running row changes, so a Completed run stays Completed. Any
        /// error here is swallowed, so the caller sees the original exception.
        /// </summary>
        private static void MarkFailed(long runId, string message)
        {
            try
            {
                using (SqliteConnection connection = Database.OpenConnection())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "UPDATE accounting_history_backfill_runs\n" +
                        "SET state='Failed',error_message=@error,completed_at=@completed\n" +
                        "WHERE id=@id AND state='Running';";
                    string safe = message ?? "Невідома помилка";
                    // The message is capped at 1000 characters. For example, a 1500-character
                    // message keeps its first 1000.
                    if (safe.Length > 1000) safe = safe.Substring(0, 1000);
                    command.Parameters.AddWithValue("@error", safe);
                    command.Parameters.AddWithValue("@completed", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@id", runId);
                    command.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes one line per accounting row above afterId, in id order: id, event id, event type,
        /// entity type, entity id, version and payload hash, joined by '|' and ending in a newline.
        /// For example, "501|…|SALE_POSTED|Sale|42|3|…". The whole text is then hashed.
        /// </summary>
        private static string ComputeResultSha256(
            SqliteConnection connection,
            SqliteTransaction tx,
            long afterId)
        {
            var builder = new StringBuilder();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    "SELECT id,event_id,event_type,source_entity_type,source_entity_id,\n" +
                    "source_entity_version,payload_sha256\n" +
                    "FROM sync_outbox\n" +
                    "WHERE id>@afterId AND contract_name=@contract\n" +
                    "ORDER BY id;";
                command.Parameters.AddWithValue("@afterId", afterId);
                command.Parameters.AddWithValue("@contract", "norvafen.accounting-event");
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        builder.Append(reader.GetInt64(0)).Append('|')
                            .Append(reader.GetString(1)).Append('|')
                            .Append(reader.GetString(2)).Append('|')
                            .Append(reader.GetString(3)).Append('|')
                            .Append(reader.GetString(4)).Append('|')
                            .Append(reader.GetInt64(5)).Append('|')
                            .Append(reader.GetString(6)).Append('\n');
                    }
                }
            }
            return Sha256(builder.ToString());
        }

        /// <summary>
        /// Written in the caller's transaction with the run's completedAt. Details read like
        /// "events=3; sha256=" followed by the result hash.
        /// </summary>
        private static void WriteAudit(
            SqliteConnection connection,
            SqliteTransaction tx,
            long userId,
            long runId,
            int count,
            string sha,
            DateTime completedAt)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)\n" +
                    "VALUES(@user,'ACCOUNTING_HISTORY_PREPARED','AccountingBackfill',@id,@details,@created);";
                command.Parameters.AddWithValue("@user", userId);
                command.Parameters.AddWithValue("@id", runId);
                command.Parameters.AddWithValue("@details", "events=" + count + "; sha256=" + sha);
                command.Parameters.AddWithValue("@created", completedAt.ToString("O", CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// An empty table gives 0, so that table's later queries use maxId 0.
        /// </summary>
        private static long MaxId(SqliteConnection connection, string table)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COALESCE(MAX(id),0) FROM " + table + ";";
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Runs inside tx so it reads the same snapshot that the enqueue calls write into.
        /// </summary>
        private static long ScalarLong(
            SqliteConnection connection,
            SqliteTransaction tx,
            string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Fixed field order with invariant-culture numbers, so the hash does not depend on locale.
        /// With no date the date field is "all". Any change to order or format changes every hash,
        /// so older previews would fail the check in Execute.
        /// </summary>
        private static string CanonicalPreview(AccountingHistoryPreview p)
        {
            return string.Join("|",
                p.SourceInstallationId.ToString("D"),
                p.StoreGlobalId.ToString("D"),
                p.FromDateLocal.HasValue
                    ? p.FromDateLocal.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : "all",
                p.SaleCount.ToString(CultureInfo.InvariantCulture),
                p.ReturnCount.ToString(CultureInfo.InvariantCulture),
                p.PurchaseCount.ToString(CultureInfo.InvariantCulture),
                p.SupplierPaymentCount.ToString(CultureInfo.InvariantCulture),
                p.DebtPaymentCount.ToString(CultureInfo.InvariantCulture),
                p.CashMovementCount.ToString(CultureInfo.InvariantCulture),
                p.IdentityProblemCount.ToString(CultureInfo.InvariantCulture),
                p.MaxSaleId.ToString(CultureInfo.InvariantCulture),
                p.MaxReturnId.ToString(CultureInfo.InvariantCulture),
                p.MaxPurchaseSessionId.ToString(CultureInfo.InvariantCulture),
                p.MaxSupplierPaymentId.ToString(CultureInfo.InvariantCulture),
                p.MaxDebtTransactionId.ToString(CultureInfo.InvariantCulture),
                p.MaxCashMovementId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns 64 lowercase hex characters. A null input is hashed as empty text, and the input
        /// bytes are cleared after hashing.
        /// </summary>
        private static string Sha256(string value)
        {
            byte[] data = Encoding.UTF8.GetBytes(value ?? string.Empty);
            try
            {
                using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
            }
            finally
            {
                Array.Clear(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Without a date, the predicate is returned unchanged. With one, it returns "(predicate)
        /// AND date(expr,'localtime')&gt;=date('yyyy-MM-dd')". The 'localtime' modifier treats the
        /// stored timestamp as UTC and converts it before the comparison.
        /// </summary>
        private static string WithDate(string predicate, string timestampExpression, DateTime? fromDateLocal)
        {
            if (!fromDateLocal.HasValue) return predicate;
            string date = fromDateLocal.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return "(" + predicate + ") AND date(" + timestampExpression + ",'localtime')>=date('" + date + "')";
        }
    }
}
