/*
 * Choice and settings types for the program's screens: rounding modes with their display options,
 * language choices, main menu visibility, dashboard switches and bulk edit operation enums. The
 * two option classes return their name from ToString, so anything that formats them as text shows
 * that name. MainMenuSettings stores only hidden keys, while MainMenuOption raises a change event
 * each time its visibility is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace NorvaFen.Models
{
    /// <summary>
    /// Every member has an explicit number, so reordering the members changes no number.
    /// LegacyDownTenth is 0, the value an unset field of this type holds.
    /// </summary>
    public enum RetailPriceRoundingMode
    {
        LegacyDownTenth = 0,
        NearestCent = 1,
        NearestFiveCents = 2,
        NearestTenth = 3,
        NearestQuarter = 4,
        NearestHalf = 5,
        NearestWhole = 6
    }

    public sealed class RetailPriceRoundingOption
    {
        public RetailPriceRoundingMode Mode { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public override string ToString() => Name;
    }

    public sealed class AppLanguageChoice
    {
        public string Code { get; set; }
        public string NativeName { get; set; }
        public override string ToString() => NativeName;
    }

    /// <summary>
    /// Which main-menu sections a user sees; a key that was never set is visible.
    /// </summary>
    public sealed class MainMenuSettings
    {
        public List<string> HiddenKeys { get; set; } = new List<string>();

        /// <summary>
        /// A null list counts as empty, and matching ignores case. With HiddenKeys holding "Sales",
        /// IsVisible("sales") is false and IsVisible("Stock") is true.
        /// </summary>
        public bool IsVisible(string key) => !(HiddenKeys ?? new List<string>()).Contains(key, StringComparer.OrdinalIgnoreCase);

        public void SetVisible(string key, bool visible)
        {
            // Rebuilds the list without any copy of the key, whatever its case, then adds the key
            // back only when hiding, so after this call the key appears at most once. Hiding
            // "sales" when the list holds "Sales" leaves just "sales".
            HiddenKeys = (HiddenKeys ?? new List<string>()).Where(x => !string.Equals(x, key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (!visible) HiddenKeys.Add(key);
        }
    }

    public sealed class MainMenuOption : INotifyPropertyChanged
    {
        private bool _isVisible;
        public string Key { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool IsVisible
        {
            get => _isVisible;
            // The event fires on every set, even when the value is unchanged, so anything bound to
            // it refreshes each time.
            set { _isVisible = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible))); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class DashboardDisplaySettings
    {
        /// <summary>
        /// Every switch starts on, so a new object shows each part of the dashboard. The chart
        /// starts as "Bars" over 7 days, and both order strings start empty.
        /// </summary>
        public bool ShowCashBalance { get; set; } = true;
        public bool ShowTodayCashSales { get; set; } = true;
        public bool ShowTodayCardSales { get; set; } = true;
        public bool ShowTodayReceiptCount { get; set; } = true;
        public bool ShowTodayRevenue { get; set; } = true;
        public bool ShowTodayReturns { get; set; } = true;
        public bool ShowStockValue { get; set; } = true;
        public bool ShowLowStock { get; set; } = true;
        public bool ShowSupplierDebt { get; set; } = true;
        public bool ShowNegativeStock { get; set; } = true;
        public bool ShowSalesChart { get; set; } = true;
        public bool ShowAdditionalInfo { get; set; } = true;
        public bool ShowFiscalProblems { get; set; } = true;
        public bool ShowAverageReceipt { get; set; } = true;
        public bool ShowOtherPayments { get; set; } = true;
        public bool ShowPendingDocuments { get; set; } = true;
        public bool ShowLowStockTable { get; set; } = true;
        public bool ShowSupplierDebtTable { get; set; } = true;
        public string SalesChartType { get; set; } = "Bars";
        public int SalesChartPeriodDays { get; set; } = 7;
        public string MetricOrder { get; set; } = "";
        public string SectionOrder { get; set; } = "";
    }

    /// <summary>
    /// None leaves the field unchanged.
    /// </summary>
    public enum BulkNameOperation { None = 0, Replace = 1, Prefix = 2, Suffix = 3, FindReplace = 4 }

    public enum BulkNumericOperation { None = 0, Set = 1, Add = 2, Subtract = 3, IncreasePercent = 4, DecreasePercent = 5 }

    public enum BulkRoundingMode { None = 0, Shared = 1 }

    public enum BulkStockOperation { None = 0, Set = 1, Add = 2, Subtract = 3, Zero = 4 }
}
