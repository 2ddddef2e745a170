using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Bulk editing of the chosen products: a preset or the fields to change (category, activity,
    /// prices with the shop's rounding, stock of warehouse 1), applied by the product repository.
    /// </summary>
    public sealed class ProductBulkEditWindow : Window
    {
        /// <summary>
        /// The selected index is cast to BulkNumericOperation, so this order must match the enum,
        /// with index 0 meaning no change. The stock list below maps to BulkStockOperation in the
        /// same way.
        /// </summary>
        private static readonly string[] NumericOperations = { "не змінювати", "встановити", "додати", "відняти", "збільшити на %", "зменшити на %" };

        public ProductBulkEditResult Result { get; private set; }

        public ProductBulkEditWindow(User user, IList<long> productIds)
        {
            PermissionService.Demand(user, "products.edit", "масове редагування товарів");
            var body = DialogUi.Body(this, "Масове редагування · товарів: " + productIds.Count, 480);
            // The index is cast to ProductBulkEditPreset, so these entries follow the enum order.
            var preset = DialogUi.Field(body, "Шаблон", new ComboBox { ItemsSource = new[] { "без шаблону", "активувати", "деактивувати", "обнулити залишок" }, SelectedIndex = 0 });
            // Index 0 means no change and index 1 clears the category (CategoryId stays null).
            // Real categories start at index 2.
            var categories = new List<ProductCategory> { new ProductCategory { Name = "(не змінювати)" }, new ProductCategory { Name = "(без категорії)" } };
            categories.AddRange(new ProductRepository().GetCategories());
            var category = DialogUi.Field(body, "Категорія", new ComboBox { ItemsSource = categories, SelectedIndex = 0 });
            // Index 1 is active and index 2 is inactive, as the request below reads them.
            var active = DialogUi.Field(body, "Стан", new ComboBox { ItemsSource = new[] { "не змінювати", "активні", "неактивні" }, SelectedIndex = 0 });
            Tuple<ComboBox, TextBox> purchase = Operation(body, "Ціна закупівлі", NumericOperations);
            Tuple<ComboBox, TextBox> retail = Operation(body, "Роздрібна ціна", NumericOperations);
            var rounding = new CheckBox { Content = "Округлити роздрібну ціну за правилом магазину", Margin = new Thickness(0, 6, 0, 0) };
            body.Children.Add(rounding);
            Tuple<ComboBox, TextBox> minimum = Operation(body, "Мінімальна ціна", NumericOperations);
            // For the zero option the request gets 0 whatever the box holds.
            Tuple<ComboBox, TextBox> stock = Operation(body, "Залишок на основному складі", new[] { "не змінювати", "встановити", "додати", "відняти", "обнулити" });
            var comment = DialogUi.Field(body, "Коментар", new TextBox());
            DialogUi.Buttons(this, body, "Застосувати", () =>
            {
                var request = new ProductBulkEditRequest
                {
                    ProductIds = productIds.ToList(), ChangeCategory = category.SelectedIndex > 0, CategoryId = category.SelectedIndex > 1 ? ((ProductCategory)category.SelectedItem).Id : (long?)null,
                    ChangeActive = active.SelectedIndex > 0, IsActive = active.SelectedIndex == 1,
                    PurchasePriceOperation = (BulkNumericOperation)purchase.Item1.SelectedIndex, PurchasePriceValue = Value(purchase),
                    RetailPriceOperation = (BulkNumericOperation)retail.Item1.SelectedIndex, RetailPriceValue = Value(retail), RetailRounding = rounding.IsChecked == true ? BulkRoundingMode.Shared : BulkRoundingMode.None,
                    MinimumPriceOperation = (BulkNumericOperation)minimum.Item1.SelectedIndex, MinimumPriceValue = Value(minimum),
                    StockOperation = (BulkStockOperation)stock.Item1.SelectedIndex, StockValue = stock.Item1.SelectedIndex == (int)BulkStockOperation.Zero ? 0m : Value(stock),
                    Comment = (comment.Text ?? string.Empty).Trim()
                };
                // The preset is applied to the request already built from the fields.
                ProductRepository.ApplyPreset(request, (ProductBulkEditPreset)preset.SelectedIndex);
                Result = new ProductRepository().ApplyBulkEdit(request, user);
                return true;
            });
        }

        private static Tuple<ComboBox, TextBox> Operation(Panel body, string label, string[] operations)
        {
            var row = DialogUi.Field(body, label, new StackPanel { Orientation = Orientation.Horizontal });
            var operation = new ComboBox { ItemsSource = operations, SelectedIndex = 0, Width = 170, Margin = new Thickness(0, 0, 8, 0) };
            var value = new TextBox { Width = 120 };
            row.Children.Add(operation); row.Children.Add(value);
            return Tuple.Create(operation, value);
        }

        /// <summary>The value of a row whose operation is chosen; an unchosen row reads as zero.</summary>
        private static decimal Value(Tuple<ComboBox, TextBox> row)
        {
            // A row left at "no change" is not parsed, so its box may be empty or hold anything.
            if (row.Item1.SelectedIndex <= 0) return 0m;
            decimal? value = DialogUi.Amount(row.Item2.Text);
            // The operation carries the direction (add or subtract, raise or lower by %), so a
            // negative value is refused.
            if (value == null || value < 0) throw new InvalidOperationException("Вкажіть невід’ємне число для зміни «" + row.Item1.SelectedItem + "».");
            return value.Value;
        }
    }
}
