/*
 * Models an excise document's content as three optional sources (direct stamp positions, groups
 * with products, and barcode rows) plus a shared product record carrying optional alcohol, tobacco
 * and liquid attributes. A null list means the source was not supplied, which the display
 * properties keep apart from an empty list: null shows the placeholder, empty shows 0. Stamp rows
 * and group products fall back to placeholder text or null when their product is absent. Product
 * details are rendered as multi-line text through small formatting helpers that use the invariant
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorvaFen.Models
{
    public sealed class EExciseDocumentContent
    {
        public IReadOnlyList<EExciseDocumentStampRow>? DirectStamps { get; set; }

        public IReadOnlyList<EExciseDocumentGroup>? Groups { get; set; }

        public IReadOnlyList<EExciseDocumentBarcodeRow>? Barcodes { get; set; }

        public string SourceSummary =>
            $"Позиції марок: {Count(DirectStamps)} · УГІ: {Count(Groups)} · рядки штрихкодів: {Count(Barcodes)}";

        /// <summary>
        /// Null gives the placeholder, an empty list gives "0" and three rows give "3"; the
        /// invariant culture keeps the digits independent of the user's locale.
        /// </summary>
        private static string Count<T>(IReadOnlyList<T>? rows) =>
            rows is null
                ? "Не надано"
                : rows.Count.ToString(
                    CultureInfo.InvariantCulture);
    }

    public sealed class EExciseDocumentStampRow
    {
        public EExciseDocumentProduct? Product { get; set; }

        public int FormTypeId { get; set; }

        public int Amount { get; set; }

        public IReadOnlyList<EExciseDocumentSerial>? Serials { get; set; }

        public string ProductName => Product?.NameDisplay ?? "Опис не надано";

        public string? Barcode => Product?.Barcode;

        public string? UktzedCode => Product?.UktzedCode;

        public string? BatchSerial => Product?.BatchSerial;

        public string SerialsState =>
            Serials is null
                ? "Не надано"
                : Serials.Count.ToString(
                    CultureInfo.InvariantCulture);
    }

    public sealed class EExciseDocumentSerial
    {
        public string? Key { get; set; }

        public string? Value { get; set; }
    }

    public sealed class EExciseDocumentGroup
    {
        public string? Code { get; set; }

        public string? Id { get; set; }

        public IReadOnlyList<EExciseDocumentGroupProduct>? Products { get; set; }

        public string ProductsState =>
            Products is null
                ? "Не надано"
                : Products.Count.ToString(
                    CultureInfo.InvariantCulture);

        /// <summary>
        /// Sums per-product amounts as long so large counts cannot overflow int during the sum;
        /// null when Products is null, 0 for an empty list, e.g. amounts 3 and 5 give 8.
        /// </summary>
        public long? ReportedAmount =>
            Products?.Sum(x => (long)x.Amount);

        public string AmountDisplay =>
            ReportedAmount?.ToString(
                CultureInfo.InvariantCulture) ?? "Не надано";
    }

    public sealed class EExciseDocumentGroupProduct
    {
        public EExciseDocumentProduct? Product { get; set; }

        public int FormTypeId { get; set; }

        public int Amount { get; set; }

        public string ProductName => Product?.NameDisplay ?? "Опис не надано";

        public string? Barcode => Product?.Barcode;

        public string? UktzedCode => Product?.UktzedCode;

        public string? BatchSerial => Product?.BatchSerial;
    }

    public sealed class EExciseDocumentBarcodeRow
    {
        public string? Barcode { get; set; }

        public int Amount { get; set; }
    }

    public sealed class EExciseDocumentProduct
    {
        public string? Name { get; set; }

        public string? Barcode { get; set; }

        public string? UktzedCode { get; set; }

        public string? UktzedDescription { get; set; }

        public string? BatchSerial { get; set; }

        public string? ObjectOrCountryCode { get; set; }

        public string? TaxRegime { get; set; }

        public bool AlcoholProvided { get; set; }

        public double? AlcoholVolume { get; set; }

        public double? AlcoholAbv { get; set; }

        public bool TobaccoProvided { get; set; }

        public int? ItemBoxQuantity { get; set; }

        public double? TobaccoWeight { get; set; }

        public double? TobaccoMaxRetailPrice { get; set; }

        public bool LiquidProvided { get; set; }

        public double? CartridgeVolume { get; set; }

        public double? NicotineContent { get; set; }

        public int? NicotineUnitId { get; set; }

        public double? LiquidMaxRetailPrice { get; set; }

        public string NameDisplay => Show(Name);

        /// <summary>
        /// Always emits three rows of general fields, then adds one row per category whose Provided
        /// flag is set, joined with the platform newline; values in a category whose flag is off
        /// are not shown even when set.
        /// </summary>
        public string DetailsDisplay
        {
            get
            {
                var rows = new List<string>
                {
                    $"Товар: {Show(Name)} · штрихкод: {Show(Barcode)}",
                    $"УКТ ЗЕД: {Show(UktzedCode)} · опис: {Show(UktzedDescription)}",
                    $"Партія: {Show(BatchSerial)} · об’єкт/країна: {Show(ObjectOrCountryCode)} · податковий режим: {Show(TaxRegime)}"
                };

                if (AlcoholProvided)
                    rows.Add($"Алкоголь: об’єм, л: {Number(AlcoholVolume)} · ABV, %: {Number(AlcoholAbv)}");

                if (TobaccoProvided)
                    rows.Add($"Тютюн: одиниць у коробці: {Integer(ItemBoxQuantity)} · вага (одиницю API не вказав): {Number(TobaccoWeight)} · максимальна ціна API: {Number(TobaccoMaxRetailPrice)}");

                // Unit codes 2 and 3 get a label; any other code is shown as "Код" followed by the
                // number, or by the placeholder when the code is null.
                if (LiquidProvided)
                    rows.Add($"Рідина: картридж, мл: {Number(CartridgeVolume)} · нікотин: {Number(NicotineContent)} · одиниця нікотину: {(NicotineUnitId switch { 2 => "мг (2)", 3 => "% (3)", _ => "Код " + Integer(NicotineUnitId) })} · максимальна ціна API: {Number(LiquidMaxRetailPrice)}");

                return string.Join(Environment.NewLine, rows);
            }
        }

        /// <summary>
        /// Whitespace-only text counts as missing, just like null or empty.
        /// </summary>
        private static string Show(string? text) =>
            string.IsNullOrWhiteSpace(text)
                ? "Не надано"
                : text;

        /// <summary>
        /// Format "G" with the invariant culture renders, for example, 0.5 as "0.5" on any locale
        /// rather than with a comma decimal separator.
        /// </summary>
        private static string Number(double? value) =>
            value?.ToString(
                "G", CultureInfo.InvariantCulture)
            ?? "Не надано";

        private static string Integer(int? value) =>
            value?.ToString(
                CultureInfo.InvariantCulture)
            ?? "Не надано";
    }
}
