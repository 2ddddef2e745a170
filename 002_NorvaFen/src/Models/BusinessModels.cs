/*
 * Data and view-model types for an excise-stamp service integration, inventory counting and
 * posting, label and purchase printing, and dashboard blocks. Most members are plain properties,
 * and computed properties turn raw values into Ukrainian display text. Validation results nest
 * four levels: a document result holds families, a family holds groups, and a group holds items.
 * Completeness is judged by comparing each group's reported total with the items actually
 * received. Clone methods copy the lists they own, so editing a copy leaves the source unchanged,
 * and a purchase snapshot builds one label per product from that product's last row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Infrastructure;

namespace NorvaFen.Models;

/// <summary>
/// A stored validation result for one excise document, plus derived flags and text that the UI uses
/// to describe it.
/// </summary>
public sealed class EExciseDocumentValidation
{
    /// <summary>
    /// The notice says the result was saved earlier and is not a new check. Because no hash of the
    /// checked content is available, it may not match later edits, and zero errors does not confirm
    /// the document is ready to sign or post.
    /// </summary>
    public const string ScopeNotice = "Це раніше збережений результат XTrace, не нова перевірка. API не надає хеш перевіреного вмісту: результат може не відповідати останнім змінам АЕД. Нуль помилок не підтверджує готовність до підписання, КЕП або проведення.";
    public string Number { get; set; }
    public EExciseDocumentTime CreatedAtTime { get; set; }
    public int TotalErrors { get; set; }
    public IReadOnlyList<EExciseValidationFamily> Families { get; set; }
    public bool NumberMatched { get; set; }
    public string CreatedAtDisplay => EExciseDocumentTime.Display(CreatedAtTime);

    /// <summary>
    /// True when the total is positive or any family has at least one group. A null Families list
    /// counts as no problems, and so does a family whose Groups is null.
    /// </summary>
    public bool HasReportedProblems => TotalErrors > 0 || Families?.Any(f => (f.Groups?.Count ?? 0) > 0) == true;
    /// <summary>
    /// True only when there are exactly four families and every group has a non-null item list
    /// whose count equals TotalCount. For example, a group with TotalCount 12 but 10 items makes
    /// this false. A null Families list also gives false, because null never equals 4.
    /// </summary>
    public bool HasCompleteDetails => Families?.Count == 4 && Families.All(family =>
        family.Groups is not null && family.Groups.All(group => group.Items is not null && group.Items.Count == group.TotalCount));
    /// <summary>
    /// There are three outcomes. With no problems, zero errors is shown. When groups exist but
    /// TotalErrors is 0, the result is shown as contradictory, for example TotalErrors 0 with one
    /// family holding one group. Otherwise the result is shown as having errors.
    /// </summary>
    public string StateDisplay => !HasReportedProblems ? "XTrace повідомив: помилок 0" : TotalErrors == 0 ? "Суперечливий результат XTrace" : "XTrace повідомив про помилки";
}

public sealed class EExciseValidationFamily
{
    public string Name { get; set; }
    public IReadOnlyList<EExciseValidationGroup> Groups { get; set; }
    /// <summary>
    /// A null group list is shown as not provided, which keeps it distinct from an empty list,
    /// which is shown as zero groups.
    /// </summary>
    public string StateDisplay => Groups is null ? "Не надано" : "Груп: " + Groups.Count;
}

public sealed class EExciseValidationGroup
{
    public string Family { get; set; }
    public int ErrorCode { get; set; }
    public int ErrorTypeId { get; set; }
    public string ErrorType { get; set; }
    public int TotalCount { get; set; }
    public IReadOnlyList<EExciseValidationItem> Items { get; set; }
    /// <summary>
    /// Shows received items against the reported total, for example "10 з 12". A null list is shown
    /// as not provided, not as zero.
    /// </summary>
    public string ItemsDisplay => Items is null ? "Не надано" : Items.Count + " з " + TotalCount;
    public string Description => ErrorType ?? "Опис не надано XTrace";
}

public sealed class EExciseValidationItem
{
    public string Value { get; set; }
    public int? Amount { get; set; }
    public string ValueDisplay => Value ?? "Не надано";
    /// <summary>
    /// Formats with the invariant culture so the digits don't depend on the machine's locale. A
    /// missing amount is shown as a dash.
    /// </summary>
    public string AmountDisplay => Amount.HasValue ? Amount.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";
}

/// <summary>
/// Pairs a document's details with the stored validation result shown for it.
/// </summary>
public sealed class EExciseValidationInspection
{
    public EExciseDocumentDetails Document { get; set; }
    public EExciseDocumentValidation Result { get; set; }
}

/// <summary>
/// Environment starts as Sandbox. RemoteWritesEnabled starts false until it is set explicitly.
/// </summary>
public sealed class EExciseSettings
{
    public string Environment { get; set; } = "Sandbox";
    public string SelectedEconomicOperatorId { get; set; }
    public string SelectedObjectId { get; set; }
    public string ContractSha256 { get; set; }
    public string LastApiVersion { get; set; }
    public DateTime? LastSuccessfulReadUtc { get; set; }
    public string LastErrorCode { get; set; }
    public string ReadSandboxStatus { get; set; }
    public string AcceptedTokenFingerprint { get; set; }
    public bool RemoteWritesEnabled { get; set; }
}

public sealed class EExciseEconomicOperator
{
    public string Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string TaxId { get; set; }
    public int StateId { get; set; }
    /// <summary>
    /// With a blank code, shows the name, or the Id if the name is null. Otherwise shows "code ·
    /// name", for example "A12 · Shop", falling back to the Id when the name is missing.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Code) ? (Name ?? Id) : Code + " · " + (Name ?? Id);
}

public sealed class EExciseEconomicOperatorDetails
{
    public string Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string TaxId { get; set; }
    public string StateName { get; set; }
    public bool Success { get; set; }
}

public sealed class EExciseObject
{
    public string Id { get; set; }
    public string ObjectCode { get; set; }
    public string ObjectType { get; set; }
    public string Address { get; set; }
    public string EconomicOperatorCode { get; set; }
    /// <summary>
    /// Same pattern as the operator: a blank object code shows the address or the Id. Otherwise the
    /// code is followed by the address, the type or the Id, whichever is first non-null.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(ObjectCode) ? (Address ?? Id) : ObjectCode + " · " + (Address ?? ObjectType ?? Id);
}

public sealed class EExciseDirectoryItem
{
    public string Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// New directory items count as active unless this is set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public sealed class EExciseCounterparty
{
    public string Id { get; set; }
    public string Name { get; set; }
}

public sealed class EExciseMarkLookup
{
    public string Id { get; set; }
    public string UniqueIdentifier { get; set; }
    public string ReadableNumber { get; set; }
    public string SerialNumber { get; set; }
    public int? StatusId { get; set; }
    public int? ElectronicStampStatusId { get; set; }
    public string OriginalEconomicOperatorId { get; set; }
    public string CurrentEconomicOperatorId { get; set; }
    public string CurrentObjectId { get; set; }
    public string CustodianEconomicOperatorId { get; set; }
    public int? StageId { get; set; }
    public string ProductName { get; set; }
    public string Barcode { get; set; }
    public bool IsMarked { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}

public sealed class EExciseUgiLookup
{
    public string Id { get; set; }
    public string NoteId { get; set; }
    public string Code { get; set; }
    public string Description { get; set; }
    public int GroupLevelId { get; set; }
    public int GroupTypeId { get; set; }
    public string OtherInfo { get; set; }
    public string EconomicOperatorId { get; set; }
    public string ObjectId { get; set; }
    public string ObjectCode { get; set; }
    public DateTime? CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int Quantity { get; set; }
    public int StatusId { get; set; }
    public int NoteTypeId { get; set; }
    public string CurrentEconomicOperatorId { get; set; }
    public string CurrentObjectId { get; set; }
    public string CurrentObjectCode { get; set; }
    public string DocumentId { get; set; }
    public string DocumentNumber { get; set; }
    public bool IsApplied { get; set; }
    public string CustodianEconomicOperatorId { get; set; }
}

public static class EExciseStatusText
{
    /// <summary>
    /// Maps status ids 1–4 to labels that keep the number in parentheses. Null means no data was
    /// provided. Any other number shows as unknown together with its value, so unexpected codes
    /// stay visible.
    /// </summary>
    public static string Display(int? statusId) => statusId switch
    {
        null => "Недоступно (XTrace не надав дані)",
        1 => "Неактивовано (1)",
        2 => "Активовано (2)",
        3 => "Деактивовано (3)",
        4 => "Погашено (4)",
        _ => "Невідомо (" + statusId + ")"
    };
}

public static class EExciseMarkStageText
{
    /// <summary>
    /// Maps stage ids 1–11 in the same way. Stage 8 is labelled as archived for this operator
    /// rather than as an event of the stamp itself.
    /// </summary>
    public static string Display(int? stageId) => stageId switch
    {
        null => "Недоступно (XTrace не надав дані)",
        1 => "Промарковано (1)",
        2 => "У дорозі (2)",
        3 => "На складі (3)",
        4 => "У роздрібній торгівлі (4)",
        5 => "Погашено (5)",
        6 => "Повторно активовано (6)",
        7 => "Деактивовано (7)",
        8 => "Архівний для цього ЕО (8; не подія марки)",
        9 => "Поза роздрібною торгівлею (9)",
        10 => "Використано (10)",
        11 => "У дорозі, не власник (11)",
        _ => "Невідомо (" + stageId + ")"
    };
}

public static class EExciseUgiStatusText
{
    /// <summary>
    /// Takes a non-nullable id, so there is no null case. Ids 1–4 have labels, and any other value
    /// shows as unknown with the number.
    /// </summary>
    public static string Display(int statusId) => statusId switch { 1 => "Активний (1)", 2 => "У дорозі (2)", 3 => "На складі (3)", 4 => "Деактивовано (4)", _ => "Невідомо (" + statusId + ")" };
}

public sealed class EExciseRemoteEntity
{
    public string Family { get; set; }
    public string ParentRemoteId { get; set; }
    public string RemoteKey { get; set; }
    public string Code { get; set; }
    public string DisplayName { get; set; }
    public string Status { get; set; }
    public string SourceSha256 { get; set; }
}

public sealed class EExciseLocalBindingOption
{
    public string BindingType { get; set; }
    public long LocalId { get; set; }
    public string DisplayName { get; set; }
    public string RemoteEntityType { get; set; }
    /// <summary>
    /// Because ?? binds looser than +, this returns DisplayName when it is set and otherwise
    /// BindingType, " #" and LocalId, for example "Product #42".
    /// </summary>
    public override string ToString() => DisplayName ?? BindingType + " #" + LocalId;
}

public sealed class EExciseEntityBinding
{
    public string BindingType { get; set; }
    public long LocalId { get; set; }
    public string LocalDisplayName { get; set; }
    public string RemoteEntityType { get; set; }
    public string XTraceId { get; set; }
    public string RemoteDisplayName { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>
/// The lists start empty, so code can add results without null checks.
/// </summary>
public sealed class EExciseSyncSnapshot
{
    public string ApiVersion { get; set; }
    public List<EExciseEconomicOperator> EconomicOperators { get; set; } = [];
    public List<EExciseObject> Objects { get; set; } = [];
    public List<string> Permissions { get; set; } = [];
    public List<EExciseCounterparty> Counterparties { get; set; } = [];
    public List<EExciseDirectoryItem> DirectoryItems { get; set; } = [];
    public EExciseEconomicOperatorDetails OperatorDetails { get; set; }
    public string SelectedEconomicOperatorId { get; set; }
    public DateTime CompletedAtUtc { get; set; }
}

public sealed class EExciseDiagnosticsSnapshot
{
    public string Environment { get; set; }
    public string ContractSha256 { get; set; }
    public bool TokenConfigured { get; set; }
    public string TokenFingerprint { get; set; }
    public string LastApiVersion { get; set; }
    public DateTime? LastSuccessfulReadUtc { get; set; }
    public string LastErrorCode { get; set; }
    public string ReadSandboxStatus { get; set; }
    public string SelectedEconomicOperatorId { get; set; }
    public string SelectedObjectId { get; set; }
    public long CachedOperators { get; set; }
    public long CachedObjects { get; set; }
    public long CachedDirectories { get; set; }
    public long CachedCounterparties { get; set; }
    public long PendingWrites { get; set; }
    public long NeedsReviewWrites { get; set; }
    public bool RemoteWritesEnabled { get; set; }
}

public sealed class InventoryFilter
{
    public string Search { get; set; }
    public string SearchMode { get; set; } = "Name";
    public long? CategoryId { get; set; }
    public long? SupplierId { get; set; }
    public int? TaxNumber { get; set; }
    public string State { get; set; } = "All";

    /// <summary>
    /// Each criterion either rejects the item or lets it through, and a null item is rejected. The
    /// last step hands the chosen text and the search string to
    /// SearchTextMatcher.NormalizedContains.
    /// </summary>
    public bool Matches(InventoryItem item)
    {
        if (item == null) return false;
        // A category id of 0 means "no category": only items whose CategoryId is null pass. Any
        // other id must match exactly.
        if (CategoryId.HasValue && (CategoryId.Value == 0 ? item.CategoryId.HasValue : item.CategoryId != CategoryId.Value)) return false;
        // A supplier id of 0 means "no supplier": only items with an empty SupplierIds list pass.
        // Any other id must appear in that list.
        if (SupplierId.HasValue && (SupplierId.Value == 0 ? item.SupplierIds.Count > 0 : !item.SupplierIds.Contains(SupplierId.Value))) return false;
        if (TaxNumber.HasValue && item.TaxNumber != TaxNumber.Value) return false;
        // Each named state rejects items that don't fit it. Zero requires ExpectedAtCount to be
        // exactly 0, and Negative requires it to be strictly below 0. The default All, or any
        // unlisted value, rejects nothing here.
        if ((State == "Uncounted" && item.IsCounted) || (State == "Counted" && !item.IsCounted) ||
            (State == "Difference" && !item.HasDifference) || (State == "Zero" && item.ExpectedAtCount != 0) ||
            (State == "Negative" && item.ExpectedAtCount >= 0) || (State == "Active" && !item.IsActive) ||
            (State == "Inactive" && item.IsActive) || (State == "Weighted" && !item.IsWeighted)) return false;
        // Name and Barcode search one field, and Code searches the internal code and SKU joined by
        // a space. Any other mode searches name, code, SKU and barcodes joined together.
        var source = SearchMode == "Name" ? item.ProductName :
            SearchMode == "Code" ? item.InternalCode + " " + item.Sku :
            SearchMode == "Barcode" ? item.AllBarcodes :
            item.ProductName + " " + item.InternalCode + " " + item.Sku + " " + item.AllBarcodes;
        return SearchTextMatcher.NormalizedContains(source, Search);
    }
}

/// <summary>
/// A posting run counts as cancelled as soon as CancelledAt is set. IsLegacy chooses which origin
/// text is shown.
/// </summary>
public sealed class InventoryPostingRun
{
    public long Id { get; set; }
    public DateTime PostedAt { get; set; }
    public string PostedBy { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string CancelledBy { get; set; }
    public string CancelReason { get; set; }
    public bool IsLegacy { get; set; }
    public List<InventoryPostingRow> Items { get; set; } = new();
    public string StatusDisplay => CancelledAt.HasValue ? "Скасовано" : "Проведено";
    public string OriginDisplay => IsLegacy ? "Збережено зі старої версії" : "Знімок під час проведення";
}

public sealed class InventoryPostingRow
{
    public long ProductId { get; set; }
    public string InternalCode { get; set; }
    public string ProductName { get; set; }
    public string UnitName { get; set; }
    public decimal SnapshotQuantity { get; set; }
    public decimal ExpectedAtCount { get; set; }
    public decimal? ActualQuantity { get; set; }
    /// <summary>
    /// The count time is stored as a UTC round-trip string. The DateTime view below is marked
    /// ScriptIgnore, so JavaScriptSerializer writes only this string.
    /// </summary>
    public string CountedAtUtc { get; set; }
    [System.Web.Script.Serialization.ScriptIgnore]
    public DateTime? CountedAt
    {
        // RoundtripKind keeps the trailing Z of a stored value such as "...T10:00:00.0000000Z", so
        // ToLocalTime converts from UTC correctly. An empty or null string gives null.
        get => string.IsNullOrEmpty(CountedAtUtc) ? default(DateTime?) : DateTime.Parse(CountedAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
        // The value is converted to UTC and then written in "o" format, and null clears the
        // string. This getter/setter pair round-trips a local time.
        set => CountedAtUtc = value.HasValue ? value.Value.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture) : null;
    }
    public decimal UnitCost { get; set; }
    /// <summary>
    /// Null until the item is counted. Otherwise it is actual minus expected, for example actual 8
    /// and expected 10 give -2.
    /// </summary>
    public decimal? Difference => ActualQuantity is null ? null : ActualQuantity.Value - ExpectedAtCount;
}

public sealed class LabelLayoutElement
{
    /// <summary>
    /// Each new element gets a 32-hex-digit id without hyphens. Clone copies this Id, so a cloned
    /// element shares the id of its source.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public LabelElementKind Kind { get; set; }
    public double XMm { get; set; }
    public double YMm { get; set; }
    public double WidthMm { get; set; } = 30;
    public double HeightMm { get; set; } = 5;
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 8;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public double StrokeMm { get; set; } = .2;
    public bool Wrap { get; set; }
    public LabelElementAlignment Alignment { get; set; }

    /// <summary>
    /// A shallow copy is enough here because every property is a value, an enum or an immutable
    /// string.
    /// </summary>
    public LabelLayoutElement Clone() => (LabelLayoutElement)MemberwiseClone();
}

public sealed class LabelTemplate
{
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "Стандартний цінник";
    public double WidthMm { get; set; } = 48;
    public double HeightMm { get; set; } = 25;
    public double MarginMm { get; set; } = 5;
    public double GapXMm { get; set; } = 2;
    public double GapYMm { get; set; } = 2;
    public LabelPaperMode PaperMode { get; set; }
    public double OffsetXMm { get; set; }
    public double OffsetYMm { get; set; }
    public int Columns { get; set; }
    public double NameFontSize { get; set; } = 8;
    public double PriceFontSize { get; set; } = 16;
    public double DetailsFontSize { get; set; } = 7;
    public bool ShowName { get; set; } = true;
    public bool ShowPrice { get; set; } = true;
    public bool ShowCode { get; set; } = true;
    public bool ShowUnit { get; set; } = true;
    public bool ShowSku { get; set; }
    public bool ShowBarcode { get; set; } = true;
    public bool ShowBorder { get; set; } = true;
    public LabelBarcodeSource BarcodeSource { get; set; }
    public List<LabelLayoutElement> Elements { get; set; } = new();

    /// <summary>
    /// MemberwiseClone would share the Elements list. Replacing it with a list of cloned elements
    /// lets the copy be edited without changing the original. Null entries stay null, and a null
    /// list stays null.
    /// </summary>
    public LabelTemplate Clone()
    {
        var clone = (LabelTemplate)MemberwiseClone();
        clone.Elements = Elements?.Select(element => element?.Clone()).ToList();
        return clone;
    }
}

/// <summary>
/// Only ManufacturerBarcode, Included, Copies and UseSessionPrice raise PropertyChanged. Other
/// properties are set once and change silently.
/// </summary>
public sealed class LabelPrintItem : System.ComponentModel.INotifyPropertyChanged
{
    public long ProductId { get; set; }
    public string InternalCode { get; set; }
    public string Sku { get; set; }
    public string Name { get; set; }
    public string CategoryName { get; set; }
    public string UnitName { get; set; }
    public decimal CurrentPrice { get; set; }
    public decimal? SessionPrice { get; set; }
    public List<string> Barcodes { get; set; } = new();
    private string _manufacturerBarcode;
    public string ManufacturerBarcode { get => _manufacturerBarcode; set { _manufacturerBarcode = value; Changed(nameof(ManufacturerBarcode)); } }

    private bool _included;
    public bool Included { get => _included; set { _included = value; Changed(nameof(Included)); } }
    private int _copies = 1;
    public int Copies { get => _copies; set { _copies = value; Changed(nameof(Copies)); } }
    private bool _sessionPrice;
    /// <summary>
    /// This raises the change for Price, not for itself, because bound views show Price and Price
    /// depends on this flag.
    /// </summary>
    public bool UseSessionPrice { get => _sessionPrice; set { _sessionPrice = value; Changed(nameof(Price)); } }
    /// <summary>
    /// The session price is used only when the flag is on and a session price exists. For example,
    /// with current 50 and session 45 the price is 45 when enabled, and 50 when the session price
    /// is null.
    /// </summary>
    public decimal Price => UseSessionPrice && SessionPrice.HasValue ? SessionPrice.Value : CurrentPrice;

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    /// <summary>
    /// Makes a new Barcodes list, so edits to the copy's barcodes don't reach the original. The new
    /// object has no subscribers yet when its setters raise events.
    /// </summary>
    public LabelPrintItem Clone() => new()
    {
        ProductId = ProductId,
        InternalCode = InternalCode,
        Sku = Sku,
        Name = Name,
        CategoryName = CategoryName,
        UnitName = UnitName,
        CurrentPrice = CurrentPrice,
        SessionPrice = SessionPrice,
        Barcodes = Barcodes.ToList(),
        ManufacturerBarcode = ManufacturerBarcode,
        Copies = Copies,
        Included = Included,
        UseSessionPrice = UseSessionPrice
    };
    /// <summary>
    /// A null barcode list becomes empty. The new item starts excluded, with one copy and no
    /// session price, so Price equals the retail price.
    /// </summary>
    public static LabelPrintItem FromProduct(Product product) => new()
    {
        ProductId = product.Id,
        InternalCode = product.InternalCode,
        Sku = product.Sku,
        Name = product.Name,
        CategoryName = product.CategoryName,
        UnitName = product.UnitName,
        CurrentPrice = product.RetailPrice,
        Barcodes = (product.Barcodes ?? new List<string>()).ToList(),
        ManufacturerBarcode = product.PrimaryBarcode
    };
}

public sealed class PurchasePrintRow
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public string InternalCode { get; set; }
    public string Sku { get; set; }
    public string Name { get; set; }
    public List<string> Barcodes { get; set; } = [];
    public string UnitName { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal MarkupPercent { get; set; }
    public decimal CurrentPrice { get; set; }
    public decimal RetailPrice { get; set; }
    public decimal LineTotal { get; set; }
    public string CategoryName { get; set; }
    /// <summary>
    /// Computed from quantity and retail price through PricingRules.ToAccountingMoney, not read
    /// from the stored LineTotal.
    /// </summary>
    public decimal RetailTotal => PricingRules.ToAccountingMoney(Quantity * RetailPrice);
    /// <summary>
    /// MemberwiseClone shares the Barcodes list, so it is replaced with a copy.
    /// </summary>
    public PurchasePrintRow Clone()
    {
        var clone = (PurchasePrintRow)MemberwiseClone();
        clone.Barcodes = Barcodes.ToList();
        return clone;
    }
}

public sealed class PurchasePrintSnapshot
{
    public PurchaseSession Session { get; set; }
    public List<PurchasePrintRow> Rows { get; set; } = [];
    /// <summary>
    /// Sums the stored LineTotal of each row without recomputing it from quantity and cost.
    /// </summary>
    public decimal RowsTotal => Rows.Sum(row => row.LineTotal);
    /// <summary>
    /// Produces one label per product, in the order each product first appears. The last row of a
    /// product wins: two rows for product 7 with retail 40 and then 42 give a SessionPrice of 42.
    /// Labels start included, but UseSessionPrice stays off, so Price shows CurrentPrice until the
    /// flag is enabled. The manufacturer barcode is the row's first barcode, or null when the row
    /// has none.
    /// </summary>
    public List<LabelPrintItem> Labels() => Rows.GroupBy(row => row.ProductId).Select(group =>
    {
        var row = group.Last();
        return new LabelPrintItem
        {
            ProductId = row.ProductId,
            InternalCode = row.InternalCode,
            Sku = row.Sku,
            Name = row.Name,
            UnitName = row.UnitName,
            CategoryName = row.CategoryName,
            CurrentPrice = row.CurrentPrice,
            SessionPrice = row.RetailPrice,
            Barcodes = row.Barcodes.ToList(),
            ManufacturerBarcode = row.Barcodes.FirstOrDefault(),
            Included = true
        };
    }).ToList();
}

/// <summary>
/// Reports the outcome of a report run. NeedsReview and AlreadyClosed separate a result that needs
/// a check from one where the report was already closed.
/// </summary>
public sealed class MiniT400ReportResult
{
    public bool Success { get; set; }
    public bool NeedsReview { get; set; }
    public bool AlreadyClosed { get; set; }
    public string Message { get; set; }
}

public sealed class DashboardBlockDefinition
{
    public string Id { get; }
    public string Title { get; }
    public string VisibilityProperty { get; }
    public DashboardBlockDefinition(string id, string title, string property) { Id = id; Title = title; VisibilityProperty = property; }
    /// <summary>
    /// Reads the named property of the settings by reflection. VisibilityProperty must name a
    /// public bool property of DashboardDisplaySettings, or the lookup or the cast throws.
    /// </summary>
    public bool IsVisible(DashboardDisplaySettings settings) => (bool)typeof(DashboardDisplaySettings).GetProperty(VisibilityProperty).GetValue(settings);
}
