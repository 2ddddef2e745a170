/*
 * Shapes the per-day aggregate a store sends to the cloud, and the local record of how that day's
 * send went. A CloudSnapshot joins the store and device identity, the day's totals, hourly,
 * top-product and category breakdowns, and a history hash. CloudDaySyncState tracks the status,
 * attempt count, snapshot hash, a pending flag, the last success time in UTC and the last error.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models
{
    /// <summary>
    /// One business day of a store, aggregated for the director's cabinet: totals only, no
    /// receipts, customers or personal data.
    /// </summary>
    public sealed class CloudSnapshot
    {
        public CloudSnapshotIdentity Identity { get; set; }
        public CloudDailyMetric Daily { get; set; }
        /// <summary>
        /// Details and its three lists start non-null, so a new snapshot has empty breakdowns
        /// rather than null ones.
        /// </summary>
        public CloudSnapshotDetails Details { get; set; } = new CloudSnapshotDetails();
        public string HistoryHash { get; set; }
    }

    public sealed class CloudSnapshotIdentity
    {
        public string StoreGlobalId { get; set; }
        public string DeviceId { get; set; }
    }

    public sealed class CloudDailyMetric
    {
        /// <summary>yyyy-MM-dd, local business date.</summary>
        public string Date { get; set; }
        /// <summary>
        /// Money totals are decimal; ReceiptCount is the only integer count in the daily metric.
        /// </summary>
        public decimal SalesTotal { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal CashTotal { get; set; }
        public decimal CardTotal { get; set; }
        public decimal DebtTotal { get; set; }
        public decimal ReturnTotal { get; set; }
        public int ReceiptCount { get; set; }
        public decimal PurchaseTotal { get; set; }
        public decimal DebtCreatedTotal { get; set; }
        public decimal DebtPaidTotal { get; set; }
    }

    public sealed class CloudSnapshotDetails
    {
        public List<CloudHourlyMetric> Hourly { get; set; } = new List<CloudHourlyMetric>();
        public List<CloudProductMetric> TopProducts { get; set; } = new List<CloudProductMetric>();
        public List<CloudCategoryMetric> Categories { get; set; } = new List<CloudCategoryMetric>();
    }

    public sealed class CloudHourlyMetric
    {
        public int Hour { get; set; }
        public decimal SalesTotal { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal ReturnTotal { get; set; }
        public int ReceiptCount { get; set; }
    }

    public sealed class CloudProductMetric
    {
        /// <summary>
        /// Product and category ids are carried as strings here.
        /// </summary>
        public string ProductId { get; set; }
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal SalesTotal { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal ReturnQuantity { get; set; }
    }

    public sealed class CloudCategoryMetric
    {
        public string CategoryId { get; set; }
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal SalesTotal { get; set; }
        public decimal GrossProfit { get; set; }
    }

    /// <summary>
    /// What this store knows about the cloud copy of one day.
    /// </summary>
    public sealed class CloudDaySyncState
    {
        /// <summary>yyyy-MM-dd, local business date.</summary>
        public string BusinessDate { get; set; }
        /// <summary>"Synced" after an acknowledged send, "Retry" after a failed one, else empty.</summary>
        public string Status { get; set; } = "";
        public int AttemptCount { get; set; }
        public string SnapshotHash { get; set; }
        /// <summary>
        /// IsPending is a flag separate from Status, so a day can be pending whatever its last send
        /// result was.
        /// </summary>
        public bool IsPending { get; set; }
        /// <summary>
        /// LastSuccessAtUtc is a UTC instant, while BusinessDate is a local calendar date string.
        /// </summary>
        public DateTime? LastSuccessAtUtc { get; set; }
        public string LastError { get; set; }
    }
}
