/*
 * Runs one long regression scenario against the batch and expiry register on an isolated test
 * database, using the real repositories plus raw SQL to set up and tamper with data. It fails fast
 * with InvalidOperationException on the first unmet expectation. One fixture product with stock, a
 * barcode and a category is reused throughout, so each step depends on quantities, revisions and
 * reconciliation state left by earlier steps. Checks counts every assertion, including rejections,
 * and the run ends by requiring at least fifty.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Views;

namespace NorvaFen.Infrastructure
{
    internal static class BatchExpirySelfTest
    {
        /// <summary>
        /// Number of assertions made by the latest Run. Reject also goes through Check, so expected
        /// rejections are counted too.
        /// </summary>
        public static int Checks { get; private set; }

        internal static void Run()
        {
            // The run inserts categories, products, suppliers, purchases, roles and users and
            // never removes them, so it refuses any database not flagged as an automated-test
            // context.
            if (!Database.IsAutomatedTestContext)
                throw new InvalidOperationException("Batch tests require an isolated automated-test database.");
            // Reset so the final coverage check counts only this run.
            Checks = 0;
            // User 1 is the acting account for every repository call, and raw inserts below also
            // hard-code user 1.
            var user=new UserRepository().GetById(1); var repo=new BatchExpiryRepository();
            var category=new ProductRepository().AddCategory("Batch isolated fixtures");
            // The product is inserted directly with the SKU, internal code, leading '=' name, tax
            // number 3 and category that the later search, filter and CSV checks match against.
            long product; using (var c=Database.OpenConnection()) using(var cmd=c.CreateCommand()){ cmd.CommandText="INSERT INTO products(internal_code,sku,name,category_id,unit_name,purchase_price,retail_price,minimum_stock,is_active,mini_t400_tax_number,created_at,updated_at)VALUES('98901','ЇЖАК-BATCH','=ВОДА тестова',@category,'л',5,10,0,1,3,@at,@at);SELECT last_insert_rowid();"; cmd.Parameters.AddWithValue("@category",category); cmd.Parameters.AddWithValue("@at",DateTime.UtcNow.ToString("o")); product=Convert.ToInt64(cmd.ExecuteScalar()); }
            // Stock starts at 10 from one movement. The baselines let a later check show that
            // register operations write no stock movements or purchase sessions.
            Movement(product,10m); Execute("INSERT INTO product_barcodes(product_id,barcode)VALUES("+product+",'4820111000123');"); var stockBefore=Stock(product); var movesBefore=Count("stock_movements"); var postedBefore=Count("purchase_sessions");
            // 4125m/1000 is exactly 4.125 in decimal. The cost of 5.0050 keeps four places so a
            // lossy round trip would show up.
            var first=Request(repo,user,product,"ЇЖАК-ПАРТІЯ",4125m/1000,DateTime.Today.AddDays(7));first.UnitCost=5.0050m;
            // Saving the same request object twice must return the same id and leave a single
            // entry.
            var id=repo.Save(first,user); Check(id>0,"Created.");Check(repo.Save(first,user)==id && Group(repo,user,product).Entries.Count==1,"Idempotent retry.");
            // The same request with quantity off by 0.001 must be refused; the quantity is then
            // restored for later use.
            first.Quantity=4124m/1000;Reject(()=>repo.Save(first,user),"Changed retry payload rejected.");first.Quantity=4125m/1000;
            var g=Group(repo,user,product); Check(!g.IsReconciled && g.Unassigned==null,"Never presents unverified recorded quantity as real batch stock.");
            Check(repo.Load(user,CancellationToken.None).Rows.Any(x=>x.Group.ProductId==product&&x.IsVirtual&&x.Quantity==10m),"Unverified warehouse placeholder explicit.");
            repo.Reconcile(product,1,g.Revision,"Перевірено фізично",user);
            // After reconciliation the unassigned part is the 10 units of stock minus the 4.125
            // batch, that is 5.875.
            g=Group(repo,user,product); Check(g.IsReconciled && g.Unassigned==5875m/1000 && g.Active.Single().UnitCost==5.0050m,"Decimal precision and reconciliation.");
            Check(g.FefoHint(DateTime.Today).Contains("ЇЖАК-ПАРТІЯ") && g.FefoHint(DateTime.Today).Contains("без відомого"),"FEFO known-date hint warns on unknown allocation.");
            // All these criteria must match together. The two expected rows are the named batch
            // and the remainder without a known expiry.
            var bundle=repo.Load(user,CancellationToken.None); var f=new BatchFilter{Search="вода", CategoryId=category, TaxGroup=3,WarehouseId=1,ActiveState=1};
            Check(f.Apply(bundle,DateTime.Today).Count==2,"Intersected Ukrainian filters with unknown remainder.");
            f.Search="їжак-batch"; Check(f.Apply(bundle,DateTime.Today).Count==2,"Unicode SKU."); f.Search="4820111000123"; Check(f.Apply(bundle,DateTime.Today).Count==2,"Barcode."); f.Search="98901"; Check(f.Apply(bundle,DateTime.Today).Count==2,"Code.");
            // The batch expires seven days from today, so SoonDays 7 includes it and SoonDays 6
            // leaves no rows.
            f.State="Soon";f.SoonDays=7; Check(f.Apply(bundle,DateTime.Today).Count==1,"Inclusive soon boundary.");f.SoonDays=6;Check(f.Apply(bundle,DateTime.Today).Count==0,"Outside soon boundary.");
            f.State="Unknown"; Check(f.Apply(bundle,DateTime.Today).Count==1,"Unknown is not valid stock with fabricated expiry.");
            f.State="Expired"; Check(f.Apply(bundle,DateTime.Today).Count==0,"Future date not expired.");
            f.State="All"; f.TaxGroup=2; Check(f.Apply(bundle,DateTime.Today).Count==0,"Tax mismatch."); f.TaxGroup=3; f.SupplierId=999999; Check(f.Apply(bundle,DateTime.Today).Count==0,"Supplier mismatch.");
            // The product has a category, so CategoryId 0 yields nothing; ActiveState 2 also
            // yields nothing for this active product. ActiveState 0 is left set for the CSV
            // export.
            f.SupplierId=null;f.CategoryId=0;Check(f.Apply(bundle,DateTime.Today).Count==0,"Uncategorized filter."); f.CategoryId=category;f.ActiveState=2; Check(f.Apply(bundle,DateTime.Today).Count==0,"Inactive filter."); f.ActiveState=0;
            // The name's leading '=' must come out prefixed with an apostrophe.
            var csv=BatchExpiryWorkspaceView.Csv(f,bundle.Rows.Where(x=>x.Group.ProductId==product),DateTime.Now); Check(csv.Contains("'=ВОДА")&&csv.Contains("не підсумовуються")&&csv.Contains("Невідомий"),"CSV formula guard and honest quantity semantics.");
            // The search text is dropped on save and reloads as an empty string, while the
            // threshold and category persist for user 1.
            var settings=new BatchExpirySettingsService(); settings.Save(1,new BatchFilter{SoonDays=30,CategoryId=category,Search="private search"}); Check(settings.Load(1).SoonDays==30&&settings.Load(1).CategoryId==category&&settings.Load(1).Search=="","Per-user filters/threshold; no persisted search text.");
            // Adding any batch clears reconciliation for the whole group, and a missing expiry
            // stays null.
            var unknown=Request(repo,user,product,"Без терміну",1m,null);var unknownId=repo.Save(unknown,user);g=Group(repo,user,product);Check(!g.IsReconciled&&g.Entries.Single(x=>x.Id==unknownId).ExpiryDate==null,"No six-month date default; editing invalidates whole allocation.");
            var expired=Request(repo,user,product,"Прострочена",1m,DateTime.Today.AddDays(-1));var expiredId=repo.Save(expired,user);
            // The batch dated yesterday is the only expired one; the entry with no expiry is not
            // counted.
            Check(new BatchFilter{CategoryId=category,State="Expired"}.Apply(repo.Load(user,CancellationToken.None),DateTime.Today).Count==1,"Expired register excludes unknown.");
            // Allocated so far: 4.125 + 1 + 1 = 6.125 of 10 units, so another 5 exceeds stock and
            // is refused.
            var bad=Request(repo,user,product,"Надлишок",5m,DateTime.Today);Reject(()=>repo.Save(bad,user),"Above warehouse stock.");
            // A quantity of 0.0001 is refused, although 4.125 was accepted above.
            bad=Request(repo,user,product,"Точність",0.0001m,null);Reject(()=>repo.Save(bad,user),"Quantity precision.");
            // A cost of 0.00001 is refused, although 5.0050 was accepted above. The same request
            // is reused, so each field is reset before the next case.
            bad.Quantity=1;bad.UnitCost=0.00001m;Reject(()=>repo.Save(bad,user),"Cost precision.");bad.UnitCost=-1;Reject(()=>repo.Save(bad,user),"Negative cost.");bad.UnitCost=1;bad.Quantity=-1;Reject(()=>repo.Save(bad,user),"Negative quantity.");
            // Differs from the first batch name only in letter case and must still count as a
            // duplicate.
            var duplicate=Request(repo,user,product,"їжак-партія",1m,DateTime.Today.AddDays(7));Reject(()=>repo.Save(duplicate,user),"Duplicate named batch.");
            // The request captures the revision before Reconcile runs, so saving it afterwards
            // must fail as stale.
            var stale=Request(repo,user,product,"Старе вікно",1m,null);g=Group(repo,user,product);repo.Reconcile(product,1,g.Revision,"Повторна звірка",user);Reject(()=>repo.Save(stale,user),"Stale group revision.");
            // A sale-like movement of −1 brings stock to 9 and must drop verification. The
            // revision read before it can no longer reconcile, and the FEFO hint must open with a
            // warning instead of a recommendation.
            g=Group(repo,user,product);var oldRevision=g.Revision;Movement(product,-1);Check(!Group(repo,user,product).IsReconciled,"Sale / any later movement invalidates prior verified allocation.");Reject(()=>repo.Reconcile(product,1,oldRevision,"Старі дані",user),"Stale reconciliation.");Check(Group(repo,user,product).FefoHint(DateTime.Today).StartsWith("Спочатку"),"No FEFO recommendation from stale quantities.");
            // The static TestBeforeCommit hook throws inside Save. It is cleared in finally so
            // later saves are unaffected, and neither the batch rows nor the first batch's history
            // may change.
            var history=repo.History(id,user).Count;var rollback=Request(repo,user,product,"ROLLBACK",1,null);var recordsBefore=Count("inventory_batches");BatchExpiryRepository.TestBeforeCommit=()=>{throw new InvalidOperationException("injected rollback");};try{Reject(()=>repo.Save(rollback,user),"Injected failure.");}finally{BatchExpiryRepository.TestBeforeCommit=null;}Check(Count("inventory_batches")==recordsBefore&&repo.History(id,user).Count==history,"Rollback register and audit/history.");
            // Stock must equal the baseline minus only the −1 movement, with exactly one new
            // movement and no new purchase sessions.
            Check(Stock(product)==stockBefore-1&&Count("stock_movements")==movesBefore+1&&Count("purchase_sessions")==postedBefore,"Register never changes stock/purchases.");
            // The first batch still holds 4.125, so it cannot be archived.
            Reject(()=>repo.Archive(id,Group(repo,user,product).Revision,"Архів",user),"Positive quantity cannot be archived.");
            // Reusing the expired batch's id turns this into an edit that sets its quantity to 0,
            // which makes archiving possible. The snapshot is taken before archiving to show the
            // archive does not rewrite it.
            var savedExpired=Request(repo,user,product,"Прострочена",0,DateTime.Today.AddDays(-1));savedExpired.Id=expiredId;repo.Save(savedExpired,user);
            var snapshot=repo.History(expiredId,user).Last().Snapshot;
            repo.Archive(expiredId,Group(repo,user,product).Revision,"Виправлено помилковий запис",user);
            Check(Group(repo,user,product).Entries.Single(x=>x.Id==expiredId).IsArchived,"Archive preserves record.");
            f=new BatchFilter{CategoryId=category};Check(!f.Apply(repo.Load(user,CancellationToken.None),DateTime.Today).Any(x=>x.Id==expiredId),"Archive hidden by default.");
            f.IncludeArchive=true;Check(f.Apply(repo.Load(user,CancellationToken.None),DateTime.Today).Any(x=>x.Id==expiredId),"Explicit archive filter.");
            Check(repo.History(expiredId,user).Last().Snapshot==snapshot&&BatchHistoryWindow.SnapshotText(snapshot).Contains("Прострочена"),"Immutable readable history.");
            // The token is cancelled before Load starts, so Load must throw
            // OperationCanceledException.
            var cancellation=new CancellationTokenSource();cancellation.Cancel();bool cancelled=false;try{repo.Load(user,cancellation.Token);}catch(OperationCanceledException){cancelled=true;}Check(cancelled,"Background cancellation.");
            var supplierId=new SupplierRepository().Save(new Supplier{Name="Batch source supplier",IsActive=true},1);
            // Builds a supplier, a purchase, and a draft session with 3 units at 7.125, then posts
            // it so the session can serve as a batch source.
            var repoPurchase=new PurchaseRepository();var purchaseId=repoPurchase.CreatePurchase(new Purchase{SupplierId=supplierId,SupplierName="Batch source supplier",WarehouseId=1,DocumentDate=DateTime.Today},1);var session=repoPurchase.CreateDraftSession(purchaseId,1);var posted=repoPurchase.GetSessionById(session);posted.Items.Add(new PurchaseItem{ProductId=product,InternalCode="98901",ProductName="=ВОДА тестова",UnitName="л",Quantity=3,UnitCost=7.125m,RetailPrice=10,CurrentRetailPrice=10,MarkupPercent=40.3509m,MiniT400TaxNumber=3});repoPurchase.SaveDraftSession(posted,1);repoPurchase.PostSession(session,1,null,null);
            var source=repo.Sources(product,1,user,null).Single(x=>x.Id==session);Check(source.Quantity==3&&source.UnitCost==7.125m&&source.SupplierId==supplierId,"Posted source uses exact delivery cost.");
            // Group keys take the form product id, a colon, then warehouse id.
            Check(repo.SessionGroups(session,user).Contains(product+":1"),"Context session includes all products.");
            // The request gives cost 0, but the saved entry must take 7.125 and the supplier from
            // the linked session.
            var link=Request(repo,user,product,"Поставка",2,DateTime.Today.AddDays(30));link.PurchaseSessionId=session;link.UnitCost=0;var linkedId=repo.Save(link,user);var linked=Group(repo,user,product).Entries.Single(x=>x.Id==linkedId);
            Check(linked.PurchaseSessionId==session&&linked.SupplierId==supplierId&&linked.UnitCost==7.125m,"Linked delivery overrides invented cost/supplier.");
            // 2 of the session's 3 units are already linked, so a further 2 exceeds the source.
            var excess=Request(repo,user,product,"Поставка 2",2,DateTime.Today.AddDays(30));excess.PurchaseSessionId=session;Reject(()=>repo.Save(excess,user),"Source quantity cannot be allocated twice.");
            g=Group(repo,user,product);repo.Reconcile(product,1,g.Revision,"Поставка перевірена",user);
            // Flipping the session back to Draft in raw SQL must drop verification and block
            // reconciliation. The next line restores it and reconciles again so the following
            // tamper starts from a verified state.
            Execute("UPDATE purchase_sessions SET status='Draft' WHERE id="+session+";");Check(!Group(repo,user,product).IsReconciled,"Unposted source invalidates verified allocation.");Reject(()=>repo.Reconcile(product,1,Group(repo,user,product).Revision,"Непроведене джерело",user),"Invalid source cannot reconcile positive quantity.");
            Execute("UPDATE purchase_sessions SET status='Posted' WHERE id="+session+";");g=Group(repo,user,product);repo.Reconcile(product,1,g.Revision,"Джерело відновлене",user);
            // Only the delivery cost changes here, with no stock movement; the next line restores
            // it and reconciles again.
            Execute("UPDATE purchase_items SET unit_cost=8 WHERE session_id="+session+" AND product_id="+product+";");Check(!Group(repo,user,product).IsReconciled,"Changed source content invalidates verification without a stock movement.");
            Execute("UPDATE purchase_items SET unit_cost=7.125 WHERE session_id="+session+" AND product_id="+product+";");g=Group(repo,user,product);repo.Reconcile(product,1,g.Revision,"Реквізити джерела перевірені",user);
            // With the purchase's supplier cleared, the linked entry must be marked as having an
            // invalid source instead of keeping the old supplier.
            Execute("UPDATE purchases SET supplier_id=NULL WHERE id="+purchaseId+";");Check(!Group(repo,user,product).IsReconciled&&!Group(repo,user,product).Entries.Single(x=>x.Id==linkedId).SourceValid,"Changed source supplier invalidates allocation and cannot preserve old supplier.");
            Reject(()=>repo.Reconcile(product,1,Group(repo,user,product).Revision,"Змінений постачальник",user),"Supplier mismatch cannot be reconciled.");
            Execute("UPDATE purchases SET supplier_id="+supplierId+" WHERE id="+purchaseId+";");g=Group(repo,user,product);repo.Reconcile(product,1,g.Revision,"Постачальник перевірений",user);
            // Only the session date changes; it is then restored from the date Sources reported.
            Execute("UPDATE purchase_sessions SET session_date='2099-12-01' WHERE id="+session+";");Check(!Group(repo,user,product).IsReconciled,"Changed source date invalidates verification without a stock movement.");Execute("UPDATE purchase_sessions SET session_date='"+source.Date.ToString("yyyy-MM-dd")+"' WHERE id="+session+";");
            // Saving against an inactive product is refused; the product is reactivated
            // afterwards.
            Execute("UPDATE products SET is_active=0 WHERE id="+product+";");Reject(()=>repo.Save(Request(repo,user,product,"Inactive",1,null),user),"Inactive product.");Execute("UPDATE products SET is_active=1 WHERE id="+product+";");
            // An in-memory user with a nonexistent id and a super-admin flag must be refused, so
            // the actor is loaded from the database.
            Reject(()=>repo.Save(Request(repo,user,product,"No actor",1,null),new User{Id=-100,IsSuperAdmin=true}),"Actor checked against database.");
            // A missing permission surfaces as UnauthorizedAccessException, which Reject does not
            // catch, so it is checked by hand.
            var restrictedId=CreateRestrictedUser();var restricted=new UserRepository().GetById(restrictedId);bool denied=false;try{repo.Save(Request(repo,user,product,"Denied",1,null),restricted);}catch(UnauthorizedAccessException){denied=true;}Check(denied,"Actual account permission required.");
            // Quantity 0 with an expiry fifteen years ahead must still appear in Load.
            var future=Request(repo,user,product,"Далека дата",0,DateTime.Today.AddYears(15));var futureId=repo.Save(future,user);Check(repo.Load(user,CancellationToken.None).Rows.Any(x=>x.Id==futureId),"No ten-year hidden expiry cutoff.");
            // 505 rows are written directly, bypassing the repository, with text quantities and
            // costs. The first row has an unparseable expiry. EnsureSchema runs twice on the same
            // connection to show it can be repeated over existing data.
            using (var conn=Database.OpenConnection())using(var txn=Database.BeginWriteTransaction(conn)){for(int extra=0;extra<505;extra++){using(var cmd=conn.CreateCommand()){cmd.Transaction=txn;cmd.CommandText="INSERT INTO inventory_batches(product_id,warehouse_id,batch_number,expiry_date,quantity,unit_cost,created_by,created_at,updated_at)VALUES(@p,1,@number,@expiry,'0','1',1,@at,@at);";cmd.Parameters.AddWithValue("@p",product);cmd.Parameters.AddWithValue("@number","Legacy-"+extra);cmd.Parameters.AddWithValue("@expiry",extra==0?"invalid-original-date":"2026-01-01");cmd.Parameters.AddWithValue("@at",DateTime.UtcNow.ToString("o"));cmd.ExecuteNonQuery();}}txn.Commit();BatchExpiryRepository.EnsureSchema(conn);BatchExpiryRepository.EnsureSchema(conn);}
            // The register must list more than 500 entries. The unparseable date must load as
            // unknown, and the directly inserted rows must have no history.
            g=Group(repo,user,product);Check(g.Entries.Count>500,"Complete register beyond500.");Check(g.Entries.Single(x=>x.BatchNumber=="Legacy-0").ExpiryDate==null && !g.IsReconciled,"Legacy invalid date becomes unknown, no invented physical verification.");Check(repo.History(g.Entries.Single(x=>x.BatchNumber=="Legacy-0").Id,user).Count==0,"No fabricated old history.");
            Check(Checks>=50,"Regression coverage.");
        }

        /// <summary>
        /// Inserts a role and a user in one command. last_insert_rowid() inside the user insert is
        /// the new role's id, and the final SELECT returns the user's id. No permissions are
        /// granted to the role here.
        /// </summary>
        private static long CreateRestrictedUser()
        {
            using(var c=Database.OpenConnection())using(var cmd=c.CreateCommand()){cmd.CommandText="INSERT INTO roles(name,code)VALUES('Batch restricted QA','BatchRestrictedQA'); INSERT INTO users(login,display_name,password_hash,role_id,is_active,created_at)VALUES('batch-restricted-qa','Batch restricted','unused',last_insert_rowid(),1,@at); SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@at",DateTime.UtcNow.ToString("o"));return Convert.ToInt64(cmd.ExecuteScalar());}
        }

        /// <summary>
        /// Reads the group's current revision when the request is built, so a request built before
        /// a Reconcile goes stale.
        /// </summary>
        private static BatchSaveRequest Request(BatchExpiryRepository repo,User user,long product,string number,decimal qty,DateTime? expiry)
        {
            return new BatchSaveRequest{ProductId=product,WarehouseId=1,GroupRevision=Group(repo,user,product).Revision,BatchNumber=number,Quantity=qty,UnitCost=5,ExpiryDate=expiry,Reason="Ізольована перевірка"};
        }
        /// <summary>
        /// Single throws unless exactly one group exists for the product in warehouse 1.
        /// </summary>
        private static BatchGroup Group(BatchExpiryRepository repo,User user,long product){return repo.Load(user,CancellationToken.None).Groups.Single(x=>x.ProductId==product&&x.WarehouseId==1);}
        /// <summary>
        /// Raises on the first failed expectation, with the message naming the check.
        /// </summary>
        private static void Check(bool ok,string text){Checks++;if(!ok)throw new InvalidOperationException("Batch expiry: "+text);}
        /// <summary>
        /// Only InvalidOperationException counts as the expected refusal; any other exception
        /// propagates and aborts the run.
        /// </summary>
        private static void Reject(Action action,string text){bool x=false;try{action();}catch(InvalidOperationException){x=true;}Check(x,text);}
        /// <summary>
        /// The quantity is written with invariant culture so the decimal separator is a dot in any
        /// locale.
        /// </summary>
        private static void Movement(long product,decimal qty)
        {using(var c=Database.OpenConnection())using(var cmd=c.CreateCommand()){cmd.CommandText="INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at)VALUES(@p,1,'BatchQa',@qty,5,1,@at);";cmd.Parameters.AddWithValue("@p",product);cmd.Parameters.AddWithValue("@qty",qty.ToString(CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("@at",DateTime.UtcNow.ToString("o"));cmd.ExecuteNonQuery();}}
        /// <summary>
        /// Sums the product's warehouse 1 movements row by row as decimal, converting each stored
        /// value with invariant culture.
        /// </summary>
        private static decimal Stock(long product){using(var c=Database.OpenConnection())using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT quantity FROM stock_movements WHERE product_id=@id AND warehouse_id=1;";cmd.Parameters.AddWithValue("@id",product);decimal total=0;using(var r=cmd.ExecuteReader())while(r.Read())total+=Convert.ToDecimal(r.GetValue(0),CultureInfo.InvariantCulture);return total;}}
        /// <summary>
        /// Counts every row in the table across all products, so callers compare differences
        /// against a baseline.
        /// </summary>
        private static long Count(string table){using(var c=Database.OpenConnection())using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT COUNT(*) FROM "+table;return Convert.ToInt64(cmd.ExecuteScalar());}}
        /// <summary>
        /// Runs one statement on its own fresh connection, with no explicit transaction.
        /// </summary>
        private static void Execute(string sql){using(var c=Database.OpenConnection())using(var cmd=c.CreateCommand()){cmd.CommandText=sql;cmd.ExecuteNonQuery();}}
    }
}
