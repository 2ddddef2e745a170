/*
 * Checks that the tax input factory builds one request line per sale or return item, with tax
 * letters taken from the product metadata resolver it is constructed with. One fixture resolver
 * returns letter Я for any product id; the other returns null, and the factory must then throw
 * InvalidOperationException. A reflection check requires the factory type to have no public
 * ExplicitTaxes property. Run stops at the first failure.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV049SelfTest
    {
        public static void Run()
        {
            SaleTaxInputUsesNativeLetters();
            ReturnTaxInputUsesNativeLetters();
            MissingNativeMetadataBlocks();
            NoExplicitTaxesDependencyInTaxFactory();
        }

        static void SaleTaxInputUsesNativeLetters()
        {
            var sale = new Sale { Items = new List<SaleItem>
            {
                new SaleItem { ProductId = 7, LineTotal = 25m }
            }};
            // Profile id 3 and line total 25 must pass through as FiscalProfileId and Cost. The
            // letter can only come from the resolver, because the sale item has none.
            var request = new PrroNativeTaxInputFactory(new FixtureProducts())
                .ForSale(3, sale);
            Require(request.FiscalProfileId == 3 && request.Lines.Count == 1 &&
                request.Lines[0].TaxLetters == "Я" && request.Lines[0].Cost == 25m,
                "Sale tax input mismatch.");
        }

        static void ReturnTaxInputUsesNativeLetters()
        {
            var r = new SaleReturn { Items = new List<SaleReturnItem>
            {
                new SaleReturnItem { ProductId = 7, LineTotal = 10m }
            }};
            var request = new PrroNativeTaxInputFactory(new FixtureProducts())
                .ForReturn(3, r);
            Require(request.Lines.Count == 1 && request.Lines[0].TaxLetters == "Я",
                "Return tax input mismatch.");
        }

        static void MissingNativeMetadataBlocks()
        {
            var sale = new Sale { Items = new List<SaleItem>
            {
                new SaleItem { ProductId = 7, LineTotal = 25m }
            }};
            // The resolver returns null, and the factory must throw rather than build a line
            // without letters.
            Expect(() => new PrroNativeTaxInputFactory(new MissingProducts())
                .ForSale(3, sale), "Missing metadata did not block tax input.");
        }

        static void NoExplicitTaxesDependencyInTaxFactory()
        {
            // GetProperty(string) searches only public properties, so a non-public member with
            // that name would not fail this check.
            Require(typeof(PrroNativeTaxInputFactory).GetProperty(
                "ExplicitTaxes") == null,
                "Tax factory grew manual ExplicitTaxes input.");
        }

        static void Expect(Action a, string m)
        {
            bool b = false;
            try { a(); } catch (InvalidOperationException) { b = true; }
            if (!b) throw new InvalidOperationException(m);
        }

        static void Require(bool c, string m)
        {
            if (!c) throw new InvalidOperationException(m);
        }

        sealed class FixtureProducts : IPrroNativeProductFiscalMetadataResolver
        {
            /// <summary>
            /// Builds metadata from the id; for example, id 7 gives fiscal code F7.
            /// </summary>
            public PrroNativeProductFiscalMetadata Resolve(long id) =>
                new()
                {
                    ProductId = id, FiscalCode = "F" + id, UnitCode = "2009",
                    UnitName = "шт", TaxLetters = "Я", Source = "fixture"
                };
        }

        sealed class MissingProducts : IPrroNativeProductFiscalMetadataResolver
        {
            public PrroNativeProductFiscalMetadata Resolve(long id) => null;
        }
    }
}
