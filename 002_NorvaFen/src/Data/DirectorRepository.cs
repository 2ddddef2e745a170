/*
 * Builds a director dashboard snapshot from the SQLite store by reading posted sales and returns,
 * their line items and payments, cash shifts, product analytics, open debts, cash balance and
 * fiscal queue counts. All reads share one connection and one transaction, opened in Load after an
 * access check. The sale and return SQL pulls the current window and, when comparison is on, the
 * previous window in a single query. The C# code then splits the rows by date. Points then turns
 * the snapshot's events into chart buckets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
namespace NorvaFen.Data{public sealed class DirectorRepository{const string SaleScope="s.status='Posted' AND ((s.created_at>=@from AND s.created_at<@to) OR (@compare=1 AND s.created_at>=@pf AND s.created_at<@pt)) AND (@w IS NULL OR s.warehouse_id=@w) AND (@c IS NULL OR s.cash_register_id=@c) AND (@u IS NULL OR s.created_by=@u)";
/// <summary>
/// Mirrors the sale scope for returns, but the user filter tests the original sale's creator
/// (s.created_by), so every query using it must join sales under alias s.
/// </summary>
const string ReturnScope="r.status='Posted' AND ((r.created_at>=@from AND r.created_at<@to) OR (@compare=1 AND r.created_at>=@pf AND r.created_at<@pt)) AND (@w IS NULL OR r.warehouse_id=@w) AND (@c IS NULL OR r.cash_register_id=@c) AND (@u IS NULL OR s.created_by=@u)";
internal static SqliteCommand Command(SqliteConnection c,SqliteTransaction tx,string sql,params object[] pairs){var q=c.CreateCommand();q.Transaction=tx;q.CommandText=sql;for(int i=0;i<pairs.Length;i+=2)q.Parameters.AddWithValue((string)pairs[i],pairs[i+1]??DBNull.Value);return q;}
/// <summary>
/// Uses invariant culture so values SQLite returns as integer, real or text all convert the same
/// way regardless of machine locale.
/// </summary>
internal static decimal Dec(object value)=>Convert.ToDecimal(value,System.Globalization.CultureInfo.InvariantCulture);
/// <summary>
/// RoundtripKind keeps the stored UTC marker, so ToLocalTime converts stored UTC text to the
/// machine's local clock.
/// </summary>
internal static DateTime Local(string value)=>DateTime.Parse(value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
/// <summary>
/// Stored timestamps are compared as text in SQL, and the fixed-width "o" UTC form makes text order
/// match time order for values written in that same form.
/// </summary>
internal static string Utc(DateTime value)=>value.ToUniversalTime().ToString("o");
internal static void Parameters(SqliteCommand q,DirectorQuery query){q.Parameters.AddWithValue("@from",Utc(query.Range.FromLocal));q.Parameters.AddWithValue("@to",Utc(query.Range.EffectiveTo));q.Parameters.AddWithValue("@pf",Utc(query.PreviousFrom));q.Parameters.AddWithValue("@pt",Utc(query.PreviousTo));q.Parameters.AddWithValue("@compare",query.Comparison=="None"?0:1);q.Parameters.AddWithValue("@w",(object)query.Range.WarehouseId??DBNull.Value);q.Parameters.AddWithValue("@c",(object)query.Range.CashRegisterId??DBNull.Value);q.Parameters.AddWithValue("@u",(object)query.Range.UserId??DBNull.Value);}
/// <summary>
/// Builds one event per posted sale or return in either window, then adds cost, discount and
/// payment splits in two further passes keyed by the event map.
/// </summary>
internal static List<DirectorEvent> ReadEvents(SqliteConnection c,SqliteTransaction tx,DirectorQuery query){var result=new List<DirectorEvent>();
// Column 0 tags sales 0 and returns 1; column 2 is the originating sale id (a sale's own id).
// Return revenue is negated, and missing sellers become id 0 with a placeholder name. Rows sort by
// time, then kind, then id.
string sales=@"SELECT 0,s.id,s.id,s.number,s.created_at,COALESCE(s.created_by,0),COALESCE(u.display_name,'Не вказано'),w.name,cr.name,s.total_amount FROM sales s JOIN warehouses w ON w.id=s.warehouse_id JOIN cash_registers cr ON cr.id=s.cash_register_id LEFT JOIN users u ON u.id=s.created_by WHERE "+SaleScope+@" UNION ALL SELECT 1,r.id,s.id,r.number,r.created_at,COALESCE(s.created_by,0),COALESCE(u.display_name,'Не вказано'),w.name,cr.name,-CAST(r.total_amount AS NUMERIC) FROM sale_returns r JOIN sales s ON s.id=r.sale_id JOIN warehouses w ON w.id=r.warehouse_id JOIN cash_registers cr ON cr.id=r.cash_register_id LEFT JOIN users u ON u.id=s.created_by WHERE "+ReturnScope+" ORDER BY 5,1,2";
// Each reader is disposed inside its own using block before the next command runs on the same
// connection.
using(var q=Command(c,tx,sales)){Parameters(q,query);using var r=q.ExecuteReader();while(r.Read())result.Add(new DirectorEvent{IsReturn=r.GetInt32(0)==1,Id=r.GetInt64(1),OriginalSaleId=r.GetInt64(2),Number=r.GetString(3),At=Local(r.GetString(4)),SellerId=r.GetInt64(5),Seller=r.GetString(6),Warehouse=r.GetString(7),Register=r.GetString(8),Revenue=Dec(r.GetValue(9))});}
// Prefixes keep sale and return ids apart, since they come from different tables: sale 7 and
// return 7 become "S7" and "R7", so ToDictionary sees no duplicate keys.
var map=result.ToDictionary(x=>(x.IsReturn?"R":"S")+x.Id);
string items=@"SELECT 0,s.id,i.quantity,i.unit_cost,i.discount_amount FROM sale_items i JOIN sales s ON s.id=i.sale_id WHERE "+SaleScope+@" UNION ALL SELECT 1,r.id,i.quantity,i.unit_cost,i.discount_amount FROM sale_return_items i JOIN sale_returns r ON r.id=i.return_id JOIN sales s ON s.id=r.sale_id WHERE "+ReturnScope;
// Cost is quantity times unit cost, signed by kind: a return line of 2 at 15 adds -30 to Cost.
// Lines whose parent event is not in the map are skipped.
using(var q=Command(c,tx,items)){Parameters(q,query);using var r=q.ExecuteReader();while(r.Read()){bool ret=r.GetInt32(0)==1;if(map.TryGetValue((ret?"R":"S")+r.GetInt64(1),out var e)){int sign=ret?-1:1;e.Cost+=sign*Dec(r.GetValue(2))*Dec(r.GetValue(3));e.Discount+=sign*Dec(r.GetValue(4));}}}
string payments=@"SELECT 0,s.id,p.payment_type,p.amount FROM payments p JOIN sales s ON s.id=p.sale_id WHERE "+SaleScope+@" UNION ALL SELECT 1,r.id,p.payment_type,p.amount FROM sale_return_payments p JOIN sale_returns r ON r.id=p.return_id JOIN sales s ON s.id=r.sale_id WHERE "+ReturnScope;
// Return payments are negated. Payment types other than Cash, Card and Debt all fall into Other.
using(var q=Command(c,tx,payments)){Parameters(q,query);using var r=q.ExecuteReader();while(r.Read()){bool ret=r.GetInt32(0)==1;if(map.TryGetValue((ret?"R":"S")+r.GetInt64(1),out var e)){decimal amount=(ret?-1:1)*Dec(r.GetValue(3));switch(r.GetString(2)){case "Cash":e.Cash+=amount;break;case "Card":e.Card+=amount;break;case "Debt":e.Debt+=amount;break;default:e.Other+=amount;break;}}}}
return result;}
/// <summary>
/// Selects shifts overlapping the range: opened before its end and either still open or closed
/// after its start. Only user and register filters apply, not warehouse. The inner join to users
/// drops shifts whose opener has no user row.
/// </summary>
internal static List<DirectorShiftRow> ReadShifts(SqliteConnection c,SqliteTransaction tx,AnalyticsQuery range){var list=new List<DirectorShiftRow>();using var q=Command(c,tx,@"SELECT s.id,s.opened_by,u.display_name,cr.name,s.status,s.opened_at,s.closed_at,s.difference,s.opening_balance,s.actual_closing_balance FROM cash_shifts s JOIN users u ON u.id=s.opened_by JOIN cash_registers cr ON cr.id=s.cash_register_id WHERE s.opened_at<@to AND (s.closed_at IS NULL OR s.closed_at>@from) AND (@u IS NULL OR s.opened_by=@u) AND (@c IS NULL OR s.cash_register_id=@c) ORDER BY s.opened_at DESC","@from",Utc(range.FromLocal),"@to",Utc(range.EffectiveTo),"@u",range.UserId,"@c",range.CashRegisterId);using var r=q.ExecuteReader();while(r.Read())list.Add(new DirectorShiftRow{Id=r.GetInt64(0),UserId=r.GetInt64(1),Employee=r.GetString(2),Register=r.GetString(3),Status=r.GetString(4),Start=Local(r.GetString(5)),End=r.IsDBNull(6)?null:Local(r.GetString(6)),Difference=r.IsDBNull(7)?null:Dec(r.GetValue(7)),Opening=Dec(r.GetValue(8)),Actual=r.IsDBNull(9)?null:Dec(r.GetValue(9))});
return list;}
/// <summary>
/// Runs the access check inside the transaction before any data is read; a null user is checked as
/// id 0.
/// </summary>
public DirectorSnapshot Load(User? user,DirectorQuery query,CancellationToken token=default){query=query.Copy();query.Validate();token.ThrowIfCancellationRequested();using var c=Database.OpenConnection();using var tx=c.BeginTransaction(true);DirectorAccess.Demand(c,tx,user?.Id??0);
// Cancellation is checked only between stages here; ReadProducts also checks per row.
var events=ReadEvents(c,tx,query);token.ThrowIfCancellationRequested();
// The SQL returned both windows mixed, so the events are split here by local time; with Comparison
// "None" the previous list stays empty.
var result=new DirectorSnapshot{Query=query,CapturedAt=DateTime.Now,
Events=events.Where(x=>x.At>=query.Range.FromLocal&&x.At<query.Range.EffectiveTo).ToList(),
PreviousEvents=query.Comparison=="None"?new():events.Where(x=>x.At>=query.PreviousFrom&&x.At<query.PreviousTo).ToList(),
Shifts=ReadShifts(c,tx,query.Range)};
// Debts ignore the date range and all filters, and reflect every balance on record.
result.Products=ReadProducts(c,tx,query,token);result.Debts=ReadDebts(c,tx);
// Cash balance is the opening balances of currently open shifts plus all movements on those
// shifts, summed as stored, independent of the date range.
using(var q=Command(c,tx,"SELECT s.opening_balance FROM cash_shifts s WHERE s.status='Open' AND (@c IS NULL OR s.cash_register_id=@c)","@c",query.Range.CashRegisterId)){using var r=q.ExecuteReader();while(r.Read())result.CashBalance+=Dec(r.GetValue(0));}
using(var q=Command(c,tx,"SELECT m.amount FROM cash_movements m JOIN cash_shifts s ON s.id=m.cash_shift_id WHERE s.status='Open' AND (@c IS NULL OR s.cash_register_id=@c)","@c",query.Range.CashRegisterId)){using var r=q.ExecuteReader();while(r.Read())result.CashBalance+=Dec(r.GetValue(0));}
// Pending, Retry and Sending count as pending; Error and NeedsReview count as needing review. Any
// other status is not counted, and no range filter applies.
using(var q=Command(c,tx,"SELECT status,COUNT(*) FROM fiscal_receipts GROUP BY status")){using var r=q.ExecuteReader();while(r.Read()){if(new[]{"Pending","Retry","Sending"}.Contains(r.GetString(0)))result.FiscalPending+=r.GetInt32(1);else if(new[]{"Error","NeedsReview"}.Contains(r.GetString(0)))result.FiscalReview+=r.GetInt32(1);}}
tx.Commit();return result;}
/// <summary>
/// Loads every product with its last posted sale date and warehouse stock. It then adds
/// current-window and previous-window item totals and hands the rows to the analytics calculator.
/// </summary>
static AnalyticsResult ReadProducts(SqliteConnection c,SqliteTransaction tx,DirectorQuery query,CancellationToken token){var rows=new Dictionary<long,AnalyticsProductRow>();
// last_sales uses all posted sales of any date, filtered only by warehouse, so LastSaleLocal can
// lie outside the range.
string catalog=@"WITH last_sales AS (
SELECT i.product_id,MAX(s.created_at) AS sold_at FROM sale_items i JOIN sales s ON s.id=i.sale_id
WHERE s.status='Posted' AND (@w IS NULL OR s.warehouse_id=@w) GROUP BY i.product_id)
SELECT p.id,COALESCE(p.internal_code,''),COALESCE(p.sku,''),p.name,p.category_id,COALESCE(cat.name,'Без категорії'),
p.unit_name,p.is_active,p.minimum_stock,p.purchase_price,p.retail_price,p.created_at,last.sold_at
FROM products p LEFT JOIN product_categories cat ON cat.id=p.category_id LEFT JOIN last_sales last ON last.product_id=p.id";
using(var q=Command(c,tx,catalog,"@w",query.Range.WarehouseId)){using var r=q.ExecuteReader();while(r.Read()){token.ThrowIfCancellationRequested();rows.Add(r.GetInt64(0),new AnalyticsProductRow{ProductId=r.GetInt64(0),InternalCode=r.GetString(1),Sku=r.GetString(2),ProductName=r.GetString(3),CategoryId=r.IsDBNull(4)?null:r.GetInt64(4),CategoryName=r.GetString(5),UnitName=r.GetString(6),IsActive=r.GetInt32(7)!=0,MinimumStock=Dec(r.GetValue(8)),UnitCost=Dec(r.GetValue(9)),RetailPrice=Dec(r.GetValue(10)),CreatedLocal=Local(r.GetString(11)),LastSaleLocal=r.IsDBNull(12)?null:Local(r.GetString(12))});}}
// Stock is the all-time sum of movement quantities, for one warehouse or all; movements for
// products not in the catalog are ignored.
using(var q=Command(c,tx,"SELECT product_id,quantity FROM stock_movements WHERE @w IS NULL OR warehouse_id=@w","@w",query.Range.WarehouseId)){using var r=q.ExecuteReader();while(r.Read())if(rows.TryGetValue(r.GetInt64(0),out var row))row.Stock+=Dec(r.GetValue(1));}
string items=@"SELECT 0,s.created_at,i.product_id,i.quantity,i.line_total,i.unit_cost,i.discount_amount FROM sale_items i JOIN sales s ON s.id=i.sale_id WHERE "+SaleScope+@" UNION ALL SELECT 1,r.created_at,i.product_id,i.quantity,i.line_total,i.unit_cost,i.discount_amount FROM sale_return_items i JOIN sale_returns r ON r.id=i.return_id JOIN sales s ON s.id=r.sale_id WHERE "+ReturnScope;
// Lines for products missing from the catalog are skipped.
using(var q=Command(c,tx,items)){Parameters(q,query);using var r=q.ExecuteReader();while(r.Read()){token.ThrowIfCancellationRequested();if(!rows.TryGetValue(r.GetInt64(2),out var row))continue;
bool ret=r.GetInt32(0)==1;DateTime at=Local(r.GetString(1));decimal qty=Dec(r.GetValue(3)),lineTotal=Dec(r.GetValue(4)),cost=qty*Dec(r.GetValue(5));
// Rows outside the current window came from the previous window, because the scope returns only
// those two. For example, a previous-window return with line total 50, quantity 2 and unit cost 15
// adds -50 revenue and -(50-30) = -20 profit.
if(at>=query.Range.FromLocal&&at<query.Range.EffectiveTo){if(ret){row.ReturnedQuantity+=qty;row.ReturnAmount+=lineTotal;row.NetCost-=cost;row.NetDiscount-=Dec(r.GetValue(6));}else{row.SoldQuantity+=qty;row.SalesAmount+=lineTotal;row.NetCost+=cost;row.NetDiscount+=Dec(r.GetValue(6));}}
else{row.PreviousRevenue+=(ret?-1:1)*lineTotal;row.PreviousProfit+=(ret?-1:1)*(lineTotal-cost);}}}
// Search, state and ABC filters are reset on a copy so the calculator receives every product
// regardless of screen filters.
var ignored=query.Range.Copy();ignored.Search="";ignored.StateFilter="All";ignored.AbcFilter="All";return AnalyticsCalculator.Calculate(ignored,rows.Values);}
/// <summary>
/// Customer balances are the sum of their debt transactions. Supplier balances are posted purchase
/// costs minus payments, each amount rounded by PayrollCalculator.Money.
/// </summary>
static List<DirectorDebtRow> ReadDebts(SqliteConnection c,SqliteTransaction tx){
var list=new List<DirectorDebtRow>();var customers=new Dictionary<long,DirectorDebtRow>();var suppliers=new Dictionary<long,DirectorDebtRow>();
// Deleted customers are left out, so their transactions find no row and are ignored.
using(var q=Command(c,tx,"SELECT id,name FROM customers WHERE COALESCE(is_deleted,0)=0")){using var r=q.ExecuteReader();while(r.Read())customers.Add(r.GetInt64(0),new DirectorDebtRow{Id=r.GetInt64(0),Name=r.GetString(1),Kind="Клієнт"});}
using(var q=Command(c,tx,"SELECT customer_id,amount FROM customer_debt_transactions")){using var r=q.ExecuteReader();while(r.Read())if(customers.TryGetValue(r.GetInt64(0),out var row))row.Amount+=Dec(r.GetValue(1));}
using(var q=Command(c,tx,"SELECT id,name FROM suppliers")){using var r=q.ExecuteReader();while(r.Read())suppliers.Add(r.GetInt64(0),new DirectorDebtRow{Id=r.GetInt64(0),Name=r.GetString(1),Kind="Постачальник"});}
using(var q=Command(c,tx,"SELECT p.supplier_id,s.total_cost FROM purchase_sessions s JOIN purchases p ON p.id=s.purchase_id WHERE s.status='Posted' AND p.supplier_id IS NOT NULL")){using var r=q.ExecuteReader();while(r.Read())if(suppliers.TryGetValue(r.GetInt64(0),out var row))row.Amount+=PayrollCalculator.Money(Dec(r.GetValue(1)));}
using(var q=Command(c,tx,"SELECT supplier_id,amount FROM supplier_payments")){using var r=q.ExecuteReader();while(r.Read())if(suppliers.TryGetValue(r.GetInt64(0),out var row))row.Amount-=PayrollCalculator.Money(Dec(r.GetValue(1)));}
// The 0.004 threshold keeps only positive balances of at least about a cent: 0.003 and negatives
// are dropped, 0.01 is kept.
list.AddRange(customers.Values.Where(x=>x.Amount>0.004m));list.AddRange(suppliers.Values.Where(x=>x.Amount>0.004m));
return list.OrderByDescending(x=>x.Amount).ToList();}
/// <summary>
/// Week labels use the Monday of that week: (7+dow-1)%7 days back, so Sunday (0) goes back 6 days
/// and Wednesday (3) back 2.
/// </summary>
public static List<DirectorPoint> Points(DirectorSnapshot data)
{var q=data.Query;Func<DateTime,string> label=d=>q.Grouping=="Hour"?d.Hour.ToString("D2")+":00":q.Grouping=="Weekday"?new[]{"Нд","Пн","Вт","Ср","Чт","Пт","Сб"}[(int)d.DayOfWeek]:q.Grouping=="Month"?d.ToString("yyyy-MM"):q.Grouping=="Week"?d.Date.AddDays(-((7+(int)d.DayOfWeek-1)%7)).ToString("dd.MM.yyyy"):d.ToString("dd.MM.yyyy");
var points=new Dictionary<string,DirectorPoint>();
// Hour and Weekday always get a fixed set of 24 or 7 buckets. Other groupings get one bucket per
// range day, deduplicated by label so weeks and months collapse into one.
if(q.Grouping=="Hour")for(int i=0;i<24;i++)points.Add(i.ToString("D2")+":00",new(){Label=i.ToString("D2")+":00"});
else if(q.Grouping=="Weekday")foreach(var day in new[]{"Пн","Вт","Ср","Чт","Пт","Сб","Нд"})points.Add(day,new(){Label=day});
else for(var d=q.Range.FromLocal.Date;d<q.Range.EffectiveTo;d=d.AddDays(1)){var l=label(d);if(!points.ContainsKey(l))points.Add(l,new(){Label=l});}
// Returns carry negative revenue, so subtracting it makes the Returns total positive. Receipts
// counts sales only, and events whose label has no bucket are skipped.
foreach(var e in data.Events)if(points.TryGetValue(label(e.At),out var p))
{p.Revenue+=e.Revenue;p.Profit+=e.Profit;if(!e.IsReturn)p.Receipts++;else p.Returns-= e.Revenue;}
// Previous events are shifted forward by a year or by the range length so they land in the
// matching current bucket. Only the selected metric is accumulated, and revenue is the default.
foreach(var e in data.PreviousEvents){DateTime target=q.Comparison=="Year"?e.At.AddYears(1):e.At.AddDays(q.Range.CalendarDays);if(points.TryGetValue(label(target),out var p))p.Previous+=q.Metric=="Profit"?e.Profit:q.Metric=="Receipts"?(e.IsReturn?0:1):q.Metric=="Returns"?(e.IsReturn?-e.Revenue:0):e.Revenue;}
// Orders buckets by hour number, Monday-first weekday, or the date parsed back from the month or
// day label.
return points.Values.OrderBy(p=>q.Grouping=="Hour"?long.Parse(p.Label.Substring(0,2)):q.Grouping=="Weekday"?Array.IndexOf(new[]{"Пн","Вт","Ср","Чт","Пт","Сб","Нд"},p.Label):q.Grouping=="Month"?DateTime.ParseExact(p.Label+"-01","yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture).Ticks:DateTime.ParseExact(p.Label,"dd.MM.yyyy",System.Globalization.CultureInfo.InvariantCulture).Ticks).ToList();}}}
