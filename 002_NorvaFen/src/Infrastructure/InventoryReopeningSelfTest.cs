/*
 * Runs a scripted scenario against an isolated database to check that an inventory count can be
 * posted, cancelled, reopened and posted again, while stock stays consistent with sales made in
 * between. Products and stock movements are inserted directly with SQL, and every step goes
 * through InventoryRepository. After each step, stock is recomputed by summing stock_movements,
 * and row counts of the movement, audit and posting-history tables are compared. Any failed
 * expectation throws InvalidOperationException with a message naming the broken rule, so the first
 * mismatch stops the run.
 */
using System; using System.Collections.Generic; using System.Data.Common; using System.Linq; using System.Web.Script.Serialization; using Microsoft.Data.Sqlite; using NorvaFen.Data; using NorvaFen.Models;
namespace NorvaFen.Infrastructure {
 internal static class InventoryReopeningSelfTest {
  internal static void Run() {
   // Counted quantities used throughout: the first count (sb), the corrected recount (to), and the
   // count for the zero-correction document (ts).
   const int sb=11,to=12,ts=5;
   // The scenario inserts products, adds and deletes history rows and creates a trigger, so it
   // refuses to run outside the automated-test database.
   if(!Database.IsAutomatedTestContext) throw new InvalidOperationException("Inventory reopening requires isolated data.");
   // The guest shares Id 1 with the owner, so the later rejection can only come from RoleCode, not
   // from the user id.
   var owner=new UserRepository().GetById(1)!; var guest=new User{Id=1,RoleCode="Guest"}; var repo=new InventoryRepository();
   // Starting stock is 13 for p1 and 5 for p2, both in warehouse 1.
   var p1=Product("97951");var p2=Product("97952");Movement(p1,13m);Movement(p2,5m);
   long id=repo.CreateInventory(1,"QA repeated inventory",1);
   var c=repo.GetInventory(id).Items.Single(x=>x.ProductId==p1);c.ActualQuantity=sb;c.CountedAt=DateTime.Now;repo.SaveInventoryItem(id,c);var firstCount=c.CountedAt;var first=repo.GetInventory(id).SnapshotAt;
   // Posting the count of 11 against stock 13 gives a correction of -2, and a sale of -1 then
   // leaves 10. Cancelling reverses only the -2, so stock becomes 12.
   repo.PostInventory(id,1);Check(Stock(p1)==11,"First correction.");Movement(p1,-1);repo.CancelPostedInventory(id,owner,"QA first cancellation");Check(Stock(p1)==12,"Cancellation preserves later sale.");
   // The movement count is taken before reopening so the next check can prove that reopening
   // writes no stock movements.
   decimal both=Count("stock_movements");bool guestBlocked=false;try{repo.ReopenCancelledInventory(id,guest);}catch(UnauthorizedAccessException){guestBlocked=true;}Check(guestBlocked,"Reopening requires count permission.");
   repo.ReopenCancelledInventory(id,owner);var reopened=repo.GetInventory(id);var row1=reopened.Items.Single(x=>x.ProductId==p1);
   Check(reopened.Status=="Draft" && reopened.SnapshotAt==first && row1.CountedAt==firstCount && row1.ActualQuantity==sb && Count("stock_movements")==both,"Reopening preserves baseline/time/count and changes no stock.");
   // Reopening a document that is already Draft must throw InvalidOperationException.
   Reject(()=>repo.ReopenCancelledInventory(id,owner));
   row1.ActualQuantity=to;repo.SaveInventoryItem(id,row1);repo.PostInventory(id,1);
   // A recount of 12 taken at the original count time keeps the sale made afterwards: 12 - 1 = 11.
   Check(Stock(p1)==11,"Correcting historical count retains later sale (12 less sale 1).");
   // History is newest first: index 0 is the active run and index 1 is the cancelled one.
   var history=repo.GetPostingHistory(id);Check(history.Count==2 && history[1].CancelledAt!=null && history[0].CancelledAt==null,"Two immutable runs / one active.");
   Check(history[1].Items.Single(x=>x.ProductId==p1).ActualQuantity==sb && history[0].Items.Single(x=>x.ProductId==p1).ActualQuantity==to,"Old quantities are not overwritten by edits.");
   Check(history[1].Items.Single(x=>x.ProductId==p1).CountedAt!.Value.ToUniversalTime()==firstCount!.Value.ToUniversalTime(),"Historical count time retained in snapshot.");
   // The return value is compared with a count of reversed corrections. Here only the latest run's
   // single p1 row is undone, so stock returns to 12.
   Check(repo.CancelPostedInventory(id,owner,"QA second cancellation")==1 && Stock(p1)==12,"Only latest cycle is reversed, not every historical correction.");
   repo.ReopenCancelledInventory(id,owner);
   foreach(var item in repo.GetInventory(id).Items.Where(x=>x.ProductId==p1 || x.ProductId==p2)){item.ActualQuantity=item.ProductId==p1?9:4;item.CountedAt=DateTime.Now;repo.SaveInventoryItem(id,item);}
   decimal audit=Count("audit_log"),histCount=Count("inventory_posting_history");both=Count("stock_movements");
   // The trigger aborts only the insert for p2 in this document. p1's movement is written first in
   // the same post, so the checks below prove that the whole post runs as one transaction.
   Execute("CREATE TRIGGER qa_inventory_repost_fail BEFORE INSERT ON stock_movements WHEN NEW.reference_type='Inventory' AND NEW.reference_id="+id+" AND NEW.product_id="+p2+" BEGIN SELECT RAISE(ABORT,'QA inventory mid-post failure'); END;");
   try{bool failed=false;try{repo.PostInventory(id,1);}catch(SqliteException){failed=true;}Check(failed,"Injected failed repost.");}
   finally{Execute("DROP TRIGGER IF EXISTS qa_inventory_repost_fail;");}
   Check(repo.GetInventory(id).Status=="Draft" && Count("stock_movements")==both && Count("audit_log")==audit && Count("inventory_posting_history")==histCount,"Failed repost rolls back stock, status, audit and history together.");
   // Both counts were taken after the sale, so stock equals the counts exactly.
   repo.PostInventory(id,1);Check(Stock(p1)==9 && Stock(p2)==4,"Continue by counting a previously uncounted product now.");
   // A new sale brings p1 to 8. Cancelling reverses the -3 correction for p1 and the -1 correction
   // for p2, so the return value is 2, p1 is 8 + 3 = 11 and p2 is 5.
   Movement(p1,-1);Check(repo.CancelPostedInventory(id,owner,"QA third cancellation")==2 && Stock(p1)==11 && Stock(p2)==5,"Repeated reversal preserves sale after latest posting.");
   Reject(()=>repo.CancelPostedInventory(id,owner,"QA retry"));
  // Historical count must not resurrect a superseded inventory after a newer count is posted.
   repo.ReopenCancelledInventory(id,owner);
   long newer=repo.CreateInventory(1,"QA newer physical count",1);
   var n=repo.GetInventory(newer).Items.Single(x=>x.ProductId==p1);n.ActualQuantity=sb;n.CountedAt=DateTime.Now;repo.SaveInventoryItem(newer,n);repo.PostInventory(newer,1);
   // The old draft keeps its earlier count time, which predates the newer posted count, so posting
   // it is rejected and stock is left alone.
   Reject(()=>repo.PostInventory(id,1));Check(repo.GetInventory(id).Status=="Draft" && Stock(p1)==11,"Old historical count cannot overwrite a newer posted inventory.");
   var fresh=repo.GetInventory(id).Items.Single(x=>x.ProductId==p1);fresh.ActualQuantity=sb;fresh.CountedAt=DateTime.Now;repo.SaveInventoryItem(id,fresh);repo.PostInventory(id,1);
   Check(Stock(p1)==11,"Fresh recount after newer inventory may post safely.");
   repo.CancelPostedInventory(id,owner,"QA fresh recount cancellation");
  // Historical/legacy cancelled document must also be reopenable without inventing history.
   Execute("DELETE FROM inventory_posting_history WHERE inventory_id="+newer);repo.CancelPostedInventory(newer,owner,"QA legacy posted cancel");
   Check(repo.GetPostingHistory(newer).Single().IsLegacy,"Legacy posted document archived before cancellation.");
   Execute("DELETE FROM inventory_posting_history WHERE inventory_id="+newer);repo.ReopenCancelledInventory(newer,owner);
   Check(repo.GetPostingHistory(newer).Single().IsLegacy && Stock(p1)==11,"Legacy cancelled document can reopen without changing stock.");
   // The count of 5 for p2 matches its stock of 5, so posting creates no correction rows.
   long zero=repo.CreateInventory(1,"QA zero cycles",1);var z=repo.GetInventory(zero).Items.Single(x=>x.ProductId==p2);
   z.ActualQuantity=ts;z.CountedAt=DateTime.Now;repo.SaveInventoryItem(zero,z);repo.PostInventory(zero,1);
   Check(repo.CancelPostedInventory(zero,owner,"QA zero one")==0,"Zero correction cancellation.");repo.ReopenCancelledInventory(zero,owner);repo.PostInventory(zero,1);
   Check(repo.CancelPostedInventory(zero,owner,"QA zero two")==0 && repo.GetPostingHistory(zero).Count==2,"Zero correction cycles do not select older movements.");
   // Each product and warehouse pair in the main document must sum to zero, because every posted
   // run was cancelled. A tolerance absorbs REAL rounding.
   Check(Scalar("SELECT COUNT(*) FROM (SELECT product_id,warehouse_id FROM stock_movements WHERE reference_type='Inventory' AND reference_id="+id+" GROUP BY product_id,warehouse_id HAVING ABS(SUM(CAST(quantity AS REAL)))>0.000001)")==0,"All cancelled runs balance to zero.");
  }
 /// <summary>
 /// Inserts an active product with fixed prices and returns its new row id.
 /// </summary>
 static long Product(string code){using(var c=Database.OpenConnection()){using(var x=c.CreateCommand()){x.CommandText="INSERT INTO products(internal_code,name,unit_name,purchase_price,retail_price,minimum_stock,is_active,created_at,updated_at)VALUES(@code,@name,'шт',5,10,0,1,@at,@at);SELECT last_insert_rowid();";x.Parameters.AddWithValue("@code",code);x.Parameters.AddWithValue("@name","QA inventory "+code);x.Parameters.AddWithValue("@at",DateTime.UtcNow.ToString("o"));return Convert.ToInt64(x.ExecuteScalar());}}}
 /// <summary>
 /// Writes a signed Purchase movement in warehouse 1. Negative quantities stand in for sales.
 /// </summary>
 static void Movement(long p,decimal qty){using(var c=Database.OpenConnection()){using(var x=c.CreateCommand()){x.CommandText="INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at)VALUES(@p,1,'Purchase',@qty,5,1,@at);";x.Parameters.AddWithValue("@p",p);x.Parameters.AddWithValue("@qty",qty);x.Parameters.AddWithValue("@at",DateTime.UtcNow.ToString("o"));x.ExecuteNonQuery();}}}
 static void Check(bool test,string message){if(!test)throw new InvalidOperationException("Inventory reopen: "+message);}
 /// <summary>
 /// Only InvalidOperationException counts as a rejection. Any other exception propagates and fails
 /// the run.
 /// </summary>
 static void Reject(Action action){bool rejected=false;try{action();}catch(InvalidOperationException){rejected=true;}Check(rejected,"Expected safe rejection.");}
 /// <summary>
 /// Stock is the sum of all movements for the product in warehouse 1, or 0 when there are none.
 /// </summary>
 static decimal Stock(long p)=>Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id="+p+" AND warehouse_id=1");
 static decimal Count(string table)=>Scalar("SELECT COUNT(*) FROM "+table);
 /// <summary>
 /// Each query opens its own connection, so results reflect whatever the repository has committed.
 /// </summary>
 static decimal Scalar(string sql){using(var c=Database.OpenConnection()){using(var x=c.CreateCommand()){x.CommandText=sql;return Convert.ToDecimal(x.ExecuteScalar());}}}
 static void Execute(string sql){using(var c=Database.OpenConnection()){using(var x=c.CreateCommand()){x.CommandText=sql;x.ExecuteNonQuery();}}}
 }
}
