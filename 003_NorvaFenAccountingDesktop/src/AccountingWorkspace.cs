/*
 * Holds the screen keys, layout modes and view-state types shared by the desktop workspace. Screen
 * keys are compared ordinally with navigation item keys, and layout modes are chosen from the
 * window width. StocktakeAdjustmentWorkbenchViewState.From converts a core stocktake snapshot into
 * text rows ready for binding, with one row per snapshot line.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// Each value must match, with exact case, a navigation item key and the keys the presenter and
    /// keyboard policy use, because every lookup compares them ordinally.
    /// </summary>
    public static class AccountingScreenKeys
    {
        public const string Dashboard = "Dashboard";
        public const string Documents = "Documents";
        public const string Counterparties = "Counterparties";
        public const string Purchases = "Purchases";
        public const string Inventory = "Inventory";
        public const string OpeningBalances = "OpeningBalances";
        public const string Sales = "Sales";
        public const string CashBank = "CashBank";
        public const string TrialBalance = "TrialBalance";
        public const string AccountCard = "AccountCard";
        public const string ProfitLoss = "ProfitLoss";
        public const string Settlements = "Settlements";
        public const string PeriodClose = "PeriodClose";
        public const string Integration = "Integration";
        public const string ReviewCenter = "ReviewCenter";
        public const string Access = "Access";
        public const string Settings = "Settings";
        public const string Readiness = "Readiness";
        public const string Help = "Help";
    }

    /// <summary>
    /// MainWindow orders these by width: Compact hides labels and narrows the organization box, and
    /// Wide gives it the most room.
    /// </summary>
    public enum AccountingWorkspaceLayoutMode
    {
        Compact,
        Standard,
        Wide
    }

    public sealed class MoneyDirectoryScreenState
    {
        public long OrganizationId { get; set; }
        public string Tab { get; set; }
        public bool IncludeInactive { get; set; }
    }

    public sealed class PeriodManagementViewState
    {
        public AccountingPeriodRegister Register { get; set; }
        public long? SelectedPeriodId { get; set; }
        public bool ShowCloseHistory { get; set; }
    }

    public sealed class StocktakeAdjustmentLineViewRow
    {
        public int LineNo { get; set; }
        public string ProductName { get; set; }
        public string ExpectedText { get; set; }
        public string CountedText { get; set; }
        public string VarianceText { get; set; }
        /// <summary>
        /// Null means no adjustment cost is known for the line yet.
        /// </summary>
        public long? CostMinor { get; set; }
        public string ValuationSource { get; set; }
        public bool NeedsManualCost { get; set; }
    }

    public sealed class StocktakeAdjustmentWorkbenchViewState
    {
        public string Header { get; set; }
        public string BatchStatus { get; set; }
        public string Error { get; set; }
        public bool CanPrepare { get; set; }
        public bool CanApply { get; set; }
        /// <summary>
        /// Initialised here so From can append rows without a null check.
        /// </summary>
        public List<StocktakeAdjustmentLineViewRow> Lines { get; set; } = new List<StocktakeAdjustmentLineViewRow>();
        /// <summary>
        /// Formats each quantity with InventoryQuantityPolicy and copies the status, error and
        /// permission flags unchanged.
        /// </summary>
        public static StocktakeAdjustmentWorkbenchViewState From(StocktakeAdjustmentWorkbenchSnapshot s)
        {
            if (s == null) throw new ArgumentNullException("s");
            // The header joins the warehouse name and the count date, which is always formatted as
            // day, month and four-digit year.
            var result = new StocktakeAdjustmentWorkbenchViewState { Header = s.WarehouseName + " — " + s.CountDateLocal.ToString("dd.MM.yyyy"), BatchStatus = s.BatchStatus, Error = s.LastError, CanPrepare = s.CanPrepare, CanApply = s.CanApply };
            // NeedsManualCost is true only when the variance is nonzero and there is no cost. A
            // nonzero variance with a null cost is flagged, a zero variance is never flagged even
            // without a cost, and any line that has a cost is not flagged.
            foreach (var line in s.Lines) result.Lines.Add(new StocktakeAdjustmentLineViewRow { LineNo = line.LineNo, ProductName = line.ProductName, ExpectedText = InventoryQuantityPolicy.FormatMicrounits(line.ExpectedQuantityMicrounits), CountedText = InventoryQuantityPolicy.FormatMicrounits(line.CountedQuantityMicrounits), VarianceText = InventoryQuantityPolicy.FormatMicrounits(line.VarianceMicrounits), CostMinor = line.AdjustmentCostMinor, ValuationSource = line.ValuationSource, NeedsManualCost = line.VarianceMicrounits != 0 && !line.AdjustmentCostMinor.HasValue });
            return result;
        }
    }
}
