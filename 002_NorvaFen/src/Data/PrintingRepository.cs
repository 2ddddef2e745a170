/*
 * Reads posted purchase sessions into print snapshots and manages discount promotions. Promotions
 * are loaded with a content hash, validated and saved inside a write transaction, and summed into
 * per-promotion sales statistics net of returns. Save runs Load on its own connection and
 * transaction, so the revision check and the promo-code uniqueness check see the rows being
 * written over. Decimals pass through invariant-culture text in both directions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Data
{
    public sealed class PrintingRepository
    {
        /// <summary>
        /// The session header comes from the first row, since columns 14–20 repeat on every row. An
        /// unknown id, a session that is not Posted, and a posted session with no items all return
        /// no rows and end in the same exception. Status is set to Posted without reading it,
        /// because the join admits only posted sessions.
        /// </summary>
        public PurchasePrintSnapshot GetPostedSession(long sessionId)
        {
            var s=new PurchasePrintSnapshot();
            using(var c=Database.OpenConnection())using(var q=c.CreateCommand()){
                // Inner joins drop items whose product, purchase or warehouse row is missing;
                // supplier and category are optional. The supplier name falls back to the name
                // stored on the purchase. A product's barcodes are packed into one
                // newline-separated string and split back below.
                q.CommandText=@"
SELECT pi.id, pi.product_id, COALESCE(p.internal_code,''), COALESCE(p.sku,''), p.name,
       COALESCE(p.unit_name,'шт'), pi.quantity, pi.unit_cost, pi.markup_percent,
       pi.retail_price, pi.line_total, p.retail_price, COALESCE(c.name,''),
       COALESCE((SELECT GROUP_CONCAT(pb.barcode, char(10)) FROM product_barcodes pb WHERE pb.product_id=p.id),''),
       ps.number, pu.number, ps.session_date, COALESCE(s.name,pu.supplier_name,''), w.name, ps.total_cost, ps.total_retail
FROM purchase_items pi JOIN products p ON p.id=pi.product_id
JOIN purchase_sessions ps ON ps.id=pi.session_id AND ps.status='Posted'
JOIN purchases pu ON pu.id=ps.purchase_id
LEFT JOIN suppliers s ON s.id=pu.supplier_id JOIN warehouses w ON w.id=pu.warehouse_id
LEFT JOIN product_categories c ON c.id=p.category_id
WHERE pi.session_id=@id ORDER BY pi.id;";
                q.Parameters.AddWithValue("@id",sessionId);
                using(var r=q.ExecuteReader())while(r.Read()){
                    if(s.Session==null)s.Session=new PurchaseSession{Id=sessionId,Number=r.GetString(14),PurchaseNumber=r.GetString(15),SessionDate=DateTime.Parse(r.GetString(16),System.Globalization.CultureInfo.InvariantCulture),SupplierName=r.GetString(17),WarehouseName=r.GetString(18),TotalCost=Money(r.GetValue(19)),TotalRetail=Money(r.GetValue(20)),Status="Posted"};
                    // Markup may be NULL and then maps to 0. CurrentPrice is the product's present
                    // retail price, beside the line's RetailPrice. Empty entries are dropped, so a
                    // product with no barcodes gets an empty list, and Distinct removes repeats.
                    s.Rows.Add(new PurchasePrintRow{Id=r.GetInt64(0),ProductId=r.GetInt64(1),InternalCode=r.GetString(2),Sku=r.GetString(3),Name=r.GetString(4),UnitName=r.GetString(5),Quantity=Money(r.GetValue(6)),UnitCost=Money(r.GetValue(7)),MarkupPercent=r.IsDBNull(8)?0m:Money(r.GetValue(8)),RetailPrice=Money(r.GetValue(9)),LineTotal=Money(r.GetValue(10)),CurrentPrice=Money(r.GetValue(11)),CategoryName=r.GetString(12),Barcodes=r.GetString(13).Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries).Distinct().ToList()});
                }
            } if(s.Rows.Count==0)throw new InvalidOperationException("Друк доступний лише для проведеної сесії з товарами.");return s;
        }
        /// <summary>
        /// Uses the invariant culture, so a value stored as text, such as "12.5", converts the same
        /// on any machine.
        /// </summary>
        static decimal Money(object value)=>Convert.ToDecimal(value,System.Globalization.CultureInfo.InvariantCulture);
    }
    public sealed class PromotionManagementRepository
    {
        /// <summary>
        /// Writes decimals as invariant text, so 12.50m is stored as "12.50" whatever the machine's
        /// decimal separator.
        /// </summary>
        static string D(decimal v)=>v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// NULL reads as 0. Any other value is rendered as invariant text and parsed, so TEXT and
        /// numeric storage load alike.
        /// </summary>
        static decimal Dec(object v)=>v==DBNull.Value?0m:decimal.Parse(Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture),System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Concurrency token: a Base64 SHA-256 of a JSON array of the editable fields. Dates enter
        /// as yyyy-MM-dd only, and the display-only ScopeName and CustomerGroupName are left out,
        /// so neither affects the token.
        /// </summary>
        static string Revision(Promotion p){var s=new JavaScriptSerializer().Serialize(new object[]{p.Id,p.Name,p.IsActive,p.ScopeType,p.ScopeId,p.DiscountType,p.DiscountValue,p.MinimumQuantity,p.CustomerGroupId,p.PromoCode,p.StartsAt.ToString("yyyy-MM-dd"),p.EndsAt?.ToString("yyyy-MM-dd")});using(var h=System.Security.Cryptography.SHA256.Create())return Convert.ToBase64String(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)));}
        public List<Promotion> Load(){using(var c=Database.OpenConnection())return Load(c,null);}
        /// <summary>
        /// The scope joins carry the scope_type condition, so scope_id is looked up in products
        /// only for Product promotions and in categories only for Category ones. Rows come newest
        /// id first, each with its Revision.
        /// </summary>
        internal static List<Promotion> Load(SqliteConnection c,SqliteTransaction tx=null){var r=new List<Promotion>();using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT pr.id,pr.name,pr.is_active,pr.scope_type,pr.scope_id,\n"+
"CASE WHEN pr.scope_type='Product' THEN COALESCE(p.name,'') WHEN pr.scope_type='Category' THEN COALESCE(pc.name,'') ELSE '' END,\n"+
"pr.discount_type,pr.discount_value,pr.minimum_quantity,pr.customer_group_id,COALESCE(cg.name,''),COALESCE(pr.promo_code,''),pr.starts_at,pr.ends_at\n"+
"FROM promotions pr LEFT JOIN products p ON pr.scope_type='Product' AND p.id=pr.scope_id\n"+
"LEFT JOIN product_categories pc ON pr.scope_type='Category' AND pc.id=pr.scope_id LEFT JOIN customer_groups cg ON cg.id=pr.customer_group_id ORDER BY pr.id DESC";using(var row=q.ExecuteReader())while(row.Read()){var item=new Promotion{Id=row.GetInt64(0),Name=row.GetString(1),IsActive=row.GetInt32(2)!=0,ScopeType=row.GetString(3),ScopeId=row.IsDBNull(4)?(long?)null:row.GetInt64(4),ScopeName=row.GetString(5),DiscountType=row.GetString(6),DiscountValue=Dec(row.GetValue(7)),MinimumQuantity=Dec(row.GetValue(8)),CustomerGroupId=row.IsDBNull(9)?(long?)null:row.GetInt64(9),CustomerGroupName=row.GetString(10),PromoCode=row.GetString(11),StartsAt=DateTime.Parse(row.GetString(12),System.Globalization.CultureInfo.InvariantCulture),EndsAt=row.IsDBNull(13)?(DateTime?)null:DateTime.Parse(row.GetString(13),System.Globalization.CultureInfo.InvariantCulture)};item.Revision=Revision(item);r.Add(item);}}return r;}
        /// <summary>
        /// Returns null when there is no customer or no membership in an active group;
        /// ExecuteScalar keeps only the first matching row.
        /// </summary>
        internal static long? CustomerGroup(SqliteConnection c,SqliteTransaction tx,long? customer){if(!customer.HasValue)return null;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT gm.customer_group_id FROM customer_group_members gm JOIN customer_groups g ON g.id=gm.customer_group_id WHERE gm.customer_id=@c AND g.is_active=1";q.Parameters.AddWithValue("@c",customer.Value);var v=q.ExecuteScalar();return v==null||v==DBNull.Value?(long?)null:Convert.ToInt64(v);}}

        /// <summary>
        /// Normalizes and validates p in place. It inserts when Id is zero or less and updates
        /// otherwise, in one write transaction, then refreshes p.Id and p.Revision so the same
        /// object can be saved again.
        /// </summary>
        public long Save(Promotion p,long user)
        {
            // Trimming runs before the length checks, so a name of only spaces counts as empty.
            if(p==null)throw new ArgumentNullException("p");p.Name=(p.Name??"").Trim();p.PromoCode=(p.PromoCode??"").Trim();
            if(p.Name.Length==0||p.Name.Length>160||p.PromoCode.Length>64)throw new InvalidOperationException("Назва акції: 1–160 символів; промокод: до 64 символів.");
            if(!new[]{"All","Product","Category"}.Contains(p.ScopeType)||!new[]{"Percent","Amount","FixedPrice"}.Contains(p.DiscountType))throw new InvalidOperationException("Невідомий тип акції.");
            // DiscountValue must already equal its PromotionCalculator.Money form. MinimumQuantity
            // must be positive with at most three decimals: 1.25 passes, while 1.2345 rounds to
            // 1.235 and is rejected.
            if(p.DiscountValue<0||(p.DiscountType=="Percent"&&p.DiscountValue>100)||PromotionCalculator.Money(p.DiscountValue)!=p.DiscountValue||p.MinimumQuantity<=0||decimal.Round(p.MinimumQuantity,3)!=p.MinimumQuantity)throw new InvalidOperationException("Перевірте знижку (два знаки) та мінімальну кількість (до трьох знаків).");
            // Only the dates are compared, so an end on the start day is allowed.
            if(p.EndsAt.HasValue&&p.EndsAt.Value.Date<p.StartsAt.Date)throw new InvalidOperationException("Дата завершення не може передувати початку.");
            // Clearing ScopeId for All keeps a leftover id out of the stored row and out of the
            // Revision hash.
            if(p.ScopeType=="All")p.ScopeId=null;using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){
 // For an update, a missing row or a changed Revision fails the save. Promo codes compare
 // case-insensitively, so "SALE" clashes with "sale" on another promotion.
 LoyaltyProgramRepository.Demand(c,tx,user,"products.edit");var known=Load(c,tx);if(p.Id>0&&known.SingleOrDefault(x=>x.Id==p.Id)?.Revision!=p.Revision)throw new InvalidOperationException("Акцію вже змінили або її немає. Оновіть список.");if(p.PromoCode.Length>0&&known.Any(x=>x.Id!=p.Id&&string.Equals(x.PromoCode.Trim(),p.PromoCode,StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Цей промокод уже використовується іншою акцією (регістр не враховується).");
 // A null ScopeId binds as NULL, matches no row and is rejected.
 if(p.ScopeType!="All"){using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText=p.ScopeType=="Product"?"SELECT COUNT(*) FROM products WHERE id=@id":"SELECT COUNT(*) FROM product_categories WHERE id=@id";q.Parameters.AddWithValue("@id",(object)p.ScopeId??DBNull.Value);if(Convert.ToInt32(q.ExecuteScalar())!=1)throw new InvalidOperationException("Оберіть існуючий товар або категорію.");}}
 if(p.CustomerGroupId.HasValue){using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COUNT(*) FROM customer_groups WHERE id=@id AND is_active=1";q.Parameters.AddWithValue("@id",p.CustomerGroupId.Value);if(Convert.ToInt32(q.ExecuteScalar())!=1)throw new InvalidOperationException("Група клієнтів недоступна.");}}
 // The INSERT returns the new rowid and the UPDATE echoes @id, so a single ExecuteScalar gives the
 // id either way. The audit entry is written before Commit, so an exception up to that point
 // leaves nothing committed.
 bool add=p.Id<=0;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText=add?
"INSERT INTO promotions(name,is_active,scope_type,scope_id,discount_type,discount_value,minimum_quantity,customer_group_id,promo_code,starts_at,ends_at,created_by,created_at)\nVALUES(@n,@a,@s,@i,@t,@v,@m,@g,@c,@f,@e,@u,@now); SELECT last_insert_rowid();":
"UPDATE promotions SET name=@n,is_active=@a,scope_type=@s,scope_id=@i,discount_type=@t,discount_value=@v,minimum_quantity=@m,customer_group_id=@g,promo_code=@c,starts_at=@f,ends_at=@e WHERE id=@id; SELECT @id;";if(!add)q.Parameters.AddWithValue("@id",p.Id);q.Parameters.AddWithValue("@n",p.Name);q.Parameters.AddWithValue("@a",p.IsActive==true?1:0);q.Parameters.AddWithValue("@s",p.ScopeType);q.Parameters.AddWithValue("@i",(object)p.ScopeId??DBNull.Value);q.Parameters.AddWithValue("@t",p.DiscountType);q.Parameters.AddWithValue("@v",D(p.DiscountValue));q.Parameters.AddWithValue("@m",D(p.MinimumQuantity));q.Parameters.AddWithValue("@g",(object)p.CustomerGroupId??DBNull.Value);q.Parameters.AddWithValue("@c",p.PromoCode.Length==0?DBNull.Value:(object)p.PromoCode);q.Parameters.AddWithValue("@f",p.StartsAt.Date.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("@e",p.EndsAt.HasValue?(object)p.EndsAt.Value.Date.ToString("yyyy-MM-dd"):DBNull.Value);q.Parameters.AddWithValue("@u",user);q.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));long id=Convert.ToInt64(q.ExecuteScalar());ReplenishmentRepository.Audit(c,tx,user,add?"PROMOTION_CREATED":"PROMOTION_UPDATED","Promotion",id,new JavaScriptSerializer().Serialize(p),DateTime.UtcNow.ToString("o"));tx.Commit();p.Id=id;p.Revision=Revision(p);return p.Id;}}}
        /// <summary>
        /// The period runs from midnight of from to the midnight after to, converted with
        /// ToUniversalTime and compared as round-trip strings. Returns count only if made before
        /// that end. Discount is scaled by the unreturned share: 30 on quantity 3 with 1 returned
        /// gives 30 × 2/3 = 20. Net revenue subtracts returned totals, floored at 0. A sale adds to
        /// ReceiptCount once per promotion, and only while some quantity is still unreturned.
        /// </summary>
        public List<PromotionStatisticsRow> Statistics(DateTime from,DateTime to,long user){var u=new UserRepository().GetById(user);if(u==null||!u.IsActive)throw new UnauthorizedAccessException("Користувач неактивний.");PermissionService.Demand(u,"reports.view","статистика акцій");if(from.Date>to.Date)throw new InvalidOperationException("Перевірте період статистики.");var d=new Dictionary<long,PromotionStatisticsRow>();var r=new Dictionary<long,HashSet<long>>();using(var c=Database.OpenConnection())using(var q=c.CreateCommand()){q.CommandText="SELECT ps.promotion_id,ps.promotion_name,ps.discount_amount,si.sale_id,si.quantity,si.line_total,\n"+
"COALESCE((SELECT SUM(CAST(ri.quantity AS REAL)) FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id WHERE ri.sale_item_id=si.id AND r.created_at<@to),0),\n"+
"COALESCE((SELECT SUM(CAST(ri.line_total AS REAL)) FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id WHERE ri.sale_item_id=si.id AND r.created_at<@to),0)\nFROM promotion_sale_items ps JOIN sale_items si ON si.id=ps.sale_item_id JOIN sales s ON s.id=si.sale_id\nWHERE s.created_at>=@from AND s.created_at<@to AND s.status='Posted' ORDER BY ps.promotion_id";q.Parameters.AddWithValue("@from",from.Date.ToUniversalTime().ToString("o"));q.Parameters.AddWithValue("@to",to.Date.AddDays(1).ToUniversalTime().ToString("o"));using(var x=q.ExecuteReader())while(x.Read()){long id=x.GetInt64(0);if(!d.ContainsKey(id)){d[id]=new PromotionStatisticsRow{PromotionId=id,Name=x.GetString(1)};r[id]=new HashSet<long>();}decimal qty=Dec(x.GetValue(4)),n=Dec(x.GetValue(6));d[id].DiscountAmount+=PromotionCalculator.Money(Dec(x.GetValue(2))*Math.Max(0m,1m-n/qty));d[id].NetRevenue+=PromotionCalculator.Money(Math.Max(0m,Dec(x.GetValue(5))-Dec(x.GetValue(7))));if(qty>n)r[id].Add(x.GetInt64(3));}}foreach(var s in d.Values)s.ReceiptCount=r[s.PromotionId].Count;return d.Values.OrderByDescending(z=>z.NetRevenue).ToList();}
    }
}
