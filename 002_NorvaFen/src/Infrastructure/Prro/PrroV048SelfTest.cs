/*
 * Checks the tax-definition rules. ZeroRate with rate 0 must be accepted with its letter
 * uppercased, while ZeroRate with a nonzero rate must be rejected. ReviewedStrategy without a
 * strategy id must be rejected, and a two-letter Letter must be rejected even when a strategy id
 * is given. NormalizeLetters must uppercase a multi-letter string. The default reviewed strategy
 * must report not configured and throw on Calculate. Expect passes only on
 * InvalidOperationException, and Run stops at the first failure.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV048SelfTest
    {
        public static void Run()
        {
            ZeroRateAllowed();
            NonZeroZeroRateRejected();
            ReviewedNeedsStrategy();
            MultiLetterDefinitionRejected();
            LettersNormalize();
            DefaultStrategyBlocked();
        }

        static void ZeroRateAllowed()
        {
            // Lowercase Cyrillic я must come back uppercase, with the 0m rate kept.
            var normalized = PrroNativeTaxDefinitionPolicy.NormalizeAndValidate(new PrroNativeTaxDefinition
            {
                FiscalProfileId = 7, Letter = "я", Type = 0, Name = "БЕЗ ПДВ",
                RatePercent = 0m, CalculationMode = "ZeroRate",
                IsEnabled = true, Source = "fixture"
            });
            Require(normalized.Letter == "Я" && normalized.RatePercent == 0m,
                "ZeroRate normalization failed.");
        }

        static void NonZeroZeroRateRejected()
        {
            // A rate of 20 contradicts ZeroRate, so the definition must be rejected.
            Expect(() => PrroNativeTaxDefinitionPolicy.NormalizeAndValidate(new()
            {
                FiscalProfileId = 7, Letter = "А", Type = 0, Name = "ПДВ",
                RatePercent = 20m, CalculationMode = "ZeroRate",
                Source = "fixture"
            }), "ZeroRate accepted non-zero PRC.");
        }

        static void ReviewedNeedsStrategy()
        {
            // The rate and letter are valid, so the missing StrategyId is the only reason to
            // reject.
            Expect(() => PrroNativeTaxDefinitionPolicy.NormalizeAndValidate(new()
            {
                FiscalProfileId = 7, Letter = "А", Type = 0, Name = "ПДВ",
                RatePercent = 20m,
                CalculationMode = "ReviewedStrategy",
                Source = "fixture"
            }), "ReviewedStrategy without id accepted.");
        }

        static void MultiLetterDefinitionRejected()
        {
            // StrategyId is set, so only the two-character Letter can cause the rejection.
            Expect(() => PrroNativeTaxDefinitionPolicy.NormalizeAndValidate(new()
            {
                FiscalProfileId = 7, Letter = "АБ", Type = 0, Name = "ПДВ",
                RatePercent = 20m,
                CalculationMode = "ReviewedStrategy",
                StrategyId = "vat", Source = "fixture"
            }), "Multiple letters accepted as one catalog row.");
        }

        static void LettersNormalize()
        {
            // Unlike a single definition's Letter, NormalizeLetters accepts several letters and
            // uppercases each of them.
            Require(PrroNativeTaxDefinitionPolicy.NormalizeLetters("аб") == "АБ",
                "Letters normalization failed.");
        }

        static void DefaultStrategyBlocked()
        {
            var strategy = new UnconfiguredPrroNativeReviewedTaxStrategy();
            Require(!strategy.IsConfigured, "Default strategy configured.");
            // The arguments do not matter; the unconfigured strategy must throw whatever it is
            // given.
            Expect(() => strategy.Calculate(new PrroNativeTaxDefinition(), 100m, 1),
                "Unconfigured strategy calculated.");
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
    }
}
