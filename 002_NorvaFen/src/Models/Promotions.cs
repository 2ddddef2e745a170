/*
 * Holds promotion, customer group, batch, analytics, payment and report data, with display strings
 * passed through LocalizationService.T. Promotion derives its state from its flag and today's date
 * on each read, and formats its scope, discount and period from its own fields. InventoryBatch
 * derives its days to expiry the same way. PromotionResult, AdvancedAnalyticsSummary,
 * ProductInsightRow and PriceHistoryReportRow only carry values computed elsewhere.
 */
using System;
using NorvaFen.Infrastructure;

namespace NorvaFen.Models
{
    public sealed class Promotion
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// A new promotion applies to all products as a percent discount, starting today, with no
        /// end date.
        /// </summary>
        public string ScopeType { get; set; } = "All";
        public long? ScopeId { get; set; }
        public string ScopeName { get; set; }
        public string DiscountType { get; set; } = "Percent";
        public decimal DiscountValue { get; set; }
        public decimal MinimumQuantity { get; set; } = 1m;
        public DateTime StartsAt { get; set; } = DateTime.Today;
        public DateTime? EndsAt { get; set; }
        public long? CustomerGroupId { get; set; }
        public string CustomerGroupName { get; set; }
        public string PromoCode { get; set; }
        public string Revision { get; set; }
        /// <summary>Paused when switched off, otherwise Scheduled, Expired or Active by today's date.</summary>
        public string State => !IsActive ? "Paused" : StartsAt.Date > DateTime.Today ? "Scheduled" : EndsAt.HasValue && EndsAt.Value.Date < DateTime.Today ? "Expired" : "Active";
        public string StateDisplay => LocalizationService.T(State == "Paused" ? "Призупинено" : State == "Scheduled" ? "Заплановано" : State == "Expired" ? "Завершено" : "Діє");
        /// <summary>
        /// Any ScopeType other than All or Category is labelled as a product. A null ScopeName is
        /// shown as a dash. The whole concatenated text is what gets localised.
        /// </summary>
        public string ScopeDisplay => LocalizationService.T(ScopeType == "All" ? "Усі товари" : (ScopeType == "Category" ? "Група: " : "Товар: ") + (ScopeName ?? "—"));
        /// <summary>
        /// A percent of 15 shows as 15% and 12.5 as 12.5%. An Amount type shows a minus and the
        /// sum. Any other type is treated as a fixed price.
        /// </summary>
        public string DiscountDisplay => LocalizationService.T(DiscountType == "Percent" ? DiscountValue.ToString("0.##") + "%" : DiscountType == "Amount" ? "−" + DiscountValue.ToString("N2") + " грн" : "ціна " + DiscountValue.ToString("N2") + " грн");
        /// <summary>
        /// Dates use the localisation culture's short date format. An open-ended promotion gets a
        /// localised no-end label.
        /// </summary>
        public string PeriodDisplay => StartsAt.ToString("d", LocalizationService.CurrentCulture) + " — " + (EndsAt.HasValue ? EndsAt.Value.ToString("d", LocalizationService.CurrentCulture) : LocalizationService.T("без завершення"));
    }

    public sealed class PromotionResult
    {
        public long PromotionId { get; set; }
        public string PromotionName { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal FinalUnitPrice { get; set; }
    }

    public sealed class CustomerGroup
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
        public override string ToString() => Name;
    }

    public sealed class InventoryBatch
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public long WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public string BatchNumber { get; set; }
        public DateTime ExpiryDate { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public long? SupplierId { get; set; }
        public string SupplierName { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// This is a date-only difference. An expiry of yesterday gives −1 and reads as expired,
        /// today gives 0, and tomorrow gives 1.
        /// </summary>
        public int DaysRemaining => (ExpiryDate.Date - DateTime.Today).Days;
        public string StateDisplay => LocalizationService.T(DaysRemaining < 0 ? "Прострочено" : DaysRemaining == 0 ? "Сьогодні" : DaysRemaining + " дн.");
    }

    public sealed class AdvancedAnalyticsSummary
    {
        public decimal InventoryCost { get; set; }
        public decimal InventoryRetail { get; set; }
        public int ActiveProducts { get; set; }
        public int OutOfStockProducts { get; set; }
        public int LowStockProducts { get; set; }
        public int NoSales60Days { get; set; }
        public decimal Sales30Days { get; set; }
        public decimal GrossProfit30Days { get; set; }
        public decimal CustomerDebt { get; set; }
        public decimal SupplierDebt { get; set; }
    }

    public sealed class ProductInsightRow
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string CategoryName { get; set; }
        public decimal Stock { get; set; }
        public decimal InventoryCost { get; set; }
        public decimal Sold30Days { get; set; }
        public decimal Revenue30Days { get; set; }
        public decimal GrossProfit30Days { get; set; }
        public int DaysSinceLastSale { get; set; }
        public decimal DaysCover { get; set; }
        public string AbcClass { get; set; }
        public string State { get; set; }
    }

    public sealed class Payment
    {
        public long Id { get; set; }
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }

        public string PaymentTypeDisplay =>
            LocalizationService.T(PaymentType == "Cash" ? "Готівка" : PaymentType == "Card" ? "Картка" : PaymentType == "Debt" ? "В борг" : PaymentType);
    }

    public sealed class PriceHistoryReportRow
    {
        public long ProductId { get; set; }
        public DateTime Date { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal RetailPrice { get; set; }
        public string Source { get; set; }
        public string UserName { get; set; }
    }
}
