/*
 * Holds the input and the planned output of an opening-balance import. Financial lines are given
 * per account and side, and stock lines per warehouse and product. The plan adds totals, balancing
 * amounts, a plan hash and the planned accounting documents. Lists have private setters and start
 * as empty lists, so outside code fills them with Add and never sees null.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace NorvaFen.Accounting.Core
{
    public sealed class OpeningBalanceFinancialInput
    {
        public long AccountId { get; set; }
        public string AccountCodeSnapshot { get; set; }
        public string AccountNameSnapshot { get; set; }
        public string Side { get; set; }
        /// <summary>
        /// Amount is in minor currency units, for example 1250 for 12.50 in a two-decimal currency.
        /// </summary>
        public long AmountMinor { get; set; }
        public string DimensionTypeCode { get; set; }
        /// <summary>
        /// Dimension values are referenced by stable UID, with the name kept alongside as a
        /// snapshot.
        /// </summary>
        public string DimensionValueStableUid { get; set; }
        public string DimensionValueNameSnapshot { get; set; }
    }

    public sealed class OpeningBalanceStockInput
    {
        public string WarehouseStableUid { get; set; }
        public string WarehouseNameSnapshot { get; set; }
        public string ProductStableUid { get; set; }
        public string ProductNameSnapshot { get; set; }
        public string UnitCode { get; set; }
        /// <summary>
        /// Quantity is kept as a string, so parsing and precision are left to whoever consumes it.
        /// </summary>
        public string QuantityDecimal { get; set; }
        public long CostTotalMinor { get; set; }
    }

    public sealed class OpeningBalanceImportRequest
    {
        public long OrganizationId { get; set; }
        /// <summary>
        /// Nothing here sets the DateTimeKind, whereas the draft factory forces Unspecified.
        /// </summary>
        public DateTime AsOfDateLocal { get; set; }
        public string CurrencyCode { get; set; }
        public string Memo { get; set; }
        public List<OpeningBalanceFinancialInput> FinancialLines { get; private set; } = new List<OpeningBalanceFinancialInput>();
        public List<OpeningBalanceStockInput> StockLines { get; private set; } = new List<OpeningBalanceStockInput>();
    }

    public sealed class OpeningBalancePlannedDocument
    {
        public string Role { get; set; }
        public string GroupKey { get; set; }
        public string DisplayName { get; set; }
        public long? CounterpartyId { get; set; }
        public string WarehouseStableUid { get; set; }
        public AccountingDocumentDraft Draft { get; set; }
    }

    public sealed class OpeningBalanceImportPlan
    {
        public long OrganizationId { get; set; }
        public DateTime AsOfDateLocal { get; set; }
        public string CurrencyCode { get; set; }
        public string Memo { get; set; }
        public long EnteredDebitMinor { get; set; }
        public long EnteredCreditMinor { get; set; }
        public long InventoryTotalMinor { get; set; }
        public long BalancingDebitMinor { get; set; }
        public long BalancingCreditMinor { get; set; }
        /// <summary>
        /// A plain string here; nothing in this type checks its format the way
        /// MonthEndControlPolicy.DemandSha does.
        /// </summary>
        public string PlanSha256 { get; set; }
        public List<OpeningBalanceFinancialInput> FinancialLines { get; private set; } = new List<OpeningBalanceFinancialInput>();
        public List<OpeningBalanceStockInput> StockLines { get; private set; } = new List<OpeningBalanceStockInput>();
        public List<OpeningBalancePlannedDocument> Documents { get; private set; } = new List<OpeningBalancePlannedDocument>();
    }
}
