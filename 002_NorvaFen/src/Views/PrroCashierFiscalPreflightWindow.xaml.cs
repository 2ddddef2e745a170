/*
 * A modal dialog that shows the cashier-side fiscal preflight result for either a sale or a sale
 * return and lists its issues in a grid. Selecting an issue enables capturing excise marks for the
 * matching line or editing the product, each gated on the issue's flags and, for editing, on
 * "products.edit". The catalog readiness and routing windows open as child dialogs when the user
 * has "prro.view". The caller reads DialogResult: true from Retry or F5, false from Cancel or
 * Escape.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PrroCashierFiscalPreflightWindow : Window
    {
        private readonly ProductRepository _products = new ProductRepository();
        private readonly PrroCashierFiscalPreflightResult _result;
        /// <summary>
        /// Exactly one of this and _saleReturn is non-null, fixed by which constructor ran;
        /// OpenMarks branches on that.
        /// </summary>
        private readonly Sale? _sale;
        private readonly SaleReturn? _saleReturn;
        private readonly User _user;

        public PrroCashierFiscalPreflightWindow(PrroCashierFiscalPreflightResult result, Sale sale, User user)
        {
            _result = result ?? throw new ArgumentNullException(nameof(result));
            _sale = sale ?? throw new ArgumentNullException(nameof(sale));
            _user = user ?? throw new ArgumentNullException(nameof(user));
            Initialize();
        }

        public PrroCashierFiscalPreflightWindow(PrroCashierFiscalPreflightResult result, SaleReturn saleReturn, User user)
        {
            _result = result ?? throw new ArgumentNullException(nameof(result));
            _saleReturn = saleReturn ?? throw new ArgumentNullException(nameof(saleReturn));
            _user = user ?? throw new ArgumentNullException(nameof(user));
            Initialize();
        }

        private void Initialize()
        {
            InitializeComponent();
            // Buttons are only disabled here; the click handlers check the permission again at
            // click time.
            CatalogButton.IsEnabled = PermissionService.Has(_user, "prro.view");
            RoutingButton.IsEnabled = PermissionService.Has(_user, "prro.view");
            SummaryText.Text = _result.Summary;
            IssuesGrid.ItemsSource = _result.Issues;
            // Selecting the first row raises the selection handler, which sets the marks and
            // product buttons; with zero issues nothing is selected and that handler is not run
            // from here.
            if (_result.Issues.Count > 0) IssuesGrid.SelectedIndex = 0;
        }

        /// <summary>
        /// Null when no row is selected or the selected item is not an issue.
        /// </summary>
        private PrroCashierFiscalPreflightIssue? Selected => IssuesGrid.SelectedItem as PrroCashierFiscalPreflightIssue;

        private void IssuesGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = Selected;
            // Comparing with true turns the null from an empty selection into false.
            MarksButton.IsEnabled = selected?.CanCaptureMarks == true;
            ProductButton.IsEnabled = selected?.CanEditProduct == true && selected.ProductId.HasValue && PermissionService.Has(_user, "products.edit");
        }

        private void MarksButton_OnClick(object sender, RoutedEventArgs e) => OpenMarks();

        private void OpenMarks()
        {
            var issue = Selected;
            // Returns silently unless a product id is present and the issue allows marks.
            if (issue?.ProductId == null || !issue.CanCaptureMarks) return;

            if (_sale != null)
            {
                // Only the first sale line with this product is used, so a sale with two lines of
                // the same product gets marks on the first line alone.
                var item = _sale.Items.FirstOrDefault(x => x.ProductId == issue.ProductId.Value);
                if (item == null) return;
                // The required mark count is derived from that line's quantity by the policy.
                var required = PrroCashierFiscalPreflightPolicy.RequiredMarkCount(item.Quantity);
                var marks = new PrroExciseMarksWindow(item, required) { Owner = this };
                marks.ShowDialog();
                return;
            }

            if (_saleReturn != null)
            {
                // Return lines with zero quantity are skipped, so the first line that actually
                // returns this product is picked.
                var item = _saleReturn.Items.FirstOrDefault(x => x.ProductId == issue.ProductId.Value && x.Quantity > 0m);
                if (item == null) return;
                var required = PrroCashierFiscalPreflightPolicy.RequiredMarkCount(item.Quantity);
                var marks = new PrroExciseMarksWindow(item, required) { Owner = this };
                marks.ShowDialog();
            }
        }

        private void ProductButton_OnClick(object sender, RoutedEventArgs e)
        {
            var issue = Selected;
            // The permission is rechecked here rather than relying on the button's enabled state.
            if (issue?.ProductId == null || !PermissionService.Has(_user, "products.edit")) return;
            var product = _products.GetById(issue.ProductId.Value);
            if (product == null) return;
            var window = new ProductEditWindow(_user, product) { Owner = this };
            window.ShowDialog();
        }

        private void CatalogButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_user, "prro.view")) return;
            var report = new PrroCatalogFiscalReadinessWindow(_result.StoreId, _user) { Owner = this };
            report.ShowDialog();
        }

        private void RoutingButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_user, "prro.view")) return;
            var routing = new NativePrroRoutingWindow(_user) { Owner = this };
            routing.ShowDialog();
        }

        private void RetryButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window, and ShowDialog returns true to the
            // caller.
            DialogResult = true;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
                return;
            }
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                DialogResult = true;
                return;
            }
            // F6 acts only while the marks button is enabled, so it follows the same selection
            // checks as the button.
            if (e.Key == Key.F6 && MarksButton.IsEnabled)
            {
                e.Handled = true;
                OpenMarks();
            }
        }
    }
}
