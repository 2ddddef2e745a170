/*
 * Shapes for per-store ПРРО catalogue fiscal settings: category overrides with inherit flags,
 * store defaults, the resolved per-product outcome with the origin of each value, picker choices,
 * and a readiness report with rows. The resolved settings record where the tax group, УКТ ЗЕД code
 * and marking mode came from as source strings that SourceDisplay turns into short labels. A
 * readiness row counts as ready exactly when its issue list is empty. The report's totals come
 * from its own counters, not from counting Rows.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models;

public sealed class PrroCategoryFiscalSettings
{
    public long StoreId { get; set; }
    public long CategoryId { get; set; }
    public long? TaxGroupId { get; set; }
    public string? Uktzed { get; set; }
    /// <summary>
    /// A new category settings object has marking mode "None" and all three inherit flags set, so
    /// every value is marked as inherited until a flag is cleared.
    /// </summary>
    public string MarkingMode { get; set; } = "None";
    public bool InheritTaxGroup { get; set; } = true;
    public bool InheritUktzed { get; set; } = true;
    public bool InheritMarkingMode { get; set; } = true;
    public bool Exists { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PrroStoreFiscalDefaults
{
    public long StoreId { get; set; }
    public long? TaxGroupId { get; set; }
    public string MarkingMode { get; set; } = "None";
    public DateTime UpdatedAt { get; set; }
}

public sealed class PrroResolvedProductFiscalSettings
{
    public long StoreId { get; set; }
    public long ProductId { get; set; }
    public long? CategoryId { get; set; }
    public long? TaxGroupId { get; set; }
    public string? TaxGroupCode { get; set; }
    public bool TaxGroupActive { get; set; }
    public bool ProtocolMappingVerified { get; set; }
    public bool RequiresUktzed { get; set; }
    public bool RequiresProductBarcode { get; set; }
    public bool RequiresExciseMark { get; set; }
    public string? Uktzed { get; set; }
    public string MarkingMode { get; set; } = "None";
    /// <summary>
    /// Tax group and УКТ ЗЕД sources start as "Missing", while the marking mode source starts as
    /// "StoreDefault".
    /// </summary>
    public string TaxGroupSource { get; set; } = "Missing";
    public string UktzedSource { get; set; } = "Missing";
    public string MarkingModeSource { get; set; } = "StoreDefault";
    public PrroFiscalTaxGroup? TaxGroup { get; set; }

    public string SourceDisplay =>
        $"податок: {DisplaySource(TaxGroupSource)} · УКТ ЗЕД: {DisplaySource(UktzedSource)} · маркування: {DisplaySource(MarkingModeSource)}";

    /// <summary>
    /// Matching is case-sensitive, and any unlisted source, including "Missing", is shown as "не
    /// задано".
    /// </summary>
    private static string DisplaySource(string source) => source switch
    {
        "Product" => "товар",
        "Category" => "категорія",
        "StoreDefault" => "default",
        _ => "не задано",
    };
}

public sealed class PrroFiscalTaxGroupChoice
{
    public bool Inherit { get; set; }
    public long? TaxGroupId { get; set; }
    public string Display { get; set; }
}

public sealed class PrroFiscalMarkingChoice
{
    public bool Inherit { get; set; }
    public string Mode { get; set; }
    public string Display { get; set; }
}

public sealed class PrroCatalogFiscalProductSource
{
    public long ProductId { get; set; }
    public string ProductName { get; set; }
    public long? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public bool HasBarcode { get; set; }
}

public sealed class PrroCatalogFiscalReadinessRow
{
    public long ProductId { get; set; }
    public string ProductName { get; set; }
    public string? CategoryName { get; set; }
    public string? TaxGroupCode { get; set; }
    public string? TaxGroupSource { get; set; }
    public string? Uktzed { get; set; }
    public string? UktzedSource { get; set; }
    public string MarkingMode { get; set; }
    public bool HasBarcode { get; set; }
    public List<string> Issues { get; set; } = new();

    public bool IsReady => Issues.Count == 0;
    public string StateDisplay => IsReady ? "Готово" : "Потрібна увага";
    public string IssuesDisplay => Issues.Count == 0 ? "—" : string.Join("; ", Issues);
    /// <summary>
    /// A tax group code "A" with УКТ ЗЕД "2202" gives "A · 2202"; a null code becomes a dash, and a
    /// blank УКТ ЗЕД drops both the separator and the code.
    /// </summary>
    public string FiscalDisplay => $"{TaxGroupCode ?? "—"}{(string.IsNullOrWhiteSpace(Uktzed) ? string.Empty : " · " + Uktzed)}";
}

public sealed class PrroCatalogFiscalReadinessReport
{
    public long StoreId { get; set; }
    public int ActiveProducts { get; set; }
    public int ReadyProducts { get; set; }
    public List<string> StoreIssues { get; set; } = new();
    public List<PrroCatalogFiscalReadinessRow> Rows { get; set; } = new();

    /// <summary>
    /// Clamped at zero so more ready than active products never shows a negative count, e.g. 10
    /// active and 7 ready give 3.
    /// </summary>
    public int ProductsNeedingAttention => Math.Max(0, ActiveProducts - ReadyProducts);
    /// <summary>
    /// The report is ready only when no products need attention and there are no store-level
    /// issues.
    /// </summary>
    public bool IsReady => ProductsNeedingAttention == 0 && StoreIssues.Count == 0;
    public string Summary =>
        $"Активних товарів: {ActiveProducts} · готово: {ReadyProducts} · потребують уваги: {ProductsNeedingAttention} · store issues: {StoreIssues.Count}";
}
