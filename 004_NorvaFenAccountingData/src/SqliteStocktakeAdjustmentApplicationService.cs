/*
 * Drives a stocktake adjustment batch toward Applied by posting its shortage and surplus
 * accounting documents, and sweeps stuck batches so they can be resumed. Apply recomputes the
 * stored batch status through Refresh. It then posts each document only while it is still Draft,
 * refreshing and re-reading the batch after each step so the stored status follows what has
 * actually been posted. Refresh derives the status from the variance kinds on the batch lines and
 * each document's current status, or forces NeedsReview when given an error message, and writes it
 * in its own transaction. The recovery service picks up to max batches in Creating or NeedsReview,
 * resumes each through the adjustment service, and reports each outcome without stopping at the
 * first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Applies a resolved stocktake batch by posting its draft financial + inventory physical documents.
    /// Safe against partial failures — refreshes status on failure so retries can resume from Prepared/PartiallyPosted.
    /// </summary>
    public sealed class SqliteStocktakeAdjustmentApplicationService
    {
        private readonly IAccountingConnectionFactory _connections;
        private readonly SqliteStocktakeAdjustmentService _batches;
        private readonly SqliteAccountingPostingService _posting;
        /// <summary>
        /// Hook hit once per Apply call, after the first document that call posts; the
        /// three-argument constructor supplies the no-op instance.
        /// </summary>
        private readonly IAccountingFaultInjector _faults;

        public SqliteStocktakeAdjustmentApplicationService(IAccountingConnectionFactory c, SqliteStocktakeAdjustmentService b, SqliteAccountingPostingService p)
            : this(c, b, p, NoOpAccountingFaultInjector.Instance)
        {
        }

        public SqliteStocktakeAdjustmentApplicationService(IAccountingConnectionFactory c, SqliteStocktakeAdjustmentService b, SqliteAccountingPostingService p, IAccountingFaultInjector faults)
        {
            _connections = c ?? throw new ArgumentNullException("c");
            _batches = b ?? throw new ArgumentNullException("b");
            _posting = p ?? throw new ArgumentNullException("p");
            _faults = faults ?? throw new ArgumentNullException("faults");
        }

        /// <summary>
        /// Calling again after the batch reached Applied posts nothing and returns the "Already
        /// applied." message.
        /// </summary>
        public StocktakeAdjustmentApplyResult Apply(long batchId, long? userId, DateTime utcNow)
        {
            StocktakeAdjustmentBatchSnapshot b = _batches.Get(batchId);
            // The status is recomputed before it is checked, so a status left stale by an
            // interrupted earlier run is corrected from the documents' real states first.
            Refresh(batchId, null, utcNow);
            b = _batches.Get(batchId);
            if (b.Status == "Applied")
            {
                return Result(b, "Already applied.");
            }
            try
            {
                // The shortage document is always handled before the surplus one.
                bool posted0 = PostIfDraft(b.ShortageDocumentId, userId, utcNow);
                if (posted0) { _faults.Hit("Stocktake.AfterFirstAdjustmentDocumentPosted"); }
                // Storing the status between postings means that if the process stops before the
                // surplus document is posted, the batch already records that the shortage document
                // went through.
                Refresh(batchId, null, utcNow);
                b = _batches.Get(batchId);
                bool posted1 = PostIfDraft(b.SurplusDocumentId, userId, utcNow);
                if (!posted0 && posted1) { _faults.Hit("Stocktake.AfterFirstAdjustmentDocumentPosted"); }
                Refresh(batchId, null, utcNow);
                b = _batches.Get(batchId);
                // Any outcome the status policy does not map to Applied is treated as a failure
                // and goes through the catch below.
                if (b.Status != "Applied")
                {
                    throw new InvalidOperationException("Stocktake adjustment did not reach Applied state.");
                }
                return Result(b, "Stocktake variance financial + quantity adjustments are applied.");
            }
            catch (Exception ex)
            {
                // A non-blank message makes Refresh store NeedsReview with the error, which makes
                // the batch eligible for the recovery sweep.
                Refresh(batchId, ex.Message, utcNow);
                // Bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }

        /// <summary>
        /// Returns the status it just wrote, so callers need not read the batch again.
        /// </summary>
        public string Refresh(long batchId, string? error, DateTime utcNow)
        {
            StocktakeAdjustmentBatchSnapshot b = _batches.Get(batchId);
            bool hasShortage = HasKind(b, "Shortage");
            bool hasSurplus = HasKind(b, "Surplus");
            string? shortageState = ReadDocumentState(b.ShortageDocumentId);
            string? surplusState = ReadDocumentState(b.SurplusDocumentId);
            string next;
            // An error always overrides the policy result, even when both documents are already
            // Posted.
            if (!string.IsNullOrWhiteSpace(error))
            {
                next = "NeedsReview";
            }
            else
            {
                next = StocktakeAdjustmentBatchStatusPolicy.Resolve(hasShortage, shortageState, hasSurplus, surplusState);
            }
            using (SqliteConnection conn = _connections.Open())
            {
                using (SqliteTransaction tx = SqliteAccountingConnectionFactory.BeginImmediate(conn))
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "UPDATE inventory_count_adjustment_batches SET status=@status,last_error=@error,updated_at_utc=@now WHERE id=@id;";
                        cmd.Parameters.AddWithValue("@status", next);
                        // Null or blank errors are stored as NULL, clearing any earlier error;
                        // longer messages are cut to their first 1000 characters, so a
                        // 1500-character message keeps characters 0 to 999.
                        cmd.Parameters.AddWithValue("@error", string.IsNullOrWhiteSpace(error) ? (object)DBNull.Value : (error.Length > 1000 ? error.Substring(0, 1000) : error));
                        // The timestamp is converted to UTC and written as a round-trip "o"
                        // string.
                        cmd.Parameters.AddWithValue("@now", utcNow.ToUniversalTime().ToString("o"));
                        cmd.Parameters.AddWithValue("@id", batchId);
                        cmd.ExecuteNonQuery();
                        tx.Commit();
                    }
                }
            }
            return next;
        }

        /// <summary>
        /// Returns true only when this call posted the document; a missing id or an already Posted
        /// document returns false.
        /// </summary>
        private bool PostIfDraft(long? id, long? userId, DateTime now)
        {
            if (!id.HasValue)
            {
                return false;
            }
            string? s = ReadDocumentState(id);
            if (s == "Posted")
            {
                return false;
            }
            // Any other status, including a missing document row, which reads as null, stops the
            // apply with an exception.
            if (s != "Draft")
            {
                throw new InvalidOperationException("Stocktake adjustment document is not Draft/Posted: " + s + ".");
            }
            _posting.Post(id!.Value, userId, now);
            return true;
        }

        /// <summary>
        /// Reads on its own connection; returns null for a null id, a missing row or a NULL status.
        /// </summary>
        private string? ReadDocumentState(long? id)
        {
            if (!id.HasValue)
            {
                return null;
            }
            using (SqliteConnection conn = _connections.Open())
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT status FROM accounting_documents WHERE id=@id LIMIT 1;";
                    cmd.Parameters.AddWithValue("@id", id.Value);
                    object? v = cmd.ExecuteScalar();
                    return v == null || v == DBNull.Value ? null : Convert.ToString(v);
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on VarianceKind; a batch with no lines has neither kind.
        /// </summary>
        private static bool HasKind(StocktakeAdjustmentBatchSnapshot b, string k)
        {
            foreach (InventoryVarianceValuationResult x in b.Lines)
            {
                if (x.VarianceKind == k)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Status is copied from the snapshot as read, not recomputed.
        /// </summary>
        private static StocktakeAdjustmentApplyResult Result(StocktakeAdjustmentBatchSnapshot b, string m)
        {
            return new StocktakeAdjustmentApplyResult
            {
                BatchId = b.Id,
                Status = b.Status,
                ShortageDocumentId = b.ShortageDocumentId,
                SurplusDocumentId = b.SurplusDocumentId,
                Message = m
            };
        }
    }

    /// <summary>
    /// Scans inventory_count_adjustment_batches stuck in Creating/NeedsReview and refreshes each to its resume state.
    /// </summary>
    public sealed class SqliteStocktakeAdjustmentRecoveryService
    {
        private readonly IAccountingConnectionFactory _connections;
        private readonly SqliteStocktakeAdjustmentService _adjustments;

        public SqliteStocktakeAdjustmentRecoveryService(IAccountingConnectionFactory c, SqliteStocktakeAdjustmentService a)
        {
            _connections = c ?? throw new ArgumentNullException("c");
            _adjustments = a ?? throw new ArgumentNullException("a");
        }

        public StocktakeAdjustmentRecoveryReport RecoverPending(int max, long? userId, DateTime utcNow)
        {
            // Accepts 1 to 500 batches per sweep.
            if (max <= 0 || max > 500)
            {
                throw new ArgumentOutOfRangeException("max");
            }
            // Ids are read in full and the reader and connection closed before any batch is
            // resumed.
            List<long> ids = new List<long>();
            using (SqliteConnection conn = _connections.Open())
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Lowest ids are taken first, at most max of them.
                    cmd.CommandText = "SELECT id FROM inventory_count_adjustment_batches WHERE status IN ('Creating','NeedsReview') ORDER BY id LIMIT @max;";
                    cmd.Parameters.AddWithValue("@max", max);
                    using (SqliteDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            ids.Add(rdr.GetInt64(0));
                        }
                    }
                }
            }
            StocktakeAdjustmentRecoveryReport report = new StocktakeAdjustmentRecoveryReport();
            foreach (long id in ids)
            {
                try
                {
                    StocktakeAdjustmentBatchSnapshot s = _adjustments.Resume(id, userId, utcNow);
                    // Only Prepared or PartiallyPosted count as recovered; any other status is
                    // still reported, with Recovered false.
                    bool recovered = s.Status == "Prepared" || s.Status == "PartiallyPosted";
                    report.Items.Add(new StocktakeAdjustmentRecoveryItem
                    {
                        BatchId = id,
                        Recovered = recovered,
                        Message = "Recovered to " + s.Status
                    });
                }
                catch (Exception ex)
                {
                    // A failure on one batch is recorded with its message and the loop moves on to
                    // the next id.
                    report.Items.Add(new StocktakeAdjustmentRecoveryItem { BatchId = id, Recovered = false, Message = ex.Message });
                }
            }
            return report;
        }
    }
}
