/*
 * Data shapes for a dry-run return routing plan. A FiscalReturnRoutingPlan holds one
 * FiscalReturnLegPlan per storno target, and each leg carries its returned item lines and payment
 * allocations. The plan also collects error and warning messages, and it counts as valid only when
 * no errors were recorded and at least one leg exists.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    /// <summary>Dry-run line included in one fiscal return leg.</summary>
    public sealed class FiscalReturnLegItemPlan
    {
        public long SaleReturnItemId { get; set; }

        public long SaleItemId { get; set; }

        public long OriginalSaleLegItemId { get; set; }

        public long ProductId { get; set; }

        public string ProductName { get; set; } = null!;

        public string? UnitName { get; set; }

        public decimal Quantity { get; set; }

        public decimal UnitPrice { get; set; }

        public decimal DiscountAmount { get; set; }

        public decimal LineTotal { get; set; }
    }

    /// <summary>One provider-neutral storno target derived from one committed sale leg.</summary>
    public sealed class FiscalReturnLegPlan
    {
        public long OriginalSaleLegId { get; set; }

        public long FiscalProfileId { get; set; }

        public string FiscalProfileName { get; set; } = null!;

        public long LegalEntityId { get; set; }

        public string LegalEntityName { get; set; } = null!;

        public string ProviderType { get; set; } = null!;

        public string? ProviderConfigKey { get; set; }

        public string? FiscalNumber { get; set; }

        public int Ordinal { get; set; }

        public decimal TotalAmount { get; set; }

        public List<FiscalReturnLegItemPlan> Items { get; set; } = new();

        public List<FiscalPaymentAllocation> Payments { get; set; } = new();
    }

    /// <summary>Return-specific routing plan.</summary>
    public sealed class FiscalReturnRoutingPlan
    {
        public long ReturnId { get; set; }

        public long OriginalSaleId { get; set; }

        public decimal ReturnTotal { get; set; }

        public List<FiscalReturnLegPlan> Legs { get; set; } = new();

        public List<string> Errors { get; set; } = new();

        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// Both conditions are required, so a plan with no errors but zero legs is still invalid:
        /// Errors empty and Legs empty gives false.
        /// </summary>
        public bool IsValid => Errors.Count == 0 && Legs.Count > 0;

        /// <summary>
        /// True only with two or more legs; a single-leg plan is not split.
        /// </summary>
        public bool IsSplit => Legs.Count > 1;
    }
}
