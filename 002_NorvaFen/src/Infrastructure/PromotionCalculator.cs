/*
 * Prices a sale line against promotions and splits a bonus amount across lines. Apply takes the
 * line's gross, caps any discount so the line stays at or above its minimum price, and computes
 * the manual percent discount. It then picks the matching promotion with the largest discount and
 * writes the result into the item's discount fields and line total. Allocate splits a whole-kopeck
 * total in proportion to capacities: it floors each share, then hands out leftover kopecks
 * starting from the first line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Models;
namespace NorvaFen.Infrastructure
{
 public static class PromotionCalculator
 {
  public static decimal Money(decimal value){return Math.Round(value,2,MidpointRounding.AwayFromZero);}    // арифметичне округлення до 0.01
  public static decimal FloorMoney(decimal value){return Math.Floor(value*100m)/100m;}    // для частки — ніколи не округлює нагору
  public static decimal MinimumLine(SaleItem item){return Math.Ceiling(Math.Max(0,item.MinimumPrice)*item.Quantity*100m)/100m;}    // округлення до копійки нагору (не вниз)
  public static void Apply(SaleItem item,IEnumerable<Promotion> rules,long?groupId,string code,DateTime date)
  {
   // floor is the largest discount allowed. For example, quantity 3 at 100 with minimum 80 gives
   // before 300 and floor 60.
   decimal before=Money(item.Quantity*item.UnitPrice),floor=Math.Max(0,before-MinimumLine(item));
   decimal desired=Math.Min(floor,Math.Max(0,Money(before*item.DiscountPercent/100m)));
   Promotion best=null;decimal discount=0;
   foreach(var candidate in rules.OrderBy(x=>x.Id))
   {
    // Only dates are compared, so both the start day and the end day qualify.
    if(!candidate.IsActive||candidate.StartsAt.Date>date.Date||(candidate.EndsAt.HasValue&&candidate.EndsAt.Value.Date<date.Date))continue;
    if(item.Quantity<candidate.MinimumQuantity)continue;    // кількість нижча за поріг знижки
    if(candidate.CustomerGroupId.HasValue&&candidate.CustomerGroupId!=groupId)continue;
    if(candidate.ScopeType=="Product"&&candidate.ScopeId!=item.ProductId)continue;
    if(candidate.ScopeType=="Category"&&candidate.ScopeId!=item.CategoryId)continue;
    // Scope types other than All, Product and Category never match.
    if(candidate.ScopeType!="All"&&candidate.ScopeType!="Product"&&candidate.ScopeType!="Category")continue;
    // A promotion with a code matches only that code, trimmed and case-insensitive. Codeless
    // promotions match with or without a code.
    if(!string.IsNullOrWhiteSpace(candidate.PromoCode)&&!string.Equals(candidate.PromoCode.Trim(),(code??"").Trim(),StringComparison.OrdinalIgnoreCase))continue;
    // Percent applies to the unit price and Amount is per unit. Any other type treats the value as
    // a new unit price and discounts the difference.
    decimal raw=candidate.DiscountType=="Percent"?(item.UnitPrice*candidate.DiscountValue/100m):candidate.DiscountType=="Amount"?candidate.DiscountValue:(item.UnitPrice-candidate.DiscountValue);
    decimal candidateDiscount=Math.Min(floor,Math.Max(0,Money(raw*item.Quantity)));
    // Because candidates are visited by ascending Id, a tie keeps the lower Id.
    if(candidateDiscount>discount){best=candidate;discount=candidateDiscount;}    // найкраща пропозиція (за знижкою)
   }
   // A promotion is recorded only if its discount is at least the manual one. Otherwise the manual
   // discount stands and the promotion fields are cleared, and the loyalty amount is always reset.
   bool usePromo=best!=null && discount>=desired && discount>0;
   item.PromotionId=usePromo?best.Id:(long?)null;item.PromotionName=usePromo?best.Name:"";
   item.PromotionDiscountAmount=usePromo?discount:0;item.LoyaltyDiscountAmount=0;item.DiscountAmount=Math.Max(desired,discount);
   item.LineTotal=Money(before-item.DiscountAmount);
  }
  public static decimal[] Allocate(decimal total,IList<decimal> capacities)
  {
   // The total and every capacity must be non-negative whole kopecks.
   if(total<0||Money(total)!=total||capacities.Any(x=>x<0||Money(x)!=x))throw new InvalidOperationException("Неприпустима сума розподілу бонусів.");
   var parts=new decimal[capacities.Count];decimal sum=capacities.Sum();if(total>sum)throw new InvalidOperationException("Бонуси перевищують допустиму знижку.");if(total==0)return parts;
   // For example, total 1.00 with capacities 1, 1, 1 floors to 0.33 each. The 0.01 remainder then
   // goes to the first line, giving 0.34, 0.33, 0.33.
   for(int i=0;i<parts.Length;i++)parts[i]=FloorMoney(total*capacities[i]/sum);
   decimal remainder=Money(total-parts.Sum());if(remainder>0)for(int i=0;i<parts.Length&&remainder>0;i++){if(parts[i]+0.01m<=capacities[i]){parts[i]+=0.01m;remainder-=0.01m;}}
   if(Money(parts.Sum())!=total)throw new InvalidOperationException("Не вдалося точно розподілити бонуси.");return parts;
  }
 }
}
