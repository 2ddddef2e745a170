/*
 * Checks per-product fiscal metadata normalization. A valid fixture must pass through unchanged,
 * and a lowercase tax letter must become uppercase. A missing unit code, a non-digit Uktzed or
 * comma-separated tax letters must each throw InvalidOperationException. A last check reads the
 * full names of the resolver and policy types and fails if either contains MiniT400. Run stops at
 * the first failure.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV044SelfTest
    {
        public static void Run()
        {
            ValidMetadataNormalizes();
            TaxLettersNormalizeUppercase();
            MissingUnitCodeRejected();
            InvalidUktzedRejected();
            TaxLetterSeparatorsRejected();
            NoMiniFallbackContract();
        }

        static void ValidMetadataNormalizes()
        {
            // The fixture has Uktzed null, so a null Uktzed must be accepted.
            var n = PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(Fixture());
            Require(n.ProductId == 7 && n.FiscalCode == "10007" &&
                n.UnitCode == "2009" && n.TaxLetters == "А",
                "Valid Native PRRO metadata did not normalize.");
        }

        static void TaxLettersNormalizeUppercase()
        {
            var i = Fixture();
            // Cyrillic lowercase а must come back as Cyrillic uppercase А, compared against the
            // same Cyrillic letter.
            i.TaxLetters = "а";
            Require(PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(i).TaxLetters == "А",
                "Tax letter was not normalized uppercase.");
        }

        static void MissingUnitCodeRejected()
        {
            var i = Fixture(); i.UnitCode = null;
            ExpectFailure(() => PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(i),
                "Missing Native PRRO unit code was accepted.");
        }

        static void InvalidUktzedRejected()
        {
            var i = Fixture(); i.Uktzed = "ABC";
            ExpectFailure(() => PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(i),
                "Non-digit UKTZED was accepted.");
        }

        static void TaxLetterSeparatorsRejected()
        {
            // Two letters joined by a comma must be rejected, not split.
            var i = Fixture(); i.TaxLetters = "А,Б";
            ExpectFailure(() => PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(i),
                "Comma-delimited tax letters were accepted.");
        }

        static void NoMiniFallbackContract()
        {
            // Only the type names are compared, so dependencies used inside these types are not
            // seen by this check.
            string contract = typeof(DatabasePrroNativeProductFiscalMetadataResolver).FullName + "|" +
                typeof(PrroNativeProductFiscalMetadataPolicy).FullName;
            Require(contract.IndexOf("MiniT400", StringComparison.OrdinalIgnoreCase) < 0,
                "Native PRRO fiscal metadata types are coupled to MINI.");
        }

        /// <summary>
        /// Returns a new instance on each call, so a test can change one field without affecting
        /// other tests.
        /// </summary>
        static PrroNativeProductFiscalMetadata Fixture() => new()
        {
            ProductId = 7, FiscalCode = "10007", Barcode = "4820000000007",
            Uktzed = null, UnitCode = "2009", UnitName = "шт",
            TaxLetters = "А", Source = "manual-native-prro"
        };

        static void ExpectFailure(Action action, string message)
        {
            bool failed = false;
            try { action(); } catch (InvalidOperationException) { failed = true; }
            if (!failed) throw new InvalidOperationException(message);
        }

        static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
