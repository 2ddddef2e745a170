/*
 * Models for routing a sale's lines to fiscal profiles and for reconciling uncertain PRRO sends
 * with the DPS. A FiscalRoutingSnapshot gives a store's profiles, routing rules and
 * product-to-category map. Each sale line has a FiscalRouteDecision naming a profile or an error.
 * A FiscalRoutingPlan holds those decisions and the FiscalLegPlans, one fiscal receipt per profile
 * with its payments. The reconciliation and transport-handoff snapshots carry case, event and
 * handoff rows with short summary text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    /// <summary>
    /// SaleStatus has a single value, Posted.
    /// </summary>
    public enum SaleStatus
    {
        Posted
    }

    public sealed class LegalEntityRecord
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string Name { get; set; }
        public string EntityType { get; set; }
        public string TaxId { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class FiscalProfile
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public string Name { get; set; }
        public string ProviderType { get; set; }
        public string ProviderConfigKey { get; set; }
        public string FiscalNumber { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsDefault { get; set; }
        public bool LegalEntityIsActive { get; set; }
        /// <summary>Only an enabled profile of an active legal entity takes sales.</summary>
        public bool IsOperational => IsEnabled && LegalEntityIsActive;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class FiscalRoutingRule
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        /// <summary>"Product" or "Category".</summary>
        public string ScopeType { get; set; }
        public long? ProductId { get; set; }
        public long? CategoryId { get; set; }
        public long FiscalProfileId { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class FiscalRoutingSnapshot
    {
        public long StoreId { get; set; }
        public List<FiscalProfile> Profiles { get; set; } = new();
        public List<FiscalRoutingRule> Rules { get; set; } = new();
        /// <summary>
        /// Maps a product id to its category id; the value type allows a product with no category.
        /// </summary>
        public Dictionary<long, long?> ProductCategories { get; set; } = new();
    }

    public sealed class FiscalRoutingInputLine
    {
        public long SaleItemId { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public long? CategoryId { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get; set; }
    }

    public sealed class FiscalRouteDecision
    {
        public long SaleItemId { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public long? CategoryId { get; set; }
        public string RuleSource { get; set; }
        public long? RuleId { get; set; }
        public long? FiscalProfileId { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Resolution needs both a profile id and a null or empty error, so a profile id with error
        /// text still counts as unresolved.
        /// </summary>
        public bool IsResolved => FiscalProfileId.HasValue && string.IsNullOrEmpty(Error);
    }

    public sealed class FiscalLegItemPlan
    {
        public long SaleItemId { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get; set; }
        public string RuleSource { get; set; }
        public long? RuleId { get; set; }
    }

    public sealed class FiscalPaymentAllocation
    {
        public string PaymentType { get; set; }
        /// <summary>
        /// Amount is the share of this payment type assigned to the leg holding it.
        /// </summary>
        public decimal Amount { get; set; }
    }

    /// <summary>One fiscal receipt of a sale: the lines and payments one profile registers.</summary>
    public sealed class FiscalLegPlan
    {
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public string ProviderType { get; set; }
        public string ProviderConfigKey { get; set; }
        public string FiscalNumber { get; set; }
        public int Ordinal { get; set; }
        /// <summary>
        /// TotalAmount is recomputed from the items on every read, e.g. lines of 40.00 and 60.00
        /// give 100.00; payments do not enter it.
        /// </summary>
        public decimal TotalAmount => Items.Sum(x => x.LineTotal);
        public List<FiscalLegItemPlan> Items { get; set; } = new();
        public List<FiscalPaymentAllocation> Payments { get; set; } = new();
    }

    public sealed class FiscalRoutingPlan
    {
        public long SaleId { get; set; }
        public long StoreId { get; set; }
        public decimal SaleTotal { get; set; }
        public List<FiscalRouteDecision> Decisions { get; set; } = new();
        public List<FiscalLegPlan> Legs { get; set; } = new();
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        /// <summary>
        /// PlannedTotal adds the leg totals and is independent of SaleTotal, which is stored as
        /// given.
        /// </summary>
        public decimal PlannedTotal => Legs.Sum(x => x.TotalAmount);
        /// <summary>
        /// A plan with no legs is invalid even without errors, and warnings never affect validity.
        /// </summary>
        public bool IsValid => Errors.Count == 0 && Legs.Count > 0;
        /// <summary>
        /// IsSplit is true from two legs on, meaning the sale becomes more than one fiscal receipt.
        /// </summary>
        public bool IsSplit => Legs.Count > 1;
    }

    public sealed class PrroReconciliationCaseRow
    {
        public long Id { get; set; }
        public long SourceResultId { get; set; }
        public long HandoffId { get; set; }
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string State { get; set; }
        public int? SourceDpsStatusCode { get; set; }
        public string SourceRequestSha256 { get; set; }
        public int ExpectedLocalNumber { get; set; }
        public string SourceMessage { get; set; }
        public DateTime OpenedAt { get; set; }
        public DateTime? ResolvedAt { get; set; }
        public string ResolutionKind { get; set; }
        public string ResolutionMessage { get; set; }
        /// <summary>
        /// Any state other than the exact string Open counts as closed, both here and in the
        /// snapshot summary.
        /// </summary>
        public bool IsOpen => State == "Open";
        /// <summary>
        /// Shows the DPS status code, or a dash when the source had none.
        /// </summary>
        public string DpsStatusDisplay => SourceDpsStatusCode.HasValue ? SourceDpsStatusCode.Value.ToString() : "—";
    }

    public sealed class PrroReconciliationEventRow
    {
        public long Id { get; set; }
        public long CaseId { get; set; }
        public string EventType { get; set; }
        public long? ActorUserId { get; set; }
        public string ProofKind { get; set; }
        public string EvidenceSha256 { get; set; }
        public string Details { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public sealed class PrroReconciliationSnapshot
    {
        public long StoreId { get; set; }
        public List<PrroReconciliationCaseRow> Cases { get; set; } = new();
        public List<PrroReconciliationEventRow> Events { get; set; } = new();
        /// <summary>
        /// Counts open and closed cases through IsOpen and counts all events, e.g. "Відкрито: 2 ·
        /// закрито: 5 · подій: 14".
        /// </summary>
        public string Summary => "Відкрито: " + Cases.Count(x => x.IsOpen) + " · закрито: " + Cases.Count(x => !x.IsOpen) + " · подій: " + Events.Count;
    }

    /// <summary>What a reconciliation found on the DPS side for one uncertain send.</summary>
    public sealed class PrroReconciliationEvidence
    {
        public string ProofKind { get; set; }
        public bool RemoteDocumentFound { get; set; }
        public bool ChainProofVerified { get; set; }
        public int? ObservedLocalNumber { get; set; }
        public string ObservedXmlSha256 { get; set; }
        /// <summary>
        /// Finding a document and verifying its chain proof are recorded as separate flags, and
        /// likewise a definite no-save answer and its verified proof.
        /// </summary>
        public bool RemoteSaveDefinitivelyFalse { get; set; }
        public bool NoSaveProofVerified { get; set; }
        public string DpsId { get; set; }
        public string Message { get; set; }
    }

    public sealed class PrroTransportHandoffSnapshot
    {
        public long StoreId { get; set; }
        public List<PrroTransportHandoffRow> Handoffs { get; set; } = new();
        /// <summary>
        /// Lists the handoff count, then one state=count pair per distinct state in first-seen
        /// order, e.g. three handoffs in two states give "Handoff: 3 · X=2 · Y=1".
        /// </summary>
        public string Summary => "Handoff: " + Handoffs.Count + " · " + string.Join(" · ", Handoffs.GroupBy(x => x.State).Select(x => x.Key + "=" + x.Count()));
    }
}
