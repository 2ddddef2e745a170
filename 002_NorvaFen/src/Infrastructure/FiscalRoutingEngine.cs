/*
 * Turns sale lines into a fiscal routing plan for a sale without any database access. Each line
 * picks a fiscal profile from the store's active product rule, then its category rule, then the
 * single operational default profile. Lines sharing a profile form one leg. After checking that
 * the leg totals match the sale total, AllocatePayments fills the legs with payment amounts,
 * taking payments in input order and legs in leg order. Validation problems never throw; they are
 * collected in plan.Errors, and the method returns early at fixed checkpoints so that later steps
 * always work on a consistent plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Детерміністичний SELL-маршрутизатор. Він не торкається БД і не пробиває чек:
    /// лише перетворює товарні рядки у fiscal legs і послідовно розподіляє оплати між ними.
    /// </summary>
    public sealed class FiscalRoutingEngine
    {
        public FiscalRoutingPlan BuildSalePlan(
            long saleId,
            long storeId,
            decimal saleTotal,
            IEnumerable<FiscalRoutingInputLine> lines,
            IEnumerable<Payment> payments,
            IEnumerable<FiscalProfile> profiles,
            IEnumerable<FiscalRoutingRule> rules)
        {
            var plan = new FiscalRoutingPlan
            {
                SaleId = saleId,
                StoreId = storeId,
                SaleTotal = Money(saleTotal)
            };

            // Null input collections become empty lists. Profiles are limited to the requested
            // store, and rules are limited to the store and to active rules, so rules for another
            // store can never route a line.
            var lineList = (lines ?? Enumerable.Empty<FiscalRoutingInputLine>()).ToList();
            var paymentList = (payments ?? Enumerable.Empty<Payment>()).ToList();
            var profileList = (profiles ?? Enumerable.Empty<FiscalProfile>()).Where(x => x != null && x.StoreId == storeId).ToList();
            var ruleList = (rules ?? Enumerable.Empty<FiscalRoutingRule>()).Where(x => x != null && x.StoreId == storeId && x.IsActive).ToList();

            // These header checks add errors but do not stop processing. Per-line decisions are
            // still computed and recorded before the early return below.
            if (saleId <= 0) plan.Errors.Add("Не вказано продаж для фіскального плану.");
            if (storeId <= 0) plan.Errors.Add("Не вказано магазин для фіскального плану.");
            if (lineList.Count == 0) plan.Errors.Add("Продаж не містить товарних позицій.");
            if (plan.SaleTotal <= 0m) plan.Errors.Add("Сума продажу повинна бути більшою за нуль.");

            // A default only counts if it is also operational. With two or more such defaults an
            // error is added and no default is used, so lines without a rule also fail.
            var defaultProfiles = profileList.Where(x => x.IsDefault && x.IsOperational).ToList();
            if (defaultProfiles.Count > 1)
                plan.Errors.Add("Для магазину знайдено більше одного активного фіскального профілю за замовчуванням.");
            var defaultProfile = defaultProfiles.Count == 1 ? defaultProfiles[0] : null;

            // Profile ids must be unique within the store, because ToDictionary throws on a
            // repeated key.
            var profileById = profileList.ToDictionary(x => x.Id);
            // When several active rules target the same product, the one with the latest UpdatedAt
            // wins, and ties go to the highest Id. Scope names are matched case-insensitively.
            // Category rules below follow the same rule.
            var productRules = ruleList
                .Where(x => string.Equals(x.ScopeType, "Product", StringComparison.OrdinalIgnoreCase) && x.ProductId.HasValue)
                .GroupBy(x => x.ProductId.Value)
                .ToDictionary(x => x.Key, x => x.OrderByDescending(y => y.UpdatedAt).ThenByDescending(y => y.Id).First());
            var categoryRules = ruleList
                .Where(x => string.Equals(x.ScopeType, "Category", StringComparison.OrdinalIgnoreCase) && x.CategoryId.HasValue)
                .GroupBy(x => x.CategoryId.Value)
                .ToDictionary(x => x.Key, x => x.OrderByDescending(y => y.UpdatedAt).ThenByDescending(y => y.Id).First());

            var resolvedLines = new List<Tuple<FiscalRoutingInputLine, FiscalRouteDecision, FiscalProfile>>();
            foreach (var line in lineList)
            {
                var decision = new FiscalRouteDecision
                {
                    SaleItemId = line.SaleItemId,
                    ProductId = line.ProductId,
                    ProductName = line.ProductName,
                    CategoryId = line.CategoryId
                };

                FiscalRoutingRule rule = null;
                FiscalProfile profile = null;
                FiscalRoutingRule productRule;
                // A product rule takes precedence. The category is consulted only when no product
                // rule exists, so a product rule pointing at a broken profile does not fall back
                // to the category rule.
                if (productRules.TryGetValue(line.ProductId, out productRule))
                {
                    rule = productRule;
                    decision.RuleSource = "Product";
                }
                else if (line.CategoryId.HasValue)
                {
                    FiscalRoutingRule categoryRule;
                    if (categoryRules.TryGetValue(line.CategoryId.Value, out categoryRule))
                    {
                        rule = categoryRule;
                        decision.RuleSource = "Category";
                    }
                }

                // A matched rule whose profile is missing or not operational becomes an error
                // instead of falling back to the default profile.
                if (rule != null)
                {
                    decision.RuleId = rule.Id;
                    FiscalProfile configured;
                    if (!profileById.TryGetValue(rule.FiscalProfileId, out configured))
                        decision.Error = "Правило маршрутизації посилається на відсутній фіскальний профіль.";
                    else if (!configured.IsOperational)
                        decision.Error = "Фіскальний профіль \"" + configured.Name + "\" вимкнений або його суб'єкт господарювання неактивний.";
                    else
                        profile = configured;
                }
                else if (defaultProfile != null)
                {
                    profile = defaultProfile;
                    decision.RuleSource = "Default";
                }
                else
                {
                    decision.Error = "Для товару не визначено фіскальний профіль і в магазині немає активного профілю за замовчуванням.";
                    // RuleSource is set to "Default" even though no default exists, so the
                    // decision records which step failed.
                    decision.RuleSource = "Default";
                }

                if (profile != null)
                    decision.FiscalProfileId = profile.Id;

                plan.Decisions.Add(decision);
                // An unresolved line is reported by name, or by "Товар #" plus its product id when
                // the name is blank. A negative line total is rejected, but a zero total is
                // allowed.
                if (!decision.IsResolved)
                    plan.Errors.Add((string.IsNullOrWhiteSpace(line.ProductName) ? "Товар #" + line.ProductId : line.ProductName) + ": " + decision.Error);
                else if (line.LineTotal < 0m)
                    plan.Errors.Add((line.ProductName ?? "Товар") + ": від'ємна сума рядка не підтримується у SELL-плані.");
                else
                    resolvedLines.Add(Tuple.Create(line, decision, profile));
            }

            if (plan.Errors.Count > 0)
                return plan;

            int ordinal = 1;
            // Legs follow the order in which each profile first appears among the input lines, and
            // ordinals are assigned in that order. For example, lines routed to profiles 7, 3 and
            // 7 give leg 1 for profile 7 with two items and leg 2 for profile 3.
            foreach (var group in resolvedLines.GroupBy(x => x.Item3.Id))
            {
                var profile = group.First().Item3;
                var leg = new FiscalLegPlan
                {
                    FiscalProfileId = profile.Id,
                    FiscalProfileName = profile.Name,
                    LegalEntityId = profile.LegalEntityId,
                    LegalEntityName = profile.LegalEntityName,
                    ProviderType = profile.ProviderType,
                    ProviderConfigKey = profile.ProviderConfigKey,
                    FiscalNumber = profile.FiscalNumber,
                    Ordinal = ordinal++
                };

                foreach (var pair in group)
                {
                    leg.Items.Add(new FiscalLegItemPlan
                    {
                        SaleItemId = pair.Item1.SaleItemId,
                        ProductId = pair.Item1.ProductId,
                        ProductName = pair.Item1.ProductName,
                        UnitName = pair.Item1.UnitName,
                        Quantity = pair.Item1.Quantity,
                        UnitPrice = pair.Item1.UnitPrice,
                        DiscountAmount = pair.Item1.DiscountAmount,
                        LineTotal = Money(pair.Item1.LineTotal),
                        RuleSource = pair.Item2.RuleSource,
                        RuleId = pair.Item2.RuleId
                    });
                }

                plan.Legs.Add(leg);
            }

            // The legs must add up to the rounded sale total before any payment is allocated, so
            // allocation always starts with a consistent total.
            if (Money(plan.PlannedTotal) != plan.SaleTotal)
            {
                plan.Errors.Add("Сума фіскальних частин (" + plan.PlannedTotal.ToString("0.00") +
                    ") не збігається із сумою продажу (" + plan.SaleTotal.ToString("0.00") + ").");
                return plan;
            }

            AllocatePayments(plan, paymentList);
            if (plan.Errors.Count > 0)
                return plan;

            // The card warning fires only for split plans that include a card payment with a
            // positive amount. It does not block the plan.
            if (plan.IsSplit && paymentList.Any(x => x != null &&
                    string.Equals(x.PaymentType, "Card", StringComparison.OrdinalIgnoreCase) && x.Amount > 0m))
            {
                plan.Warnings.Add("Продаж розділено між кількома фіскальними профілями та містить оплату карткою. Поточний план лише арифметично розподіляє оплату; перед production-інтеграцією потрібна маршрутизація еквайрингу/merchant-профілів.");
            }

            return plan;
        }

        private static void AllocatePayments(FiscalRoutingPlan plan, IList<Payment> payments)
        {
            // Allocation works on new Payment copies with rounded amounts, leaving the caller's
            // objects untouched. Null payments and those with zero or negative amounts are
            // dropped.
            var sourcePayments = (payments ?? new List<Payment>())
                .Where(x => x != null && x.Amount > 0m)
                .Select(x => new Payment { PaymentType = x.PaymentType, Amount = Money(x.Amount) })
                .ToList();
            decimal paymentTotal = Money(sourcePayments.Sum(x => x.Amount));
            if (paymentTotal != plan.SaleTotal)
            {
                plan.Errors.Add("Сума оплат (" + paymentTotal.ToString("0.00") +
                    ") не збігається із сумою продажу (" + plan.SaleTotal.ToString("0.00") + ").");
                return;
            }

            // Legs are keyed by profile id, which is unique per leg because legs were grouped by
            // profile.
            var remainingByLeg = plan.Legs.ToDictionary(x => x.FiscalProfileId, x => x.TotalAmount);
            // The leg index is shared across all payments, so legs are filled strictly in order
            // and a filled leg is never revisited. For example, legs of 60 and 40 with Cash 70
            // then Card 30 give leg 1 Cash 60, and leg 2 Cash 10 and Card 30.
            int index = 0;

            foreach (var payment in sourcePayments)
            {
                decimal remaining = payment.Amount;
                while (remaining > 0m && index < plan.Legs.Count)
                {
                    var leg = plan.Legs[index];
                    decimal capacity = remainingByLeg[leg.FiscalProfileId];
                    if (capacity <= 0m)
                    {
                        index++;
                        continue;
                    }

                    decimal allocation = Money(Math.Min(remaining, capacity));
                    // Both operands are positive here, so this break only guards against an
                    // allocation that rounds to zero.
                    if (allocation <= 0m) break;

                    // Repeated payments of the same type, compared case-insensitively, are merged
                    // into one allocation per leg.
                    var pay = leg.Payments.FirstOrDefault(x => string.Equals(x.PaymentType, payment.PaymentType, StringComparison.OrdinalIgnoreCase));
                    if (pay == null)
                    {
                        pay = new FiscalPaymentAllocation { PaymentType = payment.PaymentType, Amount = 0m };
                        leg.Payments.Add(pay);
                    }

                    pay.Amount = Money(pay.Amount + allocation);
                    remaining = Money(remaining - allocation);
                    remainingByLeg[leg.FiscalProfileId] = Money(capacity - allocation);
                }

                // Any amount left after the legs run out stops allocation with an error naming the
                // payment type, or "—" when the type is null.
                if (remaining != 0m)
                {
                    plan.Errors.Add("Не вдалося повністю розподілити оплату типу " + (payment.PaymentType ?? "—") + ".");
                    return;
                }
            }

            // A final pass checks that each leg's allocated payments equal its total, and the
            // first mismatch is reported.
            foreach (var leg in plan.Legs)
            {
                if (Money(leg.Payments.Sum(x => x.Amount)) != leg.TotalAmount)
                {
                    plan.Errors.Add("Розподіл оплат для профілю \"" + leg.FiscalProfileName + "\" не збігається із сумою фіскальної частини.");
                    return;
                }
            }
        }

        private static decimal Money(decimal value)
        {
            // Same two-decimal, midpoint-away-from-zero rounding as the return service, so both
            // plans round money identically.
            return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
