/*
 * Turns a reviewed stocktake count into a stored adjustment batch and up to two system draft
 * documents, one for shortages and one for surpluses, and moves the batch through its statuses in
 * SQLite. PrepareReviewedVariance loads the count session, resolves the variance policy, values
 * each line and builds a plan with a hash. It inserts the batch and its lines in one transaction
 * with status 'Creating', then hands off to Resume. Resume links the shortage draft, then the
 * surplus draft, re-reading the batch after each step. It then sets the status that
 * StocktakeAdjustmentBatchStatusPolicy derives from the linked documents' statuses. A failure in
 * Resume records the error and sets 'NeedsReview' before rethrowing, so a later Resume continues
 * from the links already stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    public sealed class SqliteStocktakeAdjustmentService
    {
        private readonly IAccountingConnectionFactory _connections;
        private readonly SqliteInventoryCountService _counts;
        private readonly SqliteInventoryVariancePolicyService _policies;
        private readonly IAccountingDocumentRepository _documents;
        /// <summary>
        /// Hit at a named point between creating a draft and linking it to the batch, so that gap
        /// can be exercised; the shorter constructor supplies NoOpAccountingFaultInjector.Instance.
        /// </summary>
        private readonly IAccountingFaultInjector _faults;

        public SqliteStocktakeAdjustmentService(
            IAccountingConnectionFactory connections,
            SqliteInventoryCountService counts,
            SqliteInventoryVariancePolicyService policies,
            IAccountingDocumentRepository documents)
            : this(connections, counts, policies, documents,
                NoOpAccountingFaultInjector.Instance)
        {
        }

        public SqliteStocktakeAdjustmentService(
            IAccountingConnectionFactory connections,
            SqliteInventoryCountService counts,
            SqliteInventoryVariancePolicyService policies,
            IAccountingDocumentRepository documents,
            IAccountingFaultInjector faults)
        {
            // Every dependency is required; a null argument throws ArgumentNullException before
            // any field is used.
            _connections = connections ?? throw new ArgumentNullException(nameof(connections));
            _counts = counts ?? throw new ArgumentNullException(nameof(counts));
            _policies = policies ?? throw new ArgumentNullException(nameof(policies));
            _documents = documents ?? throw new ArgumentNullException(nameof(documents));
            _faults = faults ?? throw new ArgumentNullException(nameof(faults));
        }

        /// <summary>
        /// Idempotent per count session. A repeat call whose inputs give the same plan hash resumes
        /// the stored batch instead of inserting another. A different hash throws
        /// InvalidOperationException, so an existing batch's plan is never replaced.
        /// manualCostByCountLineId only reaches the valuation step.
        /// </summary>
        public StocktakeAdjustmentBatchSnapshot PrepareReviewedVariance(
            long inventoryCountSessionId,
            IDictionary<long, long> manualCostByCountLineId,
            string memo,
            long? userId,
            DateTime utcNow)
        {
            var session = _counts.Get(inventoryCountSessionId);
            // The policy is chosen by the session's organization and count date; its Id is what
            // gets stored as policy_revision_id.
            var policy = _policies.Resolve(
                session.OrganizationId,
                session.CountDateLocal);
            var valuations =
                new InventoryVarianceValuationService().Value(
                    session,
                    manualCostByCountLineId);
            // Only the plan's hash is used below; the stored lines come from valuations, not from
            // the plan.
            var plan =
                new StocktakeAdjustmentPreparationService().Prepare(
                    session,
                    policy,
                    valuations,
                    memo);

            var existing = TryGetBySession(inventoryCountSessionId);
            if (existing != null)
            {
                // Hashes are compared case-insensitively, so the same digest in upper or lower
                // case counts as a match.
                if (!string.Equals(
                    existing.PlanSha256,
                    plan.PlanSha256,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "A different immutable stocktake adjustment plan already exists for this stocktake.");
                }
                return Resume(existing.Id, userId, utcNow);
            }

            long batchId;
            // The batch's stable uid is stored in uppercase "D" form; AttachOrCreateDocument
            // builds its draft marker from it to find drafts created before a crash.
            var uid = Guid.NewGuid();
            // An immediate transaction makes the batch row and all its lines commit together or
            // not at all, so a batch never exists with only some lines.
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            {
                using (var batchCommand = connection.CreateCommand())
                {
                    batchCommand.Transaction = tx;
                    // last_insert_rowid() runs on the same connection right after the insert, so
                    // ExecuteScalar returns the new batch id.
                    batchCommand.CommandText =
                        @"INSERT INTO inventory_count_adjustment_batches(
stable_uid,inventory_count_session_id,organization_id,policy_revision_id,status,plan_sha256,
created_at_utc,created_by_user_id,updated_at_utc)
VALUES(@uid,@session,@org,@policy,'Creating',@sha,@now,@user,@now);
SELECT last_insert_rowid();";
                    batchCommand.Parameters.AddWithValue("@uid", uid.ToString("D").ToUpperInvariant());
                    batchCommand.Parameters.AddWithValue("@session", session.SessionId);
                    batchCommand.Parameters.AddWithValue("@org", session.OrganizationId);
                    batchCommand.Parameters.AddWithValue("@policy", policy.Id);
                    batchCommand.Parameters.AddWithValue("@sha", plan.PlanSha256);
                    // Timestamps are stored as round-trip "o" strings after ToUniversalTime; a
                    // DateTime of Unspecified kind is treated as local time by that conversion.
                    batchCommand.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    // A missing user is written as SQL NULL rather than a default number.
                    batchCommand.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                    batchId = Convert.ToInt64(batchCommand.ExecuteScalar());
                }

                // One adjustment line is written per valuation result, in the order the valuation
                // service returns them.
                foreach (var line in valuations)
                {
                    using (var lineCommand = connection.CreateCommand())
                    {
                        lineCommand.Transaction = tx;
                        lineCommand.CommandText =
                            @"INSERT INTO inventory_count_adjustment_lines(
batch_id,inventory_count_line_id,line_no,product_stable_uid,product_name_snapshot,variance_kind,
variance_quantity_microunits,cost_total_minor,valuation_source,expected_quantity_microunits,
expected_value_minor,counted_quantity_microunits,created_at_utc)
VALUES(@batch,@countLine,@line,@product,@name,@kind,@qty,@cost,@source,@expectedQty,@expectedValue,@counted,@now);";
                        lineCommand.Parameters.AddWithValue("@batch", batchId);
                        lineCommand.Parameters.AddWithValue("@countLine", line.CountLineId);
                        lineCommand.Parameters.AddWithValue("@line", line.CountLineNo);
                        lineCommand.Parameters.AddWithValue("@product", line.ProductStableUid);
                        // A null product name falls back to the product uid, so Load can later
                        // read this column as a non-null string.
                        lineCommand.Parameters.AddWithValue("@name", line.ProductName ?? line.ProductStableUid);
                        lineCommand.Parameters.AddWithValue("@kind", line.VarianceKind);
                        lineCommand.Parameters.AddWithValue("@qty", line.VarianceQuantityMicrounits);
                        lineCommand.Parameters.AddWithValue("@cost", line.CostTotalMinor);
                        lineCommand.Parameters.AddWithValue("@source", line.ValuationSource);
                        lineCommand.Parameters.AddWithValue("@expectedQty", line.ExpectedQuantityMicrounits);
                        lineCommand.Parameters.AddWithValue("@expectedValue", line.ExpectedValueMinor);
                        lineCommand.Parameters.AddWithValue("@counted", line.CountedQuantityMicrounits);
                        lineCommand.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                        lineCommand.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            // Resume runs only after the commit, on its own connections, so it sees the batch and
            // lines just written.
            return Resume(batchId, userId, utcNow);
        }

        /// <summary>
        /// Brings a batch up to date and returns a fresh snapshot. 'Cancelled' and 'Applied'
        /// batches are returned untouched. For any other status, missing drafts are linked and the
        /// status is recomputed. It can be called repeatedly after partial failures.
        /// </summary>
        public StocktakeAdjustmentBatchSnapshot Resume(
            long batchId,
            long? userId,
            DateTime utcNow)
        {
            var batch = Get(batchId);
            if (batch.Status == "Cancelled" ||
                batch.Status == "Applied")
            {
                return batch;
            }

            try
            {
                // The shortage draft is handled before the surplus draft; only a kind that has
                // lines and no linked document is processed.
                if (HasKind(batch, "Shortage") && !batch.ShortageDocumentId.HasValue)
                {
                    AttachOrCreateDocument(batch, "Shortage", userId, utcNow);
                }
                // Re-read so the surplus check and status resolution see the shortage link just
                // written.
                batch = Get(batchId);
                if (HasKind(batch, "Surplus") && !batch.SurplusDocumentId.HasValue)
                {
                    AttachOrCreateDocument(batch, "Surplus", userId, utcNow);
                }
                batch = Get(batchId);
                // The status is derived from which kinds exist and the current status of each
                // linked accounting document (null when unlinked).
                var status = StocktakeAdjustmentBatchStatusPolicy.Resolve(
                    HasKind(batch, "Shortage"),
                    ReadDocumentState(batch.ShortageDocumentId),
                    HasKind(batch, "Surplus"),
                    ReadDocumentState(batch.SurplusDocumentId));
                using (var connection = _connections.Open())
                using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The status filter keeps a batch that became 'Cancelled' or 'Applied' in the
                    // meantime from being overwritten. last_error is kept only when the new status
                    // is 'NeedsReview' and is cleared otherwise.
                    command.CommandText =
                        @"UPDATE inventory_count_adjustment_batches
SET status=@status,
    last_error=CASE WHEN @status='NeedsReview' THEN last_error ELSE NULL END,
    updated_at_utc=@now
WHERE id=@id AND status IN ('Creating','NeedsReview','PartiallyPosted','Prepared');";
                    command.Parameters.AddWithValue("@status", status);
                    command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                    command.Parameters.AddWithValue("@id", batchId);
                    command.ExecuteNonQuery();
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                // The error is recorded before rethrowing; `throw;` keeps the original exception
                // and stack for the caller.
                MarkNeedsReview(batchId, ex.Message, utcNow);
                throw;
            }
            return Get(batchId);
        }

        /// <summary>
        /// Throws InvalidOperationException through Load when no batch has this id.
        /// </summary>
        public StocktakeAdjustmentBatchSnapshot Get(long batchId)
        {
            using (var connection = _connections.Open())
                return Load(connection, batchId, null);
        }

        /// <summary>
        /// Returns null when the session has no batch; if several rows matched, LIMIT 1 takes
        /// whichever row SQLite yields first.
        /// </summary>
        private StocktakeAdjustmentBatchSnapshot TryGetBySession(long sessionId)
        {
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT id FROM inventory_count_adjustment_batches WHERE inventory_count_session_id=@session LIMIT 1;";
                command.Parameters.AddWithValue("@session", sessionId);
                var value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? null : Load(connection, Convert.ToInt64(value), null);
            }
        }

        /// <summary>
        /// Links one kind's draft to the batch. If a crash left a draft created but unlinked, the
        /// draft is found again by its memo marker ("StocktakeAdjustmentBatch:" plus the uppercase
        /// batch uid) instead of being created twice.
        /// </summary>
        private void AttachOrCreateDocument(
            StocktakeAdjustmentBatchSnapshot batch,
            string kind,
            long? userId,
            DateTime utcNow)
        {
            var type = kind == "Shortage" ? "StocktakeShortage" : "StocktakeSurplus";
            var marker = "StocktakeAdjustmentBatch:" + batch.StableUid.ToString("D").ToUpperInvariant();
            var existing = FindExistingSystemDraft(
                batch.OrganizationId,
                type,
                marker);
            var documentId = existing;
            if (!documentId.HasValue)
            {
                var draft = BuildDocument(batch, kind, marker);
                documentId = _documents.CreateDraft(draft, userId, utcNow).Id;
                // Fault point sits exactly in the gap that the marker lookup above recovers from.
                _faults.Hit("Stocktake.AfterDraftCreatedBeforeBatchLink");
            }
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // The IS NULL condition means an existing link is never overwritten; if another
                // call linked first, the update affects zero rows and no error is raised.
                command.CommandText = kind == "Shortage"
                    ? "UPDATE inventory_count_adjustment_batches SET shortage_document_id=@document,updated_at_utc=@now WHERE id=@id AND shortage_document_id IS NULL;"
                    : "UPDATE inventory_count_adjustment_batches SET surplus_document_id=@document,updated_at_utc=@now WHERE id=@id AND surplus_document_id IS NULL;";
                command.Parameters.AddWithValue("@document", documentId.Value);
                command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                command.Parameters.AddWithValue("@id", batch.Id);
                command.ExecuteNonQuery();
                tx.Commit();
            }
        }

        /// <summary>
        /// Builds the draft for one variance kind. The count date and warehouse uid are read from
        /// the session. The lines are the batch lines of that kind, and the total is their cost
        /// sum.
        /// </summary>
        private AccountingDocumentDraft BuildDocument(
            StocktakeAdjustmentBatchSnapshot batch,
            string kind,
            string marker)
        {
            DateTime countDate;
            string warehouseUid;
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT s.count_date_local,w.stable_uid FROM inventory_count_sessions s JOIN analytic_dimension_values w ON w.id=s.warehouse_dimension_value_id WHERE s.id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", batch.InventoryCountSessionId);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException("Stocktake session disappeared.");
                    // The stored date text is parsed and marked Unspecified so it is treated as a
                    // local calendar date, not a UTC instant.
                    countDate = DateTime.SpecifyKind(
                        DateTime.Parse(reader.GetString(0)),
                        DateTimeKind.Unspecified);
                    warehouseUid = reader.GetString(1);
                }
            }
            var documentType = kind == "Shortage" ? "StocktakeShortage" : "StocktakeSurplus";
            // Memo carries the batch marker; FindExistingSystemDraft matches on this exact string
            // together with organization, type, source 'System' and status 'Draft'.
            var draft = new AccountingDocumentDraft
            {
                OrganizationId = batch.OrganizationId,
                DocumentType = documentType,
                DocumentDateLocal = countDate,
                AccountingDateLocal = countDate,
                CurrencyCode = "UAH",
                SourceKind = "System",
                WarehouseDimensionStableUid = warehouseUid,
                Memo = marker
            };
            foreach (var line in batch.Lines)
            {
                // VarianceKind must equal "Shortage" or "Surplus" exactly (case-sensitive) for a
                // line to be included.
                if (line.VarianceKind != kind) continue;
                draft.Lines.Add(new AccountingDocumentLineDraft
                {
                    ExternalProductKey = line.ProductStableUid,
                    ProductNameSnapshot = line.ProductName,
                    UnitCodeSnapshot = "unit",
                    QuantityDecimal = InventoryQuantityPolicy.FormatMicrounits(line.VarianceQuantityMicrounits),
                    LineTotalMinor = line.CostTotalMinor,
                    CostTotalMinor = line.CostTotalMinor,
                    Memo = "CountLineId=" + line.CountLineId + "; valuation=" + line.ValuationSource
                });
                // checked arithmetic throws OverflowException if the summed costs exceed the range
                // of long, instead of wrapping to a negative total.
                draft.TotalMinor = checked(draft.TotalMinor + line.CostTotalMinor);
            }
            // A kind whose costs sum to zero or less is rejected. For example, a single shortage
            // line with cost 0 gives total 0 and throws, which Resume turns into 'NeedsReview'.
            if (draft.Lines.Count == 0 || draft.TotalMinor <= 0)
                throw new InvalidOperationException("Adjustment document would be empty.");
            return draft;
        }

        /// <summary>
        /// Fetches at most two matching ids, which is enough to tell apart none (null), exactly one
        /// (its id) and duplicates (throws). Drafts whose status is no longer 'Draft' are not
        /// matched.
        /// </summary>
        private long? FindExistingSystemDraft(
            long organizationId,
            string documentType,
            string marker)
        {
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT id FROM accounting_documents WHERE organization_id=@org AND document_type=@type AND source_kind='System' AND memo=@memo AND status='Draft' ORDER BY id LIMIT 2;";
                command.Parameters.AddWithValue("@org", organizationId);
                command.Parameters.AddWithValue("@type", documentType);
                command.Parameters.AddWithValue("@memo", marker);
                using (var reader = command.ExecuteReader())
                {
                    long? id = null;
                    while (reader.Read())
                    {
                        if (id.HasValue)
                            throw new InvalidOperationException(
                                "Duplicate stocktake adjustment drafts detected for batch.");
                        id = reader.GetInt64(0);
                    }
                    return id;
                }
            }
        }

        /// <summary>
        /// Returns null both when no document is linked and when the linked id has no row.
        /// </summary>
        private string ReadDocumentState(long? id)
        {
            if (!id.HasValue) return null;
            using (var connection = _connections.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT status FROM accounting_documents WHERE id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", id.Value);
                var value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? null : Convert.ToString(value);
            }
        }

        private static bool HasKind(StocktakeAdjustmentBatchSnapshot b, string kind)
        {
            foreach (var line in b.Lines)
                if (line.VarianceKind == kind) return true;
            return false;
        }

        /// <summary>
        /// Loads the batch header, then its lines ordered by line_no; a missing batch throws. The
        /// transaction argument lets the reads join an open transaction; the callers here pass
        /// null.
        /// </summary>
        private static StocktakeAdjustmentBatchSnapshot Load(
            SqliteConnection c,
            long batchId,
            SqliteTransaction tx)
        {
            StocktakeAdjustmentBatchSnapshot b;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "SELECT id,stable_uid,inventory_count_session_id,organization_id,policy_revision_id,shortage_document_id,surplus_document_id,status,plan_sha256,last_error FROM inventory_count_adjustment_batches WHERE id=@id LIMIT 1;";
                cmd.Parameters.AddWithValue("@id", batchId);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) throw new InvalidOperationException("Stocktake adjustment batch not found.");
                    b = new StocktakeAdjustmentBatchSnapshot
                    {
                        Id = r.GetInt64(0),
                        StableUid = Guid.Parse(r.GetString(1)),
                        InventoryCountSessionId = r.GetInt64(2),
                        OrganizationId = r.GetInt64(3),
                        PolicyRevisionId = r.GetInt64(4),
                        ShortageDocumentId = r.IsDBNull(5) ? (long?)null : r.GetInt64(5),
                        SurplusDocumentId = r.IsDBNull(6) ? (long?)null : r.GetInt64(6),
                        Status = r.GetString(7),
                        PlanSha256 = r.GetString(8),
                        LastError = r.IsDBNull(9) ? null : r.GetString(9)
                    };
                }
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "SELECT inventory_count_line_id,line_no,product_stable_uid,product_name_snapshot,variance_kind,variance_quantity_microunits,cost_total_minor,valuation_source,expected_quantity_microunits,expected_value_minor,counted_quantity_microunits FROM inventory_count_adjustment_lines WHERE batch_id=@batch ORDER BY line_no;";
                cmd.Parameters.AddWithValue("@batch", batchId);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        b.Lines.Add(new InventoryVarianceValuationResult
                        {
                            CountLineId = r.GetInt64(0),
                            CountLineNo = r.GetInt32(1),
                            ProductStableUid = r.GetString(2),
                            ProductName = r.GetString(3),
                            VarianceKind = r.GetString(4),
                            VarianceQuantityMicrounits = r.GetInt64(5),
                            CostTotalMinor = r.GetInt64(6),
                            ValuationSource = r.GetString(7),
                            ExpectedQuantityMicrounits = r.GetInt64(8),
                            ExpectedValueMinor = r.GetInt64(9),
                            CountedQuantityMicrounits = r.GetInt64(10)
                        });
            }
            return b;
        }

        /// <summary>
        /// Sets 'NeedsReview' regardless of the current status. The message is capped at 1000
        /// characters: a 1500-character message keeps its first 1000, and a null message is stored
        /// as "Unknown error".
        /// </summary>
        private void MarkNeedsReview(long batchId, string error, DateTime utcNow)
        {
            using (var connection = _connections.Open())
            using (var tx = SqliteAccountingConnectionFactory.BeginImmediate(connection))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    "UPDATE inventory_count_adjustment_batches SET status='NeedsReview',last_error=@error,updated_at_utc=@now WHERE id=@id;";
                command.Parameters.AddWithValue(
                    "@error",
                    (error ?? "Unknown error").Length <= 1000
                        ? (error ?? "Unknown error")
                        : (error ?? "").Substring(0, 1000));
                command.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                command.Parameters.AddWithValue("@id", batchId);
                command.ExecuteNonQuery();
                tx.Commit();
            }
        }
    }
}
