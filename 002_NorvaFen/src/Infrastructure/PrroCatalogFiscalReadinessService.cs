/*
 * Builds a per-store report of whether active catalog products carry the fiscal data the native
 * ПРРО needs. Store-level issues come from the default tax group and from enabled payment
 * mappings. Each product's tax group, УКТ ЗЕД and marking mode are resolved through
 * PrroFiscalInheritancePolicy from product, category and store settings. Every missing or
 * unverified piece becomes an issue on that product's row. ReadyProducts counts the rows whose
 * IsReady holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class PrroCatalogFiscalReadinessService
    {
        private readonly PrroFiscalDataRepository _repository = new PrroFiscalDataRepository();

        public PrroCatalogFiscalReadinessReport Build(long storeId)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException(nameof(storeId));
            var report = new PrroCatalogFiscalReadinessReport { StoreId = storeId };
            var products = _repository.GetActiveCatalogProducts();
            report.ActiveProducts = products.Count;
            // Groups are keyed by Id so resolved ids can be looked up. ToDictionary throws
            // ArgumentException if two groups share an Id.
            var groups = _repository.GetTaxGroups(storeId, false)
                .ToDictionary(x => x.Id);
            var defaults = _repository.GetStoreDefaults(storeId);
            var payments = _repository.GetPaymentMappings(storeId);

            // A missing default is only reported, because products or categories with explicit
            // rules can still resolve a group.
            if (!defaults.TaxGroupId.HasValue)
                report.StoreIssues.Add("Не задано store-default податкову групу. Це допустимо лише якщо всі товари/категорії мають явне правило.");
            // A default id that is missing from the dictionary, or that points to an inactive
            // group, is reported once at store level.
            if (defaults.TaxGroupId.HasValue &&
                (!groups.TryGetValue(defaults.TaxGroupId.Value, out var defaultGroup) || !defaultGroup.IsActive))
                report.StoreIssues.Add("Store-default податкова група відсутня або неактивна.");
            // Disabled payment mappings are ignored. An enabled one needs a non-blank protocol
            // code and a verified flag.
            foreach (var payment in payments.Where(x => x.IsEnabled))
            {
                if (string.IsNullOrWhiteSpace(payment.ProtocolCode) || !payment.ProtocolMappingVerified)
                    report.StoreIssues.Add($"Оплата «{payment.PaymentType}» не має verified protocol mapping.");
            }

            foreach (var product in products)
            {
                var resolved = Resolve(storeId, product, groups, defaults);
                bool itemHasBarcode = product.HasBarcode;
                var row = new PrroCatalogFiscalReadinessRow
                {
                    ProductId = product.ProductId,
                    ProductName = product.ProductName,
                    CategoryName = product.CategoryName,
                    TaxGroupCode = resolved.TaxGroupCode,
                    TaxGroupSource = resolved.TaxGroupSource,
                    Uktzed = resolved.Uktzed,
                    UktzedSource = resolved.UktzedSource,
                    MarkingMode = resolved.MarkingMode,
                    HasBarcode = product.HasBarcode
                };

                // These checks form an else-if chain, so a row gets at most one tax-group issue:
                // the first of missing id, unknown group, inactive group or unverified mapping.
                if (!resolved.TaxGroupId.HasValue) row.Issues.Add("не задано податкову групу");
                else if (resolved.TaxGroup == null) row.Issues.Add("податкова група не знайдена");
                else if (!resolved.TaxGroup.IsActive) row.Issues.Add("податкова група неактивна");
                else if (!resolved.TaxGroup.ProtocolMappingVerified)
                    row.Issues.Add("tax protocol mapping не verified");
                // The УКТ ЗЕД and barcode checks are independent of the tax-group chain and of
                // each other, so a row can collect up to three issues.
                if (resolved.RequiresUktzed && string.IsNullOrWhiteSpace(resolved.Uktzed))
                    row.Issues.Add("потрібен УКТ ЗЕД");
                if (resolved.RequiresProductBarcode && !itemHasBarcode)
                    row.Issues.Add("потрібен штрихкод");

                report.Rows.Add(row);
                if (row.IsReady) report.ReadyProducts++;
            }
            return report;
        }

        private PrroResolvedProductFiscalSettings Resolve(long storeId, PrroCatalogFiscalProductSource source,
            IDictionary<long, PrroFiscalTaxGroup> groups, PrroStoreFiscalDefaults defaults)
        {
            // Each product costs one or two repository reads, the second only when it has a
            // category, so N products mean up to 2N extra reads.
            var product = _repository.GetProductSettings(storeId, source.ProductId);
            var category = source.CategoryId.HasValue ? _repository.GetCategorySettings(storeId, source.CategoryId.Value) : null;
            return PrroFiscalInheritancePolicy.Resolve(storeId, source.ProductId, source.CategoryId,
                product, category, defaults, groups);
        }
    }
}
