/*
 * Builds and edits batch records (number, expiry, quantity, cost, supplier, purchase source) for
 * each product-and-warehouse pair and checks them against the stock ledger. Read is the core: it
 * gathers every pair, its stock total, its batches and their purchase or transfer origins, and
 * condenses all of it into SHA-256 revision strings. Save, Reconcile and Archive each re-read
 * inside their write transaction and call Group, which compares the caller's revision with the
 * fresh one and rejects any mismatch. Every accepted write resets or sets the verification
 * columns, bumps the per-batch revision and appends a history row plus an audit entry before
 * committing.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Data
{
    /// <summary>
    /// Holds no instance state; every public method opens its own connection and re-checks the
    /// caller with Actor, so instances can be created freely.
    /// </summary>
    public sealed class BatchExpiryRepository
    {
        /// <summary>
        /// Callback that runs just before commit in Save, Reconcile and Archive; BeforeCommit
        /// invokes it only in an automated test context.
        /// </summary>
        internal static Action TestBeforeCommit;

        /// <summary>
        /// Creates the control and history tables when they do not exist. The final INSERT OR
        /// IGNORE gives every batch that has no control row one marked legacy=1 and leaves existing
        /// rows untouched. This matters because Read joins the control table with an inner join, so
        /// a batch without a control row would never appear.
        /// </summary>
        internal static void EnsureSchema(SqliteConnection c)
        {
            using (SqliteCommand m = c.CreateCommand())
            {
                m.CommandText = @"CREATE TABLE IF NOT EXISTS inventory_batch_control (
batch_id INTEGER PRIMARY KEY REFERENCES inventory_batches(id), revision INTEGER NOT NULL DEFAULT 1,
verified_revision TEXT NOT NULL DEFAULT '', verified_at TEXT NULL, archived INTEGER NOT NULL DEFAULT 0,
legacy INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS inventory_batch_history (
id INTEGER PRIMARY KEY AUTOINCREMENT, batch_id INTEGER NOT NULL REFERENCES inventory_batches(id),
action TEXT NOT NULL, reason TEXT NOT NULL, snapshot_json TEXT NOT NULL, user_id INTEGER NOT NULL REFERENCES users(id),
created_at TEXT NOT NULL, operation_id TEXT NULL UNIQUE, payload_hash TEXT NULL);
CREATE INDEX IF NOT EXISTS ix_batch_history_batch ON inventory_batch_history(batch_id,id);
INSERT OR IGNORE INTO inventory_batch_control(batch_id,legacy) SELECT id,1 FROM inventory_batches;";
                m.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Dictionary key for a pair, e.g. product 12 and warehouse 3 give "12:3". Read also reuses
        /// it with session id first and product second for purchase lines.
        /// </summary>
        private static string Key(long p, long w) { return p + ":" + w; }
        /// <summary>
        /// Formats a decimal with the invariant culture, so 1.5 is always written as "1.5" and
        /// never with a comma.
        /// </summary>
        private static string D(decimal value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Parses whatever SQLite returned (text, integer or real) by going through its invariant
        /// string form.
        /// </summary>
        private static decimal Dec(object value) { return decimal.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture); }
        private static string Json(object value) { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16777216 }.Serialize(value); }
        /// <summary>
        /// Base64 SHA-256 of the UTF-8 JSON form. Revisions and payload hashes stay equal only
        /// while the serialized shape and property order of the hashed values stay the same.
        /// </summary>
        private static string Hash(object value) { using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Json(value)))); }
        /// <summary>
        /// Accepts only the exact yyyy-MM-dd form. Anything else, including the empty string Save
        /// writes for an unknown expiry, becomes null.
        /// </summary>
        private static DateTime? Date(string value) { DateTime d; return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? (DateTime?)d : null; }
        /// <summary>
        /// Reloads the user by id instead of trusting the passed object, so a user deactivated or
        /// re-permissioned since login is rejected. Returns the fresh record, which callers use for
        /// created_by and history.
        /// </summary>
        private static User Actor(User user, string permission)
        {
            User u = user == null ? null : new UserRepository().GetById(user.Id);
            if (u == null || !u.IsActive) throw new InvalidOperationException("Користувач недоступний.");
            PermissionService.Demand(u, permission, "працювати з партіями товарів");
            return u;
        }

        /// <summary>
        /// Uses a deferred transaction so the several queries in Read all see one consistent
        /// database state.
        /// </summary>
        public BatchSnapshot Load(User user, CancellationToken token = default(CancellationToken))
        {
            Actor(user, "inventory.view");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = c.BeginTransaction(true))
            {
                BatchSnapshot s = Read(c, tx, token);
                tx.Commit();
                return s;
            }
        }

        /// <summary>
        /// The optional scope adds the same filter to each query. Without a scope, every pair and
        /// batch in the database is read.
        /// </summary>
        internal static BatchSnapshot Read(SqliteConnection c, SqliteTransaction tx, CancellationToken token = default(CancellationToken), BatchReadScope scope = null)
        {
            token.ThrowIfCancellationRequested();
            // Step one: every product/warehouse pair that has either a stock movement or a batch.
            // UNION removes duplicate pairs, which keeps groups.Add from throwing on a repeated
            // key.
            Dictionary<string, BatchGroup> groups = new Dictionary<string, BatchGroup>();
            using (SqliteCommand m = c.CreateCommand())
            {
                m.Transaction = tx;
                m.CommandText = @"SELECT p.id,w.id,p.name,COALESCE(p.internal_code,''),COALESCE(p.sku,''),p.unit_name,
p.category_id,COALESCE(cat.name,'Без категорії'),p.mini_t400_tax_number,p.is_active,w.name,w.is_active,
COALESCE((SELECT group_concat(barcode,' ') FROM product_barcodes WHERE product_id=p.id),'')
FROM (SELECT product_id,warehouse_id FROM stock_movements" + (scope == null ? "" : scope.Where(""))
+ " UNION SELECT product_id,warehouse_id FROM inventory_batches" + (scope == null ? "" : scope.Where(""))
+ @") k
JOIN products p ON p.id=k.product_id JOIN warehouses w ON w.id=k.warehouse_id LEFT JOIN product_categories cat ON cat.id=p.category_id;";
                using (SqliteDataReader r = m.ExecuteReader())
                    while (r.Read())
                    {
                        token.ThrowIfCancellationRequested();
                        BatchGroup g = new BatchGroup
                        {
                            ProductId = r.GetInt64(0), WarehouseId = r.GetInt64(1), ProductName = r.GetString(2),
                            InternalCode = r.GetString(3), Sku = r.GetString(4), UnitName = r.GetString(5),
                            CategoryId = r.IsDBNull(6) ? (long?)null : r.GetInt64(6), CategoryName = r.GetString(7),
                            TaxGroup = r.GetInt32(8), ProductActive = r.GetInt64(9) != 0, WarehouseName = r.GetString(10),
                            WarehouseActive = r.GetInt64(11) != 0, Barcodes = r.GetString(12)
                        };
                        groups.Add(Key(g.ProductId, g.WarehouseId), g);
                    }
            }
            // Step two: sums stock and builds one running SHA-256 per pair over its movements.
            // Because rows are ordered by product, warehouse and id, each pair's rows are
            // contiguous and the hash covers them in id order.
            Dictionary<string, string> stockProofs = new Dictionary<string, string>();
            using (SqliteCommand m = c.CreateCommand())
            {
                m.Transaction = tx;
                m.CommandText = "SELECT id,product_id,warehouse_id,quantity,movement_type,COALESCE(reference_type,''),COALESCE(reference_id,0),created_at FROM stock_movements"
                    + (scope == null ? "" : scope.Where(""))
                    + " ORDER BY product_id,warehouse_id,id;";
                using (SHA256 sha = SHA256.Create())
                using (SqliteDataReader r = m.ExecuteReader())
                {
                    // Finalizes the running hash for the pair just finished, stores it under that
                    // key and resets the hasher for the next pair. It does nothing before the
                    // first row.
                    string previous = null; Action close = delegate { if (previous != null) { sha.TransformFinalBlock(new byte[0], 0, 0); stockProofs[previous] = Convert.ToBase64String(sha.Hash); sha.Initialize(); } };
                    while (r.Read())
                    {
                        token.ThrowIfCancellationRequested();
                        string key = Key(r.GetInt64(1), r.GetInt64(2));
                        BatchGroup g;
                        // Movement rows whose pair was not collected in step one are skipped.
                        if (!groups.TryGetValue(key, out g)) continue;
                        // A key change means the previous pair's rows are complete, so its hash is
                        // closed before the new pair starts.
                        if (key != previous) { close(); previous = key; }
                        decimal quantity = Dec(r.GetValue(3)); g.Stock += quantity;
                        // Each movement contributes one JSON line (id, quantity, type, reference
                        // type, reference id, time). Editing any of these in the ledger changes
                        // the proof, and with it the group's revisions.
                        byte[] row = System.Text.Encoding.UTF8.GetBytes(Json(new object[] { r.GetInt64(0), D(quantity), r.GetString(4), r.GetString(5), r.GetInt64(6), r.GetString(7) }) + "\n");
                        sha.TransformBlock(row, 0, row.Length, null, 0);
                    }
                    // Closes the last pair's hash. A pair with no movements gets no proof and is
                    // hashed as an empty string later.
                    close();
                }
            }
            // Step three: loads every batch together with its control row, supplier name, and
            // purchase session and purchase data.
            using (SqliteCommand m = c.CreateCommand())
            {
                m.Transaction = tx;
                m.CommandText = @"SELECT b.id,b.product_id,b.warehouse_id,COALESCE(b.batch_number,''),b.expiry_date,b.quantity,b.unit_cost,b.supplier_id,
COALESCE(s.name,''),b.purchase_session_id,COALESCE(ps.number,''),COALESCE(ps.status,''),p.warehouse_id,
EXISTS(SELECT 1 FROM purchase_items pi WHERE pi.session_id=b.purchase_session_id AND pi.product_id=b.product_id),
COALESCE(b.comment,''),ctl.revision,ctl.verified_revision,ctl.verified_at,ctl.archived,ctl.legacy,
COALESCE(p.supplier_id,0),COALESCE(ps.session_date,''),COALESCE(ps.purchase_id,0)
FROM inventory_batches b JOIN inventory_batch_control ctl ON ctl.batch_id=b.id LEFT JOIN suppliers s ON s.id=b.supplier_id
LEFT JOIN purchase_sessions ps ON ps.id=b.purchase_session_id LEFT JOIN purchases p ON p.id=ps.purchase_id"
+ (scope == null ? "" : scope.Where("b.")) + " ORDER BY b.id;";
                using (SqliteDataReader r = m.ExecuteReader())
                    while (r.Read())
                    {
                        token.ThrowIfCancellationRequested();
                        BatchGroup g;
                        // Batches whose pair was not collected are skipped.
                        if (!groups.TryGetValue(Key(r.GetInt64(1), r.GetInt64(2)), out g)) continue;
                        BatchEntry e = new BatchEntry
                        {
                            Id = r.GetInt64(0), Group = g, BatchNumber = r.GetString(3),
                            ExpiryDate = Date(r.GetString(4)), Quantity = Dec(r.GetValue(5)), UnitCost = Dec(r.GetValue(6)),
                            SupplierId = r.IsDBNull(7) ? (long?)null : r.GetInt64(7), SupplierName = r.GetString(8),
                            PurchaseSessionId = r.IsDBNull(9) ? (long?)null : r.GetInt64(9), SessionNumber = r.GetString(10),
                            SourceValid = r.IsDBNull(9) || (r.GetString(11) == "Posted" && !r.IsDBNull(12) && r.GetInt64(12) == g.WarehouseId && r.GetInt64(13) != 0 && (r.IsDBNull(7) ? 0 : r.GetInt64(7)) == r.GetInt64(20)),
                            SourceRevision = r.IsDBNull(9) ? null : Hash(new object[] { r.GetString(11), r.IsDBNull(12) ? 0 : r.GetInt64(12), r.GetInt64(20), r.GetString(21), r.GetInt64(22) }),
                            Comment = r.GetString(14), Revision = r.GetInt64(15), VerifiedRevision = r.GetString(16),
                            VerifiedAt = r.IsDBNull(17) ? (DateTime?)null : DateTime.Parse(r.GetString(17), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                            IsArchived = r.GetInt64(18) != 0,
                            IsLegacy = r.GetInt64(19) != 0
                        };
                        g.Entries.Add(e);
                    }
            }
            // Step four: purchase lines of every session that any batch references, keyed as
            // session:product. Each value holds (line id, quantity, unit cost).
            Dictionary<string, List<Tuple<long, decimal, decimal>>> source = new Dictionary<string, List<Tuple<long, decimal, decimal>>>();
            using (SqliteCommand m = c.CreateCommand())
            {
                m.Transaction = tx;
                m.CommandText = @"SELECT pi.id,pi.session_id,pi.product_id,pi.quantity,pi.unit_cost FROM purchase_items pi
WHERE pi.session_id IN (SELECT DISTINCT purchase_session_id FROM inventory_batches" + (scope == null ? " WHERE 1=1" : scope.Where("")) + " AND purchase_session_id IS NOT NULL)"
+ (scope == null ? "" : " AND " + scope.Products("pi.")) + " ORDER BY pi.id;";
                using (SqliteDataReader r = m.ExecuteReader())
                    while (r.Read())
                    {
                        token.ThrowIfCancellationRequested();
                        string key = Key(r.GetInt64(1), r.GetInt64(2));
                        List<Tuple<long, decimal, decimal>> items; if (!source.TryGetValue(key, out items)) source.Add(key, items = new List<Tuple<long, decimal, decimal>>());
                        items.Add(Tuple.Create(r.GetInt64(0), Dec(r.GetValue(3)), Dec(r.GetValue(4))));
                    }
            }
            // Sold quantities per batch, purchase-line origins and incoming transfer allocations
            // come from the flow and transfer repositories and are applied to the entries below.
            Dictionary<long, decimal> sold = BatchFlowRepository.SoldByBatch(c, tx, scope);
            Dictionary<long, BatchFlowRepository.Origin> origins = BatchFlowRepository.Origins(c, tx, sold, scope);
            Dictionary<long, TransferBatchAllocation> incoming = BatchTransferRepository.Incoming(c, tx, scope);
            foreach (KeyValuePair<string, BatchGroup> pair in groups)
            {
                BatchGroup g = pair.Value;
                // Consumed quantity defaults to zero for batches with no recorded sales.
                foreach (BatchEntry e in g.Entries) { decimal consumed; e.ConsumedQuantity = sold.TryGetValue(e.Id, out consumed) ? consumed : decimal.Zero; }
                foreach (BatchEntry entry in g.Entries)
                {
                    TransferBatchAllocation allocation;
                    if (!incoming.TryGetValue(entry.Id, out allocation)) continue;
                    entry.TransferSource = allocation.SourceDisplay;
                    // For a batch received by transfer, validity is recomputed here, not combined
                    // with the earlier check. It must have no session, the same supplier and cost
                    // as the allocation, and remaining plus consumed must not exceed the quantity
                    // received. Example: received 10, consumed 4, remaining 6 passes; remaining 7
                    // fails.
                    entry.SourceValid = entry.PurchaseSessionId == null && entry.SupplierId == allocation.SupplierId && entry.UnitCost == allocation.UnitCost && entry.ConsumedQuantity >= 0 && entry.Quantity + entry.ConsumedQuantity <= allocation.ReceivedQuantity;
                    entry.SourceRevision=Hash(new {allocation=allocation.Id,source=allocation.SourceBatchId,root=allocation.RootSessionId,rootItem=allocation.RootItemId,received=allocation.ReceivedQuantity,cost=allocation.UnitCost,supplier=allocation.SupplierId,consumed=entry.ConsumedQuantity});
                }
                foreach (BatchEntry entry in g.Entries.Where(x => x.PurchaseSessionId != null))
                {
                    // Lines for this batch's session and product. The list is empty when none
                    // remain, which the fallback check below treats as invalid.
                    List<Tuple<long, decimal, decimal>> items; source.TryGetValue(Key(entry.PurchaseSessionId.Value, g.ProductId), out items); items = items ?? new List<Tuple<long, decimal, decimal>>();
                    // Chains the header hash with the current purchase lines, so editing a line's
                    // quantity or cost changes the revision.
                    entry.SourceRevision = Hash(new { preserved = entry.SourceRevision, items = items });
                    BatchFlowRepository.Origin origin;
                    if (origins.TryGetValue(entry.Id, out origin))
                    {
                        entry.PurchaseItemId = origin.Item;
                        entry.SourceValid = entry.SourceValid && origin.Session == entry.PurchaseSessionId && origin.Product == g.ProductId && origin.Cost == entry.UnitCost && origin.Sold >= 0 && entry.Quantity + origin.Sold <= origin.Quantity;
                        entry.SourceRevision = Hash(new { preserved = entry.SourceRevision, origin = origin.Item, quantity = origin.Quantity, cost = origin.Cost, sold = origin.Sold });
                    }
                    else
                    {
                        entry.SourceValid = entry.SourceValid && items.Count > 0 && items.Select(x => x.Item3).Distinct().Count() == 1 && items[0].Item3 == entry.UnitCost
                            && g.Active.Where(x => x.PurchaseSessionId == entry.PurchaseSessionId).Sum(x => x.Quantity) + g.Entries.Where(x => x.PurchaseSessionId == entry.PurchaseSessionId).Sum(x => x.ConsumedQuantity) <= items.Sum(x => x.Item2);
                    }
                }
                string stockProof; stockProofs.TryGetValue(pair.Key, out stockProof);
                // Stock revision combines the movement proof with the source links of active
                // batches. Reconcile stores this value as the verified revision.
                g.StockRevision = Hash(new { stock = stockProof ?? "", links = g.Active.Select(x => new { x.Id, x.PurchaseSessionId, x.SourceValid, x.SourceRevision }) });
                // The group revision also covers activity flags, unit and every batch field,
                // archived ones included, so any change to the pair invalidates revisions clients
                // already hold.
                g.Revision = Hash(new { stock = g.StockRevision, product = g.ProductActive, warehouse = g.WarehouseActive, unit = g.UnitName, batches = g.Entries.Select(x => new { x.Id, x.Revision, x.BatchNumber, x.ExpiryDate, x.Quantity, x.UnitCost, x.SupplierId, x.PurchaseSessionId, x.Comment, x.VerifiedRevision, x.IsArchived }) });
            }
            BatchSnapshot snapshot = new BatchSnapshot { Groups = groups.Values.ToList(), LoadedLocal = DateTime.Now };
            // Flow rules are filled in after the per-group pass. The revision is then rehashed to
            // include them and the automation setting, so changing a rule also makes held
            // revisions stale.
            BatchFlowRepository.PopulateRules(c, tx, snapshot);
            foreach (BatchGroup g in snapshot.Groups) g.Revision = Hash(new { group = g.Revision, flow = g.FlowControlled, unknown = g.AllowUnknown, automation = snapshot.AutomationEnabled });
            return snapshot;
        }
        /// <summary>
        /// Optimistic concurrency check. The caller's revision must be non-empty and equal the
        /// freshly computed one; a missing pair fails the same way, and the message tells the user
        /// nothing was written.
        /// </summary>
        private static BatchGroup Group(BatchSnapshot snapshot, long product, long warehouse, string revision)
        {
            BatchGroup g = snapshot.Groups.SingleOrDefault(x => x.ProductId == product && x.WarehouseId == warehouse);
            if (g == null || string.IsNullOrEmpty(revision) || g.Revision != revision)
                throw new InvalidOperationException("Склад або партії змінилися. Оновіть дані й повторіть звірку; старі дані не записано.");
            return g;
        }

        /// <summary>
        /// Lists posted purchase sessions that can supply this pair. With a batch id, the session
        /// that batch came from is narrowed to its exact purchase line.
        /// </summary>
        public List<BatchSource> Sources(long product, long warehouse, User user, long? batchId = null)
        {
            Actor(user, "purchases.view");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = c.BeginTransaction(true))
            {
                List<BatchSource> sources = ReadSources(c, tx, product, warehouse);
                if (batchId.HasValue)
                {
                    BatchFlowRepository.Origin origin;
                    if (BatchFlowRepository.Origins(c, tx, null, null).TryGetValue(batchId.Value, out origin))
                    {
                        BatchSource source = sources.SingleOrDefault(x => x.Id == origin.Session);
                        if (source != null)
                        {
                            source.UnitCost = origin.Cost;
                            source.Quantity = origin.Quantity - origin.Sold;
                            source.PriceAmbiguous = false;
                            source.Number += " / рядок " + origin.Item.ToString();
                        }
                    }
                }
                tx.Commit(); return sources;
            }
        }

        /// <summary>
        /// Returns the product:warehouse keys touched by one posted session, and throws when the
        /// session is not posted or has no lines.
        /// </summary>
        public List<string> SessionGroups(long sessionId, User user)
        {
            Actor(user, "purchases.view");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand m = c.CreateCommand())
            {
                m.CommandText = @"SELECT DISTINCT pi.product_id,p.warehouse_id FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id
JOIN purchase_items pi ON pi.session_id=ps.id WHERE ps.id=@id AND ps.status='Posted';";
                m.Parameters.AddWithValue("@id", sessionId);
                List<string> groups = new List<string>();
                using (SqliteDataReader r = m.ExecuteReader()) while (r.Read()) groups.Add(Key(r.GetInt64(0), r.GetInt64(1)));
                if (groups.Count == 0) throw new InvalidOperationException("Оберіть проведену закупівельну сесію з товарами.");
                return groups;
            }
        }

        /// <summary>
        /// Folds purchase lines into one entry per posted session, newest session first. Quantities
        /// are summed and the unit cost of the last line read is kept.
        /// </summary>
        private static List<BatchSource> ReadSources(SqliteConnection c, SqliteTransaction tx, long product, long warehouse)
        {
            List<BatchSource> sources = new List<BatchSource>();
            using (SqliteCommand m = c.CreateCommand())
            {
                m.Transaction = tx;
                m.CommandText = @"SELECT ps.id,ps.number,ps.session_date,p.supplier_id,COALESCE(s.name,p.supplier_name,''),pi.quantity,pi.unit_cost
FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id JOIN purchase_items pi ON pi.session_id=ps.id
LEFT JOIN suppliers s ON s.id=p.supplier_id WHERE ps.status='Posted' AND pi.product_id=@product AND p.warehouse_id=@warehouse ORDER BY ps.id DESC,pi.id;";
                m.Parameters.AddWithValue("@product", product); m.Parameters.AddWithValue("@warehouse", warehouse);
                using (SqliteDataReader r = m.ExecuteReader())
                    while (r.Read())
                    {
                        long id = r.GetInt64(0); decimal qty = Dec(r.GetValue(5)), cost = Dec(r.GetValue(6));
                        BatchSource source = sources.FirstOrDefault(x => x.Id == id);
                        if (source == null) sources.Add(source = new BatchSource { Id = id, Number = r.GetString(1), Date = DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture), SupplierId = r.IsDBNull(3) ? new long?() : r.GetInt64(3), SupplierName = r.GetString(4), Status = "Posted" });
                        // A cost change after a positive running quantity marks the session as
                        // ambiguous. Example: 3 at 10 then 2 at 12 gives quantity 5, cost 12 and
                        // ambiguous. A zero-quantity first line does not trigger the flag.
                        if (source.Quantity > 0 && source.UnitCost != cost) source.PriceAmbiguous = true;
                        source.Quantity += qty; source.UnitCost = cost;
                    }
            }
            return sources;
        }

        /// <summary>
        /// Idempotent create-or-update keyed by OperationId. A retry with the same normalized data
        /// returns the batch id recorded the first time.
        /// </summary>
        public long Save(BatchSaveRequest input, User user)
        {
            User actor = Actor(user, "inventory.count");
            if (input == null || input.OperationId == Guid.Empty) throw new InvalidOperationException("Немає ідентифікатора збереження.");
            // Works on a normalized copy (trimmed texts, date without time), so the payload hash
            // does not depend on whitespace or time of day in the input.
            BatchSaveRequest r = new BatchSaveRequest
            {
                OperationId = input.OperationId, Id = input.Id, ProductId = input.ProductId, WarehouseId = input.WarehouseId,
                GroupRevision = input.GroupRevision, BatchNumber = (input.BatchNumber ?? "").Trim(),
                ExpiryDate = input.ExpiryDate == null ? (DateTime?)null : input.ExpiryDate.Value.Date,
                Quantity = input.Quantity, UnitCost = input.UnitCost, SupplierId = input.SupplierId, PurchaseSessionId = input.PurchaseSessionId,
                Comment = (input.Comment ?? "").Trim(), Reason = (input.Reason ?? "").Trim()
            };
            Validate(r.Quantity, r.UnitCost);
            if (r.BatchNumber.Length > 100 || r.Comment.Length > 2000 || r.Reason.Length > 1000 || r.Reason.Length == 0)
                throw new InvalidOperationException("Укажіть причину: до 1000 символів; номер до 100, коментар до 2000.");
            if (r.ExpiryDate != null && (r.ExpiryDate.Value.Year < 2000 || r.ExpiryDate.Value.Year > 2100))
                throw new InvalidOperationException("Перевірте термін: 2000–2100 рік або «невідомий».");
            // Hashed before supplier and cost are overwritten from the purchase source below, so a
            // replay is compared with what the client sent.
            string hash = Hash(r);
            string operation = r.OperationId.ToString("N");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                // Replay check inside the write transaction. The UNIQUE operation_id column also
                // rejects a second history row with the same id.
                using (SqliteCommand m = c.CreateCommand())
                {
                    m.Transaction = tx;
                    m.CommandText = "SELECT batch_id,payload_hash FROM inventory_batch_history WHERE operation_id=@op;";
                    m.Parameters.AddWithValue("@op", operation);
                    using (SqliteDataReader d = m.ExecuteReader())
                        if (d.Read())
                        {
                            if (d.GetString(1) != hash) throw new InvalidOperationException("Повтор операції містить інші дані.");
                            return d.GetInt64(0);
                        }
                }
                // The full snapshot is read inside the write transaction, so every check below
                // uses the same data that is then written.
                BatchGroup group = Group(Read(c, tx, CancellationToken.None, null), r.ProductId, r.WarehouseId, r.GroupRevision);
                BatchEntry existingEntry = r.Id == 0 ? null : group.Entries.SingleOrDefault(x => x.Id == r.Id);
                if (r.Id != 0 && (existingEntry == null || existingEntry.IsArchived))
                    throw new InvalidOperationException("Партія недоступна для редагування.");
                // For an inactive product or warehouse, the only edit allowed is setting an
                // existing batch to zero so it can be archived.
                if (!group.ProductActive || !group.WarehouseActive)
                    if (existingEntry == null || r.Quantity != 0) throw new InvalidOperationException("Товар або склад неактивні. Дозволено лише обнулити попередній запис для архівування.");
                List<BatchEntry> active = group.Active.Where(x => x.Id != r.Id).ToList();
                // Positive quantities must fit the stock. Example: stock 10 with other active
                // batches at 6 accepts at most 4, so a request for 5 fails. Negative stock blocks
                // any positive quantity.
                if (r.Quantity > 0)
                    if (group.Stock < 0 || active.Sum(x => x.Quantity) + r.Quantity > group.Stock)
                        throw new InvalidOperationException("Зареєстровано більше, ніж є на складі. Спочатку виправте кількості інших партій або проведіть складську інвентаризацію.");
                // Duplicate means the same number (ignoring case), the same expiry, including both
                // unknown, and the same session among the other active batches. An empty batch
                // number is never treated as a duplicate.
                if (!string.IsNullOrEmpty(r.BatchNumber) && active.Any(x => string.Equals(x.BatchNumber, r.BatchNumber, StringComparison.OrdinalIgnoreCase) && x.ExpiryDate == r.ExpiryDate && x.PurchaseSessionId == r.PurchaseSessionId))
                    throw new InvalidOperationException("Така партія вже є. Відредагуйте наявний запис замість дублювання.");
                if (existingEntry != null && existingEntry.PurchaseSessionId != r.PurchaseSessionId)
                    throw new InvalidOperationException("Джерело існуючої партії не змінюється. Обнуліть і архівуйте запис, якщо його створено помилково.");
                TransferBatchAllocation transferAllocation;
                if (existingEntry != null && BatchTransferRepository.Incoming(c, tx, null).TryGetValue(existingEntry.Id, out transferAllocation)) BatchTransferRepository.ValidateEdit(r, existingEntry, transferAllocation);
                // A session-linked batch also needs purchases.view, and its cost and supplier are
                // always taken from the session rather than from the request.
                if (r.PurchaseSessionId != null)
                {
                    Actor(user, "purchases.view");
                    BatchSource source = ReadSources(c, tx, r.ProductId, r.WarehouseId).SingleOrDefault(x => x.Id == r.PurchaseSessionId);
                    BatchFlowRepository.Origin origin = null;
                    // An existing batch tied to a known purchase line is measured against that
                    // line's remaining quantity. Otherwise the session total is reduced by what
                    // every batch of this pair from the session has consumed.
                    if (existingEntry != null && existingEntry.PurchaseItemId != null && BatchFlowRepository.Origins(c, tx, null, null).TryGetValue(existingEntry.Id, out origin) && source != null)
                    {
                        source.UnitCost = origin.Cost; source.Quantity = origin.Quantity - origin.Sold; source.PriceAmbiguous = false;
                    }
                    else if (source != null) source.Quantity -= group.Entries.Where(x => x.PurchaseSessionId == source.Id).Sum(x => x.ConsumedQuantity);
                    if (source == null && r.Quantity > 0) throw new InvalidOperationException("Джерело більше не проведене або не містить цього товару на складі.");
                    if (source != null)
                    {
                        if (source.PriceAmbiguous && r.Quantity > 0) throw new InvalidOperationException("У сесії є кілька цін цього товару. Потрібна прив'язка до конкретного рядка; поки створіть ручний запис із поясненням.");
                        // With a known line, only the requested quantity counts. Otherwise the
                        // other active batches from the session count too. Example: session 15
                        // with 2 consumed leaves 13; others hold 8, so at most 5 is allowed.
                        if ((origin == null ? active.Where(x => x.PurchaseSessionId == source.Id).Sum(x => x.Quantity) : 0) + r.Quantity > source.Quantity) throw new InvalidOperationException("Кількість партій перевищує кількість товару в сесії закупівлі.");
                        r.SupplierId = source.SupplierId; r.UnitCost = source.UnitCost;
                    }
                }
                else if (r.SupplierId != null)
                    using (SqliteCommand _ = c.CreateCommand())
                    {
                        // A manual supplier must exist and be active, unless the quantity is zero.
                        _.Transaction = tx; _.CommandText = "SELECT COUNT(*) FROM suppliers WHERE id=@id AND is_active=1;"; _.Parameters.AddWithValue("@id", r.SupplierId.Value);
                        if (Convert.ToInt32(_.ExecuteScalar()) != 1 && r.Quantity > 0) throw new InvalidOperationException("Постачальник неактивний або не існує.");
                    }
                string at = DateTime.UtcNow.ToString("o");
                long id;
                using (SqliteCommand m = c.CreateCommand())
                {
                    m.Transaction = tx;
                    // An update never changes product, warehouse or session. Those columns are
                    // written only on insert, and a session change was already rejected above.
                    m.CommandText = existingEntry == null
                        ? "INSERT INTO inventory_batches(product_id,warehouse_id,batch_number,expiry_date,quantity,unit_cost,supplier_id,purchase_session_id,comment,created_by,created_at,updated_at)\nVALUES(@p,@w,@number,@expiry,@qty,@cost,@supplier,@source,@comment,@user,@now,@now); SELECT last_insert_rowid();"
                        : "UPDATE inventory_batches SET batch_number=@number,expiry_date=@expiry,quantity=@qty,unit_cost=@cost,supplier_id=@supplier,comment=@comment,updated_at=@now WHERE id=@id; SELECT @id;";
                    m.Parameters.AddWithValue("@id", r.Id); m.Parameters.AddWithValue("@p", r.ProductId); m.Parameters.AddWithValue("@w", r.WarehouseId);
                    // An unknown expiry is stored as an empty string, which Date reads back as
                    // null.
                    m.Parameters.AddWithValue("@number", r.BatchNumber); m.Parameters.AddWithValue("@expiry", r.ExpiryDate == null ? "" : r.ExpiryDate.Value.ToString("yyyy-MM-dd"));
                    m.Parameters.AddWithValue("@qty", D(r.Quantity)); m.Parameters.AddWithValue("@cost", D(r.UnitCost)); m.Parameters.AddWithValue("@supplier", (object)r.SupplierId ?? DBNull.Value);
                    m.Parameters.AddWithValue("@source", (object)r.PurchaseSessionId ?? DBNull.Value);
                    m.Parameters.AddWithValue("@comment", r.Comment); m.Parameters.AddWithValue("@user", actor.Id); m.Parameters.AddWithValue("@now", at);
                    id = Convert.ToInt64(m.ExecuteScalar());
                }
                if (existingEntry == null)
                    using (SqliteCommand m = c.CreateCommand())
                    {
                        // New batches get a non-legacy control row. Without it, Read's inner join
                        // would hide the new batch and the re-read below would fail.
                        m.Transaction = tx; m.CommandText = "INSERT INTO inventory_batch_control(batch_id,legacy)VALUES(@id,0);"; m.Parameters.AddWithValue("@id", id); m.ExecuteNonQuery();
                    }
                using (SqliteCommand m = c.CreateCommand())
                {
                    // Any change to a batch clears verification for all batches of the pair and
                    // bumps their revisions, so the pair has to be reconciled again.
                    m.Transaction = tx; m.CommandText = "UPDATE inventory_batch_control SET verified_revision='',verified_at=NULL,revision=revision+1 WHERE batch_id IN (SELECT id FROM inventory_batches WHERE product_id=@p AND warehouse_id=@w);";
                    m.Parameters.AddWithValue("@p", r.ProductId); m.Parameters.AddWithValue("@w", r.WarehouseId); m.ExecuteNonQuery();
                }
                // Re-reads so the history snapshot shows the stored values, including the cost and
                // supplier forced from the purchase source.
                BatchEntry entry = Read(c, tx, CancellationToken.None, null).Groups.Single(x => x.ProductId == r.ProductId && x.WarehouseId == r.WarehouseId).Entries.Single(x => x.Id == id);
                History(c, tx, entry, existingEntry == null ? "Створено" : "Змінено", r.Reason, actor.Id, at, operation, hash);
                BeforeCommit();
                tx.Commit();
                return id;
            }
        }
        /// <summary>
        /// Marks all active batches of a pair as verified against the current stock revision. The
        /// stock itself is left unchanged.
        /// </summary>
        public void Reconcile(long product, long warehouse, string revision, string reason, User user)
        {
            User actor = Actor(user, "inventory.count"); Reason(reason);
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                BatchGroup group = Group(Read(c, tx, CancellationToken.None, null), product, warehouse, revision);
                // Reconcile requires non-negative stock, registered quantity no higher than stock,
                // no negative active batch and a valid source for every active batch with positive
                // quantity.
                if (group.Stock < 0 || group.Registered > group.Stock || group.Active.Any(x => x.Quantity < 0 || x.Quantity > 0 && !x.SourceValid))
                    throw new InvalidOperationException("Спочатку виправте кількості та джерела партій або складський залишок. Звірка не змінює загальний склад.");
                if (!group.Active.Any()) throw new InvalidOperationException("Немає зареєстрованих партій для звірки.");
                string at = DateTime.UtcNow.ToString("o");
                foreach (BatchEntry entry in group.Active)
                {
                    using (SqliteCommand m = c.CreateCommand())
                    {
                        m.Transaction = tx; m.CommandText = "UPDATE inventory_batch_control SET verified_revision=@revision,verified_at=@now,revision=revision+1 WHERE batch_id=@id;";
                        m.Parameters.AddWithValue("@revision", group.StockRevision); m.Parameters.AddWithValue("@now", at); m.Parameters.AddWithValue("@id", entry.Id); m.ExecuteNonQuery();
                    }
                    // Updates the in-memory entry so the history snapshot records the new
                    // verification.
                    entry.VerifiedRevision = group.StockRevision; entry.VerifiedAt = DateTime.Parse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    History(c, tx, entry, "Звірено зі складом", reason, actor.Id, at, null, null);
                }
                BeforeCommit(); tx.Commit();
            }
        }
        /// <summary>
        /// Archives only an existing, unarchived batch whose quantity is already zero. The group
        /// revision is checked after that and must still match.
        /// </summary>
        public void Archive(long id, string revision, string reason, User user)
        {
            User actor = Actor(user, "inventory.count"); Reason(reason);
            using (SqliteConnection c = Database.OpenConnection()) using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
            {
                BatchSnapshot before = Read(c, tx, CancellationToken.None, null);
                BatchEntry entry = before.Groups.SelectMany(x => x.Entries).SingleOrDefault(x => x.Id == id);
                if (entry == null || entry.IsArchived || entry.Quantity != 0) throw new InvalidOperationException("Архівувати можна лише наявну партію з нульовою кількістю.");
                Group(before, entry.Group.ProductId, entry.Group.WarehouseId, revision);
                using (SqliteCommand m = c.CreateCommand())
                {
                    // Archiving also clears verification and bumps the revision of this one batch.
                    m.Transaction = tx; m.CommandText = "UPDATE inventory_batch_control SET archived=1,revision=revision+1,verified_revision='',verified_at=NULL WHERE batch_id=@id;";
                    m.Parameters.AddWithValue("@id", id); m.ExecuteNonQuery();
                }
                entry.IsArchived = true;
                History(c, tx, entry, "Архівовано", reason, actor.Id, DateTime.UtcNow.ToString("o"), null, null);
                BeforeCommit(); tx.Commit();
            }
        }

        private static void Validate(decimal qty, decimal cost)
        {
            // Ranges are inclusive. Rounding detects excess decimals: 1.2345 rounds to 1.234,
            // which differs, so it is rejected, while 1.234 passes.
            if (qty < 0 || qty > 1000000 || decimal.Round(qty, 3) != qty) throw new InvalidOperationException("Кількість: 0–1 млн, до 3 десяткових знаків.");
            if (cost < 0 || cost > 1000000000m || decimal.Round(cost, 4) != cost) throw new InvalidOperationException("Собівартість: 0–1 млрд, до 4 десяткових знаків.");
        }
        private static void Reason(string value) { if (string.IsNullOrWhiteSpace(value) || value.Length > 1000) throw new InvalidOperationException("Укажіть причину або примітку звірки, до 1000 символів."); }
        private static void BeforeCommit()
        {
            // Does nothing unless the database reports an automated test context and a callback is
            // set.
            if (Database.IsAutomatedTestContext && TestBeforeCommit != null) TestBeforeCommit();
        }
        /// <summary>
        /// Records one history row with a JSON snapshot of the entry and one audit entry, both
        /// inside the caller's transaction. The reason must not be null because it is trimmed here.
        /// </summary>
        internal static void History(SqliteConnection c, SqliteTransaction tx, BatchEntry entry, string action, string reason, long user, string at, string operation = null, string hash = null)
        {
            // Decimals are stored as invariant strings so the snapshot text does not depend on the
            // current culture.
            string snapshot = Json(new { code = entry.InternalCode, product = entry.ProductName, warehouse = entry.WarehouseName, number = entry.BatchNumber, expiry = entry.ExpiryDisplay, quantity = D(entry.Quantity), unit = entry.UnitName, cost = D(entry.UnitCost), supplier = entry.SupplierName, source = entry.SourceDisplay, comment = entry.Comment, archived = entry.IsArchived, verified = entry.VerifiedRevision, stock = D(entry.Stock) });
            using (SqliteCommand m = c.CreateCommand())
            {
                m.Transaction = tx;
                m.CommandText = "INSERT INTO inventory_batch_history(batch_id,action,reason,snapshot_json,user_id,created_at,operation_id,payload_hash)VALUES(@id,@action,@reason,@snapshot,@user,@at,@op,@hash);";
                m.Parameters.AddWithValue("@id", entry.Id); m.Parameters.AddWithValue("@action", action); m.Parameters.AddWithValue("@reason", reason.Trim());
                m.Parameters.AddWithValue("@snapshot", snapshot); m.Parameters.AddWithValue("@user", user); m.Parameters.AddWithValue("@at", at);
                // Reconcile and Archive pass no operation id. Their NULLs are stored as such, and
                // SQLite allows any number of NULLs in a UNIQUE column.
                m.Parameters.AddWithValue("@op", (object)operation ?? DBNull.Value); m.Parameters.AddWithValue("@hash", (object)hash ?? DBNull.Value);
                m.ExecuteNonQuery();
            }
            ReplenishmentRepository.Audit(c, tx, user, "INVENTORY_BATCH_CONTROL", "InventoryBatch", entry.Id, action + "; " + reason, at);
        }
        /// <summary>
        /// Returns a batch's history newest first. Rows whose user record is missing are dropped by
        /// the inner join.
        /// </summary>
        public List<BatchHistoryRow> History(long id, User user)
        {
            Actor(user, "inventory.view");
            List<BatchHistoryRow> rows = new List<BatchHistoryRow>();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand m = c.CreateCommand())
            {
                m.CommandText = @"SELECT h.id,h.created_at,h.action,u.display_name,h.reason,h.snapshot_json FROM inventory_batch_history h JOIN users u ON u.id=h.user_id WHERE h.batch_id=@id ORDER BY h.id DESC;";
                m.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader r = m.ExecuteReader()) while (r.Read()) rows.Add(new BatchHistoryRow { Id = r.GetInt64(0), At = DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), Action = r.GetString(2), Author = r.GetString(3), Reason = r.GetString(4), Snapshot = r.GetString(5) });
            }
            return rows;
        }
    }
}
