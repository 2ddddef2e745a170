/*
 * Describes a budget scenario and validates its kind, dimension mode and currency. Each Demand
 * method either returns the accepted value or throws InvalidOperationException.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class BudgetScenario
    {
        public long Id { get; set; }
        public long OrganizationId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string ScenarioKind { get; set; }
        public int FiscalYear { get; set; }
        public string CurrencyCode { get; set; }
        public string DimensionMode { get; set; }
        public int RevisionNo { get; set; }
        public long? ParentScenarioId { get; set; }
        public string State { get; set; }
        public string ContentSha256 { get; set; }
    }

    public static class BudgetScenarioPolicy
    {
        /// <summary>
        /// Exact, case-sensitive match against three kinds with no trimming, so ' Budget' and
        /// 'budget' are both rejected.
        /// </summary>
        public static string DemandKind(string x)
        {
            if (x != "Budget" && x != "Reforecast" && x != "WhatIf") throw new InvalidOperationException("Invalid budget scenario kind.");
            return x;
        }
        /// <summary>
        /// Uses the same exact matching over the four allowed modes.
        /// </summary>
        public static string DemandDimensionMode(string x)
        {
            if (x != "None" && x != "CostCenter" && x != "Project" && x != "CostCenterProject") throw new InvalidOperationException("Invalid budget dimension mode.");
            return x;
        }
        /// <summary>
        /// Null becomes empty, then the value is trimmed and upper-cased. Only the length is
        /// checked, so ' uah ' returns 'UAH' and 'UA' throws.
        /// </summary>
        public static string DemandCurrency(string x)
        {
            x = (x ?? string.Empty).Trim().ToUpperInvariant();
            if (x.Length != 3) throw new InvalidOperationException("Budget currency must be 3 letters.");
            return x;
        }
    }
}
