/*
 * Checks how PrroFiscalInheritancePolicy.Resolve settles a product's tax group, UKTZED and marking
 * mode from product settings, category settings and store defaults, and records where each value
 * came from. All cases share three tax groups in store 1: A is plain, B requires UKTZED, and C
 * requires an excise mark. Resolve takes the store id, product id, optional category id, product
 * settings, category settings, defaults and groups. A null settings argument stands for a level
 * that has no configuration. The file ends by checking the choice lists built for editing these
 * settings.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV014SelfTest
    {
        public static void Run()
        {
            Dictionary<long, PrroFiscalTaxGroup> groups = new Dictionary<long, PrroFiscalTaxGroup>
            {
                [1] = new PrroFiscalTaxGroup { Id = 1, StoreId = 1, Code = "A", Name = "Default", IsActive = true, ProtocolMappingVerified = true },
                [2] = new PrroFiscalTaxGroup { Id = 2, StoreId = 1, Code = "B", Name = "Category", IsActive = true, ProtocolMappingVerified = true, RequiresUktzed = true },
                [3] = new PrroFiscalTaxGroup { Id = 3, StoreId = 1, Code = "C", Name = "Product", IsActive = true, ProtocolMappingVerified = true, RequiresExciseMark = true }
            };
            PrroStoreFiscalDefaults defaults = new PrroStoreFiscalDefaults
            {
                StoreId = 1,
                TaxGroupId = 1,
                MarkingMode = "None"
            };
            // The category sets all three values itself, with tax group 2 and marking Optional. A
            // product that inherits everything should therefore take these values, not the store
            // default of group 1.
            PrroCategoryFiscalSettings category = new PrroCategoryFiscalSettings
            {
                StoreId = 1,
                CategoryId = 10,
                Exists = true,
                InheritTaxGroup = false,
                TaxGroupId = 2,
                InheritUktzed = false,
                Uktzed = "2203",
                InheritMarkingMode = false,
                MarkingMode = "Optional"
            };
            PrroProductFiscalSettings productInherited = new PrroProductFiscalSettings
            {
                StoreId = 1,
                ProductId = 100,
                Exists = true,
                InheritTaxGroup = true,
                InheritUktzed = true,
                InheritMarkingMode = true
            };
            PrroResolvedProductFiscalSettings resolved = PrroFiscalInheritancePolicy.Resolve(1, 100, 10, productInherited, category, defaults, groups);
            Assert(resolved.TaxGroupId == 2 && resolved.TaxGroupSource == "Category", "category tax group must win over store default");
            Assert(resolved.Uktzed == "2203" && resolved.UktzedSource == "Category", "category UKTZED must be inherited");
            Assert(resolved.MarkingMode == "Optional" && resolved.MarkingModeSource == "Category", "category marking must be inherited");

            // Product 101 overrides all three values, choosing group 3 and an explicit marking of
            // None.
            PrroProductFiscalSettings productOverride = new PrroProductFiscalSettings
            {
                StoreId = 1,
                ProductId = 101,
                Exists = true,
                InheritTaxGroup = false,
                TaxGroupId = 3,
                InheritUktzed = false,
                Uktzed = "2208",
                InheritMarkingMode = false,
                MarkingMode = "None"
            };
            resolved = PrroFiscalInheritancePolicy.Resolve(1, 101, 10, productOverride, category, defaults, groups);
            Assert(resolved.TaxGroupId == 3 && resolved.TaxGroupSource == "Product", "product tax override must win");
            Assert(resolved.Uktzed == "2208" && resolved.UktzedSource == "Product", "product UKTZED override must win");
            // Group 3 has RequiresExciseMark, so the resolved mode is RequiredPerUnit even though
            // the product chose None; the group's flag outranks the product's explicit setting.
            Assert(resolved.MarkingMode == "RequiredPerUnit", "tax group requiring excise mark must force RequiredPerUnit");

            // With no category and no product settings, the tax group falls back to default group
            // 1. UKTZED has no store-level value, so it stays Missing.
            resolved = PrroFiscalInheritancePolicy.Resolve(1, 102, null, null, null, defaults, groups);
            Assert(resolved.TaxGroupId == 1 && resolved.TaxGroupSource == "StoreDefault", "store default must cover unconfigured product");
            Assert(resolved.UktzedSource == "Missing", "UKTZED must not be invented from store default");
            // Defaults without a tax group leave nothing to fall back on, so TaxGroupId stays null
            // with source Missing instead of a guessed group.
            resolved = PrroFiscalInheritancePolicy.Resolve(1, 103, null, null, null, new PrroStoreFiscalDefaults { StoreId = 1 }, groups);
            Assert(!resolved.TaxGroupId.HasValue && resolved.TaxGroupSource == "Missing", "missing hierarchy must stay fail-closed");

            // Three groups plus one leading inherit entry give the expected count of 4.
            List<PrroFiscalTaxGroupChoice> taxChoices = PrroFiscalDataRepository.BuildTaxGroupChoices(groups.Values, "inherit");
            Assert(taxChoices.Count == 4 && taxChoices[0].Inherit, "tax choice list must expose explicit inheritance");
            // Four entries with inherit first, so inheritance is offered as a choice separate from
            // marking None.
            List<PrroFiscalMarkingChoice> markChoices = PrroFiscalDataRepository.BuildMarkingChoices("inherit");
            Assert(markChoices.Count == 4 && markChoices[0].Inherit, "marking choices must expose inheritance separately from None");
        }

        private static void Assert(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("PRRO v0.14 self-test: " + message);
        }
    }
}
