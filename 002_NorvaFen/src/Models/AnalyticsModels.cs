/*
 * Holds analytics filter settings and the per-product and per-category rows that analytics results
 * are put into. AnalyticsQuery carries the period bounds, filters, ABC thresholds, visible-column
 * state and sort choice. It also cuts the period off at the current moment and works out an
 * equal-length previous period for comparison, and Validate rejects inconsistent settings.
 * AnalyticsProductRow receives raw sales, return, cost, stock and classification values filled
 * elsewhere. From them it computes net revenue, profit, margin, change, stock value and localized
 * display strings. AnalyticsCategoryRow keeps category totals and derives its margin by the same
 * rule.
 */
using System;
using System.Linq;
using NorvaFen.Infrastructure;

namespace NorvaFen.Models
{
    public sealed class AnalyticsQuery
    {
        public string Period{get;set;}="30";
        /// <summary>
        /// The defaults cover the last 30 calendar days: from midnight 29 days ago up to, but not
        /// including, midnight tomorrow.
        /// </summary>
        public DateTime FromLocal{get;set;}=DateTime.Today.AddDays(-29);
        public DateTime ToLocalExclusive{get;set;}=DateTime.Today.AddDays(1);
        /// <summary>
        /// The default is captured when the query is constructed and later caps EffectiveTo, so an
        /// older query object keeps its original "now".
        /// </summary>
        public DateTime AsOfLocal{get;set;}=DateTime.Now;
        public bool ComparePrevious{get;set;}=true;
        /// <summary>
        /// Validate accepts only -1, 0 or 1 here.
        /// </summary>
        public int ActiveFilter{get;set;}=-1;
        public string ItemKind{get;set;}="All";
        public string Search{get;set;}="";
        public string StateFilter{get;set;}="All";
        public string AbcFilter{get;set;}="All";
        public string AbcBasis{get;set;}="Revenue";
        public long? CategoryId{get;set;}
        public long? WarehouseId{get;set;}
        public long? CashRegisterId{get;set;}
        public long? UserId{get;set;}
        public decimal AbcA{get;set;}=80;
        public decimal AbcB{get;set;}=95;
        public int DormantDays{get;set;}=60;
        public int DemandDays{get;set;}=30;
        public decimal RiskDays{get;set;}=7;
        public decimal LowMargin{get;set;}=10;
        public string Report{get;set;}="Products";
        /// <summary>
        /// Entries are comma-separated "Report:Column" pairs, so the same column name can be hidden
        /// separately per report; by default several Products columns start hidden.
        /// </summary>
        public string HiddenColumns{get;set;}="Products:CategoryName,Products:UnitName,Products:ReturnedQuantity,Products:RevenueChange,Products:Stock,Products:Sku,Products:SalesAmount,Products:ReturnAmount,Products:NetDiscount,Products:NetCost,Products:State,Products:ActiveDisplay";
        public string ColumnOrder{get;set;}="";
        public string SortColumn{get;set;}="NetRevenue";
        public bool SortDescending{get;set;}=true;
        /// <summary>
        /// Every property is a value type or an immutable string, so the shallow copy can be edited
        /// without affecting the source query.
        /// </summary>
        public AnalyticsQuery Copy(){return (AnalyticsQuery)MemberwiseClone();}
        /// <summary>
        /// Takes the earlier of the exclusive end and AsOfLocal, so a period reaching into the
        /// future ends at the current moment.
        /// </summary>
        public DateTime EffectiveTo{get{return ToLocalExclusive<AsOfLocal?ToLocalExclusive:AsOfLocal;}}
        /// <summary>
        /// A partial last day counts as a whole day. Example: FromLocal on the 1st and EffectiveTo
        /// on the 10th at 14:30 gives an inclusive end of the 11th, so 10 days. An end of exactly
        /// midnight on the 11th also gives 10. The result is never below 1.
        /// </summary>
        public int CalendarDays{get{var end=EffectiveTo;var inclusive=end.TimeOfDay==TimeSpan.Zero?end.Date:end.Date.AddDays(1);return Math.Max(1,(inclusive-FromLocal.Date).Days);}}
        /// <summary>
        /// The previous period is the current one shifted back by CalendarDays. For example, with
        /// 10 days both bounds move 10 days earlier, so a partial current day is compared with the
        /// same partial day before.
        /// </summary>
        public DateTime PreviousFrom{get{return FromLocal.AddDays(-CalendarDays);}}
        public DateTime PreviousTo{get{return EffectiveTo.AddDays(-CalendarDays);}}
        /// <summary>
        /// Throws InvalidOperationException with a user-facing message at the first failing check
        /// and changes nothing.
        /// </summary>
        public void Validate()
        {
            // The second test fails when FromLocal is after AsOfLocal, meaning the period has not
            // started yet.
            if(ToLocalExclusive<=FromLocal||EffectiveTo<=FromLocal)throw new InvalidOperationException("Вкажіть коректний період, що вже розпочався.");
            // All comparisons are strict, so for example A=80 with B=80, or B=100, is rejected.
            if(AbcA<=0||AbcB<=AbcA||AbcB>=100)throw new InvalidOperationException("Пороги ABC: 0 < A < B < 100. Наприклад, 80 та 95.");
            // RiskDays may be zero, and LowMargin must be a percentage from 0 to 100 inclusive.
            if(DormantDays<1||DormantDays>36500||DemandDays<1||DemandDays>3650||RiskDays<0||LowMargin<0||LowMargin>100)throw new InvalidOperationException("Перевірте дні залежалості, період попиту, запас у днях та поріг маржі.");
            if(AbcBasis!="Revenue"&&AbcBasis!="Profit")throw new InvalidOperationException("Невідома основа ABC.");
            if(ActiveFilter<-1||ActiveFilter>1||!new[]{"All","Weighted","Other"}.Contains(ItemKind))throw new InvalidOperationException("Некоректний фільтр типу або активності.");
        }
    }
    public sealed class AnalyticsProductRow
    {
        public long ProductId{get;set;}
        public string InternalCode{get;set;}
        public string Sku{get;set;}
        public string ProductName{get;set;}
        public long? CategoryId{get;set;}
        public string CategoryName{get;set;}
        public string UnitName{get;set;}
        public string Barcodes{get;set;}
        public bool IsActive{get;set;}
        public decimal Stock{get;set;}
        public decimal MinimumStock{get;set;}
        public decimal UnitCost{get;set;}
        public decimal RetailPrice{get;set;}
        public decimal SoldQuantity{get;set;}
        public decimal ReturnedQuantity{get;set;}
        public decimal SalesAmount{get;set;}
        public decimal ReturnAmount{get;set;}
        public decimal NetDiscount{get;set;}
        public decimal NetCost{get;set;}
        public decimal PreviousRevenue{get;set;}
        public decimal PreviousProfit{get;set;}
        public DateTime? LastSaleLocal{get;set;}
        public DateTime? FirstSaleLocal{get;set;}
        public DateTime? CreatedLocal{get;set;}
        public decimal DemandQuantity{get;set;}
        public decimal? DaysCover{get;set;}
        public int? DaysSinceLastSale{get;set;}
        public string AbcClass{get;set;}
        public decimal AbcShare{get;set;}
        public decimal CumulativeShare{get;set;}
        public bool IsDormant{get;set;}
        public bool IsCritical{get;set;}
        public bool IsRisk{get;set;}
        public string State{get;set;}
        public decimal NetRevenue{get{return SalesAmount-ReturnAmount;}}
        public decimal GrossProfit{get{return NetRevenue-NetCost;}}
        /// <summary>
        /// Null when net revenue is zero or negative, which avoids division by zero. Example: net
        /// revenue 200 and net cost 150 give a profit of 50 and a margin of 25.
        /// </summary>
        public decimal? MarginPercent{get{return NetRevenue>0?GrossProfit/NetRevenue*100m:(decimal?)null;}}
        public decimal RevenueChange{get{return NetRevenue-PreviousRevenue;}}
        /// <summary>
        /// Null unless previous revenue is positive. Example: 120 now against 100 before is +20, so
        /// 20 percent.
        /// </summary>
        public decimal? RevenueChangePercent{get{return PreviousRevenue>0?RevenueChange/PreviousRevenue*100m:(decimal?)null;}}
        /// <summary>
        /// Negative stock counts as zero, so stock value is never negative.
        /// </summary>
        public decimal InventoryCost{get{return Math.Max(0,Stock)*UnitCost;}}
        public decimal InventoryRetail{get{return Math.Max(0,Stock)*RetailPrice;}}
        /// <summary>
        /// Display texts are passed through LocalizationService.T before being shown.
        /// </summary>
        public string ActiveDisplay{get{return LocalizationService.T(IsActive?"Активний":"Неактивний");}}
        public string DaysCoverDisplay{get{return DaysCover.HasValue?DaysCover.Value.ToString("N1"):LocalizationService.T("Немає даних");}}
        public string LastSaleDisplay{get{return LastSaleLocal.HasValue?LastSaleLocal.Value.ToString("dd.MM.yyyy"):LocalizationService.T("Не було продажів");}}
    }
    public sealed class AnalyticsCategoryRow
    {
        public long? CategoryId{get;set;}
        public string CategoryName{get;set;}
        public int ProductCount{get;set;}
        public decimal NetRevenue{get;set;}
        public decimal ReturnAmount{get;set;}
        public decimal GrossProfit{get;set;}
        public decimal InventoryCost{get;set;}
        public decimal RevenueChange{get;set;}
        /// <summary>
        /// Same rule as the product row: null unless net revenue is positive.
        /// </summary>
        public decimal? MarginPercent{get{return NetRevenue>0?GrossProfit/NetRevenue*100m:(decimal?)null;}}
    }
}
