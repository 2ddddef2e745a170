/*
 * Works out the effective fiscal settings of one product by walking product, then category, then
 * store defaults for its tax group, UKTZED code and marking mode. A level wins only when its
 * Exists flag is set and it turns inheritance off for that field; the first such level is recorded
 * as the source. The chosen tax group id is looked up in groups to copy its code and requirement
 * flags, and a group that requires excise marks forces the marking mode to "RequiredPerUnit".
 */
using System.Collections.Generic;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class PrroFiscalInheritancePolicy
    {
        public static PrroResolvedProductFiscalSettings Resolve(
            long storeId,
            long productId,
            long? categoryId,
            PrroProductFiscalSettings product,
            PrroCategoryFiscalSettings category,
            PrroStoreFiscalDefaults defaults,
            IDictionary<long, PrroFiscalTaxGroup> groups)
        {
            // Null inputs are replaced with placeholders that inherit every field, so a missing
            // product or category never supplies an override.
            product = product ?? new PrroProductFiscalSettings
            {
                StoreId = storeId,
                ProductId = productId,
                InheritTaxGroup = true,
                InheritUktzed = true,
                InheritMarkingMode = true
            };
            category = category ?? new PrroCategoryFiscalSettings
            {
                StoreId = storeId,
                CategoryId = categoryId ?? 0,
                InheritTaxGroup = true,
                InheritUktzed = true,
                InheritMarkingMode = true
            };
            defaults = defaults ?? new PrroStoreFiscalDefaults
            {
                StoreId = storeId,
                MarkingMode = "None"
            };

            var resolved = new PrroResolvedProductFiscalSettings
            {
                StoreId = storeId,
                ProductId = productId,
                CategoryId = categoryId
            };

            long? taxGroupId = null;
            // A winning level is used even when its TaxGroupId is null: a product with
            // InheritTaxGroup false and no id gives source "Product" and no group, and the
            // category and store defaults are not consulted.
            if (product.Exists && !product.InheritTaxGroup)
            {
                taxGroupId = product.TaxGroupId;
                resolved.TaxGroupSource = "Product";
            }
            else if (category.Exists && !category.InheritTaxGroup)
            {
                taxGroupId = category.TaxGroupId;
                resolved.TaxGroupSource = "Category";
            }
            else if (defaults.TaxGroupId.HasValue)
            {
                taxGroupId = defaults.TaxGroupId;
                resolved.TaxGroupSource = "StoreDefault";
            }
            else
            {
                resolved.TaxGroupSource = "Missing";
            }
            resolved.TaxGroupId = taxGroupId;

            PrroFiscalTaxGroup taxGroup = null;
            // An id missing from groups, or a null groups map, leaves TaxGroup null, and the code
            // and requirement flags keep their default values.
            if (taxGroupId.HasValue && groups != null)
                groups.TryGetValue(taxGroupId.Value, out taxGroup);
            resolved.TaxGroup = taxGroup;
            if (taxGroup != null)
            {
                resolved.TaxGroupCode = taxGroup.Code;
                resolved.TaxGroupActive = taxGroup.IsActive;
                resolved.ProtocolMappingVerified = taxGroup.ProtocolMappingVerified;
                resolved.RequiresUktzed = taxGroup.RequiresUktzed;
                resolved.RequiresProductBarcode = taxGroup.RequiresProductBarcode;
                resolved.RequiresExciseMark = taxGroup.RequiresExciseMark;
            }

            // UKTZED has no store-level default; with no override it is empty with source
            // "Missing".
            if (product.Exists && !product.InheritUktzed)
            {
                resolved.Uktzed = product.Uktzed ?? string.Empty;
                resolved.UktzedSource = "Product";
            }
            else if (category.Exists && !category.InheritUktzed)
            {
                resolved.Uktzed = category.Uktzed ?? string.Empty;
                resolved.UktzedSource = "Category";
            }
            else
            {
                resolved.Uktzed = string.Empty;
                resolved.UktzedSource = "Missing";
            }

            // With no override the mode comes from the store default, and NormalizeMarkingMode
            // turns a null or unknown default into "None".
            if (product.Exists && !product.InheritMarkingMode)
            {
                resolved.MarkingMode = PrroFiscalDocumentPolicy.NormalizeMarkingMode(product.MarkingMode);
                resolved.MarkingModeSource = "Product";
            }
            else if (category.Exists && !category.InheritMarkingMode)
            {
                resolved.MarkingMode = PrroFiscalDocumentPolicy.NormalizeMarkingMode(category.MarkingMode);
                resolved.MarkingModeSource = "Category";
            }
            else
            {
                resolved.MarkingMode = PrroFiscalDocumentPolicy.NormalizeMarkingMode(defaults.MarkingMode);
                resolved.MarkingModeSource = "StoreDefault";
            }

            // Excise marking from the tax group overrides whichever mode was chosen, while
            // MarkingModeSource still names the level the overridden mode came from.
            if (resolved.RequiresExciseMark)
                resolved.MarkingMode = "RequiredPerUnit";

            return resolved;
        }
    }
}
