/*
 * Holds the native tax catalog model and turns sale or return lines into CHECKTAX rows. The input
 * factory resolves each product's tax letters and gross line total into a build request. The
 * builder sums gross cost per letter, looks each letter up in the catalog, and validates the
 * definition. A zero-rate letter produces a row directly, while any other letter must go through a
 * configured strategy whose id matches. The default strategy is unconfigured, so every
 * non-zero-rate letter makes the build throw.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// v0.48.0 native Tax-ID catalog and CHECKTAX projection.
    /// Source-level local corpus only: no calculation values are trusted here
    /// and no live/SEND/NEXTSTEP/CLOSESHIFT operation can result from this file.
    /// </summary>
    public static class PrroNativeTaxCalculationModes
    {
        /// <summary>
        /// Only these two modes are accepted by validation. Any other mode string throws during
        /// normalization.
        /// </summary>
        public const string ZeroRate = "ZeroRate";
        public const string ReviewedStrategy = "ReviewedStrategy";
        public static bool IsKnown(string v) { return v == ZeroRate || v == ReviewedStrategy; }
    }

    /// <summary>
    /// Catalog entry for one tax letter of a fiscal profile. Its fields are checked and trimmed by
    /// the definition policy.
    /// </summary>
    public sealed class PrroNativeTaxDefinition
    {
        public long Id { get; set; }
        public long FiscalProfileId { get; set; }
        public string Letter { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public decimal RatePercent { get; set; }
        public bool SignExcludedFromPrice { get; set; }
        public string CalculationMode { get; set; }
        public string StrategyId { get; set; }
        public bool IsEnabled { get; set; }
        public int Revision { get; set; }
        public string Source { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    public static class PrroNativeTaxDefinitionPolicy
    {
        /// <summary>
        /// Returns a new, trimmed copy and leaves the input object unchanged. Field checks run
        /// while the copy is built, and the cross-field rules run on the copy afterwards.
        /// </summary>
        public static PrroNativeTaxDefinition NormalizeAndValidate(PrroNativeTaxDefinition value)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (value.FiscalProfileId <= 0) throw new InvalidOperationException("FiscalProfileId is invalid.");
            var normalized = new PrroNativeTaxDefinition
            {
                Id = value.Id,
                FiscalProfileId = value.FiscalProfileId,
                Letter = NormalizeLetter(value.Letter),
                Type = value.Type,
                Name = Required(value.Name, "Name", 64),
                RatePercent = Rate(value.RatePercent),
                SignExcludedFromPrice = value.SignExcludedFromPrice,
                CalculationMode = Required(value.CalculationMode, "CalculationMode", 32),
                StrategyId = Optional(value.StrategyId, 128),
                IsEnabled = value.IsEnabled,
                Revision = value.Revision,
                Source = Required(value.Source, "Source", 128),
                UpdatedAtUtc = value.UpdatedAtUtc
            };
            // TYPE must lie within 0 to 9 inclusive. For example, 10 or -1 throws.
            if (normalized.Type < 0 || normalized.Type > 9) throw new InvalidOperationException("CHECKTAX TYPE is outside the v0.48 safety range.");
            if (!PrroNativeTaxCalculationModes.IsKnown(normalized.CalculationMode)) throw new InvalidOperationException("Unknown Native PRRO tax calculation mode.");
            // ZeroRate must really be zero and included in price. For example, a rate of 7.00 with
            // ZeroRate throws.
            if (normalized.CalculationMode == PrroNativeTaxCalculationModes.ZeroRate)
            {
                if (normalized.RatePercent != 0m) throw new InvalidOperationException("ZeroRate requires PRC=0.");
                if (normalized.SignExcludedFromPrice) throw new InvalidOperationException("ZeroRate cannot be excluded-from-price.");
            }
            // StrategyId was already trimmed to null if blank, so whitespace alone fails this
            // check.
            if (normalized.CalculationMode == PrroNativeTaxCalculationModes.ReviewedStrategy && string.IsNullOrWhiteSpace(normalized.StrategyId))
                throw new InvalidOperationException("ReviewedStrategy requires StrategyId.");
            return normalized;
        }

        /// <summary>
        /// Accepts 1 to 15 characters after trimming and uppercases them. Whitespace inside the
        /// string and the listed separator and markup characters are rejected, so "a b" or "A,B"
        /// throws, while "ab" becomes "AB".
        /// </summary>
        public static string NormalizeLetters(string value)
        {
            var letters = Required(value, "TaxLetters", 15).ToUpperInvariant();
            foreach (var c in letters)
            {
                if (char.IsWhiteSpace(c) || c == ',' || c == ';' || c == '|' || c == '<' || c == '>' || c == '&')
                    throw new InvalidOperationException("TaxLetters contains prohibited separator/control character.");
            }
            return letters;
        }

        /// <summary>
        /// A letter must be exactly one character after trimming. It is uppercased so that catalog
        /// lookups match the uppercased line letters.
        /// </summary>
        private static string NormalizeLetter(string value) { return Required(value, "Letter", 1).ToUpperInvariant(); }

        private static decimal Rate(decimal v)
        {
            // Rejects negatives and any value that two-decimal rounding would change. For example,
            // 20.00 and 7.5 pass, while 7.125 fails.
            if (v < 0 || decimal.Round(v, 2) != v) throw new InvalidOperationException("Tax PRC must be non-negative with max 2 decimals.");
            return v;
        }

        private static string Required(string v, string n, int max)
        {
            // A null value is treated as empty, so a missing required field fails with the field's
            // name in the message.
            var t = (v ?? string.Empty).Trim();
            if (t.Length == 0 || t.Length > max) throw new InvalidOperationException(n + " is invalid.");
            return t;
        }

        private static string Optional(string v, int max)
        {
            // A blank optional value becomes null instead of an empty string.
            if (string.IsNullOrWhiteSpace(v)) return null;
            var t = v.Trim();
            if (t.Length > max) throw new InvalidOperationException("Optional tax text exceeds safety length.");
            return t;
        }
    }

    public sealed class PrroNativeTaxLineInput
    {
        public long ProductId { get; set; }
        public string TaxLetters { get; set; }
        /// <summary>GROSS COST; v0.48 builder does not perform unproven tax decomposition.</summary>
        public decimal Cost { get; set; }
    }

    public sealed class PrroNativeTaxBuildRequest
    {
        public long FiscalProfileId { get; set; }
        public IList<PrroNativeTaxLineInput> Lines { get; set; }
        public PrroNativeTaxBuildRequest() { Lines = new List<PrroNativeTaxLineInput>(); }
    }

    /// <summary>Always-unconfigured seam preserving v0.44.4 non-zero fail-closed calculation.</summary>
    public sealed class UnconfiguredPrroNativeReviewedTaxStrategy : IPrroNativeReviewedTaxStrategy
    {
        /// <summary>
        /// Always reports itself as unconfigured, so the builder throws for a non-zero-rate letter
        /// before Calculate is reached.
        /// </summary>
        public bool IsConfigured { get { return false; } }
        public string StrategyId { get { return "UNCONFIGURED-NATIVE-PRRO-TAX-STRATEGY-v0.48"; } }
        public PrroFiscalReceiptTax Calculate(PrroNativeTaxDefinition definition, decimal turnover, int rowNumber)
        {
            throw new InvalidOperationException("Reviewed Native PRRO tax calculation strategy is not configured. Non-zero VAT/excise calculations remain fail-closed.");
        }
    }

    public sealed class PrroNativeTaxSummaryBuilder
    {
        private readonly PrroNativeTaxCatalogRepository _catalog;
        private readonly IPrroNativeReviewedTaxStrategy _strategy;
        /// <summary>
        /// A null strategy falls back to the unconfigured one, rather than being rejected.
        /// </summary>
        public PrroNativeTaxSummaryBuilder(PrroNativeTaxCatalogRepository catalog, IPrroNativeReviewedTaxStrategy strategy)
        {
            _catalog = catalog ?? throw new ArgumentNullException("catalog");
            _strategy = strategy ?? new UnconfiguredPrroNativeReviewedTaxStrategy();
        }
        /// <summary>
        /// Lines are validated and summed per letter first. Rows are then emitted in ordinal letter
        /// order, numbered from 1. For example, a line of 10.00 with letters "AB" and a line of
        /// 5.00 with "B" give row 1 A with 10.00 and row 2 B with 15.00.
        /// </summary>
        public IList<PrroFiscalReceiptTax> Build(PrroNativeTaxBuildRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (request.FiscalProfileId <= 0 || request.Lines == null || request.Lines.Count == 0) throw new InvalidOperationException("Tax build request is incomplete.");
            // The sorted dictionary makes row order deterministic, independent of the order of the
            // input lines.
            var sums = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
            foreach (var line in request.Lines)
            {
                // Each line needs a positive product id and a non-negative cost with at most two
                // decimals. The first bad line aborts the whole build.
                if (line == null || line.ProductId <= 0 || line.Cost < 0 || decimal.Round(line.Cost, 2) != line.Cost) throw new InvalidOperationException("Tax line is invalid.");
                var letters = PrroNativeTaxDefinitionPolicy.NormalizeLetters(line.TaxLetters);
                for (var i = 0; i < letters.Length; i++)
                {
                    var letter = letters[i].ToString();
                    // TryGetValue leaves current at 0 for a letter seen for the first time.
                    decimal current; sums.TryGetValue(letter, out current); sums[letter] = current + line.Cost;
                }
            }
            var result = new List<PrroFiscalReceiptTax>();
            var row = 1;
            foreach (var pair in sums)
            {
                var definition = _catalog.GetByLetter(request.FiscalProfileId, pair.Key);
                // Every letter used must exist in the catalog and be enabled, even if its summed
                // cost is zero.
                if (definition == null || !definition.IsEnabled) throw new InvalidOperationException("Native PRRO tax letter '" + pair.Key + "' is missing/disabled.");
                // The stored definition is normalized again here, so a catalog row that breaks the
                // policy fails the build.
                definition = PrroNativeTaxDefinitionPolicy.NormalizeAndValidate(definition);
                if (definition.CalculationMode == PrroNativeTaxCalculationModes.ZeroRate)
                    result.Add(new PrroFiscalReceiptTax { RowNumber = row++, Type = definition.Type, Name = definition.Name, Letter = definition.Letter, RatePercent = 0m, Turnover = pair.Value, SourceSum = pair.Value, TaxSum = 0m });
                else
                {
                    // The strategy's id must match the definition's StrategyId exactly, so one
                    // configured strategy cannot serve a letter that names another.
                    if (!_strategy.IsConfigured || !string.Equals(_strategy.StrategyId, definition.StrategyId, StringComparison.Ordinal))
                        throw new InvalidOperationException("Tax letter '" + definition.Letter + "' requires reviewed strategy '" + definition.StrategyId + "'.");
                    // The row number is consumed only when the strategy is called, so numbering
                    // stays sequential across zero-rate and strategy rows.
                    var calculated = _strategy.Calculate(definition, pair.Value, row++);
                    // The strategy's row must echo the catalog's type, letter, name and rate. Any
                    // mismatch aborts the build instead of being corrected.
                    if (calculated == null || calculated.Type != definition.Type || calculated.Letter != definition.Letter || calculated.Name != definition.Name || calculated.RatePercent != definition.RatePercent) throw new InvalidOperationException("Reviewed tax strategy returned mismatched tax metadata.");
                    if (calculated.Turnover < 0 || calculated.SourceSum < 0 || calculated.TaxSum < 0) throw new InvalidOperationException("Reviewed tax strategy returned negative sums.");
                    result.Add(calculated);
                }
            }
            if (result.Count == 0) throw new InvalidOperationException("CHECKTAX builder produced no rows.");
            return result;
        }
    }

    /// <summary>
    /// Exact GROSS COST builder. No hidden inclusive/exclusive math: each
    /// enabled letter present in any product adds that gross line to its CHECKTAX row.
    /// </summary>
    public sealed class PrroNativeTaxInputFactory
    {
        private readonly IPrroNativeProductFiscalMetadataResolver _products;
        public PrroNativeTaxInputFactory(IPrroNativeProductFiscalMetadataResolver products)
        {
            _products = products ?? throw new ArgumentNullException("products");
        }
        /// <summary>
        /// Produces one tax line per sale item, using its line total as gross cost. A null or empty
        /// item list, or a null item, throws.
        /// </summary>
        public PrroNativeTaxBuildRequest ForSale(long fiscalProfileId, Sale sale)
        {
            if (sale == null) throw new ArgumentNullException("sale");
            if (sale.Items == null || sale.Items.Count == 0) throw new InvalidOperationException("Sale has no items for tax projection.");
            var request = new PrroNativeTaxBuildRequest { FiscalProfileId = fiscalProfileId };
            foreach (var item in sale.Items)
            {
                if (item == null) throw new InvalidOperationException("Sale contains null item.");
                request.Lines.Add(Line(item.ProductId, item.LineTotal));
            }
            return request;
        }
        /// <summary>
        /// Same projection as for a sale, applied to return items.
        /// </summary>
        public PrroNativeTaxBuildRequest ForReturn(long fiscalProfileId, SaleReturn saleReturn)
        {
            if (saleReturn == null) throw new ArgumentNullException("saleReturn");
            if (saleReturn.Items == null || saleReturn.Items.Count == 0) throw new InvalidOperationException("Return has no items for tax projection.");
            var request = new PrroNativeTaxBuildRequest { FiscalProfileId = fiscalProfileId };
            foreach (var item in saleReturn.Items)
            {
                if (item == null) throw new InvalidOperationException("Return contains null item.");
                request.Lines.Add(Line(item.ProductId, item.LineTotal));
            }
            return request;
        }
        /// <summary>
        /// Resolves and normalizes the product's fiscal metadata. The resolved product id must
        /// equal the requested one, so a resolver answering for a different product is rejected.
        /// </summary>
        private PrroNativeTaxLineInput Line(long productId, decimal cost)
        {
            if (productId <= 0) throw new InvalidOperationException("Tax projection ProductId is invalid.");
            var metadata = _products.Resolve(productId);
            if (metadata == null || metadata.ProductId != productId) throw new InvalidOperationException("Native PRRO product fiscal metadata missing/mismatched for tax projection.");
            metadata = PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(metadata);
            return new PrroNativeTaxLineInput { ProductId = productId, TaxLetters = metadata.TaxLetters, Cost = PrroNorvafenSaleProjectionBuilder.Money(cost, "tax COST") };
        }
    }
}
