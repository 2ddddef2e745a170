using System;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>
    /// A line of a purchase session: quantity, unit cost and retail price of one product. The
    /// retail price follows the cost by the markup until it is typed in itself. The caller adds
    /// the line to the session.
    /// </summary>
    public sealed class PurchaseSessionItemWindow : Window
    {
        public PurchaseItem Item { get; private set; }

        public PurchaseSessionItemWindow(Product product)
        {
            var body = DialogUi.Body(this, "Рядок закупівлі");
            body.Children.Add(new TextBlock { Text = product.InternalCode + " · " + product.Name + " · " + product.UnitName, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            decimal startMarkup = product.PurchasePrice > 0 && product.RetailPrice > 0 ? PricingRules.MarkupFromPrice(product.PurchasePrice, product.RetailPrice) : PricingRules.DefaultMarkupPercent;
            var quantity = DialogUi.Field(body, "Кількість, " + product.UnitName, new TextBox { Text = "1" });
            var cost = DialogUi.Field(body, "Ціна закупівлі, грн", new TextBox { Text = product.PurchasePrice.ToString("0.00") });
            var markup = DialogUi.Field(body, "Націнка, %", new TextBox { Text = startMarkup.ToString("0.##") });
            var retail = DialogUi.Field(body, "Роздрібна ціна, грн", new TextBox { Text = product.RetailPrice.ToString("0.00") });
            body.Children.Add(new TextBlock { Text = "Поточна роздрібна ціна: " + product.RetailPrice.ToString("N2") + " грн", Margin = new Thickness(0, 6, 0, 0) });
            TextChangedEventHandler reprice = (_, __) =>
            {
                decimal? unitCost = DialogUi.Amount(cost.Text), percent = DialogUi.Amount(markup.Text);
                if (unitCost != null && percent != null) retail.Text = PricingRules.FromMarkup(unitCost.Value, percent.Value).ToString("0.00");
            };
            cost.TextChanged += reprice; markup.TextChanged += reprice;
            DialogUi.Buttons(this, body, "Додати", () =>
            {
                decimal? count = DialogUi.Amount(quantity.Text), unitCost = DialogUi.Amount(cost.Text), price = DialogUi.Amount(retail.Text);
                if (count == null || count <= 0 || count != decimal.Round(count.Value, 3)) throw new InvalidOperationException("Кількість — додатне число, до трьох знаків після коми.");
                if (!product.AllowsFractional && count != decimal.Truncate(count.Value)) throw new InvalidOperationException("Для одиниці «" + product.UnitName + "» кількість — ціле число.");
                if (unitCost == null || price == null || unitCost < 0 || price < 0) throw new InvalidOperationException("Ціни — невід’ємні числа.");
                Item = new PurchaseItem
                {
                    ProductId = product.Id, InternalCode = product.InternalCode ?? string.Empty, ProductName = product.Name, UnitName = product.UnitName ?? string.Empty, Sku = product.Sku ?? string.Empty,
                    Quantity = count.Value, UnitCost = unitCost.Value, RetailPrice = PricingRules.ToAccountingMoney(price.Value), CurrentRetailPrice = product.RetailPrice,
                    MarkupPercent = PricingRules.MarkupFromPrice(unitCost.Value, price.Value), MiniT400TaxNumber = product.MiniT400TaxNumber
                };
                return true;
            });
            Loaded += (_, __) => { quantity.Focus(); quantity.SelectAll(); };
        }
    }
}
