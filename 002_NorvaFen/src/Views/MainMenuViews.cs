using System;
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
    /// The frame the main-menu sections share: a toolbar over a read-only table, with errors shown
    /// in a message box.
    /// </summary>
    public abstract class MainMenuListView : UserControl
    {
        protected readonly User User;
        protected readonly DataGrid Grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false };
        protected readonly StackPanel Toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        protected readonly TextBox Search = new TextBox { Width = 240, MinHeight = 28, Margin = new Thickness(0, 0, 8, 0) };

        protected MainMenuListView(User user, string title)
        {
            User = user;
            var root = new DockPanel { Margin = new Thickness(12) };
            var header = new TextBlock { Text = LocalizationService.T(title), FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(header, Dock.Top); DockPanel.SetDock(Toolbar, Dock.Top);
            root.Children.Add(header); root.Children.Add(Toolbar); root.Children.Add(Grid);
            Content = root;
            Loaded += (_, __) => Run(Reload);
        }

        protected abstract void Reload();

        protected void Column(string header, string path, double width = 0, string format = null)
        {
            Grid.Columns.Add(new DataGridTextColumn { Header = LocalizationService.T(header), Binding = new Binding(path) { StringFormat = format }, Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star) });
        }

        protected Button Command(string text, Action action, bool enabled = true)
        {
            var button = new Button { Content = LocalizationService.T(text), MinHeight = 30, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 8, 0), IsEnabled = enabled };
            button.Click += (_, __) => Run(action);
            Toolbar.Children.Add(button);
            return button;
        }

        protected void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }

    /// <summary>Products: search, card, editing, movements.</summary>
    public sealed class ProductsView : MainMenuListView
    {
        public ProductsView(User user) : base(user, "Товари / Склад")
        {
            Toolbar.Children.Add(Search);
            Command("Знайти", Reload);
            Command("Новий товар", () => Edit(new Product()), PermissionService.Has(user, "products.edit"));
            Command("Редагувати", () => { if (Grid.SelectedItem is Product p) Edit(new ProductRepository().GetById(p.Id)); }, PermissionService.Has(user, "products.edit"));
            Command("Картка", () => { if (Grid.SelectedItem is Product p) new ProductInfoWindow(user, p.Id) { Owner = Window.GetWindow(this) }.ShowDialog(); });
            Command("Рух", () => { if (Grid.SelectedItem is Product p) new StockMovementsWindow(p.Id, p.Name) { Owner = Window.GetWindow(this) }.ShowDialog(); });
            Column("Код", "InternalCode", 80); Column("Назва", "Name"); Column("Од.", "UnitName", 50);
            Column("Залишок", "StockQuantity", 90, "N3"); Column("Ціна", "RetailPrice", 90, "N2"); Column("Штрихкоди", "BarcodeDisplay", 160);
            Search.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Run(Reload); };
        }

        private void Edit(Product product)
        {
            if (product != null && new ProductEditWindow(User, product) { Owner = Window.GetWindow(this) }.ShowDialog() == true) Reload();
        }

        protected override void Reload() { Grid.ItemsSource = new ProductRepository().SearchAll(Search.Text ?? string.Empty); }
    }

    /// <summary>Purchases: the list, a new purchase, a purchase's details.</summary>
    public sealed class PurchasesView : MainMenuListView
    {
        public PurchasesView(User user) : base(user, "Закупівлі")
        {
            Command("Нова закупівля", () => { if (new PurchaseEditWindow(user) { Owner = Window.GetWindow(this) }.ShowDialog() == true) Reload(); }, PermissionService.Has(user, "purchases.edit"));
            Command("Постачальники", () => new SuppliersWindow(user) { Owner = Window.GetWindow(this) }.ShowDialog(), PermissionService.Has(user, "suppliers.manage"));
            Column("Номер", "Number", 120); Column("Дата", "DocumentDate", 100, "dd.MM.yyyy"); Column("Постачальник", "SupplierName"); Column("Документ", "DocumentNumber", 140); Column("Склад", "WarehouseName", 130);
        }

        protected override void Reload()
        {
            var purchases = new System.Collections.Generic.List<Purchase>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT p.number,p.document_date,COALESCE(s.name,p.supplier_name,''),COALESCE(p.document_number,''),COALESCE(w.name,'') FROM purchases p LEFT JOIN suppliers s ON s.id=p.supplier_id LEFT JOIN warehouses w ON w.id=p.warehouse_id ORDER BY p.id DESC LIMIT 2000";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        purchases.Add(new Purchase { Number = reader.GetString(0), DocumentDate = DateTime.Parse(reader.GetString(1), System.Globalization.CultureInfo.InvariantCulture), SupplierName = reader.GetString(2), DocumentNumber = reader.GetString(3), WarehouseName = reader.GetString(4) });
            }
            Grid.ItemsSource = purchases;
        }
    }

    /// <summary>Customers: search by name or phone.</summary>
    public sealed class CustomersView : MainMenuListView
    {
        public CustomersView(User user) : base(user, "Клієнти")
        {
            Toolbar.Children.Add(Search);
            Search.TextChanged += (_, __) => Run(Reload);
            Column("Клієнт", "Name"); Column("Телефон", "Phone", 140); Column("Ел. пошта", "Email", 180); Column("Ліміт боргу", "CreditLimit", 110, "N2");
        }

        protected override void Reload()
        {
            Grid.ItemsSource = new CustomerRepository().GetAll(false).Where(x => SearchTextMatcher.NormalizedContains(x.Name + " " + x.Phone, Search.Text)).ToList();
        }
    }

    /// <summary>Finance: the open shift of register 1, cash in and out, the day's withdrawals.</summary>
    public sealed class FinanceView : MainMenuListView
    {
        private readonly TextBlock _state = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };

        public FinanceView(User user) : base(user, "Фінанси")
        {
            bool cash = PermissionService.Has(user, "cash.movement");
            Command("Внесення", () => Move(true), cash);
            Command("Вилучення", () => Move(false), cash);
            Command("Вилучення за день", () => { new CashWithdrawalsWindow(DateTime.Today, user) { Owner = Window.GetWindow(this) }.ShowDialog(); Reload(); });
            Toolbar.Children.Add(_state);
            Grid.Visibility = Visibility.Collapsed;
        }

        private void Move(bool cashIn)
        {
            var dialog = new CashAmountWindow(cashIn ? "Внесення готівки" : "Вилучення готівки", "Сума, грн", cashIn ? "Внести" : "Вилучити", null, 0m, false, false) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;
            if (cashIn) new CashRepository().AddCashIn(1L, dialog.Amount, string.Empty, User.Id);
            else new CashRepository().AddCashOut(1L, dialog.Amount, string.Empty, User.Id);
            Reload();
        }

        protected override void Reload()
        {
            var repository = new CashRepository();
            _state.Text = repository.GetOpenShift(1L) == null
                ? LocalizationService.T("Касова зміна закрита.")
                : LocalizationService.T("Зміна відкрита · очікується в касі") + " " + repository.GetExpectedBalance(1L).ToString("N2") + " грн";
        }
    }

    /// <summary>Reports: posted sales of a period with their total.</summary>
    public sealed class ReportsView : MainMenuListView
    {
        private readonly DatePicker _from = new DatePicker { SelectedDate = DateTime.Today.AddDays(-6), Margin = new Thickness(0, 0, 8, 0) };
        private readonly DatePicker _to = new DatePicker { SelectedDate = DateTime.Today, Margin = new Thickness(0, 0, 8, 0) };
        private readonly TextBlock _total = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        public ReportsView(User user) : base(user, "Звіти")
        {
            Toolbar.Children.Add(_from); Toolbar.Children.Add(_to);
            Command("Показати", Reload);
            Toolbar.Children.Add(_total);
            Column("Чек", "Number", 120); Column("Час", "CreatedAt", 140, "dd.MM.yyyy HH:mm"); Column("Касир", "CreatedByName", 150); Column("Клієнт", "CustomerName"); Column("Сума", "TotalAmount", 110, "N2");
        }

        protected override void Reload()
        {
            PermissionService.Demand(User, "reports.view", "перегляд звітів");
            var sales = new SaleRepository().GetSalesByPeriod((_from.SelectedDate ?? DateTime.Today).Date, (_to.SelectedDate ?? DateTime.Today).Date);
            Grid.ItemsSource = sales;
            _total.Text = LocalizationService.T("Чеків") + ": " + sales.Count + " · " + LocalizationService.T("сума") + ": " + sales.Sum(x => x.TotalAmount).ToString("N2") + " грн";
        }
    }

    /// <summary>Write-off and stocktaking: current balances of warehouse 1 and each product's movements.</summary>
    public sealed class InventoryWriteOffView : MainMenuListView
    {
        public InventoryWriteOffView(User user) : base(user, "Списання / Інвентаризація")
        {
            Toolbar.Children.Add(Search);
            Command("Знайти", Reload);
            Command("Рух товару", () => { if (Grid.SelectedItem is StockBalanceRow row) new StockMovementsWindow(row.ProductId, row.ProductName) { Owner = Window.GetWindow(this) }.ShowDialog(); });
            Grid.AutoGenerateColumns = true;
        }

        protected override void Reload() { Grid.ItemsSource = new StockRepository().SearchBalances(Search.Text ?? string.Empty, 1L, 1000); }
    }
}
