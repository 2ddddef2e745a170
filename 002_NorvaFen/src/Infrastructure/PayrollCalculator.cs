/*
 * Computes one employee's payroll preview in two stages. Facts reduces sales events and
 * cash-register shifts within the input range to money totals, per-day turnover, worked hours,
 * worked days and shift starts. Calculate combines those facts with a pay rule and the input's
 * manual values into fixed pay, commission, bonuses, an accrued and a payable amount, and a text
 * explanation. Calculate also writes Turnover and StepBonus back into the PayrollDay objects of
 * the facts it receives. Amounts are rounded to 0.01, half away from zero, at several points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Models;
namespace NorvaFen.Infrastructure
{
    public static class PayrollCalculator
    {
        public static PayrollFacts Facts(IEnumerable<DirectorEvent> events, IEnumerable<DirectorShiftRow> shifts, PayrollInput input, bool storeTurnover = false)
        {
            // With storeTurnover, events from every seller are kept, not just the employee's. The
            // range is half-open: FromLocal is included and EffectiveTo is excluded.
            var rows = events.Where(x => (storeTurnover || x.SellerId == input.EmployeeId) && x.At >= input.Range.FromLocal && x.At < input.Range.EffectiveTo).ToList();
            // Return totals are negated, so return rows with negative revenue give positive
            // amounts, which Calculate subtracts when DeductReturns is set. Receipts counts only
            // non-return rows.
            var f = new PayrollFacts
            {
                Sales = rows.Where(x => !x.IsReturn).Sum(x => x.Revenue),
                Returns = -rows.Where(x => x.IsReturn).Sum(x => x.Revenue),
                SaleProfit = rows.Where(x => !x.IsReturn).Sum(x => x.Profit),
                ReturnProfit = -rows.Where(x => x.IsReturn).Sum(x => x.Profit),
                PaidSales = rows.Where(x => !x.IsReturn).Sum(x => x.Cash + x.Card + x.Other),
                PaidReturns = -rows.Where(x => x.IsReturn).Sum(x => x.Cash + x.Card + x.Other),
                Receipts = rows.Count(x => !x.IsReturn)
            };
            // Groups events by calendar date, in ascending order.
            f.Daily = rows.GroupBy(x => x.At.Date).OrderBy(x => x.Key).Select(g => new PayrollDay
            {
                Day = g.Key,
                Sales = g.Where(x => !x.IsReturn).Sum(x => x.Revenue),
                Returns = -g.Where(x => x.IsReturn).Sum(x => x.Revenue)
            }).ToList();
            var start = input.Range.FromLocal; var end = input.Range.EffectiveTo;
            var accepted = new List<Tuple<DateTime, DateTime>>(); var days = new HashSet<DateTime>();
            foreach (var sh in shifts.Where(x => x.UserId == input.EmployeeId))
            {
                // A shift that closes before it opens stops the whole calculation instead of being
                // skipped.
                if (sh.End.HasValue && sh.End.Value < sh.Start) throw new InvalidOperationException("Зміна має закриття раніше відкриття. Перевірте касову історію.");
                // An open shift counts as running to the end of the range.
                var e = sh.End ?? end;
                if (sh.Start >= end || e <= start) continue;
                // Clips the shift to the range. For example, a 20:00–04:00 shift with the range
                // starting at 00:00 becomes 00:00–04:00.
                var a = sh.Start > start ? sh.Start : start;
                var b = e < end ? e : end;
                if (b <= a) continue;
                accepted.Add(Tuple.Create(a, b));
                if (!sh.End.HasValue) f.OpenShifts++;
                // Only shifts that start inside the range are counted, although hours and days
                // also include the clipped part of an earlier-started shift.
                if (sh.Start >= start && sh.Start < end) f.Shifts++;
                // Every calendar date the clipped interval touches counts as a worked day, so a
                // 22:00–02:00 shift adds two days.
                for (var d = a.Date; d < b; d = d.AddDays(1)) days.Add(d);
            }
            // Merges overlapping intervals so shared time is counted once. For example, 09–13 and
            // 12–18 become 09–18, giving 9 hours instead of 10. Intervals that only touch are also
            // merged, because a new run starts only after a strict gap.
            DateTime? cs = null, ce = null; long tk = 0;
            foreach (var i in accepted.OrderBy(x => x.Item1))
            {
                if (cs.HasValue && i.Item1 > ce.Value) { tk += ce.Value.Ticks - cs.Value.Ticks; cs = i.Item1; ce = i.Item2; continue; }
                if (!cs.HasValue) cs = i.Item1;
                if (!ce.HasValue || i.Item2 > ce.Value) ce = i.Item2;
            }
            if (cs.HasValue) tk += ce.Value.Ticks - cs.Value.Ticks;
            // 36,000,000,000 ticks make one hour (10,000,000 ticks per second × 3600).
            f.Hours = (decimal)tk / 36000000000m; f.Days = days.Count;
            // For store turnover, only the days the employee worked keep their daily rows.
            if (storeTurnover) f.Daily = f.Daily.Where(x => days.Contains(x.Day)).ToList();
            return f;
        }
        public static PayrollPreview Calculate(PayrollRule r, PayrollInput i, PayrollFacts f)
        {
            r.Validate(); i.Validate();
            // With ManualTime, the input's days, hours and shifts replace the counted values.
            decimal actDays = i.ManualTime ? i.Days : f.Days, hours = i.ManualTime ? i.Hours : f.Hours, shiftsCount = i.ManualTime ? i.Shifts : f.Shifts, fixedPay = 0;
            // An unrecognised FixedMode leaves fixed pay at zero.
            switch (r.FixedMode)
            {
                case "Day": fixedPay = actDays * r.Rate; break;
                case "Hour": fixedPay = hours * r.Rate; break;
                case "Shift": fixedPay = shiftsCount * r.Rate; break;
                case "Period": fixedPay = r.Rate; break;
                case "MonthlyCalendar":    // ставка місяця, пропорційна календарним дням
                    // Each day adds the rate divided by the length of its own month. For example,
                    // rate 3000 over 10 days of a 30-day month gives 1000, and a range spanning
                    // two months mixes the divisors.
                    for (var d = i.Range.FromLocal.Date; d < i.Range.EffectiveTo; d = d.AddDays(1))
                        fixedPay += r.Rate / DateTime.DaysInMonth(d.Year, d.Month); break;
            }
            // Any other base, including "None", gives zero.
            decimal baseMoney = r.CommissionBase == "GrossProfit" ? f.SaleProfit - (r.DeductReturns ? f.ReturnProfit : 0) : r.CommissionBase == "Paid" ? f.PaidSales - (r.DeductReturns ? f.PaidReturns : 0) : r.CommissionBase == "NetRevenue" ? f.Sales - (r.DeductReturns ? f.Returns : 0) : 0;
            // A negative base is clamped to zero. OnlyAboveTarget pays only on the excess, for
            // example base 12000 with target 10000 gives 2000.
            decimal positive = Math.Max(0, baseMoney), eligible = r.OnlyAboveTarget ? Math.Max(0, positive - r.Target) : positive;
            decimal commission = 0;
            if (r.CommissionBase != "None")
            {
                if (r.Progressive)
                {
                    for (int n = 0; n < r.Tiers.Count; n++)
                    {
                        // Each tier runs from its From to the next tier's From, and the last tier
                        // runs up to eligible. For example, tiers 0@2% and 5000@3% with eligible
                        // 8000 give 100 + 90 = 190.
                        var upper = n + 1 < r.Tiers.Count ? r.Tiers[n + 1].From : eligible;
                        commission += Math.Max(0, Math.Min(eligible, upper) - r.Tiers[n].From) * r.Tiers[n].Percent / 100m;
                    }
                }
                else commission = eligible * r.Percent / 100m;
            }
            // Components are rounded separately before they are summed.
            fixedPay = Money(fixedPay);
            commission = Money(commission);
            // The plan bonus tests the unclamped-by-target positive base, not eligible. A Target
            // of 0 disables it.
            decimal plan = r.Target > 0 && positive >= r.Target ? r.TargetBonus : 0;
            decimal stepTotal = 0;
            foreach (var d in f.Daily)
            {
                d.Turnover = d.Sales - (r.DeductReturns ? d.Returns : 0);
                // For example, threshold 1000, size 500, amount 50 and turnover 2200 give
                // floor(1200/500) + 1 = 3 steps, so 150.
                d.StepBonus = r.DailySteps && d.Turnover >= r.StepThreshold
                    ? Money((Math.Floor((d.Turnover - r.StepThreshold) / r.StepSize) + 1) * r.StepAmount)
                    : 0;
                stepTotal += d.StepBonus;
            }
            // The Minimum is applied after the manual bonus is added. Maximum caps the result only
            // when it is positive.
            decimal accrued = Money(Math.Max(r.Minimum, fixedPay + commission + plan + stepTotal + i.Bonus));
            if (r.Maximum > 0) accrued = Math.Min(accrued, Money(r.Maximum));
            // Payable is not clamped, so deductions and advance larger than accrued make it
            // negative.
            var preview = new PayrollPreview
            {
                Input = i, Rule = r, Facts = f, CalculatedAt = i.Range.AsOfLocal,
                Fixed = fixedPay, Base = baseMoney, Commission = commission, PlanBonus = Money(plan), StepBonus = stepTotal, Accrued = accrued,
                Payable = Money(accrued - i.Deduction - i.Advance),
                Explanation = "Ставка " + fixedPay.ToString("N2") + " + відсоток " + commission.ToString("N2") + " + премія за план " + plan.ToString("N2") + " + щоденний бонус " + stepTotal.ToString("N2") + " + ручна премія " + i.Bonus.ToString("N2") + "; мінімум / ліміт → " + accrued.ToString("N2") + "; − утримання " + i.Deduction.ToString("N2") + " − аванс " + i.Advance.ToString("N2") + ".\nЧас: " + hours.ToString("N3") + " год · " + actDays + " днів · " + shiftsCount + " початків змін" + (i.ManualTime ? " (ручне уточнення)." : " (за касовими змінами).") + (f.OpenShifts > 0 ? " Незавершених змін: " + f.OpenShifts + "; час до моменту розрахунку." : "") + (r.DailySteps ? "\nБонус окремо за день: при обороті від " + r.StepThreshold.ToString("N2") + " грн +" + r.StepAmount.ToString("N2") + " грн за перший поріг і кожні наступні повні " + r.StepSize.ToString("N2") + " грн. База — продажі цього профілю" + (r.DeductReturns ? " мінус повернення." : " без вирахування повернень.") : "") + "\nВідсоток не створює прихованого штрафу при від'ємній базі. Податки не включені. Цей розрахунок сам по собі не вилучає грошей."
            };
            // The default phrase appears only when DailySteps is on. It is swapped for the store
            // wording when RevenueScope is "Store".
            preview.Explanation = preview.Explanation.Replace("База — продажі цього профілю", r.RevenueScope == "Store" ? "База — оборот усього магазину за дні роботи профілю" : "База — продажі цього профілю");
            return preview;
        }
        /// <summary>
        /// Rounds half away from zero, for example 2.345 becomes 2.35.
        /// </summary>
        public static decimal Money(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
    }
}
