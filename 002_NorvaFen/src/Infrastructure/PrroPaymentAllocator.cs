/*
 * Splits the payments of a fiscal return across its fiscal legs in leg order. It writes per-type
 * allocations into each leg's Payments list and reports problems through the caller's errors list
 * instead of throwing. Payments fill legs greedily: one cursor over the legs carries over from one
 * payment to the next. Amounts are rounded to cents at every step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal static class PrroPaymentAllocator
    {
        public static void Allocate(IList<FiscalReturnLegPlan> legs, IList<ReturnPayment> payments, IList<string> errors)
        {
            if (legs == null) throw new ArgumentNullException("legs");
            if (errors == null) throw new ArgumentNullException("errors");
            // Null payments count as none, and non-positive amounts are dropped before any total
            // is taken.
            var pay = (payments ?? new List<ReturnPayment>()).Where(x => x != null && x.Amount > 0m)
                .Select(x => new FiscalPaymentAllocation { PaymentType = x.PaymentType, Amount = Money(x.Amount) }).ToList();
            // Both totals must agree to the cent before anything is written; on a mismatch one
            // error is added and no leg is touched.
            decimal saleTotal = Money(legs.Sum(x => x.TotalAmount)); decimal payTotal = Money(pay.Sum(x => x.Amount));
            if (saleTotal != payTotal) { errors.Add("Сума оплат повернення (" + payTotal.ToString("0.00") + ") не збігається із сумою фіскальних частин (" + saleTotal.ToString("0.00") + ")."); return; }
            // Tracks how much each leg can still absorb; ToDictionary throws if two legs share an
            // OriginalSaleLegId.
            var remaining = legs.ToDictionary(x => x.OriginalSaleLegId, x => Money(x.TotalAmount));
            // Example: legs A=100.00 and B=50.00, payments Cash 120.00 then Card 30.00. Cash puts
            // 100.00 on A, finds A empty, moves to B and puts 20.00 there. Card starts at B and
            // puts 30.00, so B ends with Cash 20.00 and Card 30.00.
            int leg = 0; foreach (var payment in pay)
            {
                var left = payment.Amount;
                while (left > 0m && leg < legs.Count)
                {
                    var currentLeg = legs[leg]; var remain = remaining[currentLeg.OriginalSaleLegId];
                    // The leg index is never reset, so the next payment continues from the leg
                    // where this one stopped.
                    if (remain <= 0m) { leg++; continue; }
                    var apply = Money(Math.Min(left, remain));
                    // A payment type met twice on one leg, compared case-insensitively, is merged
                    // into one allocation.
                    var existing = currentLeg.Payments.FirstOrDefault(x => string.Equals(x.PaymentType, payment.PaymentType, StringComparison.OrdinalIgnoreCase));
                    if (existing == null) { existing = new FiscalPaymentAllocation { PaymentType = payment.PaymentType, Amount = 0m }; currentLeg.Payments.Add(existing); }
                    existing.Amount = Money(existing.Amount + apply); left = Money(left - apply); remaining[currentLeg.OriginalSaleLegId] = Money(remain - apply);
                }
                if (left != 0m) { errors.Add("Не вдалося повністю розподілити оплату повернення типу " + (payment.PaymentType ?? "—") + "."); return; }
            }
            // Compared against the whole Payments list, so allocations already present on a leg
            // before the call also count.
            foreach (var legPlan in legs) if (Money(legPlan.Payments.Sum(x => x.Amount)) != Money(legPlan.TotalAmount)) { errors.Add("Розподіл оплат повернення для профілю \"" + legPlan.FiscalProfileName + "\" не збігається із сумою його фіскальної частини."); return; }
        }
        /// <summary>
        /// Rounds to two places with halves away from zero: 2.345 becomes 2.35 and -2.345 becomes
        /// -2.35.
        /// </summary>
        private static decimal Money(decimal value) { return decimal.Round(value, 2, MidpointRounding.AwayFromZero); }
    }
}
