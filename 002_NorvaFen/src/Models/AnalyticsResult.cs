using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    public sealed class AnalyticsResult
    {
        public AnalyticsQuery Query{get;set;}
        public int BaseCount{get;set;}
        public List<AnalyticsProductRow> Rows{get;set;}=new List<AnalyticsProductRow>();
        public string FilterDescription{get;set;}="";
        public decimal NetRevenue{get{return Rows.Sum(x=>x.NetRevenue);}}
        public decimal GrossProfit{get{return Rows.Sum(x=>x.GrossProfit);}}
        public decimal Returns{get{return Rows.Sum(x=>x.ReturnAmount);}}
        public decimal InventoryCost{get{return Rows.Sum(x=>x.InventoryCost);}}
        public decimal PreviousRevenue{get{return Rows.Sum(x=>x.PreviousRevenue);}}
        /// <summary>
        /// Same margin rule as the rows: null unless net revenue is positive.
        /// </summary>
        public decimal? Margin{get{return NetRevenue>0?GrossProfit/NetRevenue*100m:(decimal?)null;}}
        /// <summary>
        /// The shown rows grouped by category, largest net revenue first.
        /// </summary>
        public List<AnalyticsCategoryRow> Categories{get{return Rows.GroupBy(x=>x.CategoryId).Select(g=>new AnalyticsCategoryRow{CategoryId=g.Key,CategoryName=g.First().CategoryName,
            ProductCount=g.Count(),NetRevenue=g.Sum(x=>x.NetRevenue),ReturnAmount=g.Sum(x=>x.ReturnAmount),GrossProfit=g.Sum(x=>x.GrossProfit),
            InventoryCost=g.Sum(x=>x.InventoryCost),RevenueChange=g.Sum(x=>x.RevenueChange)}).OrderByDescending(x=>x.NetRevenue).ToList();}}
    }
    /// <summary>
    /// A lookup entry (a null Id means "all") or a named shortcut chosen by Key.
    /// </summary>
    public sealed class AnalyticsChoice
    {
        public long? Id{get;set;}
        public string Key{get;set;}
        public string Name{get;set;}
        public override string ToString(){return Name;}
    }
    public sealed class AnalyticsPreset
    {
        public string Name{get;set;}
        public AnalyticsQuery Query{get;set;}=new AnalyticsQuery();
        public override string ToString(){return Name;}
    }
    public sealed class AnalyticsPreferences
    {
        public AnalyticsQuery LastQuery{get;set;}
        public List<AnalyticsPreset> Presets{get;set;}=new List<AnalyticsPreset>();
    }
}
