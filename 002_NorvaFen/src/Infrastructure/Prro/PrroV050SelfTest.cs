/*
 * Checks the payment-form mapping rules. Cash and card defaults built for profile 7 must pass the
 * reviewed-default policy with codes 0 and 1 and their fixed names, no Debt default may exist, a
 * cash mapping changed to code 1 must be refused, and an unconfigured mapper must refuse to map.
 * Run calls each check in turn, and the first failure throws InvalidOperationException and skips
 * the rest.
 */
using System;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroV050SelfTest
    {
        public static void Run()
        {
            CashDefaultIsZero();
            CardDefaultIsOne();
            DebtIsNotDefault();
            MappingPolicyDetectsDrift();
            UnconfiguredMapperBlocks();
        }
        static void CashDefaultIsZero()
        {
            var m = PrroNativePaymentMappingDefaults.Cash(7);
            PrroNativePaymentMappingPolicy.DemandReviewedDefault(m);
            Require(m.PayFormCode == 0 && m.PayFormName == "ГОТІВКА", "Cash default drifted.");
        }

        static void CardDefaultIsOne()
        {
            var m = PrroNativePaymentMappingDefaults.Card(7);
            PrroNativePaymentMappingPolicy.DemandReviewedDefault(m);
            Require(m.PayFormCode == 1 && m.PayFormName == "КАРТКА", "Card default drifted.");
        }

        static void DebtIsNotDefault()
        {
            // GetMethod returns null only when no public method named Debt exists, so adding such
            // a method to the defaults class fails this check.
            Require(typeof(PrroNativePaymentMappingDefaults)
                        .GetMethod("Debt") == null,
                    "Debt gained reviewed default unexpectedly.");
        }

        static void MappingPolicyDetectsDrift()
        {
            var m = PrroNativePaymentMappingDefaults.Cash(7);
            m.PayFormCode = 1;
            Expect(() => PrroNativePaymentMappingPolicy
                             .DemandReviewedDefault(m),
                   "Cash code drift accepted.");
        }

        static void UnconfiguredMapperBlocks()
        {
            Expect(() => new UnconfiguredPrroNativePaymentMapper()
                             .Map(7, 1, "Cash", 10m),
                   "Unconfigured payment mapper allowed fiscal payment.");
        }
        static void Expect(Action a, string m)
        {
            bool k = false;
            // Only InvalidOperationException counts as the expected refusal; any other exception
            // type escapes and aborts Run.
            try { a(); } catch (InvalidOperationException) { k = true; }
            if (!k) throw new InvalidOperationException(m);
        }
        static void Require(bool c, string m)
        {
            if (!c) throw new InvalidOperationException(m);
        }
    }
}
