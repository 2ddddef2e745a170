/*
 * Models for routing a sale's payments to acquiring merchant profiles per fiscal profile: stored
 * route records, a per-leg allocation preview, and a whole-sale preview with error and warning
 * lists. A route shows as ready only when both its own active flag and the merchant's enabled flag
 * are set. A sale preview is ready exactly when its Errors list is empty; leg errors and warnings
 * do not change that directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models;

public sealed class PrroPaymentRouteRecord
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public long FiscalProfileId { get; set; }
    public string? FiscalProfileName { get; set; }
    public long LegalEntityId { get; set; }
    public string? LegalEntityName { get; set; }
    public long MerchantLegalEntityId { get; set; }

    public string PaymentType { get; set; }

    public long MerchantProfileId { get; set; }
    public string? MerchantProfileName { get; set; }
    public string? ProviderKey { get; set; }
    public bool MerchantEnabled { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Either flag being false shows the route as disabled.
    /// </summary>
    public string StateDisplay => IsActive && MerchantEnabled ? "Готовий" : "Вимкнений";
}

public sealed class PrroAcquiringAllocationPreview
{
    public int LegOrdinal { get; set; }
    public long FiscalProfileId { get; set; }
    public string? FiscalProfileName { get; set; }
    public long LegalEntityId { get; set; }
    public string? LegalEntityName { get; set; }
    public string PaymentType { get; set; }
    public decimal Amount { get; set; }
    public long? MerchantProfileId { get; set; }
    public string? MerchantProfileName { get; set; }
    public string? ProviderKey { get; set; }
    public string? Error { get; set; }
    public string? Warning { get; set; }

    /// <summary>
    /// A leg is resolved when Error is null, empty or whitespace; Warning does not affect it.
    /// </summary>
    public bool IsResolved => string.IsNullOrWhiteSpace(Error);

    public string RouteDisplay => string.IsNullOrWhiteSpace(MerchantProfileName)
        ? "—"
        : MerchantProfileName!;
}

public sealed class PrroAcquiringPreview
{
    public long StoreId { get; set; }
    public long SaleId { get; set; }

    public List<PrroAcquiringAllocationPreview> Allocations { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    public bool IsReady => Errors.Count == 0;
    /// <summary>
    /// Payment type is matched case-insensitively, so legs "Card" 100, "card" 50.25 and "Cash" 30
    /// give 150.25.
    /// </summary>
    public decimal CardTotal => Allocations
        .Where(x => string.Equals(x.PaymentType, "Card", StringComparison.OrdinalIgnoreCase))
        .Sum(x => x.Amount);

    /// <summary>
    /// The route count counts legs with a merchant profile id, not distinct merchants.
    /// </summary>
    public string Summary => IsReady
        ? $"Еквайринг готовий · карткою: {CardTotal:N2} грн · маршрутів: {Allocations.Count(x => x.MerchantProfileId.HasValue)}"
        : $"Еквайринг НЕ готовий · помилок: {Errors.Count}";
}
