/*
 * Checks replenishment rules and turns each plan row's stock, sales and rule into a suggested
 * order quantity with a readable explanation and warnings. Calculate estimates daily sales over a
 * clamped observation window, then applies one of three methods (days of cover, reorder point or
 * min/max) and rounds the need up to whole packs. The row is mutated in place, ending with a
 * SHA-256 fingerprint of its inputs. ValidateSelection re-checks the user's chosen rows and
 * quantities and enforces the budget before an order is created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using NorvaFen.Models;
namespace NorvaFen.Infrastructure
{
 public static class ReplenishmentCalculator
 {
  /// <summary>
  /// Quantities and pack size are limited to 1,000,000 with at most three decimals; MinMax also
  /// requires maximum ≥ minimum.
  /// </summary>
  public static void ValidateRule(ReplenishmentRule r)
  {
   if(r==null||r.ProductId<=0)throw new InvalidOperationException("Оберіть товар.");
   if(r.Method!="MinMax"&&r.Method!="DaysCover"&&r.Method!="ReorderPoint")throw new InvalidOperationException("Невідомий метод поповнення.");
   if(r.PackSize<.001m||r.PackSize>1000000|| decimal.Round(r.PackSize,3)!=r.PackSize)throw new InvalidOperationException("Упаковка: додатне число до 1 млн, максимум 3 знаки після коми.");
   if(r.LeadDays<0||r.LeadDays>365||r.TargetDays<1||r.TargetDays>365)throw new InvalidOperationException("Доставка: 0–365 днів; цільовий запас: 1–365 днів.");
   if(new[]{r.MinimumQuantity,r.MaximumQuantity,r.ReorderPoint,r.ReorderQuantity}.Any(x=>x<0||x>1000000||decimal.Round(x,3)!=x))throw new InvalidOperationException("Кількості: 0–1 млн, максимум 3 знаки після коми.");
   if(r.Method=="MinMax"&&r.MaximumQuantity<r.MinimumQuantity)throw new InvalidOperationException("Максимальний запас не може бути меншим за мінімальний.");
  }
  public static void Calculate(ReplenishmentPlanRow row,ReplenishmentOptions options,DateTime now)
  {
   options.Validate();
   var r=row.Rule;
   ValidateRule(r);
   // Observation starts at the earlier of first sale and creation; a missing first sale means
   // creation.
   DateTime firstSale=row.FirstSaleLocal!=null&&row.FirstSaleLocal<row.CreatedLocal?row.FirstSaleLocal.Value:row.CreatedLocal;
   // Clamped to between 1 and SalesDays: with SalesDays 30, a product created 10 days ago and 20
   // sold gives 10 days and 2 per day.
   row.ObservationDays=Math.Max(1m,Math.Min(options.SalesDays,(decimal)(now-firstSale).TotalDays));
   row.DailySales=Math.Max(0,row.Sold)/row.ObservationDays;
   row.EffectiveStock=row.Stock+row.Incoming+(options.IncludeDrafts?row.Drafts:0m);
   // Days of cover uses on-hand stock only, not incoming or drafts, and is null without sales.
   row.DaysCover=row.DailySales>0?Math.Max(0,row.Stock/row.DailySales):(decimal?)null;
   // Despite the name, this is demand across lead time plus safety days.
   var dailyDemand=row.DailySales*(Math.Max(0,r.LeadDays)+options.SafetyDays);
   var need=0m;var basis="";
   if(r.Method=="DaysCover")
   {
    // Example: 2 per day, target 14, lead 3, safety 2 gives 19 days and a target of 38; with
    // effective stock 10 the need is 28.
    int targetDays=Math.Max(1,r.TargetDays)+Math.Max(0,r.LeadDays)+options.SafetyDays;
    var target=row.DailySales*targetDays;
    need=Math.Max(0,target-row.EffectiveStock);
    basis="Ціль "+targetDays+" дн. (запас "+r.TargetDays+", доставка "+r.LeadDays+", страховий "+options.SafetyDays+"): "+F(target);
   }
   else if(r.Method=="ReorderPoint")
   {
    // The automatic demand can raise the manual reorder point but never lower it; at or below it
    // the fixed reorder quantity is ordered.
    var rop=Math.Max(r.ReorderPoint,dailyDemand);
    if(row.EffectiveStock<=rop)need=r.ReorderQuantity;
    basis="Поріг "+F(rop)+" (більше з ручного порога та попиту за час доставки + страхового запасу); партія "+F(r.ReorderQuantity);
   }
   else
   {
    // Min/max orders up to max only when effective stock is at or below min, and max is lifted to
    // min if demand pushed min above it.
    var min=Math.Max(r.MinimumQuantity,dailyDemand);
    var max=Math.Max(r.MaximumQuantity,min);
    if(row.EffectiveStock<=min)need=Math.Max(0,max-row.EffectiveStock);
    basis="Мінімум "+F(min)+", максимум "+F(max)+"; строк доставки та страховий запас враховані в мінімумі";
   }
   // Rounded up to whole packs: need 28 with pack 12 gives ceil(2.33)=3, so 36; a disabled rule
   // suggests 0.
   row.SuggestedQuantity=r.IsEnabled&&need>0?decimal.Round(Math.Ceiling(need/r.PackSize)*r.PackSize,3):0m;
   row.OrderQuantity=row.SuggestedQuantity;
   // Rows without an orderable supplier are never preselected, even with a positive suggestion.
   row.IsSelected=row.SuggestedQuantity>0&&row.CanOrder;
   var warnings=new List<string>();
   if(!r.IsEnabled)warnings.Add("Правило вимкнено");
   if(!row.CanOrder)warnings.Add("Призначте активного постачальника");
   if(row.DailySales==0)warnings.Add("Немає продажів: прогноз за днями недоступний");
   if(row.Stock<0)warnings.Add("Від’ємний залишок — перевірте облік");
   if(row.UnitCost<=0)warnings.Add("Нульова закупівельна ціна — перевірте бюджет");
   row.Warning=string.Join(" · ",warnings);
   row.Explanation=basis+". Доступно для плану: "+F(row.Stock)+" на складі + "+F(row.Incoming)+" замовлено"+(options.IncludeDrafts?" + "+F(row.Drafts)+" у чернетках":" (чернетки не враховано)")+" = "+F(row.EffectiveStock)+". Продано "+F(row.Sold)+" за "+F(row.ObservationDays)+" дн.; "+F(row.DailySales)+"/дн. Повернуто "+F(row.Returned)+" (враховується в складському залишку, не віднімається від попиту). До упаковки "+F(r.PackSize)+": "+F(row.SuggestedQuantity)+".";
   // Computed last, after every input it hashes is settled.
   row.SnapshotKey=Fingerprint(row);
  }
  /// <summary>
  /// Returns the estimated total; a budget of 0 means no limit, while a negative budget is
  /// rejected.
  /// </summary>
  public static decimal ValidateSelection(IEnumerable<ReplenishmentPlanRow> selected,decimal budget)
  {
   var rows=selected.ToList();
   if(rows.Count==0)throw new InvalidOperationException("Оберіть товари для замовлення.");
   // Each product may appear only once.
   if(rows.GroupBy(x=>x.ProductId).Any(g=>g.Count()>1))throw new InvalidOperationException("Товар повторюється у плані.");
   foreach(var row in rows)
   {
    if(!row.CanOrder)throw new InvalidOperationException("Призначте активного постачальника: "+row.ProductName);
    ValidateRule(row.Rule);
    var qty=row.OrderQuantity;
    if(qty<=0||qty>1000000||decimal.Round(qty,3)!=qty)throw new InvalidOperationException("Кількість «"+row.ProductName+"»: більше 0, до 1 млн, до 3 десяткових знаків.");
    // Edited quantities must still be exact multiples of the pack size.
    if(qty%row.Rule.PackSize!=0)throw new InvalidOperationException("Кількість «"+row.ProductName+"» повинна бути кратною упаковці "+F(row.Rule.PackSize)+".");
    if(row.UnitCost<0||row.UnitCost>1000000000)throw new InvalidOperationException("Некоректна закупівельна ціна.");
   }
   var estimated=rows.Sum(x=>x.Total);
   if(budget<0||(budget>0&&estimated>budget))throw new InvalidOperationException("План на "+estimated.ToString("N2")+" грн перевищує бюджет "+budget.ToString("N2")+" грн. Зменште кількості або змініть бюджет.");
   return estimated;
  }
  /// <summary>
  /// Up to three decimals, in the current culture.
  /// </summary>
  static string F(decimal x){return x.ToString("0.###",CultureInfo.CurrentCulture);}
  static string Fingerprint(ReplenishmentPlanRow x)
  {
   var r=x.Rule;
   // Values are joined with invariant formatting, so the hash does not change with the UI culture;
   // changing any listed stock, cost, supplier or rule field changes the key.
   string s=string.Join("|",new object[]{x.ProductId,x.Stock,x.Incoming,x.Drafts,x.Sold,x.Returned,x.UnitCost,x.SupplierActive,r.SupplierId,r.SupplierCode,r.PackSize,r.LeadDays,r.Method,r.MinimumQuantity,r.MaximumQuantity,r.ReorderPoint,r.ReorderQuantity,r.TargetDays,r.IsEnabled}.Select(v=>Convert.ToString(v,CultureInfo.InvariantCulture)));
   using(var sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
  }
 }
}
