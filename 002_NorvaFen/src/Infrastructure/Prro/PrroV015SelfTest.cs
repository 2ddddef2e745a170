/*
 * Checks the cashier routing and excise-mark preflight helpers against one store snapshot that
 * holds a default profile, a category rule and a product rule. The expected routing order is a
 * product rule first, then a category rule, then the default profile, with RuleSource naming the
 * winner. The mark helpers count, detect duplicates among and normalize scanned marks.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV015SelfTest
    {
        public static void Run()
        {
            FiscalRoutingSnapshot snapshot = new FiscalRoutingSnapshot
            {
                StoreId = 1,
                Profiles = new List<FiscalProfile>
                {
                    new FiscalProfile { Id = 1, StoreId = 1, Name = "Default", ProviderType = "NorvaFenPRRO", IsEnabled = true, IsDefault = true, LegalEntityIsActive = true },
                    new FiscalProfile { Id = 2, StoreId = 1, Name = "Category", ProviderType = "NorvaFenPRRO", IsEnabled = true, LegalEntityIsActive = true },
                    new FiscalProfile { Id = 3, StoreId = 1, Name = "Product", ProviderType = "NorvaFenPRRO", IsEnabled = true, LegalEntityIsActive = true }
                },
                Rules = new List<FiscalRoutingRule>
                {
                    new FiscalRoutingRule { Id = 10, StoreId = 1, ScopeType = "Category", CategoryId = 100, FiscalProfileId = 2, IsActive = true },
                    new FiscalRoutingRule { Id = 20, StoreId = 1, ScopeType = "Product", ProductId = 1000, FiscalProfileId = 3, IsActive = true }
                }
            };

            // Product 1000 in category 100 matches both rules, and the product rule's profile 3 is
            // expected.
            PrroCashierRouteResolution route = PrroCashierFiscalPreflightPolicy.ResolveRoute(1000, 100, snapshot);
            Assert(route.FiscalProfileId == 3 && route.RuleSource == "Product", "product route must win");
            route = PrroCashierFiscalPreflightPolicy.ResolveRoute(2000, 100, snapshot);
            Assert(route.FiscalProfileId == 2 && route.RuleSource == "Category", "category route must win over default");
            // Product 3000 has no rule and no category, so profile 1, flagged IsDefault, must be
            // chosen.
            route = PrroCashierFiscalPreflightPolicy.ResolveRoute(3000, null, snapshot);
            Assert(route.FiscalProfileId == 1 && route.RuleSource == "Default", "default route must cover unassigned item");
            // A whole quantity of 3 needs three marks. A quantity of 0.5 returns the sentinel -1
            // instead of a count.
            Assert(PrroCashierFiscalPreflightPolicy.RequiredMarkCount(3m) == 3, "integer quantity mark count");
            Assert(PrroCashierFiscalPreflightPolicy.RequiredMarkCount(0.5m) == -1, "fractional marked quantity must fail closed");
            Assert(PrroCashierFiscalPreflightPolicy.HasDuplicateMarks(new[] { "A", "B", "A" }), "duplicate marks must be detected");
            Assert(!PrroCashierFiscalPreflightPolicy.HasDuplicateMarks(new[] { "A", "B" }), "unique marks must pass");
            // Blank entries are dropped and surrounding spaces are trimmed, with order kept, so "
            // A ", "" and "B" become A and B.
            List<string> marks = PrroCashierFiscalPreflightPolicy.NormalizeMarks(new[] { " A ", "", "B" });
            Assert(marks.Count == 2 && marks[0] == "A" && marks[1] == "B", "marks normalization");
        }

        private static void Assert(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("PRRO v0.15 self-test: " + message);
        }
    }
}
