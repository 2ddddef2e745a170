/*
 * Stores a reviewer's approved reconciliation for one session and user as a sorted snapshot of
 * rows. Matches checks later whether current rows are identical to it. Rows are copied on entry,
 * on comparison and on read, so callers cannot alter the stored snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Infrastructure
{
    /// <summary>Локальна модель рішення фахівця для були-стала кожного товару закупівлі.</summary>
    public sealed class PurchaseReconciliationApprovalRow
    {
        public string ProductKey { get; set; }
        public decimal? BookStockQuantity { get; set; }
        public decimal? ActualStockQuantity { get; set; }
        public decimal Difference { get; set; }
    }

    /// <summary>Відбиток фінального звіту, дійсний лише для однієї сесії і одного підтвердження.</summary>
    public sealed class PurchaseReconciliationApproval
    {
        /// <summary>
        /// Held sorted by ProductKey with ordinal comparison, which lets Matches compare position
        /// by position.
        /// </summary>
        private readonly List<PurchaseReconciliationApprovalRow> _rows;

        /// <summary>
        /// A null sequence gives an empty snapshot. Null rows become an empty key with zero
        /// difference, and input order does not matter.
        /// </summary>
        private PurchaseReconciliationApproval(long sessionId, long userId,
            IEnumerable<PurchaseReconciliationApprovalRow> rows)
        {
            SessionId = sessionId;
            UserId = userId;
            _rows = (rows ?? Enumerable.Empty<PurchaseReconciliationApprovalRow>())
                .Select(Copy).OrderBy(x => x.ProductKey, StringComparer.Ordinal).ToList();
        }

        public long SessionId { get; }
        public long UserId { get; }
        /// <summary>
        /// Each read returns new copies, so edits to the returned rows never reach the snapshot.
        /// </summary>
        public IReadOnlyList<PurchaseReconciliationApprovalRow> Rows =>
            _rows.Select(Copy).ToList().AsReadOnly();

        public static PurchaseReconciliationApproval Create(long sessionId, long userId,
            IEnumerable<PurchaseReconciliationApprovalRow> rows) =>
            new PurchaseReconciliationApproval(sessionId, userId, rows);

        /// <summary>
        /// Any change in session, user, row count, key, either stock or difference voids the
        /// approval. Rows that share a key keep their input order after the stable sort, so
        /// duplicates must arrive in the same relative order to match.
        /// </summary>
        public bool Matches(long sessionId, long userId,
            IEnumerable<PurchaseReconciliationApprovalRow> currentRows)
        {
            if (SessionId != sessionId || UserId != userId) return false;
            var current = (currentRows ?? Enumerable.Empty<PurchaseReconciliationApprovalRow>())
                .Select(Copy).OrderBy(x => x.ProductKey, StringComparer.Ordinal).ToList();
            if (current.Count != _rows.Count) return false;
            for (int i = 0; i < current.Count; i++)
                if (!string.Equals(current[i].ProductKey, _rows[i].ProductKey, StringComparison.Ordinal)
                    || current[i].BookStockQuantity != _rows[i].BookStockQuantity
                    || current[i].ActualStockQuantity != _rows[i].ActualStockQuantity
                    || current[i].Difference != _rows[i].Difference)
                    return false;
            return true;
        }

        /// <summary>
        /// Null-tolerant copy: a null row or key becomes an empty key, and a null row gets zero
        /// difference.
        /// </summary>
        private static PurchaseReconciliationApprovalRow Copy(PurchaseReconciliationApprovalRow row) => new PurchaseReconciliationApprovalRow
        {
            ProductKey = row?.ProductKey ?? string.Empty,
            BookStockQuantity = row?.BookStockQuantity,
            ActualStockQuantity = row?.ActualStockQuantity,
            Difference = row?.Difference ?? 0
        };
    }
}
