/*
 * Checks PrroAcquiringRoutingService.EvaluatePlan, which matches fiscal legs to card payment
 * routes, together with its payment-type helpers. Each case builds one single-payment leg through
 * Leg and zero or one route through Route. It then checks IsReady, the card total, the merchant on
 * the single allocation, or a fragment of the error text. A card leg must find a route whose
 * merchant entity matches the leg's entity. A cash leg must be ready without any route and get no
 * merchant. Failures throw InvalidOperationException prefixed with the v0.6 label.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV06SelfTest
    {
        public static void Run()
        {
            TestCardRouteResolvesToSameEntityMerchant();
            TestMissingCardRouteFails();
            TestCrossEntityMerchantFails();
            TestCashNeedsNoMerchant();
            TestPaymentTypeNormalization();
        }

        private static void TestCardRouteResolvesToSameEntityMerchant()
        {
            // The leg has profile 10, entity 100 and one Card payment of 120. The route has
            // profile 10, profile entity 100, merchant entity 100 and merchant 501, so every id
            // lines up.
            var legs = new[] { Leg(1, 10, 100, "PRRO A", "FOP A", "Card", 120m) };
            var routes = new[] { Route(10, 100, 100, 501, "Merchant A") };

            var preview = PrroAcquiringRoutingService.EvaluatePlan(1, 77, legs, routes);

            Require(preview.IsReady, "same-entity card merchant route must resolve");
            Require(preview.CardTotal == 120m, "card total mismatch");
            // Single throws unless there is exactly one allocation, so this also requires one
            // allocation for the one-payment leg.
            Require(System.Linq.Enumerable.Single(preview.Allocations).MerchantProfileId == 501,
                "merchant profile was not attached");
        }

        private static void TestMissingCardRouteFails()
        {
            // A Card leg with no routes at all. The check below looks for a fixed Ukrainian
            // fragment of the error text, so rewording that message breaks this case.
            var preview = PrroAcquiringRoutingService.EvaluatePlan(
                1,
                78,
                new[] { Leg(1, 10, 100, "PRRO A", "FOP A", "Card", 50m) },
                new List<PrroPaymentRouteRecord>());

            Require(!preview.IsReady && System.Linq.Enumerable.Any(preview.Errors, x => x.Contains("не налаштовано")),
                "missing card route must fail acquiring preflight");
        }

        private static void TestCrossEntityMerchantFails()
        {
            // The route's profile entity is 100, matching the leg, but its merchant entity is 200.
            // The merchant's owner is the only mismatch.
            var preview = PrroAcquiringRoutingService.EvaluatePlan(
                1,
                79,
                new[] { Leg(1, 10, 100, "PRRO A", "FOP A", "Card", 50m) },
                new[] { Route(10, 100, 200, 502, "Merchant B") });

            Require(!preview.IsReady && System.Linq.Enumerable.Any(preview.Errors, x => x.Contains("іншого ФОП")),
                "cross-entity acquiring must be rejected");
        }

        private static void TestCashNeedsNoMerchant()
        {
            // A Cash leg with an empty route list must still produce a ready plan.
            var preview = PrroAcquiringRoutingService.EvaluatePlan(
                1,
                80,
                new[] { Leg(1, 10, 100, "PRRO A", "FOP A", "Cash", 80m) },
                new List<PrroPaymentRouteRecord>());

            Require(preview.IsReady, "cash-only fiscal leg must not require merchant configuration");
            // Single again requires exactly one allocation, and its MerchantProfileId must be
            // null.
            Require(!System.Linq.Enumerable.Single(preview.Allocations).MerchantProfileId.HasValue,
                "cash must not receive merchant profile");
        }

        private static void TestPaymentTypeNormalization()
        {
            Require(PrroAcquiringRoutingService.NormalizePaymentType("Card") == "Card", "Card normalization failed");
            // The Ukrainian word for card must normalize to the same "Card" value as the English
            // input.
            Require(PrroAcquiringRoutingService.NormalizePaymentType("Картка") == "Card", "Картка normalization failed");
            Require(PrroAcquiringRoutingService.RequiresMerchant("Card"), "Card must require merchant");
            Require(!PrroAcquiringRoutingService.RequiresMerchant("Cash"), "Cash must not require merchant");
        }

        /// <summary>
        /// The Payments initializer has no new, so it adds one payment to the collection the
        /// FiscalLegPlan already holds.
        /// </summary>
        private static FiscalLegPlan Leg(
            int ordinal,
            long profileId,
            long entityId,
            string profile,
            string entity,
            string paymentType,
            decimal amount)
        {
            return new FiscalLegPlan
            {
                Ordinal = ordinal,
                FiscalProfileId = profileId,
                FiscalProfileName = profile,
                LegalEntityId = entityId,
                LegalEntityName = entity,
                Payments =
                {
                    new FiscalPaymentAllocation { PaymentType = paymentType, Amount = amount }
                }
            };
        }

        private static PrroPaymentRouteRecord Route(
            long profileId,
            long profileEntity,
            long merchantEntity,
            long merchantId,
            string merchant)
        {
            // Id reuses merchantId and ProviderKey is "cfg-" + merchantId. PaymentType is fixed to
            // Card and both flags are true, so only the profile, the entity ids and the merchant
            // vary between cases.
            return new PrroPaymentRouteRecord
            {
                Id = merchantId,
                StoreId = 1,
                FiscalProfileId = profileId,
                LegalEntityId = profileEntity,
                MerchantLegalEntityId = merchantEntity,
                PaymentType = "Card",
                MerchantProfileId = merchantId,
                MerchantProfileName = merchant,
                ProviderKey = "cfg-" + merchantId,
                MerchantEnabled = true,
                IsActive = true
            };
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PRRO v0.6 self-test failed: " + message);
        }
    }
}
