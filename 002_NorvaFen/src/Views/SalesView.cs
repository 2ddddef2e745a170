/*
 * Runs the point-of-sale screen. Several carts are held in memory side by side, each an unsaved
 * Sale, and a combo box picks which one the inherited grid shows; below sits the list of today's
 * receipts. Each cart command edits the current cart's Sale and ends in ShowCart, which reprices
 * through SalesCheckoutService and redraws the grid and summary. Pay and Return chain the dialogs
 * from SalesDialogs with SalesCheckoutService calls. A paid cart is discarded and replaced by a
 * fresh one, while a return leaves the carts alone and reloads the receipts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    /// <summary>
    /// Sales: the current cart (one of the parallel carts open in the section), its customer,
    /// discounts, promo code and bonuses, payment and the receipt; below it the day's receipts,
    /// from which a return starts. The work beneath the screen is SalesCheckoutService's.
    /// </summary>
    public sealed class SalesView : MainMenuListView
    {
        /// <summary>
        /// Name is what the combo box displays through ToString; Sale gathers lines, customer,
        /// discounts, promo code and bonus spend until payment.
        /// </summary>
        private sealed class Cart
        {
            public string Name { get; set; } = string.Empty;
            public Sale Sale { get; set; } = new Sale();
            public override string ToString() => Name;
        }

        private readonly SalesCheckoutService _checkout = new SalesCheckoutService();
        private readonly List<Cart> _carts = new List<Cart>();
        private readonly ComboBox _cartChoice = new ComboBox { MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
        private readonly TextBlock _summary = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 8) };
        private readonly DataGrid _receipts = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, Height = 220 };
        /// <summary>
        /// Only increases, so names are never reused: after closing Кошик 2 of three, the next cart
        /// is Кошик 4.
        /// </summary>
        private int _cartNumber;

        public SalesView(User user) : base(user, "Продаж")
        {
            // sell goes to the commands that change a cart or take payment and enables the return
            // button. Switching carts, opening and closing carts and choosing columns do not
            // depend on it.
            bool sell = PermissionService.Has(user, "sales.create");
            Toolbar.Children.Add(_cartChoice);
            // Every selection change, including the one NewCart makes, reprices and redraws the
            // selected cart.
            _cartChoice.SelectionChanged += (_, __) => Run(ShowCart);
            Command("Новий кошик", () => { NewCart(); ShowCart(); });
            Command("Закрити кошик", CloseCart);
            Toolbar.Children.Add(Search);
            Search.ToolTip = LocalizationService.T("Штрихкод або код товару, Enter — додати");
            Search.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Run(AddProduct); };
            Command("Додати", AddProduct, sell);
            Command("Кількість", ChangeQuantity, sell);
            Command("Видалити рядок", RemoveLine, sell);
            Command("Знижка", Discount, sell);
            Command("Клієнт", ChooseCustomer, sell);
            Command("Акції та бонуси", Benefits, sell);
            Command("Колонки", ChooseColumns);
            Command("Оплата", Pay, sell);

            // Each column's binding path doubles as its key in the saved column settings read by
            // ApplyColumns just below.
            Column("Код", "InternalCode", 90); Column("Товар", "ProductName"); Column("Од.", "UnitName", 50); Column("Кількість", "Quantity", 90, "0.###");
            Column("Ціна", "UnitPrice", 90, "N2"); Column("Знижка", "DiscountAmount", 90, "N2"); Column("Акція", "PromotionName", 140); Column("Бонуси", "LoyaltyDiscountAmount", 80, "N2"); Column("Сума", "LineTotal", 100, "N2");
            ApplyColumns();

            var bottom = new DockPanel();
            var receiptsBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4) };
            receiptsBar.Children.Add(new TextBlock { Text = LocalizationService.T("Чеки за день"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
            var refresh = new Button { Content = LocalizationService.T("Оновити"), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 8, 0) };
            refresh.Click += (_, __) => Run(LoadReceipts);
            var giveBack = new Button { Content = LocalizationService.T("Повернення"), Padding = new Thickness(10, 2, 10, 2), IsEnabled = sell };
            giveBack.Click += (_, __) => Run(Return);
            receiptsBar.Children.Add(refresh); receiptsBar.Children.Add(giveBack);
            DockPanel.SetDock(receiptsBar, Dock.Top);
            bottom.Children.Add(receiptsBar);
            bottom.Children.Add(_receipts);
            // Each tuple is header, binding path, string format and width. An empty format becomes
            // no StringFormat, and a width of 0 becomes a star width, so the customer column takes
            // the remaining space.
            foreach (var column in new[] { Tuple.Create("Чек", "Number", "", 120.0), Tuple.Create("Час", "CreatedAt", "HH:mm", 70.0), Tuple.Create("Касир", "CreatedByName", "", 140.0),
                Tuple.Create("Клієнт", "CustomerName", "", 0.0), Tuple.Create("Сума", "TotalAmount", "N2", 100.0), Tuple.Create("Повернено", "ReturnedAmount", "N2", 100.0), Tuple.Create("Фіскальний статус", "FiscalStatus", "", 130.0) })
                _receipts.Columns.Add(new DataGridTextColumn { Header = LocalizationService.T(column.Item1), Binding = new Binding(column.Item2) { StringFormat = column.Item3.Length == 0 ? null : column.Item3 },
                    Width = column.Item4 > 0 ? new DataGridLength(column.Item4) : new DataGridLength(1, DataGridLengthUnitType.Star) });
            // Inserting before the panel's current last child keeps that child last. Because
            // bottom is inserted first and both dock Bottom, the receipts sit at the very bottom
            // with the summary above them.
            var root = (DockPanel)Content;
            DockPanel.SetDock(bottom, Dock.Bottom); DockPanel.SetDock(_summary, Dock.Bottom);
            root.Children.Insert(root.Children.Count - 1, bottom);
            root.Children.Insert(root.Children.Count - 1, _summary);
            // One empty cart exists from the start, and the later steps always leave one selected.
            NewCart();
        }

        private Cart Current => _cartChoice.SelectedItem as Cart;

        protected override void Reload()
        {
            ShowCart();
            LoadReceipts();
        }

        private void NewCart()
        {
            var cart = new Cart { Name = LocalizationService.T("Кошик") + " " + (++_cartNumber) };
            _carts.Add(cart);
            // List<T> raises no change notifications, so the source is detached and reattached to
            // make the combo box show the changed list.
            _cartChoice.ItemsSource = null; _cartChoice.ItemsSource = _carts;
            _cartChoice.SelectedItem = cart;
        }

        private void CloseCart()
        {
            Cart cart = Current;
            if (cart == null) return;
            // A cart with lines closes only on an explicit Yes; the question defaults to No. An
            // empty cart closes without asking.
            if (cart.Sale.Items.Count > 0 && MessageBox.Show(Window.GetWindow(this), LocalizationService.T("Закрити кошик з товарами?"), "NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            _carts.Remove(cart);
            // If no cart is left, a fresh one is created; otherwise the last cart in the list
            // becomes current.
            if (_carts.Count == 0) NewCart();
            else { _cartChoice.ItemsSource = null; _cartChoice.ItemsSource = _carts; _cartChoice.SelectedItem = _carts[_carts.Count - 1]; }
            ShowCart();
        }

        /// <summary>Prices the current cart again and shows it; a bonus spend the new cart no longer allows is dropped with a note.</summary>
        private void ShowCart()
        {
            Cart cart = Current;
            if (cart == null) return;
            string note = string.Empty;
            // An empty cart is not priced.
            if (cart.Sale.Items.Count > 0)
            {
                // If pricing throws while a bonus spend is requested, the spend is reset to 0, the
                // cart is priced again, and the rejection message is appended to the summary. A
                // failure with no spend requested, or a second failure, goes to the caller.
                try { _checkout.Price(cart.Sale); }
                catch (InvalidOperationException ex) when (cart.Sale.LoyaltySpendRequested > 0)
                {
                    cart.Sale.LoyaltySpendRequested = 0m;
                    _checkout.Price(cart.Sale);
                    note = " · " + ex.Message;
                }
            }
            // Detaching first makes the grid re-read the lines whose values Price has just
            // changed.
            Grid.ItemsSource = null;
            Grid.ItemsSource = cart.Sale.Items;
            _summary.Text = LocalizationService.T("Клієнт") + ": " + (cart.Sale.CustomerId.HasValue ? cart.Sale.CustomerName : "—") + " · " + LocalizationService.T("Разом") + ": " + cart.Sale.Items.Sum(x => x.LineTotal).ToString("N2") + " грн" +
                (cart.Sale.LoyaltySpendRequested > 0 ? " · " + LocalizationService.T("бонусами") + " " + cart.Sale.LoyaltySpendRequested.ToString("N2") : string.Empty) + note;
        }

        private void LoadReceipts()
        {
            // Of the receipts GetRecentSales returns, only those created on today's date by the
            // local clock are listed.
            _receipts.ItemsSource = new SaleRepository().GetRecentSales().Where(x => x.CreatedAt.Date == DateTime.Today).ToList();
        }

        private void AddProduct()
        {
            Cart cart = Current;
            if (cart == null) return;
            string text = (Search.Text ?? string.Empty).Trim();
            // An empty search skips the lookup and opens the picker straight away, seeded with the
            // typed text.
            Product product = text.Length == 0 ? null : new ProductRepository().GetByBarcodeOrCodeExact(text);
            if (product == null)
            {
                var picker = new ProductPickerWindow(text, null, false, User) { Owner = Window.GetWindow(this) };
                if (picker.ShowDialog() != true || picker.SelectedProduct == null) return;
                product = new ProductRepository().GetById(picker.SelectedProduct.Id);
            }
            if (product == null || !product.IsActive) throw new InvalidOperationException(LocalizationService.T("Товар не знайдено або він неактивний."));
            SaleItem same = cart.Sale.Items.FirstOrDefault(x => x.ProductId == product.Id);
            // Adding a product already in the cart raises that line's quantity by 1 instead of
            // adding a second line.
            if (same != null) same.Quantity += 1m;
            else cart.Sale.Items.Add(SalesCheckoutService.Line(product, 1m));
            // Cleared only after a successful add, so after an error the typed code remains for
            // correction.
            Search.Text = string.Empty;
            ShowCart();
        }

        private void ChangeQuantity()
        {
            if (!(Grid.SelectedItem is SaleItem line)) return;
            var dialog = new CashAmountWindow(LocalizationService.T("Кількість"), line.ProductName + ", " + line.UnitName, LocalizationService.T("Змінити"), null, line.Quantity, false, false) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;
            // UnitRules checks the amount against the line's unit before it is written; an invalid
            // value leaves the line unchanged.
            if (!UnitRules.IsValidQuantity(line.UnitName, dialog.Amount)) throw new InvalidOperationException(LocalizationService.T("Некоректна кількість") + ": " + line.ProductName);
            line.Quantity = dialog.Amount;
            ShowCart();
        }

        private void RemoveLine()
        {
            if (Current != null && Grid.SelectedItem is SaleItem line) { Current.Sale.Items.Remove(line); ShowCart(); }
        }

        private void Discount()
        {
            Cart cart = Current;
            if (cart == null || cart.Sale.Items.Count == 0) return;
            SaleItem line = Grid.SelectedItem as SaleItem;
            // With a line selected, only that line changes and the dialog starts at its current
            // percent. With none selected, the dialog starts at 0 and the result overwrites the
            // percent of every line.
            var dialog = new DiscountWindow(line != null ? line.ProductName : LocalizationService.T("На весь чек"), line != null ? line.DiscountPercent : 0m) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;
            foreach (SaleItem item in line != null ? new List<SaleItem> { line } : cart.Sale.Items) item.DiscountPercent = dialog.Percent;
            ShowCart();
        }

        private void ChooseCustomer()
        {
            Cart cart = Current;
            if (cart == null) return;
            var picker = new CustomerPickerWindow(User, false) { Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() != true) return;
            cart.Sale.CustomerId = picker.SelectedCustomer.Id;
            cart.Sale.CustomerName = picker.SelectedCustomer.Name;
            ShowCart();
        }

        private void Benefits()
        {
            Cart cart = Current;
            if (cart == null || cart.Sale.Items.Count == 0) return;
            Sale sale = cart.Sale;
            LoyaltyCartQuote quote = _checkout.Preview(sale, sale.PromotionCode, 0m);
            // The dialog starts with a quote for the stored promo code and no spend. Its callback
            // previews any code and spend it tries against this same sale, and the sale keeps its
            // stored code and spend unless the dialog is confirmed.
            var dialog = new SaleBenefitsWindow(sale.PromotionCode, sale.LoyaltySpendRequested, quote, sale.CustomerId.HasValue, (code, spend) => _checkout.Preview(sale, code, spend)) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;
            // A null code from the dialog is stored as an empty string.
            sale.PromotionCode = dialog.PromotionCode ?? string.Empty;
            sale.LoyaltySpendRequested = dialog.Spend;
            ShowCart();
        }

        /// <summary>The cart's visible columns, one choice for every user of this computer (sales-cart-columns.ini).</summary>
        private void ApplyColumns()
        {
            // A column absent from the file stays visible because the default passed is true.
            Dictionary<string, string> saved = IniSettingsFile.Read(AppPaths.SalesCartColumnsSettingsPath);
            foreach (DataGridColumn column in Grid.Columns)
                column.Visibility = saved.GetBool(ColumnKey(column), true) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Casts assume every grid column is a DataGridTextColumn with a Binding, as the Column
        /// calls in the constructor create.
        /// </summary>
        private static string ColumnKey(DataGridColumn column) => ((Binding)((DataGridTextColumn)column).Binding).Path.Path;

        private void ChooseColumns()
        {
            var menu = new ContextMenu();
            foreach (DataGridColumn column in Grid.Columns)
            {
                // StaysOpenOnClick lets several columns be toggled without reopening the menu.
                var item = new MenuItem { Header = column.Header, IsCheckable = true, IsChecked = column.Visibility == Visibility.Visible, StaysOpenOnClick = true };
                DataGridColumn target = column;
                item.Click += (_, __) => Run(() =>
                {
                    target.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                    // Every toggle rewrites the state of all columns, not just the one clicked.
                    IniSettingsFile.Write(AppPaths.SalesCartColumnsSettingsPath, Grid.Columns.Select(x => new KeyValuePair<string, string>(ColumnKey(x), x.Visibility == Visibility.Visible ? "1" : "0")));
                });
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Payment, stock confirmation, the native PRRO preflight where the routing sends the sale
        /// there, then posting and the receipt; the paid cart is emptied.
        /// </summary>
        private void Pay()
        {
            PermissionService.Demand(User, "sales.create", "продаж");
            Cart cart = Current;
            if (cart == null || cart.Sale.Items.Count == 0) throw new InvalidOperationException(LocalizationService.T("У чеку немає товарів."));
            Sale sale = cart.Sale;
            // Repriced so the amount passed to PaymentWindow matches the cart as it is now. Debt
            // is offered only when a customer is set.
            _checkout.Price(sale);
            Window owner = Window.GetWindow(this);
            var payment = new PaymentWindow(sale.Items.Sum(x => x.LineTotal), sale.CustomerId.HasValue) { Owner = owner };
            if (payment.ShowDialog() != true) return;
            sale.Payments = payment.Payments;
            NegativeStockAuthorization negativeStock;
            // Each stock question goes to the cashier with No as default.
            // OperationCanceledException ends payment without posting, and the cart stays open.
            try { negativeStock = _checkout.AuthorizeNegativeStock(sale, User.Id, text => MessageBox.Show(owner, text + "\n\n" + LocalizationService.T("Продати попри це?"), "NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes); }
            catch (OperationCanceledException) { return; }
            SaleFiscalChoice fiscal = _checkout.ChooseFiscalRoute(sale);
            // While the preflight applies and does not allow the sale, the preflight window is
            // shown and the route is chosen again. The loop ends once the sale is allowed or the
            // preflight no longer applies; cancelling the window abandons payment.
            while (fiscal.Preflight.Applicable && !fiscal.Preflight.Allowed)
            {
                if (new PrroCashierFiscalPreflightWindow(fiscal.Preflight, sale, User) { Owner = owner }.ShowDialog() != true) return;
                fiscal = _checkout.ChooseFiscalRoute(sale);
            }
            // The change from the payment dialog is passed on. The callbacks ask whether to print
            // a merchandise receipt, defaulting to Yes, and print it with
            // MerchandiseReceiptPrintService.
            SaleCheckoutResult result = _checkout.Checkout(sale, User.Id, fiscal, negativeStock, payment.Change,
                () => MessageBox.Show(owner, LocalizationService.T("Надрукувати товарний чек?"), "NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes,
                (receipt, settings) => new MerchandiseReceiptPrintService().Print(receipt, settings));
            // The posted cart is replaced by a fresh one, which NewCart selects.
            _carts.Remove(cart);
            NewCart();
            ShowCart();
            LoadReceipts();
            // The change line appears only when change is above zero, and the print error only
            // when ReceiptError is non-empty.
            string text = LocalizationService.T("Продаж проведено") + ": " + result.Sale.Number + " · " + result.Sale.TotalAmount.ToString("N2") + " грн" +
                (payment.Change > 0 ? "\n" + LocalizationService.T("Решта") + ": " + payment.Change.ToString("N2") + " грн" : string.Empty) +
                (result.ReceiptError.Length > 0 ? "\n" + LocalizationService.T("Товарний чек не надруковано") + ": " + result.ReceiptError : string.Empty);
            MessageBox.Show(owner, text, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>A return of the selected receipt: the lines to return, then how the refund is paid.</summary>
        private void Return()
        {
            PermissionService.Demand(User, "sales.create", "повернення");
            if (!(_receipts.SelectedItem is Sale selected)) throw new InvalidOperationException(LocalizationService.T("Виберіть чек у списку за день."));
            // The receipt is read again by Id; the list row is used only when that lookup returns
            // null.
            Sale sale = new SaleRepository().GetById(selected.Id) ?? selected;
            var returns = new ReturnRepository();
            List<SaleReturnItem> available = returns.GetReturnableItems(sale.Id);
            if (available.Count == 0) throw new InvalidOperationException(LocalizationService.T("Цей чек уже повністю повернено."));
            Window owner = Window.GetWindow(this);
            var lines = new SaleReturnWindow(sale, available) { Owner = owner };
            if (lines.ShowDialog() != true) return;
            // The refund to split is the sum of the confirmed lines' LineTotal; the debt option
            // depends on the receipt's unpaid debt.
            var payment = new ReturnPaymentWindow(lines.Items.Sum(x => x.LineTotal), returns.GetDebtReturnLimit(sale.Id)) { Owner = owner };
            if (payment.ShowDialog() != true) return;
            SaleReturn document = _checkout.PostReturn(sale.Id, lines.Items, payment.Payments, User.Id);
            LoadReceipts();
            MessageBox.Show(owner, LocalizationService.T("Повернення проведено") + ": " + document.Number + " · " + document.TotalAmount.ToString("N2") + " грн", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
