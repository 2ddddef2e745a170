/*
 * Holds the results of an accounting history backfill: a preview with per-kind counts, the highest
 * source ids and a hash, and the outcome of a preparation run.
 */
using System;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure.Accounting
{
    /// <summary>
    /// TotalCount sums the six per-kind counts. IdentityProblemCount is not part of that sum; it
    /// only gates CanExecute, which is true only when it is zero. For example, 3 sales and 2
    /// returns with 1 identity problem give TotalCount 5 and CanExecute false.
    /// </summary>
    public sealed class AccountingHistoryPreview
    {
        public Guid PreviewId { get; set; }
        public Guid SourceInstallationId { get; set; }
        public Guid StoreGlobalId { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? FromDateLocal { get; set; }
        public int SaleCount { get; set; }
        public int ReturnCount { get; set; }
        public int PurchaseCount { get; set; }
        public int SupplierPaymentCount { get; set; }
        public int DebtPaymentCount { get; set; }
        public int CashMovementCount { get; set; }
        public int IdentityProblemCount { get; set; }
        public long MaxSaleId { get; set; }
        public long MaxReturnId { get; set; }
        public long MaxPurchaseSessionId { get; set; }
        public long MaxSupplierPaymentId { get; set; }
        public long MaxDebtTransactionId { get; set; }
        public long MaxCashMovementId { get; set; }
        public string PreviewSha256 { get; set; }

        public int TotalCount { get { return SaleCount + ReturnCount + PurchaseCount + SupplierPaymentCount + DebtPaymentCount + CashMovementCount; } }
        public bool CanExecute { get { return IdentityProblemCount == 0; } }
    }

    /// <summary>
    /// Outcome of a preparation run: the run id, the number of events created, a result hash, a
    /// backup path and the completion time.
    /// </summary>
    public sealed class AccountingHistoryPreparationResult
    {
        public long RunId { get; set; }
        public int CreatedEventCount { get; set; }
        public string ResultSha256 { get; set; }
        public string BackupPath { get; set; }
        public DateTime CompletedAtUtc { get; set; }
    }
}
