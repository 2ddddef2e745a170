using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Правило первого розничного кандидата из товара/графы «покупка».
    ///
    /// Оно не меняет хранимый товар: запись происходит только при
    /// отдельном явном подтверждении розничной цены пользователем.
    /// </summary>
    public static class PurchaseSessionPricePolicy
    {
        /// <returns>true — текущая розничная цена; false — наценка 30%.</returns>
        public static decimal InitialRetailPrice(bool useCurrentRetailPrice,
            decimal purchasePrice, decimal currentRetailPrice)
        {
            // Example: a purchase price of 10 with a 30% markup gives the candidate returned by
            // PricingRules.FromMarkup.
            return useCurrentRetailPrice
                ? currentRetailPrice
                : PricingRules.FromMarkup(purchasePrice, 30m);
        }

        /// <returns>Наценка, которую нужно показать рядом с выбранной ценой.</returns>
        public static decimal InitialMarkupPercent(bool useCurrentRetailPrice,
            decimal purchasePrice, decimal currentRetailPrice)
        {
            // The markup shown must match the price picked above. It is derived from the current
            // price, or fixed at 30 for the markup path.
            return useCurrentRetailPrice
                ? PricingRules.MarkupFromPrice(purchasePrice, currentRetailPrice)
                : 30m;
        }
    }
}
