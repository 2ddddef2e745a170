/*
 * Turns per-product sales and stock figures into analytics and exports them as CSV. ApplyPeriod
 * converts a named period into a local range with an exclusive end. Calculate mutates the supplied
 * rows: it sets sale age, dormancy, days of stock cover, critical and risk flags, and a localized
 * state label. It then assigns ABC classes over all rows and only afterwards filters by search
 * text, ABC class and MatchesState. AnalyticsCsvExporter writes a semicolon-separated UTF-8 file
 * with a header block and the chosen columns, read by reflection from product or category rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class AnalyticsCalculator
    {
        /// <summary>
        /// A "Custom" period keeps the dates already set. Every other period ends at tomorrow's
        /// midnight unless its case moves the end.
        /// </summary>
        public static void ApplyPeriod(AnalyticsQuery q, DateTime today)
        {
            today = today.Date;
            if (q.Period == "Custom") return;
            q.ToLocalExclusive = today.AddDays(1);
            switch (q.Period)
            {
                case "Today": q.FromLocal = today; break;
                case "Yesterday": q.FromLocal = today.AddDays(-1); q.ToLocalExclusive = today; break;
                // Weeks start on Monday. On a Sunday, DayOfWeek is 0 and (0+6)%7 gives 6 days
                // back; on a Wednesday, 3 gives 2 days back.
                case "Week": q.FromLocal = today.AddDays(-(((int)today.DayOfWeek + 6) % 7)); break;
                case "Month": q.FromLocal = new DateTime(today.Year, today.Month, 1); break;
                // If today is 15 March, the range is from 1 February up to, but not including, 1
                // March.
                case "PreviousMonth": q.ToLocalExclusive = new DateTime(today.Year, today.Month, 1); q.FromLocal = q.ToLocalExclusive.AddMonths(-1); break;
                // Finds the first month of the quarter: for August, ((8-1)/3)*3+1 = 7, so July 1.
                case "Quarter": q.FromLocal = new DateTime(today.Year, (((today.Month - 1) / 3) * 3) + 1, 1); break;
                case "Year": q.FromLocal = new DateTime(today.Year, 1, 1); break;
                default:
                    // Only the listed day counts are accepted, and any other text falls back to
                    // 30. The range includes today: "7" gives today-6 through today's end, seven
                    // whole days.
                    int days; if (!int.TryParse(q.Period, out days) || !new[] { 7, 14, 30, 90, 180, 365 }.Contains(days)) days = 30;
                    q.FromLocal = today.AddDays(1 - days); break;
            }
        }

        public static AnalyticsResult Calculate(AnalyticsQuery q, IEnumerable<AnalyticsProductRow> source)
        {
            q.Validate();
            var rows = source.ToList();
            // Negative revenue or profit counts as zero, so loss-making rows don't reduce the
            // total and fall into the "—" class.
            Func<AnalyticsProductRow, decimal> basis = x => Math.Max(0, q.AbcBasis == "Profit" ? x.GrossProfit : x.NetRevenue);
            decimal total = rows.Sum(basis);
            foreach (var r in rows)
            {
                // Stays null when there has been no sale. A sale dated after AsOf is clamped to 0
                // days.
                r.DaysSinceLastSale = r.LastSaleLocal == null ? (int?)null : Math.Max(0, (q.AsOfLocal.Date - r.LastSaleLocal.Value.Date).Days);
                var last = r.LastSaleLocal ?? r.CreatedLocal;
                // A row is dormant only with positive stock and a reference date: the last sale,
                // or the creation date if it never sold.
                r.IsDormant = r.Stock > 0 && last != null && (q.AsOfLocal.Date - last.Value.Date).Days >= q.DormantDays;
                // The demand window starts at creation, or DemandDays before AsOf if creation is
                // unknown. An earlier first sale moves the start back. The window is capped at
                // DemandDays and floored at 1. Example: created 5 days ago, 10 sold, stock 10
                // gives 10*5/10 = 5 days of cover.
                var base0 = r.CreatedLocal ?? q.AsOfLocal.AddDays(-q.DemandDays);
                if (r.FirstSaleLocal != null && r.FirstSaleLocal < base0) base0 = r.FirstSaleLocal.Value;
                double known = Math.Min(q.DemandDays, Math.Max(1, (q.AsOfLocal - base0).TotalDays));
                r.DaysCover = r.DemandQuantity > 0 ? Math.Max(0, r.Stock) * (decimal)known / r.DemandQuantity : (decimal?)null;
                r.IsCritical = r.IsActive && r.MinimumStock > 0 && r.Stock <= r.MinimumStock;
                // A row without demand has null cover and is never a risk.
                r.IsRisk = r.IsActive && r.Stock > 0 && r.DaysCover != null && r.DaysCover < q.RiskDays;
                var states = new List<string>();
                if (!r.IsActive) states.Add("Неактивний");
                if (r.Stock < 0) states.Add("Від’ємний залишок"); else if (r.Stock == 0) states.Add("Немає в наявності");
                if (r.IsCritical) states.Add("Критичний залишок"); if (r.IsDormant) states.Add("Залежалий"); if (r.IsRisk) states.Add("Ризик дефіциту"); if (r.GrossProfit < 0) states.Add("Збиток");
                // Labels are joined with " · " and the whole string is localized once. "Норма" is
                // used when no label applies.
                r.State = LocalizationService.T(states.Count == 0 ? "Норма" : string.Join(" · ", states));
            }
            decimal cumulative = 0;
            // Rows are grouped by equal basis value, so ties get the same class. The class uses
            // the share accumulated before the group. Example: total 100, values 50, 30, 20, with
            // AbcA 80 and AbcB 95: the shares are 0, 50 and 80, giving A, A, B.
            foreach (var g in rows.OrderByDescending(basis).ThenBy(x => x.ProductId).GroupBy(basis))
            {
                decimal share = total > 0 ? cumulative * 100m / total : 100m;
                string cls = g.Key <= 0 ? "—" : (share < q.AbcA ? "A" : (share < q.AbcB ? "B" : "C"));
                // Every row in a group has the same basis, so the group adds Key times its row
                // count.
                cumulative += g.Key * g.Count();
                foreach (var r in g)
                {
                    r.AbcClass = cls;
                    r.AbcShare = total > 0 ? basis(r) * 100 / total : 0;
                    // The cumulative share is taken after the whole group is added, so tied rows
                    // show the same value.
                    r.CumulativeShare = total > 0 ? cumulative * 100 / total : 0;
                }
            }
            // BaseCount and the ABC classes reflect all rows. Search and state filters only narrow
            // what is listed, and the list is sorted by net revenue, then by name ignoring case.
            return new AnalyticsResult { Query = q.Copy(), BaseCount = rows.Count,
                Rows = rows.Where(x => SearchTextMatcher.NormalizedContains(
                        string.Join(" ", x.ProductName, x.InternalCode, x.Sku, x.Barcodes), q.Search) &&
                    (q.AbcFilter == "All" || x.AbcClass == q.AbcFilter) &&
                    MatchesState(x, q)).OrderByDescending(x => x.NetRevenue).ThenBy(x => x.ProductName, StringComparer.CurrentCultureIgnoreCase).ToList() };
        }

        /// <summary>
        /// An unrecognized filter value matches every row. LowMargin excludes rows with no margin.
        /// </summary>
        public static bool MatchesState(AnalyticsProductRow row, AnalyticsQuery q)
        {
            switch (q.StateFilter)
            {
                case "Critical": return row.IsCritical;
                case "Dormant": return row.IsDormant;
                case "Missing": return row.Stock <= 0 && row.IsActive;
                case "Negative": return row.Stock < 0;
                case "Risk": return row.IsRisk;
                case "Loss": return row.GrossProfit < 0;
                case "LowMargin": return row.MarginPercent != null && row.MarginPercent < q.LowMargin;
                default: return true;
            }
        }
    }

    public static class AnalyticsCsvExporter
    {
        /// <summary>
        /// Strings whose first non-space character is =, +, - or @ get an apostrophe so
        /// spreadsheets show them as text. Numbers are not prefixed, so negatives stay numeric.
        /// Quotes are doubled and the cell is always quoted.
        /// </summary>
        public static string Cell(object value)
        {
            string s = Convert.ToString(value, LocalizationService.CurrentCulture) ?? "";
            if (value is string && s.TrimStart().Length > 0 && "=+-@".Contains(s.TrimStart()[0])) s = "'" + s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// Overwrites the file as UTF-8 with a byte-order mark. The "sep=;" line declares the
        /// delimiter, and a header block with period, serialized query, filters and notes comes
        /// before the table.
        /// </summary>
        public static void Export(string path, AnalyticsResult result, bool categories, IEnumerable<string> columnKeys, IEnumerable<object> orderedRows = null)
        {
            if (result == null) throw new InvalidOperationException("Спочатку сформуйте аналітику.");
            using (var file = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                file.WriteLine("sep=;");
                file.WriteLine(Cell("NorvaFen — Розширена аналітика"));
                file.WriteLine(Cell("Період") + ";" + Cell(result.Query.FromLocal.ToString("dd.MM.yyyy HH:mm")) + ";" + Cell(result.Query.EffectiveTo.ToString("dd.MM.yyyy HH:mm")));
                file.WriteLine(Cell("Параметри звіту") + ";" + Cell(new JavaScriptSerializer().Serialize(result.Query)));
                file.WriteLine(Cell("Фільтри") + ";" + Cell(result.FilterDescription));
                file.WriteLine(Cell("Поточні залишки за складом; вартість за поточною закупівельною ціною картки, не FIFO. Каса/працівник фільтрують операції. Валовий, не чистий прибуток. ABC до пошуку/фільтра стану; повернення за датою повернення."));
                file.WriteLine();
                var keys = columnKeys.ToList();
                Type type = categories ? typeof(AnalyticsCategoryRow) : typeof(AnalyticsProductRow);
                // Keys that are not properties of the chosen row type are dropped silently, so
                // headers and cells stay aligned.
                keys = keys.Where(x => type.GetProperty(x) != null).ToList();
                file.WriteLine(string.Join(";", keys.Select(x => Cell(ColumnTitle(x)))));
                // When orderedRows is given, it replaces the result's own rows and their order.
                foreach (var row in (orderedRows ?? (categories ? (System.Collections.IEnumerable)result.Categories : result.Rows)).Cast<object>())
                    file.WriteLine(string.Join(";", keys.Select(x => Cell(type.GetProperty(x).GetValue(row, null)))));
            }
        }

        /// <summary>
        /// A key without a title here is written as the key itself.
        /// </summary>
        public static string ColumnTitle(string key)
        {
            switch (key)
            {
                case "InternalCode": return "Код";
                case "Sku": return "Артикул";
                case "ProductName": return "Товар";
                case "CategoryName": return "Категорія";
                case "UnitName": return "Од.";
                case "Stock": return "Поточний залишок";
                case "SoldQuantity": return "Продано";
                case "ReturnedQuantity": return "Повернено";
                case "NetRevenue": return "Чиста виручка";
                case "SalesAmount": return "Продажі після знижок";
                case "ReturnAmount": return "Повернення, грн";
                case "NetDiscount": return "Знижки мінус повернені";
                case "NetCost": return "Собівартість реалізації";
                case "GrossProfit": return "Валовий прибуток";
                case "MarginPercent": return "Маржа, %";
                case "RevenueChange": return "Зміна виручки, грн";
                case "AbcClass": return "ABC";
                case "AbcShare": return "Частка ABC, %";
                case "CumulativeShare": return "Накопичена частка, %";
                case "DaysCoverDisplay": return "Запас, днів";
                case "LastSaleDisplay": return "Останній продаж";
                case "State": return "Стан";
                case "ActiveDisplay": return "Активність";
                case "InventoryCost": return "Поточна вартість запасу";
                case "ProductCount": return "Товарів";
                default: return key;
            }
        }
    }
}
