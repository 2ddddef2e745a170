/*
 * Keeps loyalty bonuses and promotion records for sales in SQLite. Settings live as three keys in
 * app_meta. A sale is first checked by ValidateSale, which rebuilds each line from the database,
 * reapplies promotions and requotes the bonus spend. It is then stored by RecordSale, which writes
 * per-line loyalty and promotion rows and posts spend and earn entries through Ledger.
 * RecordReturn later reverses earned bonuses and restores spent ones in proportion to the returned
 * quantities. Methods that take a connection and transaction never commit; the caller owns the
 * transaction, while the public methods open and commit their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Data
{
    public sealed class LoyaltyProgramRepository
    {
        /// <summary>
        /// Optional hook, invoked at the end of RecordSale and RecordReturn after all writes but
        /// before the caller commits.
        /// </summary>
        internal static Action TestBeforeCommit;
        /// <summary>
        /// Formats decimals with the invariant culture, so the TEXT amount columns always use a dot
        /// separator that Dec can parse back on any locale.
        /// </summary>
        static string D(decimal v) { return v.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads a stored amount; null or DBNull (for example, no row found) becomes 0.
        /// </summary>
        static decimal Dec(object v)
        {
            return v == null || v == DBNull.Value ? 0m : decimal.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Amounts are kept as TEXT written by D. loyalty_sale_items holds at most one row per sale
        /// item, and loyalty_return_items one row per return and sale item pair.
        /// </summary>
        internal static void EnsureSchema(SqliteConnection c)
        {
            using (var x = c.CreateCommand())
            {
                x.CommandText = @"
CREATE TABLE IF NOT EXISTS loyalty_sale_items (
sale_item_id INTEGER PRIMARY KEY REFERENCES sale_items(id), sale_id INTEGER NOT NULL REFERENCES sales(id),
customer_id INTEGER NOT NULL REFERENCES customers(id), quantity TEXT NOT NULL, earned TEXT NOT NULL, spent TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS loyalty_return_items (
return_id INTEGER NOT NULL REFERENCES sale_returns(id), sale_item_id INTEGER NOT NULL REFERENCES sale_items(id),
earned_reversed TEXT NOT NULL, spent_restored TEXT NOT NULL, PRIMARY KEY(return_id,sale_item_id));
CREATE TABLE IF NOT EXISTS promotion_sale_items (
sale_item_id INTEGER PRIMARY KEY REFERENCES sale_items(id), promotion_id INTEGER NOT NULL REFERENCES promotions(id),
promotion_name TEXT NOT NULL, discount_amount TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_loyalty_sale_document ON loyalty_sale_items(sale_id);
CREATE INDEX IF NOT EXISTS ix_promotion_sale_rule ON promotion_sale_items(promotion_id);";
                x.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Passes only when the query counts exactly one row. The user must be active and be a
        /// super admin, have the Admin role or hold an explicitly allowed permission row; otherwise
        /// it throws UnauthorizedAccessException.
        /// </summary>
        internal static void Demand(SqliteConnection c, SqliteTransaction tx, long user, string permission)
        {
            using (var x = c.CreateCommand())
            {
                x.Transaction = tx;
                x.CommandText = @"SELECT COUNT(*) FROM users u JOIN roles r ON r.id=u.role_id WHERE u.id=@u AND u.is_active=1
AND (u.is_super_admin=1 OR r.code='Admin' OR EXISTS(SELECT 1 FROM user_permissions p WHERE p.user_id=u.id AND p.permission_key=@p AND p.is_allowed=1))";
                x.Parameters.AddWithValue("@u", user); x.Parameters.AddWithValue("@p", permission);
                if (Convert.ToInt32(x.ExecuteScalar()) != 1) throw new UnauthorizedAccessException("Недостатньо прав для цієї операції акцій та лояльності.");
            }
        }
        public LoyaltyProgramSettings Settings()
        {
            using (var c = Database.OpenConnection()) return Settings(c, null);
        }
        /// <summary>
        /// Only the three loyalty keys are selected, so any row that is neither enabled nor earn is
        /// the spend percent. A missing key leaves the value the new settings object started with,
        /// and the result is still validated, so bad stored data throws here.
        /// </summary>
        internal static LoyaltyProgramSettings Settings(SqliteConnection c, SqliteTransaction tx)
        {
            var s = new LoyaltyProgramSettings();
            using (var x = c.CreateCommand())
            {
                x.Transaction = tx;
                x.CommandText = "SELECT key,value FROM app_meta WHERE key IN ('loyalty_enabled','loyalty_earn_percent','loyalty_spend_percent')";
                using (var r = x.ExecuteReader()) while (r.Read())
                    {
                        if (r.GetString(0) == "loyalty_enabled") s.Enabled = r.GetString(1) == "true";
                        else if (r.GetString(0) == "loyalty_earn_percent") s.EarnPercent = Dec(r.GetValue(1));
                        else s.MaximumSpendPercent = Dec(r.GetValue(1));
                    }
            }
            ValidateSettings(s);
            return s;
        }
        /// <summary>
        /// Earn must be 0–50, and the spend cap above 0 and at most 100. Each percent must be
        /// unchanged by PromotionCalculator.Money, which rejects values that Money would alter,
        /// such as extra decimal places.
        /// </summary>
        static void ValidateSettings(LoyaltyProgramSettings s)
        {
            if (s == null || s.EarnPercent < 0m || s.EarnPercent > 50m || s.MaximumSpendPercent <= 0m || s.MaximumSpendPercent > 100m ||
                PromotionCalculator.Money(s.EarnPercent) != s.EarnPercent || PromotionCalculator.Money(s.MaximumSpendPercent) != s.MaximumSpendPercent)
                throw new InvalidOperationException("Нарахування: 0–50%; максимальна оплата бонусами: понад 0–100%, до двох знаків після коми.");
        }
        /// <summary>
        /// Uses an optimistic check. The revision is read inside the write transaction and compared
        /// with the one the caller saw, so concurrent edits fail instead of overwriting each other.
        /// </summary>
        public void SaveSettings(LoyaltyProgramSettings s, string expectedRevision, long user)
        {
            ValidateSettings(s);
            using (var c = Database.OpenConnection()) using (var tx = Database.BeginWriteTransaction(c))
            {
                Demand(c, tx, user, "customers.edit");
                if (Settings(c, tx).Revision != expectedRevision) throw new InvalidOperationException("Налаштування вже змінилися. Оновіть екран.");
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    // One command is reused for all three keys; only the parameter values change
                    // between executions, and INSERT OR REPLACE upserts each key.
                    x.CommandText = "INSERT OR REPLACE INTO app_meta(key,value) VALUES(@k,@v)"; x.Parameters.AddWithValue("@k", "loyalty_enabled");
                    x.Parameters.AddWithValue("@v", s.Enabled ? "true" : "false"); x.ExecuteNonQuery();
                    x.Parameters["@k"].Value = "loyalty_earn_percent"; x.Parameters["@v"].Value = D(s.EarnPercent); x.ExecuteNonQuery();
                    x.Parameters["@k"].Value = "loyalty_spend_percent"; x.Parameters["@v"].Value = D(s.MaximumSpendPercent); x.ExecuteNonQuery();
                }
                ReplenishmentRepository.Audit(c, tx, user, "LOYALTY_SETTINGS_CHANGED", "Settings", 0, s.Revision, DateTime.UtcNow.ToString("o"));
                tx.Commit();
            }
        }
        /// <summary>
        /// A customer with no account row has balance 0.
        /// </summary>
        internal static decimal Balance(SqliteConnection c, SqliteTransaction tx, long customer)
        {
            using (var x = c.CreateCommand()) { x.Transaction = tx; x.CommandText = "SELECT balance FROM loyalty_accounts WHERE customer_id=@id"; x.Parameters.AddWithValue("@id", customer); return Dec(x.ExecuteScalar()); }
        }
        public LoyaltyCartQuote Quote(IList<SaleItem> items, long? customer, decimal requested)
        { using (var c = Database.OpenConnection()) return Quote(c, null, items, customer, requested); }
        /// <summary>
        /// Example: line totals 100 and 50, minimum line values 80 and 0, balance 200, spend cap
        /// 30%. The allowed amounts are 20 and 50, summing to 70. The percent cap is
        /// floor(150·0.30)=45. MaximumSpend is min(200, min(70, 45)) = 45, and the final cap
        /// min(45, 149.99) leaves it at 45.
        /// </summary>
        internal static LoyaltyCartQuote Quote(SqliteConnection c, SqliteTransaction tx, IList<SaleItem> items, long? customer, decimal requested)
        {
            if (requested < 0m || PromotionCalculator.Money(requested) != requested)
                throw new InvalidOperationException("Вкажіть невід’ємну суму бонусів, до двох знаків після коми.");
            var s = Settings(c, tx); var q = new LoyaltyCartQuote { Settings = s, LineDiscounts = new decimal[items.Count] };
            if (customer.HasValue) q.Balance = Balance(c, tx, customer.Value);
            // Per line, the most bonuses can take is the amount above the product's minimum line
            // value, floored to money.
            var allowed = items.Select(x => PromotionCalculator.FloorMoney(Math.Max(0m, x.LineTotal - PromotionCalculator.MinimumLine(x)))).ToList();
            q.MaximumSpend = s.Enabled && customer.HasValue
                ? Math.Max(0m, Math.Min(Math.Max(0m, q.Balance), Math.Min(allowed.Sum(), PromotionCalculator.FloorMoney(items.Sum(x => x.LineTotal) * s.MaximumSpendPercent / 100m)))) : 0m;
            // Keeps at least 0.01 of the receipt payable by other means.
            q.MaximumSpend = Math.Min(q.MaximumSpend, Math.Max(0m, items.Sum(x => x.LineTotal) - .01m));
            if (requested > q.MaximumSpend) throw new InvalidOperationException("Доступно використати " + q.MaximumSpend.ToString("N2") + " бонусів. Перевірте баланс, ліміт та мінімальні ціни.");
            // The accepted request is split across lines in proportion to each line's allowed
            // amount.
            q.Spend = requested; q.LineDiscounts = PromotionCalculator.Allocate(requested, allowed);
            return q;
        }
        /// <summary>
        /// Rejects a sale whose client-side promotion or bonus figures differ from a fresh
        /// server-side calculation. Quantities, prices and manual discount percents come from the
        /// sale, while categories and minimum prices are reread from products.
        /// </summary>
        internal static void ValidateSale(SqliteConnection c, SqliteTransaction tx, Sale sale)
        {
            if (!ModuleRuntime.IsEnabled("promotions-loyalty"))
            {
                if (sale.LoyaltySpendRequested != 0m || sale.Items.Any(x => x.LoyaltyDiscountAmount != 0m))
                    throw new InvalidOperationException("Модуль лояльності вимкнений. Оновіть чек.");
                return;
            }
            // Nothing to check when no quote was required, no bonuses are spent and no line
            // carries a promotion or loyalty discount.
            if (!sale.PromotionQuoteRequired && sale.LoyaltySpendRequested == 0m && !sale.Items.Any(x => x.PromotionId.HasValue || x.LoyaltyDiscountAmount != 0m)) return;
            var rules = PromotionManagementRepository.Load(c, tx); var group = PromotionManagementRepository.CustomerGroup(c, tx, sale.CustomerId);
            var lines = new List<SaleItem>();
            foreach (var i in sale.Items)
            {
                var line = new SaleItem { ProductId = i.ProductId, Quantity = i.Quantity, UnitPrice = i.UnitPrice, DiscountPercent = i.DiscountPercent };
                using (var x = c.CreateCommand()) { x.Transaction = tx; x.CommandText = "SELECT category_id,minimum_price FROM products WHERE id=@id"; x.Parameters.AddWithValue("@id", i.ProductId); using (var r = x.ExecuteReader()) { if (!r.Read()) throw new InvalidOperationException("Товар більше не існує."); line.CategoryId = r.IsDBNull(0) ? (long?)null : r.GetInt64(0); line.MinimumPrice = Dec(r.GetValue(1)); } }
                // Promotions are reapplied with today's date, so a rule that expired since the
                // quote was made changes the result and fails the comparison below.
                PromotionCalculator.Apply(line, rules, group, sale.PromotionCode, DateTime.Today);
                lines.Add(line);
            }
            var q = Quote(c, tx, lines, sale.CustomerId, sale.LoyaltySpendRequested);
            // The settings revision matters only when bonuses are spent.
            if (sale.LoyaltySpendRequested > 0m && q.Settings.Revision != sale.LoyaltySettingsRevision) throw new InvalidOperationException("Правила бонусів змінилися. Оновіть чек і повторіть оплату.");
            for (int i = 0; i < lines.Count; i++)
            {
                var a = sale.Items[i]; var b = lines[i];
                // Each line's total discount must equal the recalculated promotion discount plus
                // that line's share of the bonus spend.
                if (a.PromotionId != b.PromotionId || a.PromotionDiscountAmount != b.PromotionDiscountAmount || a.LoyaltyDiscountAmount != q.LineDiscounts[i] || a.DiscountAmount != b.DiscountAmount + q.LineDiscounts[i])
                    throw new InvalidOperationException("Акція, група клієнта або бонуси змінилися. Оновіть чек і повторіть оплату.");
            }
        }
        /// <summary>
        /// Runs inside the caller's sale transaction after the sale items exist, because it stores
        /// their Id values.
        /// </summary>
        internal static void RecordSale(SqliteConnection c, SqliteTransaction tx, Sale sale, long saleId, long user, string now)
        {
            if (!ModuleRuntime.IsEnabled("promotions-loyalty")) return;
            // Only lines with a positive promotion discount get a promotion_sale_items row.
            foreach (var i in sale.Items.Where(x => x.PromotionId.HasValue && x.PromotionDiscountAmount > 0m))
                using (var x = c.CreateCommand()) { x.Transaction = tx; x.CommandText = "INSERT INTO promotion_sale_items(sale_item_id,promotion_id,promotion_name,discount_amount) VALUES(@i,@p,@n,@d)"; x.Parameters.AddWithValue("@i",i.Id); x.Parameters.AddWithValue("@p",i.PromotionId.Value); x.Parameters.AddWithValue("@n",i.PromotionName??""); x.Parameters.AddWithValue("@d",D(i.PromotionDiscountAmount)); x.ExecuteNonQuery(); }
            // Bonus accounting needs both a customer and enabled settings; promotion rows above
            // are still written without them.
            if (!sale.CustomerId.HasValue) return;
            var s = Settings(c, tx); if (!s.Enabled) return;
            // Bonuses are earned only on payments whose type is not "Debt". Example: 80 cash and
            // 20 debt at 5% gives floor(80·0.05)=4.00.
            decimal paidEligible = PromotionCalculator.FloorMoney(sale.Payments.Where(x=>x.PaymentType!="Debt").Sum(x=>x.Amount) * s.EarnPercent / 100m);
            var spend = sale.Items.Sum(x=>x.LoyaltyDiscountAmount);
            // Checked again at write time, so a balance spent elsewhere since validation stops the
            // sale.
            if (spend != sale.LoyaltySpendRequested || spend > Math.Max(0m, Balance(c, tx, sale.CustomerId.Value))) throw new InvalidOperationException("Баланс бонусів змінився. Оновіть чек.");
            var earned = PromotionCalculator.Allocate(paidEligible, sale.Items.Select(x=>x.LineTotal).ToList());
            for (int i=0;i<sale.Items.Count;i++)
                using (var x = c.CreateCommand()) { x.Transaction = tx; x.CommandText = "INSERT INTO loyalty_sale_items(sale_item_id,sale_id,customer_id,quantity,earned,spent) VALUES(@i,@s,@c,@q,@e,@d)"; x.Parameters.AddWithValue("@i", sale.Items[i].Id); x.Parameters.AddWithValue("@s", saleId); x.Parameters.AddWithValue("@c", sale.CustomerId.Value); x.Parameters.AddWithValue("@q", D(sale.Items[i].Quantity)); x.Parameters.AddWithValue("@e", D(earned[i])); x.Parameters.AddWithValue("@d", D(sale.Items[i].LoyaltyDiscountAmount)); x.ExecuteNonQuery(); }
            // Each Ledger call reads the current balance within the transaction, so the spend and
            // earn entries stack on one another.
            Ledger(c, tx, sale.CustomerId.Value, -spend, "SaleSpend", saleId, "Використано в чеку #" + saleId, user, now);
            Ledger(c, tx, sale.CustomerId.Value, paidEligible, "SaleEarn", saleId, "За оплачену частину чека; " + D(s.EarnPercent) + "%", user, now);
            if (TestBeforeCommit != null) TestBeforeCommit();
        }
        /// <summary>
        /// Runs for one return of a sale and records only the sale items that this return includes.
        /// </summary>
        internal static void RecordReturn(SqliteConnection c, SqliteTransaction tx, long saleId, long returnId, long user, string now)
        {
            var old = new List<Tuple<long,long,decimal,decimal,decimal>>();
            using (var x = c.CreateCommand()) { x.Transaction=tx; x.CommandText="SELECT sale_item_id,customer_id,quantity,earned,spent FROM loyalty_sale_items WHERE sale_id=@s"; x.Parameters.AddWithValue("@s",saleId); using(var r=x.ExecuteReader()) while(r.Read()) old.Add(Tuple.Create(r.GetInt64(0),r.GetInt64(1),Dec(r.GetValue(2)),Dec(r.GetValue(3)),Dec(r.GetValue(4)))); }
            foreach (var row in old)
            {
                decimal earnedQty=0m, earnedR=0m, spentR=0m; bool same=false;
                // Adds up returned quantities over every return of the item, including this one,
                // and marks whether this return contains it.
                using (var x = c.CreateCommand()) { x.Transaction=tx; x.CommandText="SELECT return_id,quantity FROM sale_return_items WHERE sale_item_id=@i"; x.Parameters.AddWithValue("@i",row.Item1); using(var r=x.ExecuteReader()) while(r.Read()) { earnedQty+=Dec(r.GetValue(1)); if(r.GetInt64(0)==returnId) same=true; } }
                if (!same) continue;
                // Sums what earlier returns already reversed or restored for this item.
                using (var x = c.CreateCommand()) { x.Transaction=tx; x.CommandText="SELECT earned_reversed,spent_restored FROM loyalty_return_items WHERE sale_item_id=@i"; x.Parameters.AddWithValue("@i",row.Item1); using(var r=x.ExecuteReader()) while(r.Read()) { earnedR+=Dec(r.GetValue(0)); spentR+=Dec(r.GetValue(1)); } }
                // Works cumulatively: it computes the floored share for all quantity returned so
                // far, then subtracts what was already posted. This way rounding remainders land
                // on later returns. Example: earned 10.00 on quantity 3, returned one at a time,
                // gives 3.33, then 6.66−3.33=3.33, then 10.00−6.66=3.34.
                decimal qty=Math.Min(row.Item3,earnedQty), earn=PromotionCalculator.FloorMoney(row.Item4*qty/row.Item3)-earnedR, spent=PromotionCalculator.FloorMoney(row.Item5*qty/row.Item3)-spentR;
                // A negative result means earlier reversal rows exceed the cumulative share.
                if(earn<0||spent<0) throw new InvalidOperationException("Історія повернення бонусів неузгоджена.");
                using(var x=c.CreateCommand()){x.Transaction=tx;x.CommandText="INSERT INTO loyalty_return_items(return_id,sale_item_id,earned_reversed,spent_restored) VALUES(@r,@i,@e,@s)";x.Parameters.AddWithValue("@r",returnId);x.Parameters.AddWithValue("@i",row.Item1);x.Parameters.AddWithValue("@e",D(earn));x.Parameters.AddWithValue("@s",D(spent));x.ExecuteNonQuery();}
                // Spent bonuses come back to the customer and earned ones are taken away.
                Ledger(c,tx,row.Item2,spent,"ReturnSpend",saleId,"Повернення #"+returnId+": відновлено використані бонуси",user,now); Ledger(c,tx,row.Item2,-earn,"ReturnEarn",saleId,"Повернення #"+returnId+": скасовано нарахування",user,now);
            }
            if(old.Count>0&&TestBeforeCommit!=null) TestBeforeCommit();
        }
        /// <summary>
        /// Zero amounts write nothing. Otherwise it upserts the account with the current balance
        /// plus the amount, then appends a transaction row; both statements run in one command.
        /// </summary>
        static void Ledger(SqliteConnection c,SqliteTransaction tx,long customer,decimal amount,string operation,long? sale,string comment,long user,string now)
        {
            if(amount==0m)return;
            using(var x=c.CreateCommand()){x.Transaction=tx;x.CommandText="INSERT INTO loyalty_accounts(customer_id,balance,updated_at) VALUES(@c,@b,@now)\nON CONFLICT(customer_id) DO UPDATE SET balance=excluded.balance,updated_at=excluded.updated_at;\nINSERT INTO loyalty_transactions(customer_id,transaction_type,amount,sale_id,comment,user_id,created_at) VALUES(@c,@o,@a,@s,@text,@u,@now)";x.Parameters.AddWithValue("@c",customer);x.Parameters.AddWithValue("@b",D(Balance(c,tx,customer)+amount));x.Parameters.AddWithValue("@now",now);x.Parameters.AddWithValue("@o",operation);x.Parameters.AddWithValue("@a",D(amount));x.Parameters.AddWithValue("@s",sale.HasValue?(object)sale.Value:DBNull.Value);x.Parameters.AddWithValue("@text",comment);x.Parameters.AddWithValue("@u",user);x.ExecuteNonQuery();}
        }
        /// <summary>
        /// A positive amount is posted as ManualAccrual and a negative one as ManualSpend. A manual
        /// spend may not take the balance below zero, and the trimmed reason goes to both the
        /// ledger and the audit log.
        /// </summary>
        public void Adjust(long customer,decimal amount,string reason,long user)
        {
            if(customer<=0||amount==0m||PromotionCalculator.Money(amount)!=amount||string.IsNullOrWhiteSpace(reason))throw new InvalidOperationException("Оберіть клієнта, суму до двох знаків та обов’язкову причину.");
            using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Demand(c,tx,user,"customers.edit");if(amount<0&&Balance(c,tx,customer)+amount<0)throw new InvalidOperationException("Недостатньо бонусів для ручного списання.");var now=DateTime.UtcNow.ToString("o");Ledger(c,tx,customer,amount,amount>0?"ManualAccrual":"ManualSpend",null,reason.Trim(),user,now);ReplenishmentRepository.Audit(c,tx,user,"LOYALTY_ADJUSTED","Customer",customer,D(amount)+"; "+reason.Trim(),now);tx.Commit();}
        }
        /// <summary>
        /// Filters by local calendar days, from the start of the first day up to the start of the
        /// day after the end, and lists the newest first. A null customer returns every customer.
        /// </summary>
        public List<LoyaltyHistoryRow> History(long? customer,DateTime from,DateTime to,long user)
        {
            var acting=new UserRepository().GetById(user);if(acting==null||!acting.IsActive)throw new UnauthorizedAccessException("Користувач неактивний.");PermissionService.Demand(acting,"customers.view","перегляд бонусів");
            if(from.Date>to.Date)throw new InvalidOperationException("Перевірте період історії бонусів.");var rows=new List<LoyaltyHistoryRow>();
            // Bounds are converted to UTC "o" strings and compared as text with created_at;
            // results are converted back to local time.
            using(var c=Database.OpenConnection())using(var x=c.CreateCommand()){x.CommandText="SELECT t.created_at,c.name,COALESCE(s.number,''),t.transaction_type,t.amount,COALESCE(t.comment,''),u.display_name\nFROM loyalty_transactions t JOIN customers c ON c.id=t.customer_id JOIN users u ON u.id=t.user_id LEFT JOIN sales s ON s.id=t.sale_id\nWHERE (@c IS NULL OR t.customer_id=@c) AND t.created_at>=@f AND t.created_at<@t ORDER BY t.id DESC";x.Parameters.AddWithValue("@c",(object)customer??DBNull.Value);x.Parameters.AddWithValue("@f",from.Date.ToUniversalTime().ToString("o"));x.Parameters.AddWithValue("@t",to.Date.AddDays(1).ToUniversalTime().ToString("o"));using(var r=x.ExecuteReader())while(r.Read())rows.Add(new LoyaltyHistoryRow{CreatedAt=DateTime.Parse(r.GetString(0),null,DateTimeStyles.RoundtripKind).ToLocalTime(),CustomerName=r.GetString(1),SaleNumber=r.GetString(2),Operation=r.GetString(3),Amount=Dec(r.GetValue(4)),Comment=r.GetString(5),UserName=r.GetString(6)});}
            return rows;
        }
    }
}
