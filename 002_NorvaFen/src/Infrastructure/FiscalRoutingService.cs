/*
 * Builds the fiscal routing plan for a stored sale. It loads the sale, finds the store from the
 * sale's cash register, and fetches a snapshot of product categories, profiles and rules for that
 * store and those products. Each sale item becomes an engine input line tagged with its category,
 * and the engine gets these lines together with the sale total and payments.
 * BuildAndPersistSalePlan follows the same path and saves the plan only when the engine marks it
 * valid.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class FiscalRoutingService
    {
        private readonly SaleRepository _sales = new SaleRepository();
        private readonly FiscalRoutingRepository _repository = new FiscalRoutingRepository();
        private readonly FiscalRoutingEngine _engine = new FiscalRoutingEngine();

        public FiscalRoutingPlan BuildSalePlan(long saleId)
        {
            var sale = _sales.GetById(saleId);
            if (sale == null)
                throw new InvalidOperationException("Продаж не знайдено.");

            var storeId = _repository.GetStoreIdForCashRegister(sale.CashRegisterId);
            var productIds = GetProductIds(sale);
            var snapshot = _repository.GetSnapshot(storeId, productIds);

            var inputLines = new List<FiscalRoutingInputLine>();
            foreach (var item in sale.Items)
            {
                long? categoryId = null;
                // When a product is missing from the snapshot, TryGetValue leaves categoryId null,
                // so the line reaches the engine with no category instead of failing here.
                snapshot.ProductCategories.TryGetValue(item.ProductId, out categoryId);
                inputLines.Add(new FiscalRoutingInputLine
                {
                    SaleItemId = item.Id,
                    ProductId = item.ProductId,
                    CategoryId = categoryId,
                    ProductName = item.ProductName,
                    UnitName = item.UnitName,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    DiscountAmount = item.DiscountAmount,
                    LineTotal = item.LineTotal
                });
            }

            return _engine.BuildSalePlan(sale.Id, storeId, sale.TotalAmount, inputLines, sale.Payments, snapshot.Profiles, snapshot.Rules);
        }

        public FiscalRoutingPlan BuildAndPersistSalePlan(long saleId)
        {
            var plan = BuildSalePlan(saleId);
            // An invalid plan throws with all engine errors joined by spaces, so nothing is saved
            // for it.
            if (!plan.IsValid)
                throw new InvalidOperationException("Фіскальний маршрут продажу не визначено: " + string.Join(" ", plan.Errors));
            _repository.SavePlannedSale(plan);
            return plan;
        }

        private static IEnumerable<long> GetProductIds(Sale sale)
        {
            foreach (var item in sale.Items)
            {
                // Null items and product ids of zero or less are not sent to the snapshot query.
                // The iterator is lazy, so this filter runs only when the repository enumerates
                // the ids.
                if (item != null && item.ProductId > 0)
                    yield return item.ProductId;
            }
        }
    }
}
