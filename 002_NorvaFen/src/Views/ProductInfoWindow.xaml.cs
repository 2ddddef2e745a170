/*
 * Fetches one product by id when the window is loaded, then fills the text fields and four grids
 * from it and from repository queries. Reload is the only place that reads data, and it runs again
 * after the edit dialog returns true. If the product is not found, the window shows a notice and
 * closes itself.
 */
using System;
using System.Windows;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Окно «Інформація» для одного товара: полная карточка товара, штрихкоды, цены закупок,
    /// история изменения цен продажи и движения товара в историях операций.
    /// </summary>
    public partial class ProductInfoWindow : Window
    {
        private readonly User _currentUser;
        private readonly ProductRepository _productRepository = new ProductRepository();
        private readonly StockRepository _stockRepository = new StockRepository();
        private readonly long _productId;
        private Product _product;

        public ProductInfoWindow(User currentUser, long productId)
        {
            _currentUser = currentUser;
            _productId = productId;
            InitializeComponent();
            // The permission is checked once, at construction. The button does not change state
            // while the window stays open.
            EditButton.IsEnabled = PermissionService.Has(_currentUser, "products.edit");
            // The constructor only stores the user and id. All reading waits for the Loaded event.
            Loaded += (s, e) => Reload();
        }

        private void Reload()
        {
            try
            {
                // Each call fetches the product again, so values saved in the edit dialog appear
                // after a reload.
                _product = _productRepository.GetById(_productId);
                if (_product == null)
                {
                    MessageBox.Show("Товар не знайдено.", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
                    Close();
                    return;
                }

                TitleText.Text = _product.Name;
                // The article segment is appended only when the SKU is not blank. For example,
                // code "A1" with an empty SKU gives "Код A1".
                SubtitleText.Text = "Код " + _product.InternalCode +
                                    (string.IsNullOrWhiteSpace(_product.Sku) ? string.Empty : " · Артикул " + _product.Sku);

                CodeText.Text = _product.InternalCode ?? "—";
                SkuText.Text = string.IsNullOrWhiteSpace(_product.Sku) ? "—" : _product.Sku;
                NameText.Text = _product.Name;
                CategoryText.Text = string.IsNullOrWhiteSpace(_product.CategoryName) ? "—" : _product.CategoryName;
                UnitText.Text = _product.UnitName;
                // Number formats differ by field. Stock uses up to three decimals, purchase price
                // up to four, retail exactly two and minimum price up to two. Trailing zeros are
                // dropped, so 2.500 shows as "2.5", with the separator taken from the current
                // culture.
                StockText.Text = _product.StockQuantity.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " " + _product.UnitName;
                ActiveText.Text = _product.IsActive ? "Так" : "Ні";
                PurchasePriceText.Text = _product.PurchasePrice.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture) + " грн";
                RetailPriceText.Text = _product.RetailPrice.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " грн";
                MinimumPriceText.Text = _product.MinimumPrice.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " грн";
                MinimumStockText.Text = _product.MinimumStock.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " " + _product.UnitName;

                BarcodesGrid.ItemsSource = _product.Barcodes;
                PriceHistoryGrid.ItemsSource = _productRepository.GetPriceHistory(_productId);
                PurchaseHistoryGrid.ItemsSource = _productRepository.GetPurchaseHistory(_productId);
                MovementsGrid.ItemsSource = _stockRepository.GetMovements(_productId, 1L, 2000);
            }
            catch (Exception ex)
            {
                // Any failure shows the message and leaves the window open. Fields filled before
                // the failing query keep their values.
                MessageBox.Show("Не вдалося завантажити інформацію про товар.\n\n" + ex.Message,
                    "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The product is fetched fresh instead of reusing _product, so the dialog edits the
            // current stored state. If the product has vanished, the click does nothing.
            var product = _productRepository.GetById(_productId);
            if (product == null)
            {
                return;
            }

            var dialog = new ProductEditWindow(_currentUser, product)
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true)
            {
                Reload();
            }
        }
    }
}
