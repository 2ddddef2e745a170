/*
 * Checks that a supplier order drafted from the replenishment plan can be edited through
 * SaveOrderDraft, and that bad edits are refused. DraftFromPlan saves a supplier and a rule, loads
 * the plan and turns one product's row into a single draft order. Rows copies that order's items
 * into the edit lines SaveOrderDraft takes. Each test reads the order, changes the lines and saves
 * with the revision it read, so a save carrying an older revision is refused. The products come
 * from the Product helper of ShopDataTest.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    /// <summary>
    /// Jobs the main window newly reaches: a draft supplier order made on the auto-replenishment
    /// tab, edited through the calls the draft edit window of the purchase-orders tab makes.
    /// </summary>
    [Collection("Shop data directory")]
    public class ShopRoutesTests : ShopDataTest
    {

        public ShopRoutesTests() : base("routes") { }

        /// <summary>A draft of the replenishment plan, as the auto-replenishment tab creates it.</summary>
        private static long DraftFromPlan(long product)
        {
            // The supplier and rule are saved as user 1, the same user the draft is created under
            // below.
            long supplier = new SupplierRepository().Save(new Supplier { Name = "Постачальник", IsActive = true }, 1);
            var orders = new ReplenishmentRepository();
            // The draft quantity follows this rule: the first test expects 10, the rule's maximum,
            // on the drafted line.
            orders.SaveRule(new ReplenishmentRule { ProductId = product, SupplierId = supplier, MinimumQuantity = 2, MaximumQuantity = 10 }, 1);
            var plan = orders.LoadPlan(new ReplenishmentOptions());
            // Only this product's row is passed, and Single() fails the test unless exactly one
            // draft id comes back.
            return orders.CreateDraftPlan(plan, plan.Rows.Where(x => x.ProductId == product).ToList(), Guid.NewGuid(), 1).Single();
        }

        /// <summary>The rows the edit window builds from the order it is given.</summary>
        private static ObservableCollection<SupplierOrderEditLine> Rows(SupplierOrder order) =>
            new ObservableCollection<SupplierOrderEditLine>(order.Items.Select(x => new SupplierOrderEditLine
            {
                ProductId = x.ProductId, InternalCode = x.InternalCode, ProductName = x.ProductName,
                UnitName = x.UnitName, SupplierCode = x.SupplierCode, Quantity = x.OrderedQuantity, UnitCost = x.UnitCost
            }));

        [Fact]
        public void DraftFromTheReplenishmentTabIsEditedAndTheNewLinesCountInThePlan()
        {
            long bread = Product("8101", 5m, 10m), milk = Product("8102", 12.5m, 25m);
            long id = DraftFromPlan(bread);
            var admin = new UserRepository().GetById(1);
            var repository = new ReplenishmentRepository();

            SupplierOrder order = repository.GetOrder(id);
            Assert.Equal("Draft", order.Status);
            var rows = Rows(order);
            Assert.Equal(10m, rows.Single().Quantity);
            // The quantity and supplier code are changed on the copied row, not on the order, so
            // only the save below can make them persist.
            rows[0].Quantity = 4m; rows[0].SupplierCode = "ХЛ-1";
            rows.Add(new SupplierOrderEditLine { ProductId = milk, InternalCode = "8102", ProductName = "Товар 8102", UnitName = "шт", Quantity = 1, UnitCost = 12.5m });
            // The revision read above goes back with the save and acts as the concurrency check.
            repository.SaveOrderDraft(order.Id, order.Revision, rows, DateTime.Today.AddDays(3), "Уточнено", admin);

            SupplierOrder saved = repository.GetOrder(id);
            Assert.Equal("Draft", saved.Status);
            // The save moves the revision on, so any copy read before it is now stale.
            Assert.NotEqual(order.Revision, saved.Revision);
            // Line order is kept: the original bread line first, then the added milk line.
            Assert.Equal(new[] { bread, milk }, saved.Items.Select(x => x.ProductId).ToArray());
            Assert.Equal("ХЛ-1", saved.Items[0].SupplierCode);
            // The total is recomputed from the edited lines: 4 × 5 for bread plus 1 × 12.5 for
            // milk gives 32.5.
            Assert.Equal(32.5m, saved.TotalCost);
            Assert.Equal("Уточнено", saved.Comment);
            Assert.Equal(DateTime.Today.AddDays(3), saved.ExpectedDate);
            var plan = repository.LoadPlan(new ReplenishmentOptions()).Rows;
            // The plan's Drafts column sums the quantities on draft orders, so the edit shows up
            // there: 4 bread, and 1 milk from the added line.
            Assert.Equal(4m, plan.Single(x => x.ProductId == bread).Drafts);
            Assert.Equal(1m, plan.Single(x => x.ProductId == milk).Drafts);
        }

        [Fact]
        public void DraftEditIsRefusedWhenStaleWithoutRightsEmptyOrNoLongerADraft()
        {
            long bread = Product("8201", 5m, 10m);
            long id = DraftFromPlan(bread);
            var admin = new UserRepository().GetById(1);
            var repository = new ReplenishmentRepository();
            SupplierOrder first = repository.GetOrder(id), second = repository.GetOrder(id);

            // A user with the Guest role is refused with UnauthorizedAccessException even though
            // the revision and lines are valid.
            Assert.Throws<UnauthorizedAccessException>(() => repository.SaveOrderDraft(id, first.Revision, Rows(first), null, "", new User { Id = 1, RoleCode = "Guest" }));
            // An empty line list is refused rather than saved as an empty draft.
            Assert.Throws<InvalidOperationException>(() => repository.SaveOrderDraft(id, first.Revision, new SupplierOrderEditLine[0], null, "", admin));
            // The same product twice in one draft is refused.
            var doubled = Rows(first); doubled.Add(Rows(first)[0]);
            Assert.Throws<InvalidOperationException>(() => repository.SaveOrderDraft(id, first.Revision, doubled, null, "", admin));

            // This save succeeds and moves the revision past the one that both first and second
            // carry.
            repository.SaveOrderDraft(id, first.Revision, Rows(first), null, "Перша", admin);
            // second was read before the save above, so its revision is stale and the save is
            // refused with a message the next line checks.
            var stale = Assert.Throws<InvalidOperationException>(() => repository.SaveOrderDraft(id, second.Revision, Rows(second), null, "Друга", admin));
            Assert.Contains("змінено", stale.Message);
            // The refused save changed nothing: the comment is still the one from the successful
            // save.
            Assert.Equal("Перша", repository.GetOrder(id).Comment);

            // MarkOrdered takes the order out of Draft, after which edits must be refused.
            repository.MarkOrdered(id, null, 1);
            SupplierOrder ordered = repository.GetOrder(id);
            Assert.Throws<InvalidOperationException>(() => repository.SaveOrderDraft(id, ordered.Revision, Rows(ordered), null, "", admin));
            // The refused edit left the ordered quantity at the drafted 10.
            Assert.Equal(10m, repository.GetOrder(id).Items.Single().OrderedQuantity);
        }
    }
}
