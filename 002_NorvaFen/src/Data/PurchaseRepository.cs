/*
 * Carries purchases from the document to posted stock in SQLite. CreatePurchase makes the
 * purchase, and goods are received through sessions. While a session is Draft its lines live in
 * purchase_session_draft_items and are edited through SaveDraftSession or AddDraftSessionLine.
 * PostSession moves them into purchase_items and sets the status to Posted, and ReadSession picks
 * the line table from that status. In one transaction PostSession writes counted-stock
 * corrections, purchase movements, new prices, credit allocations, payments, lots and an
 * accounting outbox entry. UnpostSession returns the lines to the draft table and deletes the
 * stock rows and payments that posting made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Purchases and their receiving sessions. A draft session holds the lines; posting it adds
    /// stock, applies the counted-stock corrections the lines carry, updates prices, records the
    /// supplier's settlement and creates lots when batch automation is on.
    /// </summary>
    public sealed class PurchaseRepository
    {
        /// <summary>
        /// Only active warehouses are returned, ordered by id. A NULL store id reads as 1.
        /// </summary>
        public List<Warehouse> GetWarehouses()
        {
            var result = new List<Warehouse>();
            using (var connection = Database.OpenConnection())
            using (var command = Sql.Command(connection, null, "SELECT id,COALESCE(store_id,1),name,is_active FROM warehouses WHERE is_active=1 ORDER BY id;"))
            using (var reader = command.ExecuteReader())
                while (reader.Read()) result.Add(new Warehouse { Id = reader.GetInt64(0), StoreId = reader.GetInt64(1), Name = reader.GetString(2), IsActive = reader.GetInt64(3) == 1 });
            return result;
        }

        public long CreatePurchase(Purchase purchase, long userId)
        {
            if (purchase == null) throw new ArgumentNullException(nameof(purchase));
            // A purchase must name a warehouse with an id above zero, because every session posts
            // stock into it.
            if (purchase.WarehouseId <= 0) throw new InvalidOperationException(LocalizationService.T("Не вибрано склад."));
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                string supplierName = purchase.SupplierName;
                // With a supplier id set, the supplier's current name is read from suppliers and
                // replaces the name on the purchase object.
                if (purchase.SupplierId.HasValue)
                    supplierName = Convert.ToString(Sql.Scalar(connection, tx, "SELECT name FROM suppliers WHERE id=@id;", "@id", purchase.SupplierId))
                        ?? throw new InvalidOperationException(LocalizationService.T("Постачальника не знайдено."));
                // The row is inserted with an empty number because the number is built from the
                // new id. An unset document date becomes today, stored as yyyy-MM-dd.
                long id = Sql.Insert(connection, tx, @"INSERT INTO purchases(number,supplier_id,supplier_name,warehouse_id,document_number,document_date,comment,created_by,created_at)
VALUES('',@supplier,@supplierName,@warehouse,@document,@date,@comment,@user,@now)", "@supplier", purchase.SupplierId, "@supplierName", supplierName, "@warehouse", purchase.WarehouseId,
                    "@document", purchase.DocumentNumber, "@date", (purchase.DocumentDate == default(DateTime) ? DateTime.Today : purchase.DocumentDate).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    "@comment", purchase.Comment, "@user", userId, "@now", Sql.Now());
                // For example, id 42 gives "PUR-000042", and ids above 999999 simply get more
                // digits. The insert and this update share the transaction, so no committed
                // purchase keeps the empty number.
                Sql.Execute(connection, tx, "UPDATE purchases SET number=@n WHERE id=@id;", "@n", "PUR-" + id.ToString("000000", CultureInfo.InvariantCulture), "@id", id);
                tx.Commit();
                purchase.Id = id;
                return id;
            }
        }

        public long CreateDraftSession(long purchaseId, long userId)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // The purchase must exist inside the same transaction that adds the session.
                if (Sql.Scalar(connection, tx, "SELECT id FROM purchases WHERE id=@id;", "@id", purchaseId) == null)
                    throw new InvalidOperationException(LocalizationService.T("Закупівлю не знайдено."));
                // Each session starts as a Draft dated today with zero totals. It then receives
                // "SES-" plus its six-digit id, the same way purchases get their numbers.
                long id = Sql.Insert(connection, tx, "INSERT INTO purchase_sessions(purchase_id,number,session_date,status,total_cost,total_retail,created_by,created_at) VALUES(@p,'',@date,'Draft',0,0,@user,@now)",
                    "@p", purchaseId, "@date", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "@user", userId, "@now", Sql.Now());
                Sql.Execute(connection, tx, "UPDATE purchase_sessions SET number=@n WHERE id=@id;", "@n", "SES-" + id.ToString("000000", CultureInfo.InvariantCulture), "@id", id);
                tx.Commit();
                return id;
            }
        }

        /// <summary>A purchase with the lines, totals, payments and debt of its posted sessions.</summary>
        public Purchase GetPurchase(long purchaseId)
        {
            using (var connection = Database.OpenConnection())
            {
                Purchase purchase = null;
                // A missing purchase leaves purchase null and returns null. Supplier, document
                // number, warehouse name and comment fall back to empty strings so that GetString
                // does not meet NULL.
                using (var command = Sql.Command(connection, null, @"SELECT p.id,p.number,p.document_date,p.supplier_id,COALESCE(s.name,p.supplier_name,''),COALESCE(p.document_number,''),p.warehouse_id,COALESCE(w.name,''),COALESCE(p.comment,'')
FROM purchases p LEFT JOIN suppliers s ON s.id=p.supplier_id LEFT JOIN warehouses w ON w.id=p.warehouse_id WHERE p.id=@id;", "@id", purchaseId))
                using (var reader = command.ExecuteReader())
                    if (reader.Read())
                        purchase = new Purchase { Id = reader.GetInt64(0), Number = reader.GetString(1), DocumentDate = Sql.Time(reader, 2), SupplierId = Sql.LongOrNull(reader, 3), SupplierName = reader.GetString(4),
                            DocumentNumber = reader.GetString(5), WarehouseId = reader.GetInt64(6), WarehouseName = reader.GetString(7), Comment = reader.GetString(8) };
                if (purchase == null) return null;
                var sessions = new List<long>();
                // SessionCount counts every session, drafts included. Items, totals, payments and
                // debt add up only posted sessions, so a draft's lines never appear in the
                // purchase.
                using (var command = Sql.Command(connection, null, "SELECT id FROM purchase_sessions WHERE purchase_id=@id ORDER BY id;", "@id", purchaseId))
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) sessions.Add(reader.GetInt64(0));
                purchase.SessionCount = sessions.Count;
                foreach (PurchaseSession session in sessions.Select(id => ReadSession(connection, null, id)).Where(x => x.Status == "Posted"))
                {
                    purchase.Items.AddRange(session.Items);
                    purchase.TotalCost += session.TotalCost; purchase.TotalRetail += session.TotalRetail;
                    purchase.PaidAmount += session.PaidAmount; purchase.DebtAmount += session.DebtAmount;
                }
                return purchase;
            }
        }

        /// <summary>The purchase's draft session, if it has one; the section receives a purchase through one draft at a time.</summary>
        public long? FindDraftSession(long purchaseId)
        {
            using (var connection = Database.OpenConnection())
            {
                // When several drafts exist, the newest by id is used.
                object id = Sql.Scalar(connection, null, "SELECT id FROM purchase_sessions WHERE purchase_id=@p AND status='Draft' ORDER BY id DESC LIMIT 1;", "@p", purchaseId);
                return id == null ? (long?)null : Convert.ToInt64(id);
            }
        }

        /// <summary>Adds a line to the purchase's draft session, creating the draft when there is none; returns the session.</summary>
        public long AddDraftSessionLine(long purchaseId, PurchaseItem item, long userId)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            // CreateDraftSession commits on its own, so a newly created draft remains even if
            // SaveDraftSession then rejects the line.
            long sessionId = FindDraftSession(purchaseId) ?? CreateDraftSession(purchaseId, userId);
            // The whole draft is read, the line appended and every line written back, because
            // SaveDraftSession replaces all lines and recomputes the totals.
            PurchaseSession session = GetSessionById(sessionId);
            session.Items.Add(item);
            SaveDraftSession(session, userId);
            return sessionId;
        }

        /// <summary>
        /// Posts the purchase's draft session, settling with the supplier as the posting setting
        /// says: the prompt is asked for the payment, or the session is paid from another source.
        /// </summary>
        public long PostDraftSession(long purchaseId, long userId, Func<PurchaseSession, SupplierSettlement> prompt)
        {
            long sessionId = FindDraftSession(purchaseId) ?? throw new InvalidOperationException(LocalizationService.T("У закупівлі немає чернетки сесії."));
            PurchaseSession session = GetSessionById(sessionId);
            // An empty draft is refused before settlement is resolved, so the prompt is never
            // shown for a session with nothing to post.
            if (session.Items.Count == 0) throw new InvalidOperationException(LocalizationService.T("У сесії немає товарів."));
            // The prompt is wrapped so that it receives this session.
            // PurchasePostingSettingsRepository decides the settlement from the supplier and the
            // session's stored total cost.
            SupplierSettlement settlement = new PurchasePostingSettingsRepository().ResolveSettlement(session.SupplierId, session.TotalCost, () => prompt(session));
            // No approval is passed here, so a session with a high-risk correction throws and has
            // to be posted through the four-argument PostSession.
            PostSession(sessionId, userId, settlement);
            return sessionId;
        }

        public PurchaseSession GetSessionById(long sessionId)
        {
            using (var connection = Database.OpenConnection())
                return ReadSession(connection, null, sessionId);
        }

        private static PurchaseSession ReadSession(SqliteConnection connection, SqliteTransaction tx, long sessionId)
        {
            PurchaseSession session;
            // Inner joins to purchases and warehouses mean a session whose purchase or warehouse
            // row is missing yields null, the same as an unknown id.
            using (var command = Sql.Command(connection, tx, @"SELECT s.id,s.number,p.number,s.session_date,COALESCE(sp.name,p.supplier_name,''),w.name,s.total_cost,s.total_retail,s.status,p.id,p.supplier_id,p.warehouse_id,s.created_at
FROM purchase_sessions s JOIN purchases p ON p.id=s.purchase_id JOIN warehouses w ON w.id=p.warehouse_id LEFT JOIN suppliers sp ON sp.id=p.supplier_id WHERE s.id=@id;", "@id", sessionId))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) return null;
                session = new PurchaseSession
                {
                    Id = reader.GetInt64(0), Number = reader.GetString(1), PurchaseNumber = reader.GetString(2), SessionDate = Sql.Time(reader, 3), SupplierName = reader.GetString(4),
                    WarehouseName = reader.GetString(5), TotalCost = Sql.Dec(reader, 6), TotalRetail = Sql.Dec(reader, 7), Status = reader.GetString(8), PurchaseId = reader.GetInt64(9),
                    SupplierId = Sql.LongOrNull(reader, 10), WarehouseId = reader.GetInt64(11), CreatedAt = Sql.Time(reader, 12)
                };
            }
            // A draft keeps its lines apart; purchase_items holds only posted lines.
            using (var command = Sql.Command(connection, tx, @"SELECT i.product_id,p.internal_code,p.name,p.unit_name,i.quantity,i.unit_cost,i.retail_price,i.current_retail_price,COALESCE(i.markup_percent,0),
COALESCE(i.mini_t400_tax_number,p.mini_t400_tax_number),i.book_stock_quantity,i.actual_stock_quantity,i.line_total,p.sku
FROM " + (session.Status == "Draft" ? "purchase_session_draft_items" : "purchase_items") + " i JOIN products p ON p.id=i.product_id WHERE i.session_id=@id ORDER BY i.id;", "@id", sessionId))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    session.Items.Add(new PurchaseItem
                    {
                        ProductId = reader.GetInt64(0), InternalCode = Sql.Text(reader, 1), ProductName = reader.GetString(2), UnitName = Sql.Text(reader, 3), Quantity = Sql.Dec(reader, 4),
                        UnitCost = Sql.Dec(reader, 5), RetailPrice = Sql.Dec(reader, 6), CurrentRetailPrice = Sql.Dec(reader, 7), MarkupPercent = Sql.Dec(reader, 8), MiniT400TaxNumber = reader.GetInt32(9),
                        BookStockQuantity = reader.IsDBNull(10) ? (decimal?)null : Sql.Dec(reader, 10), ActualStockQuantity = reader.IsDBNull(11) ? (decimal?)null : Sql.Dec(reader, 11),
                        Sku = Sql.Text(reader, 13)
                    });
            // The paid amount adds direct supplier payments to allocations taken from supplier
            // credit, rounded with ToAccountingMoney.
            session.PaidAmount = PricingRules.ToAccountingMoney(Sql.Dec(Sql.Scalar(connection, tx, "SELECT COALESCE(SUM(amount),0) FROM supplier_payments WHERE purchase_session_id=@id;", "@id", sessionId))
                + Sql.Dec(Sql.Scalar(connection, tx, "SELECT COALESCE(SUM(amount),0) FROM supplier_payment_allocations WHERE purchase_session_id=@id;", "@id", sessionId)));
            // Debt exists only for posted sessions and never falls below zero. For example, a cost
            // of 1000 with payments of 400 and an allocation of 250 gives paid 650 and debt 350. A
            // draft always shows 0.
            session.DebtAmount = session.Status == "Posted" ? Math.Max(0m, PricingRules.ToAccountingMoney(session.TotalCost) - session.PaidAmount) : 0m;
            return session;
        }

        /// <summary>Replaces the lines of a draft session and its totals.</summary>
        public void SaveDraftSession(PurchaseSession session, long userId)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            foreach (PurchaseItem item in session.Items)
            {
                // Every line is validated before the database is opened, so one bad line rejects
                // the whole save and leaves the stored draft unchanged.
                if (item.ProductId <= 0) throw new InvalidOperationException(LocalizationService.T("Рядок закупівлі без товару."));
                if (item.Quantity <= 0 || item.UnitCost < 0 || item.RetailPrice < 0) throw new InvalidOperationException(LocalizationService.T("Кількість має бути додатною, ціни — невід'ємними") + ": " + item.ProductName);
                // Each line's book and actual snapshot is checked against its unit by
                // PurchaseReconciliationSafetyPolicy. The error for an invalid snapshot gets the
                // product name appended.
                PurchaseReconciliationAssessment check = PurchaseReconciliationSafetyPolicy.Evaluate(item.BookStockQuantity, item.ActualStockQuantity, item.UnitName);
                if (!check.IsValid) throw new InvalidOperationException(check.ValidationError + " " + item.ProductName);
            }
            // One product has one counted snapshot, however many lines it takes.
            if (session.Items.GroupBy(x => x.ProductId).Any(g => g.Select(x => Tuple.Create(x.BookStockQuantity, x.ActualStockQuantity)).Distinct().Count() > 1))
                throw new InvalidOperationException(LocalizationService.T("Рядки одного товару мають різні облікові або фактичні залишки."));
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // The status is checked inside the write transaction, so lines cannot be replaced
                // on a session posted in the meantime. An unknown session id also fails this
                // check.
                if (Convert.ToString(Sql.Scalar(connection, tx, "SELECT status FROM purchase_sessions WHERE id=@id;", "@id", session.Id)) != "Draft")
                    throw new InvalidOperationException(LocalizationService.T("Змінювати можна лише чернетку сесії."));
                WriteLines(connection, tx, "purchase_session_draft_items", session.Id, session.Items);
                // total_cost is the plain sum of line totals, while total_retail is rounded.
                // PostSession later overwrites total_cost with the rounded sum.
                Sql.Execute(connection, tx, "UPDATE purchase_sessions SET total_cost=@cost,total_retail=@retail WHERE id=@id;", "@cost", session.Items.Sum(x => x.LineTotal),
                    "@retail", PricingRules.ToAccountingMoney(session.Items.Sum(x => x.Quantity * x.RetailPrice)), "@id", session.Id);
                tx.Commit();
            }
        }

        /// <summary>
        /// Replaces every line of a session in the named table. The table name is concatenated into
        /// the SQL, and this class passes only the draft and posted line tables.
        /// </summary>
        private static void WriteLines(SqliteConnection connection, SqliteTransaction tx, string table, long sessionId, IEnumerable<PurchaseItem> items)
        {
            Sql.Execute(connection, tx, "DELETE FROM " + table + " WHERE session_id=@id;", "@id", sessionId);
            // A tax number of 0 is stored as NULL, so ReadSession's COALESCE falls back to the
            // product's own tax number.
            foreach (PurchaseItem item in items)
                Sql.Execute(connection, tx, "INSERT INTO " + table + @"(session_id,product_id,quantity,unit_cost,retail_price,line_total,current_retail_price,markup_percent,mini_t400_tax_number,book_stock_quantity,actual_stock_quantity)
VALUES(@s,@p,@q,@cost,@retail,@total,@current,@markup,@tax,@book,@actual);", "@s", sessionId, "@p", item.ProductId, "@q", item.Quantity, "@cost", item.UnitCost, "@retail", item.RetailPrice,
                    "@total", item.LineTotal, "@current", item.CurrentRetailPrice, "@markup", item.MarkupPercent, "@tax", item.MiniT400TaxNumber == 0 ? (int?)null : item.MiniT400TaxNumber,
                    "@book", item.BookStockQuantity, "@actual", item.ActualStockQuantity);
        }

        /// <summary>The counted-stock corrections the draft would post, with the stock as it is now.</summary>
        public List<PurchaseReconciliationPreviewRow> GetReconciliationPreview(long sessionId)
        {
            // Runs outside any transaction, so current stock reflects the moment of the call.
            // PostSession recomputes these rows itself when posting.
            using (var connection = Database.OpenConnection())
                return Preview(connection, null, ReadSession(connection, null, sessionId) ?? throw new InvalidOperationException(LocalizationService.T("Сесію не знайдено.")));
        }

        private static List<PurchaseReconciliationPreviewRow> Preview(SqliteConnection connection, SqliteTransaction tx, PurchaseSession session)
        {
            var rows = new List<PurchaseReconciliationPreviewRow>();
            foreach (var group in session.Items.GroupBy(x => x.ProductId))
            {
                // Lines are grouped per product, and the first line's snapshot stands for the
                // group. SaveDraftSession's one-snapshot rule keeps that snapshot equal across the
                // group.
                PurchaseItem item = group.First(x => true);
                PurchaseReconciliationAssessment check = PurchaseReconciliationSafetyPolicy.Evaluate(item.BookStockQuantity, item.ActualStockQuantity, item.UnitName);
                // A snapshot that fails the policy aborts the whole preview, or the posting that
                // called it.
                if (!check.IsValid) throw new InvalidOperationException(check.ValidationError);
                // Products without a correction produce no row.
                if (!check.HasReconciliation) continue;
                // Current stock is the movement sum in the session's warehouse only.
                // PurchaseQuantity adds every line of the product, so lines of 5 and 3 give 8.
                rows.Add(new PurchaseReconciliationPreviewRow
                {
                    ProductKey = PurchaseReconciliationSafetyPolicy.GetProductKey(item.ProductId, item.InternalCode), ProductId = item.ProductId, InternalCode = item.InternalCode,
                    ProductName = item.ProductName, UnitName = item.UnitName, BookStockQuantity = item.BookStockQuantity, ActualStockQuantity = item.ActualStockQuantity, Difference = check.Difference,
                    CurrentStockQuantity = Sql.Dec(Sql.Scalar(connection, tx, "SELECT COALESCE(SUM(quantity),0) FROM stock_movements WHERE product_id=@p AND warehouse_id=@w;", "@p", item.ProductId, "@w", session.WarehouseId)),
                    PurchaseQuantity = group.Sum(x => x.Quantity), IsHighRisk = check.IsHighRisk, RiskReason = check.RiskReason
                });
            }
            return rows;
        }

        /// <summary>
        /// Posts with no settlement and no approval, so any high-risk correction makes it throw.
        /// </summary>
        public void PostSession(long sessionId, long userId) => PostSession(sessionId, userId, null, null);

        public void PostSession(long sessionId, long userId, SupplierSettlement settlement) => PostSession(sessionId, userId, settlement, null);

        /// <summary>
        /// Posts a draft in one transaction. A high-risk correction needs an approval that matches
        /// the preview exactly; a settlement may not exceed the session's cost.
        /// </summary>
        public void PostSession(long sessionId, long userId, SupplierSettlement settlement, PurchaseReconciliationApproval approval)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // The session is re-read inside the write transaction, so the Draft check, the
                // corrections and the totals below all come from the same state that gets posted.
                PurchaseSession session = ReadSession(connection, tx, sessionId) ?? throw new InvalidOperationException(LocalizationService.T("Сесію не знайдено."));
                if (session.Status != "Draft") throw new InvalidOperationException(LocalizationService.T("Сесію вже проведено."));
                if (session.Items.Count == 0) throw new InvalidOperationException(LocalizationService.T("У сесії немає товарів."));
                // Corrections are recomputed here instead of taken from an earlier preview. The
                // approval must match them row by row for this session and user, and any high-risk
                // row without a matching approval aborts the whole posting.
                List<PurchaseReconciliationPreviewRow> corrections = Preview(connection, tx, session);
                if (corrections.Any(x => x.IsHighRisk) && (approval == null || !approval.Matches(sessionId, userId, corrections.Select(x => new PurchaseReconciliationApprovalRow
                    { ProductKey = x.ProductKey, BookStockQuantity = x.BookStockQuantity, ActualStockQuantity = x.ActualStockQuantity, Difference = x.Difference }))))
                    throw new InvalidOperationException(LocalizationService.T("Дуже велике коригування залишку потребує підтвердження саме цього попереднього перегляду."));
                // This rounded total is what gets stored as total_cost and is the limit for both
                // the settlement and the credit allocation.
                decimal total = PricingRules.ToAccountingMoney(session.Items.Sum(x => x.LineTotal));
                if (settlement != null)
                {
                    // A settlement needs a purchase that has a supplier with the same id. The
                    // amount is compared after rounding, and negative amounts or amounts above the
                    // total are refused before any write.
                    if (!session.SupplierId.HasValue || settlement.SupplierId != session.SupplierId.Value)
                        throw new InvalidOperationException(LocalizationService.T("Оплата має бути тому ж постачальнику, що й закупівля."));
                    if (settlement.Amount < 0 || PricingRules.ToAccountingMoney(settlement.Amount) > total)
                        throw new InvalidOperationException(LocalizationService.T("Оплата не може перевищувати суму сесії."));
                }
                // A credit the supplier already holds (paid beyond its posted sessions) covers the invoice first, recorded as an allocation.
                decimal credit = session.SupplierId.HasValue ? Math.Min(total, SupplierRepository.Credit(connection, tx, session.SupplierId.Value)) : 0m;
                // The batch snapshot is captured before any movement is written and handed to
                // BatchFlowRepository.CreatePurchase at the end, so it shows stock as it was
                // before posting.
                BatchSnapshot before = BatchFlowRepository.Capture(connection, tx);
                string now = Sql.Now();
                // Lines move from the draft table into purchase_items, which is where ReadSession
                // looks once the status is Posted.
                WriteLines(connection, tx, "purchase_items", sessionId, session.Items);
                Sql.Execute(connection, tx, "DELETE FROM purchase_session_draft_items WHERE session_id=@id;", "@id", sessionId);
                foreach (PurchaseReconciliationPreviewRow row in corrections)
                {
                    // Each correction is a PurchaseReconciliation movement of the signed
                    // difference, at zero cost, in the session's warehouse. It references the
                    // session, so UnpostSession's delete by reference removes it too.
                    Sql.Execute(connection, tx, @"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,comment,user_id,created_at)
VALUES(@p,@w,'PurchaseReconciliation',@q,0,'PurchaseSession',@s,@c,@u,@now);", "@p", row.ProductId, "@w", session.WarehouseId, "@q", row.Difference, "@s", sessionId,
                        "@c", "Облік " + row.BookStockQuantity + " → факт " + row.ActualStockQuantity, "@u", userId, "@now", now);
                    // The audit details use invariant culture, so decimal quantities are written
                    // with a dot whatever the machine's locale.
                    Sql.Execute(connection, tx, "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,'PURCHASE_STOCK_RECONCILED','Product',@p,@d,@now);",
                        "@u", userId, "@p", row.ProductId, "@now", now, "@d", string.Format(CultureInfo.InvariantCulture,
                        "session={0}; book_snapshot={1}; actual={2}; difference={3}; current_before={4}; after={5}; risk={6}",
                        sessionId, row.BookStockQuantity, row.ActualStockQuantity, row.Difference, row.CurrentStockQuantity, row.AfterReconciliationQuantity, row.IsHighRisk ? "High" : "Normal"));
                }
                foreach (PurchaseItem item in session.Items)
                {
                    // Each line adds a Purchase movement at its own unit cost.
                    Sql.Execute(connection, tx, @"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@p,@w,'Purchase',@q,@cost,'PurchaseSession',@s,@u,@now);", "@p", item.ProductId, "@w", session.WarehouseId, "@q", item.Quantity, "@cost", item.UnitCost, "@s", sessionId, "@u", userId, "@now", now);
                    // Prices are overwritten line by line, so when one product has several lines
                    // the last line's prices stay on the product. Every line still gets its own
                    // history row tied to the session.
                    Sql.Execute(connection, tx, "UPDATE products SET purchase_price=@cost,retail_price=@retail,updated_at=@now WHERE id=@p;", "@cost", item.UnitCost, "@retail", item.RetailPrice, "@now", now, "@p", item.ProductId);
                    ProductRepository.WritePriceHistory(connection, tx, item.ProductId, item.UnitCost, item.RetailPrice, "PurchaseSession", sessionId, userId, now);
                }
                // The status flips to Posted, and total_cost is replaced by the rounded total.
                Sql.Execute(connection, tx, "UPDATE purchase_sessions SET status='Posted',total_cost=@total,posted_by=@u,posted_at=@now WHERE id=@s;", "@total", total, "@u", userId, "@now", now, "@s", sessionId);
                // The credit is recorded as an allocation against this session, not as a new
                // payment.
                if (credit > 0)
                    Sql.Execute(connection, tx, "INSERT INTO supplier_payment_allocations(supplier_id,purchase_session_id,amount,user_id,created_at) VALUES(@sup,@s,@a,@u,@now);",
                        "@sup", session.SupplierId.Value, "@s", sessionId, "@a", credit, "@u", userId, "@now", now);
                // The direct payment covers only what the credit left. For example, a total of
                // 1000, a credit of 300 and a settlement of 900 give an allocation of 300 and a
                // direct payment of 700.
                decimal direct = settlement == null ? 0m : Math.Min(PricingRules.ToAccountingMoney(settlement.Amount), total - credit);
                if (direct > 0)
                {
                    // The received goods stay posted when the chosen source cannot pay (e.g. no open cash shift); the refusal is logged and the session stays in debt.
                    Sql.Execute(connection, tx, "SAVEPOINT settlement;");
                    try
                    {
                        // A cash register id of 0 or less falls back to register 1.
                        SupplierRepository.InsertPayment(connection, tx, settlement.SupplierId, sessionId, direct, settlement.PaymentMethod, settlement.Comment,
                            userId, settlement.CashRegisterId > 0 ? settlement.CashRegisterId : 1);
                        Sql.Execute(connection, tx, "RELEASE settlement;");
                    }
                    catch (InvalidOperationException exception)
                    {
                        // Only InvalidOperationException is caught here. Any other exception
                        // leaves the method before the commit, and the disposed transaction keeps
                        // nothing of the posting.
                        Sql.Execute(connection, tx, "ROLLBACK TO settlement; RELEASE settlement;");
                        // The failure record keeps the method, the amount and the message, while
                        // the session stays posted with the unpaid part as debt.
                        Sql.Execute(connection, tx, "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,'PURCHASE_SESSION_SETTLEMENT_FAILED','PurchaseSession',@s,@d,@now);",
                            "@u", userId, "@s", sessionId, "@d", settlement.PaymentMethod + "; " + direct.ToString(CultureInfo.InvariantCulture) + "; " + exception.Message, "@now", now);
                    }
                }
                // The posting record stores the session number, the rounded total and how many
                // corrections were made.
                Sql.Execute(connection, tx, "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,'PURCHASE_SESSION_POSTED','PurchaseSession',@s,@d,@now);",
                    "@u", userId, "@s", sessionId, "@d", session.Number + "; " + total.ToString(CultureInfo.InvariantCulture) + "; corrections=" + corrections.Count, "@now", now);
                // Lots and the accounting outbox entry are written inside the same transaction, so
                // they exist exactly when the posting commits.
                BatchFlowRepository.CreatePurchase(connection, tx, before, sessionId, userId, now);
                Infrastructure.Accounting.AccountingOutboxWriter.EnqueuePurchaseSessionPosted(connection, tx, sessionId);
                tx.Commit();
            }
        }

        /// <summary>Takes a posted session back to draft when nothing depends on it: its stock, payments and price marks are reversed.</summary>
        public void UnpostSession(long sessionId, long userId)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // Only a Posted session can be unposted. An unknown id fails this check as well.
                if (Convert.ToString(Sql.Scalar(connection, tx, "SELECT status FROM purchase_sessions WHERE id=@id;", "@id", sessionId)) != "Posted")
                    throw new InvalidOperationException(LocalizationService.T("Розпровести можна лише проведену сесію."));
                // This runs before any row is touched, so a refusal from it leaves the session
                // posted.
                BatchFlowRepository.DemandUnpostSafe(connection, tx, sessionId);
                // A payment already tied to a cash movement blocks unposting until that payment is
                // reversed.
                if (Sql.Scalar(connection, tx, "SELECT id FROM supplier_payments WHERE purchase_session_id=@id AND cash_movement_id IS NOT NULL LIMIT 1;", "@id", sessionId) != null)
                    throw new InvalidOperationException(LocalizationService.T("За сесію вже видано готівку з каси; спершу оформіть повернення оплати."));
                // The lines are read while the status is still Posted, so ReadSession takes them
                // from purchase_items. They are copied back to the draft table before
                // purchase_items is cleared, and reversing that order would lose them.
                WriteLines(connection, tx, "purchase_session_draft_items", sessionId, ReadSession(connection, tx, sessionId).Items);
                // Every stock movement that references the session is deleted, correction rows
                // included, together with direct payments and credit allocations. The status then
                // returns to Draft with the posting user and time cleared.
                Sql.Execute(connection, tx, "DELETE FROM purchase_items WHERE session_id=@id; DELETE FROM stock_movements WHERE reference_type='PurchaseSession' AND reference_id=@id; DELETE FROM supplier_payments WHERE purchase_session_id=@id; DELETE FROM supplier_payment_allocations WHERE purchase_session_id=@id;" +
                    "UPDATE purchase_sessions SET status='Draft',posted_by=NULL,posted_at=NULL WHERE id=@id;", "@id", sessionId);
                Sql.Execute(connection, tx, "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,'PURCHASE_SESSION_UNPOSTED','PurchaseSession',@s,'',@now);",
                    "@u", userId, "@s", sessionId, "@now", Sql.Now());
                tx.Commit();
            }
        }
    }
}
