/*
 * Builds the fiscal routing plan for a posted return by tying each returned line back to the
 * fiscal leg that its original sale line was printed on, never to a newly chosen profile. Return
 * lines are resolved one by one through the routing repository and grouped into one leg per
 * original sale leg. The sum of the legs is then checked against the return total, and payment
 * types are spread across the legs. BuildReturnPlan only reads data and reports problems through
 * the plan's Errors and Warnings. BuildAndPersistReturnPlan calls it and saves the plan only when
 * it is valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Формує fiscal return routing-план для повного або часткового повернення.
    /// Повернення вибирає ТІЛЬКИ оригінальні fiscal legs: свіжий profile lookup тут
    /// навмисно не використовується.
    /// </summary>
    public sealed class FiscalReturnRoutingService
    {
        /// <summary>
        /// Each service instance creates its own repositories, so nothing is injected or shared
        /// between instances.
        /// </summary>
        private readonly ReturnRepository _returns = new ReturnRepository();
        private readonly FiscalReturnRoutingRepository _repository = new FiscalReturnRoutingRepository();

        /// <summary>Побудувати план без запису в БД.</summary>
        public FiscalReturnRoutingPlan BuildReturnPlan(long returnId)
        {
            var record = _returns.GetById(returnId);
            if (record == null)
                throw new InvalidOperationException("Повернення не знайдено.");

            // The status comparison is ordinal and case-sensitive against the enum name, so any
            // other spelling or status is rejected.
            if (!string.Equals(record.Status, SaleStatus.Posted.ToString(), StringComparison.Ordinal))
                throw new InvalidOperationException("Фіскальний план можна будувати лише для проведеного повернення.");

            var plan = new FiscalReturnRoutingPlan
            {
                ReturnId = record.Id,
                OriginalSaleId = record.SaleId,
                ReturnTotal = Money(record.TotalAmount)
            };

            var resolved = new List<Tuple<SaleReturnItem, OriginalFiscalLegLookup>>();
            // Null items and lines with zero or negative quantity are skipped entirely and produce
            // neither a leg item nor an error.
            foreach (var item in record.Items.Where(x => x != null && x.Quantity > 0m))
            {
                var original = _repository.FindOriginalLegBySaleItem(item.SaleItemId);
                if (original == null)
                {
                    plan.Errors.Add((item.ProductName ?? "Товар") +
                        ": для позиції немає збереженої початкової fiscal leg. Це може бути legacy-продаж; автоматично вибирати інший ПРРО заборонено.");
                    continue;
                }

                // A disabled profile or inactive legal entity only adds a warning; the item still
                // stays bound to its original leg.
                if (!original.ProfileIsEnabled || !original.LegalEntityIsActive)
                {
                    plan.Warnings.Add("Початковий фіскальний профіль \"" + original.FiscalProfileName +
                        "\" зараз вимкнений/неактивний. Повернення все одно прив'язане саме до нього і не буде перенаправлене на інший ПРРО.");
                }

                resolved.Add(Tuple.Create(item, original));
            }

            // A single unresolved item stops the build before any leg is formed, although warnings
            // already collected are kept on the returned plan.
            if (plan.Errors.Count > 0)
                return plan;

            // This is reached when every item was filtered out by the quantity check, or when the
            // return had no items at all.
            if (resolved.Count == 0)
            {
                plan.Errors.Add("Повернення не містить товарних позицій для фіскалізації.");
                return plan;
            }

            int ordinal = 1;
            // Legs are ordered by ascending original sale leg id, and Ordinal numbers them 1, 2, 3
            // in that order, so the same return always yields the same leg sequence.
            foreach (var group in resolved.GroupBy(x => x.Item2.OriginalSaleLegId).OrderBy(x => x.Key))
            {
                // Every pair in the group shares the same original sale leg, so the first pair's
                // lookup supplies the leg-level profile and legal-entity fields.
                var original = group.First().Item2;
                var leg = new FiscalReturnLegPlan
                {
                    OriginalSaleLegId = original.OriginalSaleLegId,
                    FiscalProfileId = original.FiscalProfileId,
                    FiscalProfileName = original.FiscalProfileName,
                    LegalEntityId = original.LegalEntityId,
                    LegalEntityName = original.LegalEntityName,
                    ProviderType = original.ProviderType,
                    ProviderConfigKey = original.ProviderConfigKey,
                    FiscalNumber = original.FiscalNumber,
                    Ordinal = ordinal++
                };

                foreach (var pair in group)
                {
                    var item = pair.Item1;
                    leg.Items.Add(new FiscalReturnLegItemPlan
                    {
                        SaleReturnItemId = item.Id,
                        SaleItemId = item.SaleItemId,
                        OriginalSaleLegItemId = pair.Item2.OriginalSaleLegItemId,
                        ProductId = item.ProductId,
                        ProductName = item.ProductName,
                        UnitName = item.UnitName,
                        Quantity = item.Quantity,
                        UnitPrice = item.UnitPrice,
                        DiscountAmount = item.DiscountAmount,
                        LineTotal = Money(item.LineTotal)
                    });
                }

                // The leg total is the sum of already rounded line totals, so rounding happens per
                // line before summing.
                leg.TotalAmount = Money(leg.Items.Sum(x => x.LineTotal));
                plan.Legs.Add(leg);
            }

            // The check is exact after rounding. For example, two lines of 10.004 each round to
            // 10.00 and give 20.00, while a return total of 20.008 rounds to 20.01, so the plan is
            // rejected.
            decimal plannedTotal = Money(plan.Legs.Sum(x => x.TotalAmount));
            if (plannedTotal != plan.ReturnTotal)
            {
                plan.Errors.Add("Сума фіскальних частин повернення (" + plannedTotal.ToString("0.00") +
                    ") не збігається із сумою повернення (" + plan.ReturnTotal.ToString("0.00") + ").");
                return plan;
            }

            // Кожна fiscal leg одразу отримує розподіл способів оплати.
            PrroPaymentAllocator.Allocate(plan.Legs, record.Payments, plan.Errors);

            // Errors from the payment allocator go into plan.Errors, and the plan is returned
            // either way; callers must check validity themselves.
            return plan;
        }

        public FiscalReturnRoutingPlan BuildAndPersistReturnPlan(long returnId)
        {
            // Persistence depends on the plan's validity. A failed plan raises an exception whose
            // message joins all error texts with spaces, and nothing is saved.
            var plan = BuildReturnPlan(returnId);
            if (!plan.IsValid)
                throw new InvalidOperationException("Фіскальний маршрут повернення не визначено: " +
                    string.Join(" ", plan.Errors));

            _repository.SavePlan(plan);
            return plan;
        }

        private static decimal Money(decimal value)
        {
            // Rounds to two decimals with midpoints away from zero, so 2.345 gives 2.35 and -2.345
            // gives -2.35.
            return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
