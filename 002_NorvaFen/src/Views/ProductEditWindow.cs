using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Edits a product's card (name, codes, unit, prices, minimum stock, barcodes, activity) and
    /// saves it through the product repository; stock changes only through documents.
    /// </summary>
    public sealed class ProductEditWindow : Window
    {
        public Product Product { get; }

        public ProductEditWindow(User user, Product product)
        {
            PermissionService.Demand(user, "products.edit", "редагування товару");
            // A null product starts a new one, and Id 0 marks it as new in the title.
            Product = product ?? new Product();
            var body = DialogUi.Body(this, Product.Id == 0 ? "Новий товар" : "Товар " + Product.InternalCode, 460);
            var name = DialogUi.Field(body, "Назва *", new TextBox { Text = Product.Name });
            var code = DialogUi.Field(body, "Внутрішній код", new TextBox { Text = Product.InternalCode });
            var sku = DialogUi.Field(body, "Артикул", new TextBox { Text = Product.Sku });
            var unit = DialogUi.Field(body, "Одиниця виміру", new TextBox { Text = Product.UnitName });
            // Prices show two decimals. The minimum stock shows up to three with trailing zeros
            // dropped: 2.500 shows as "2.5" and 3 as "3".
            var purchase = DialogUi.Field(body, "Закупівельна ціна, грн", new TextBox { Text = Product.PurchasePrice.ToString("0.00") });
            var retail = DialogUi.Field(body, "Роздрібна ціна, грн", new TextBox { Text = Product.RetailPrice.ToString("0.00") });
            var minimumStock = DialogUi.Field(body, "Мінімальний залишок", new TextBox { Text = Product.MinimumStock.ToString("0.###") });
            var barcodes = DialogUi.Field(body, "Штрихкоди (через кому)", new TextBox { Text = string.Join(", ", Product.Barcodes ?? new System.Collections.Generic.List<string>()) });
            var active = new CheckBox { Content = "Активний", IsChecked = Product.IsActive, Margin = new Thickness(0, 8, 0, 0) };
            body.Children.Add(active);
            DialogUi.Buttons(this, body, "Зберегти", () =>
            {
                // All checks run before any field is written, so a refused save leaves Product
                // unchanged.
                if (string.IsNullOrWhiteSpace(name.Text)) throw new InvalidOperationException("Вкажіть назву товару.");
                decimal? purchasePrice = DialogUi.Amount(purchase.Text), retailPrice = DialogUi.Amount(retail.Text), minimum = DialogUi.Amount(minimumStock.Text);
                if (purchasePrice == null || retailPrice == null || minimum == null || purchasePrice < 0 || retailPrice < 0 || minimum < 0)
                    throw new InvalidOperationException("Ціни та мінімальний залишок — невід’ємні числа.");
                Product.Name = name.Text.Trim(); Product.InternalCode = code.Text.Trim(); Product.Sku = sku.Text.Trim();
                // An empty unit is saved as "шт".
                Product.UnitName = string.IsNullOrWhiteSpace(unit.Text) ? "шт" : unit.Text.Trim();
                Product.PurchasePrice = purchasePrice.Value; Product.RetailPrice = retailPrice.Value; Product.MinimumStock = minimum.Value;
                // Blank entries are dropped and exact duplicates removed: "a, , b, a" gives [a,
                // b].
                Product.Barcodes = barcodes.Text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
                Product.IsActive = active.IsChecked == true;
                // Save returns the product's id. A new product takes its assigned id here, so a
                // second save updates it.
                Product.Id = new ProductRepository().Save(Product, user.Id, "ProductEdit");
                return true;
            });
        }
    }
}
