using System;
using System.Collections.Generic;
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
    /// Stock transfers, supplier order receipts, write-offs and stock counts through the shop's own
    /// repositories on a fresh data folder, with the trial guard answered as licensed.
    /// </summary>
    [Collection("Shop data directory")]
    public class ShopInventoryTests : ShopDataTest
    {

        public ShopInventoryTests() : base("inventory") { }

        private static decimal Stock(long product, long warehouse)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT quantity FROM stock_movements WHERE product_id=" + product + " AND warehouse_id=" + warehouse;
                decimal sum = 0;
                using (var reader = command.ExecuteReader()) while (reader.Read()) sum += decimal.Parse(Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                return sum;
            }
        }

        [Fact]
        public void TransferTakesStockOnDispatchAndPutsItOnTheDestinationAsReceived()
        {
            var transfers = new StockTransferRepository();
            long hall = transfers.CreateWarehouse("Торгова зала", 1);
            long water = Product("7001", 10m, 20m, 10m);
            long id = transfers.CreateDraft(1, hall, new[] { new StockTransferItem { ProductId = water, SentQuantity = 4m } }, "На вітрину", 1);
            Assert.Equal(10m, Stock(water, 1));

            transfers.Dispatch(id, 1);
            Assert.Equal(6m, Stock(water, 1));
            var sent = transfers.GetTransfer(id);
            Assert.Equal("InTransit", sent.Status);
            Assert.Equal(40m, sent.TotalCost);

            var partial = new TransferOperation { TransferId = id, Revision = sent.Revision, Reason = "Частина",
                Lines = new List<TransferReceiveLine> { new TransferReceiveLine { ItemId = sent.Items[0].Id, ReceiveNow = 1m } } };
            transfers.Receive(partial, 1);
            transfers.Receive(partial, 1);
            Assert.Equal(1m, Stock(water, hall));
            Assert.Equal("PartiallyReceived", transfers.GetTransfer(id).Status);

            var excess = new TransferOperation { TransferId = id, Revision = transfers.GetTransfer(id).Revision,
                Lines = new List<TransferReceiveLine> { new TransferReceiveLine { ItemId = sent.Items[0].Id, ReceiveNow = 4m } } };
            Assert.Throws<InvalidOperationException>(() => transfers.Receive(excess, 1));
            Assert.Throws<InvalidOperationException>(() => transfers.Receive(new TransferOperation { TransferId = id, Revision = sent.Revision, Lines = partial.Lines }, 1));

            transfers.ReceiveRemaining(id, 1);
            Assert.Equal("Received", transfers.GetTransfer(id).Status);
            Assert.Equal(4m, Stock(water, hall));
            Assert.Equal(10m, Stock(water, 1) + Stock(water, hall));
            Assert.Equal(new[] { "Створено чернетку", "Відправлено", "Прийнято частково", "Прийнято повністю" }, transfers.History(id, new UserRepository().GetById(1)).Select(x => x.Action));
        }

        [Fact]
        public void TransferRefusesTheSameWarehouseAndAShortLineMovesNothing()
        {
            var transfers = new StockTransferRepository();
            long hall = transfers.CreateWarehouse("Склад 2", 1);
            long water = Product("7002", 10m, 20m, 5m), milk = Product("7003", 20m, 40m, 1m);
            Assert.Throws<InvalidOperationException>(() => transfers.CreateDraft(1, 1, new[] { new StockTransferItem { ProductId = water, SentQuantity = 1m } }, "", 1));
            Assert.Throws<InvalidOperationException>(() => transfers.CreateDraft(1, hall, new[] { new StockTransferItem { ProductId = water, SentQuantity = 1.0001m } }, "", 1));
            Assert.Throws<UnauthorizedAccessException>(() => transfers.CreateWarehouse("Без прав", 999));

            long id = transfers.CreateDraft(1, hall, new[] { new StockTransferItem { ProductId = water, SentQuantity = 2m }, new StockTransferItem { ProductId = milk, SentQuantity = 3m } }, "", 1);
            Assert.Throws<InvalidOperationException>(() => transfers.Dispatch(id, 1));
            Assert.Equal("Draft", transfers.GetTransfer(id).Status);
            Assert.Equal(5m, Stock(water, 1));
        }

        [Fact]
        public void SupplierOrderFromThePlanReceivesOnlyAcceptedGoodsOnce()
        {
            long supplier = new SupplierRepository().Save(new Supplier { Name = "Постачальник", IsActive = true }, 1);
            long bread = Product("7101", 5m, 10m, 0m);
            var orders = new ReplenishmentRepository();
            orders.SaveRule(new ReplenishmentRule { ProductId = bread, SupplierId = supplier, MinimumQuantity = 2, MaximumQuantity = 10 }, 1);
            var plan = orders.LoadPlan(new ReplenishmentOptions { WarehouseId = 1 });
            var row = plan.Rows.Single(x => x.ProductId == bread);
            Assert.Equal(10m, row.SuggestedQuantity);
            long id = orders.CreateDraftPlan(plan, new[] { row }, Guid.NewGuid(), 1).Single();
            Assert.Equal(0m, Stock(bread, 1));
            orders.MarkOrdered(id, null, 1);
            Assert.Equal(10m, orders.LoadPlan(new ReplenishmentOptions { WarehouseId = 1 }).Rows.Single(x => x.ProductId == bread).Incoming);

            var admin = new UserRepository().GetById(1);
            var order = orders.GetOrder(id);
            SupplierOrderReceiptRequest Request(decimal receive, decimal reject, string comment) => new SupplierOrderReceiptRequest { OrderId = id, Revision = order.Revision, OperationId = Guid.NewGuid(), DocumentNumber = "ВН-1", Comment = comment,
                Lines = new List<SupplierOrderReceiptLine> { new SupplierOrderReceiptLine { ItemId = order.Items[0].Id, ProductId = bread, UnitCost = 5.005m, ReceiveNow = receive, RejectNow = reject } } };
            Assert.Throws<InvalidOperationException>(() => orders.ReceiveOrder(Request(11m, 0m, ""), admin));
            Assert.Throws<InvalidOperationException>(() => orders.ReceiveOrder(Request(6m, 1m, ""), admin));
            Assert.Throws<UnauthorizedAccessException>(() => orders.ReceiveOrder(Request(1m, 0m, ""), new User { Id = 1, RoleCode = "Guest" }));

            var receipt = Request(6m, 1m, "Пошкоджено один");
            var result = orders.ReceiveOrder(receipt, admin);
            Assert.Equal("PartiallyReceived", result.OrderStatus);
            Assert.Equal(30.03m, new PurchaseRepository().GetSessionById(result.SessionId).TotalCost);
            Assert.Equal(6m, Stock(bread, 1));
            Assert.Equal(3m, orders.GetOrder(id).Items[0].RemainingQuantity);
            Assert.True(orders.ReceiveOrder(receipt, admin).Repeated);
            Assert.Equal(6m, Stock(bread, 1));
            Assert.Throws<InvalidOperationException>(() => orders.ReceiveOrder(Request(1m, 0m, ""), admin));
            Assert.Throws<InvalidOperationException>(() => new PurchaseRepository().UnpostSession(result.SessionId, 1));
        }

        [Fact]
        public void WriteOffTakesStockOnceAndItsCancellationPutsItBack()
        {
            long yoghurt = Product("7201", 7.5m, 15m, 5m);
            var inventory = new InventoryRepository();
            var document = new WriteOffDocument { WarehouseId = 1, Reason = "Пошкоджено", Items = new List<WriteOffItem> { new WriteOffItem { ProductId = yoghurt, Quantity = 2m, UnitCost = 999m } } };
            long id = inventory.PostWriteOff(document, 1);
            Assert.Equal(id, inventory.PostWriteOff(document, 1));
            Assert.Equal(3m, Stock(yoghurt, 1));
            var posted = inventory.GetWriteOff(id);
            Assert.Equal(15m, posted.TotalCost);
            Assert.Contains(new ReportRepository().GetWriteOffs(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1), 100), x => x.Id == id);

            Assert.Throws<InvalidOperationException>(() => inventory.PostWriteOff(new WriteOffDocument { WarehouseId = 1, Reason = "Забагато", Items = new List<WriteOffItem> { new WriteOffItem { ProductId = yoghurt, Quantity = 4m } } }, 1));
            Assert.Throws<InvalidOperationException>(() => inventory.CancelWriteOff(id, "стара", "Помилка обліку", 1, Guid.NewGuid()));
            Assert.Throws<InvalidOperationException>(() => inventory.CancelWriteOff(id, posted.Revision, "x", 1, Guid.NewGuid()));

            inventory.CancelWriteOff(id, posted.Revision, "Помилка обліку", 1, Guid.NewGuid());
            Assert.Equal(5m, Stock(yoghurt, 1));
            Assert.Equal("Cancelled", inventory.GetWriteOff(id).Status);
            Assert.DoesNotContain(new ReportRepository().GetWriteOffs(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1), 100), x => x.Id == id);
            Assert.Throws<InvalidOperationException>(() => inventory.CancelWriteOff(id, inventory.GetWriteOff(id).Revision, "Ще раз", 1, Guid.NewGuid()));
        }

        [Fact]
        public void WriteOffFromANamedLotTakesItFromThatLotAndCancellationPutsItBack()
        {
            var admin = new UserRepository().GetById(1);
            bool enabled = ModuleRuntime.Current.BatchExpiry;
            ModuleRuntime.Current.BatchExpiry = true;
            try
            {
                BatchFlowRepository.Configure(admin, true, null, false, false, "Облік партій");
                long cheese = Product("7401", 50m, 100m, 0m);
                var purchases = new PurchaseRepository();
                long session = purchases.CreateDraftSession(purchases.CreatePurchase(new Purchase { WarehouseId = 1, SupplierName = "Сироварня", DocumentDate = DateTime.Today }, 1), 1);
                var draft = purchases.GetSessionById(session);
                foreach (decimal cost in new[] { 40m, 45m })
                    draft.Items.Add(new PurchaseItem { ProductId = cheese, InternalCode = "7401", ProductName = "Товар 7401", UnitName = "шт", Quantity = 3m, UnitCost = cost, RetailPrice = 100m, CurrentRetailPrice = 100m, MarkupPercent = 100m, MiniT400TaxNumber = 2 });
                purchases.SaveDraftSession(draft, 1);
                purchases.PostSession(session, 1);
                var batches = new BatchExpiryRepository();
                BatchGroup Group() => batches.Load(admin).Groups.Single(x => x.ProductId == cheese && x.WarehouseId == 1);
                var inventory = new InventoryRepository();
                WriteOffDocument Request() => new WriteOffDocument { WarehouseId = 1, Reason = "Термін минув", Items = new List<WriteOffItem> { new WriteOffItem { ProductId = cheese, Quantity = 2m,
                    Batches = new List<TransferBatchAllocation> { new TransferBatchAllocation { SourceBatchId = Group().Entries.OrderBy(x => x.Id).Last().Id, GroupRevision = Group().Revision, Quantity = 2m } } } } };
                Assert.True(Group().IsReconciled);
                Assert.Throws<InvalidOperationException>(() => inventory.PostWriteOff(new WriteOffDocument { WarehouseId = 1, Reason = "Без партій", Items = new List<WriteOffItem> { new WriteOffItem { ProductId = cheese, Quantity = 1m } } }, 1));

                long id = inventory.PostWriteOff(Request(), 1);
                var lots = Group().Entries.OrderBy(x => x.Id).ToList();
                Assert.Equal(new[] { 3m, 1m }, lots.Select(x => x.Quantity));
                Assert.True(Group().IsReconciled);
                var posted = inventory.GetWriteOff(id);
                Assert.Equal(90m, posted.TotalCost);
                Assert.Throws<InvalidOperationException>(() => purchases.UnpostSession(session, 1));

                inventory.CancelWriteOff(id, posted.Revision, "Помилковий лот", 1, Guid.NewGuid());
                Assert.Equal(new[] { 3m, 3m }, Group().Entries.OrderBy(x => x.Id).Select(x => x.Quantity));
                Assert.Equal(6m, Stock(cheese, 1));
            }
            finally
            {
                BatchFlowRepository.Configure(admin, false, null, false, false, "Вимкнено");
                ModuleRuntime.Current.BatchExpiry = enabled;
            }
        }

        [Fact]
        public void CountCorrectsByTheStockAtCountingAndCancellingReversesOnlyThatCorrection()
        {
            long salt = Product("7301", 3m, 6m, 13m);
            var inventory = new InventoryRepository();
            long id = inventory.CreateInventory(1, "Річний облік", 1);
            var row = inventory.GetInventory(id).Items.Single(x => x.ProductId == salt);
            row.ActualQuantity = 11m; row.CountedAt = DateTime.Now;
            inventory.SaveInventoryItem(id, row);
            Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(" + salt + ",1,'Sale','-1','3',1,'" + DateTime.UtcNow.AddSeconds(1).ToString("o") + "')");

            inventory.PostInventory(id, 1);
            Assert.Equal(10m, Stock(salt, 1));
            Assert.Throws<UnauthorizedAccessException>(() => inventory.CancelPostedInventory(id, new User { Id = 1, RoleCode = "Guest" }, "Помилка"));
            Assert.Equal(1, inventory.CancelPostedInventory(id, new UserRepository().GetById(1), "Помилка"));
            Assert.Equal(12m, Stock(salt, 1));
            Assert.Throws<InvalidOperationException>(() => inventory.PostInventory(id, 1));
            inventory.ReopenCancelledInventory(id, new UserRepository().GetById(1));
            Assert.Equal(11m, inventory.GetInventory(id).Items.Single(x => x.ProductId == salt).ActualQuantity);
            Assert.Equal(12m, Stock(salt, 1));
        }
    }
}
