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

        protected DataGridTextColumn Column(string header, string path, double width = 0, string format = null)
        {
            var column = new DataGridTextColumn { Header = LocalizationService.T(header), Binding = new Binding(path) { StringFormat = format }, Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star) };
            Grid.Columns.Add(column);
            return column;
        }

        /// <summary>Shows a dialog over the section and reloads the list when it was saved.</summary>
        protected void Open(Window dialog)
        {
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() == true) Reload();
        }

        protected void Notice(string text) => MessageBox.Show(Window.GetWindow(this), LocalizationService.T(text), "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Information);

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

    /// <summary>Products: search, card, editing, movements, categories and bulk editing of the chosen rows.</summary>
    public sealed class ProductsView : MainMenuListView
    {
        private readonly bool _soonEnding;

        /// <param name="soonEnding">Only the products that are soon ending in the main warehouse (the dashboard's route).</param>
        public ProductsView(User user, bool soonEnding = false) : base(user, "Товари / Склад")
        {
            _soonEnding = soonEnding;
            Toolbar.Children.Add(Search);
            Command("Знайти", Reload);
            Command("Новий товар", () => Edit(new Product()), PermissionService.Has(user, "products.edit"));
            Command("Редагувати", () => { if (Grid.SelectedItem is Product p) Edit(new ProductRepository().GetById(p.Id)); }, PermissionService.Has(user, "products.edit"));
            Command("Картка", () => { if (Grid.SelectedItem is Product p) new ProductInfoWindow(user, p.Id) { Owner = Window.GetWindow(this) }.ShowDialog(); });
            Command("Рух", () => { if (Grid.SelectedItem is Product p) new StockMovementsWindow(p.Id, p.Name) { Owner = Window.GetWindow(this) }.ShowDialog(); });
            Command("Категорії", () => Open(new CategoryNameWindow(user)), PermissionService.Has(user, "categories.manage"));
            Command("Масове редагування", BulkEdit, PermissionService.Has(user, "products.edit"));
            Column("Код", "InternalCode", 80); Column("Назва", "Name"); Column("Од.", "UnitName", 50);
            Column("Залишок", "StockQuantity", 90, "N3"); Column("Ціна", "RetailPrice", 90, "N2"); Column("Штрихкоди", "BarcodeDisplay", 160);
            Search.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Run(Reload); };
        }

        private void Edit(Product product)
        {
            if (product != null) Open(new ProductEditWindow(User, product));
        }

        private void BulkEdit()
        {
            var ids = Grid.SelectedItems.OfType<Product>().Select(x => x.Id).ToList();
            if (ids.Count == 0) { Notice("Виділіть товари у списку."); return; }
            var dialog = new ProductBulkEditWindow(User, ids) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;
            ProductBulkEditResult result = dialog.Result;
            Notice(LocalizationService.T("Вибрано") + ": " + result.SelectedCount + " · " + LocalizationService.T("змінено карток") + ": " + result.CatalogChangedCount + " · " + LocalizationService.T("змінено залишків") + ": " + result.StockChangedCount
                + (result.InventoryNumber == null ? string.Empty : " (" + result.InventoryNumber + ")") + (result.BackupFilePath == null ? string.Empty : "\n" + LocalizationService.T("Резервна копія") + ": " + result.BackupFilePath));
            Reload();
        }

        protected override void Reload()
        {
            var products = new ProductRepository().SearchAll(Search.Text ?? string.Empty);
            if (_soonEnding)
            {
                var ending = new HashSet<long>(new StockRepository().GetSoonEndingProducts(1).Select(x => x.ProductId));
                products = products.Where(x => ending.Contains(x.Id)).ToList();
            }
            Grid.ItemsSource = products;
        }
    }

    /// <summary>Purchases: the list, a new purchase, a purchase's details.</summary>
    public sealed class PurchasesView : MainMenuListView
    {
        public PurchasesView(User user) : base(user, "Закупівлі")
        {
            Command("Нова закупівля", () => Open(new PurchaseEditWindow(user)), PermissionService.Has(user, "purchases.edit"));
            Command("Постачальники", () => new SuppliersWindow(user) { Owner = Window.GetWindow(this) }.ShowDialog(), PermissionService.Has(user, "suppliers.manage"));
            Command("Деталі", Details);
            Command("Товар у сесію", AddSessionLine, PermissionService.Has(user, "purchases.edit"));
            Command("Провести сесію", PostSession, PermissionService.Has(user, "purchases.post"));
            Grid.MouseDoubleClick += (_, __) => Run(Details);
            Column("Номер", "Number", 120); Column("Дата", "DocumentDate", 100, "dd.MM.yyyy"); Column("Постачальник", "SupplierName"); Column("Документ", "DocumentNumber", 140); Column("Склад", "WarehouseName", 130);
        }

        private void Details()
        {
            if (Grid.SelectedItem is Purchase p) new PurchaseDetailsWindow(new PurchaseRepository().GetPurchase(p.Id)) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        /// <summary>Adds a product line to the purchase's draft session; the first line opens the draft.</summary>
        private void AddSessionLine()
        {
            if (!(Grid.SelectedItem is Purchase p)) return;
            var picker = new ProductPickerWindow(null, null, false, User) { Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() != true || picker.SelectedProduct == null) return;
            var line = new PurchaseSessionItemWindow(picker.SelectedProduct) { Owner = Window.GetWindow(this) };
            if (line.ShowDialog() != true) return;
            var repository = new PurchaseRepository();
            PurchaseSession session = repository.GetSessionById(repository.AddDraftSessionLine(p.Id, line.Item, User.Id));
            Notice(LocalizationService.T("Чернетка сесії") + " " + session.Number + ": " + session.Items.Count + " " + LocalizationService.T("рядків") + ", " + session.TotalCost.ToString("N2") + " грн");
        }

        /// <summary>Posts the purchase's draft session; the supplier's payment is asked for or settled from another source, as the posting setting says.</summary>
        private void PostSession()
        {
            if (!(Grid.SelectedItem is Purchase p)) return;
            var repository = new PurchaseRepository();
            long? draft = repository.FindDraftSession(p.Id);
            if (draft == null) { Notice("У закупівлі немає чернетки сесії. Спершу додайте товар у сесію."); return; }
            PurchaseSession pending = repository.GetSessionById(draft.Value);
            if (MessageBox.Show(Window.GetWindow(this), LocalizationService.T("Провести сесію") + " " + pending.Number + " (" + pending.Items.Count + " " + LocalizationService.T("рядків") + ", " + pending.TotalCost.ToString("N2") + " грн)?",
                "NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            repository.PostDraftSession(p.Id, User.Id, session =>
            {
                var payment = new SupplierPaymentWindow(new Supplier { Id = session.SupplierId.Value, Name = session.SupplierName, Debt = session.TotalCost, IsActive = true }) { Owner = Window.GetWindow(this) };
                return payment.ShowDialog() == true
                    ? new SupplierSettlement { SupplierId = session.SupplierId.Value, Amount = payment.Amount, PaymentMethod = payment.PaymentMethod, Comment = payment.Comment, CashRegisterId = 1L }
                    : null;
            });
            Notice(LocalizationService.T("Сесію проведено") + ": " + pending.Number);
            Reload();
        }

        protected override void Reload()
        {
            var purchases = new System.Collections.Generic.List<Purchase>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT p.number,p.document_date,COALESCE(s.name,p.supplier_name,''),COALESCE(p.document_number,''),COALESCE(w.name,''),p.id FROM purchases p LEFT JOIN suppliers s ON s.id=p.supplier_id LEFT JOIN warehouses w ON w.id=p.warehouse_id ORDER BY p.id DESC LIMIT 2000";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        purchases.Add(new Purchase { Number = reader.GetString(0), DocumentDate = DateTime.Parse(reader.GetString(1), System.Globalization.CultureInfo.InvariantCulture), SupplierName = reader.GetString(2), DocumentNumber = reader.GetString(3), WarehouseName = reader.GetString(4), Id = reader.GetInt64(5) });
            }
            Grid.ItemsSource = purchases;
        }
    }

    /// <summary>Customers: search by name or phone, their cards, and their debts: payment against a debt sale, write-off.</summary>
    public sealed class CustomersView : MainMenuListView
    {
        public CustomersView(User user) : base(user, "Клієнти")
        {
            Toolbar.Children.Add(Search);
            Search.TextChanged += (_, __) => Run(Reload);
            bool edit = PermissionService.Has(user, "customers.edit");
            Command("Новий клієнт", () => Open(new CustomerEditWindow(user, null)), edit);
            Command("Редагувати", () => { if (Grid.SelectedItem is Customer c) Open(new CustomerEditWindow(user, new CustomerRepository().GetById(c.Id))); }, edit);
            Command("Погасити борг", PayDebtSale, edit);
            Command("Списати борг", () => { if (Grid.SelectedItem is Customer c) Open(new DebtAdjustmentWindow(user, c)); }, edit);
            Column("Клієнт", "Name"); Column("Телефон", "Phone", 140); Column("Ел. пошта", "Email", 180); Column("Ліміт боргу", "CreditLimit", 110, "N2"); Column("Борг", "CurrentDebt", 110, "N2");
        }

        private void PayDebtSale()
        {
            if (!(Grid.SelectedItem is Customer c)) return;
            var dialog = new DebtSalePaymentWindow(User, c) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;
            if (dialog.ReleasedSales.Count > 0) Notice(LocalizationService.T("Борг за продаж погашено повністю; чеки MINI-T400 стали в чергу друку") + ": " + dialog.ReleasedSales.Count);
            Reload();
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

    /// <summary>
    /// Write-off and stocktaking on warehouse 1: current balances and each product's movements,
    /// writing goods off, the posted write-offs with their history, and the stock count: its draft
    /// is counted in the table (the "Факт" column) and posted from here.
    /// </summary>
    public sealed class InventoryWriteOffView : MainMenuListView
    {
        private const long Warehouse = 1L;
        private long? _count;
        private bool _writeOffs;

        public InventoryWriteOffView(User user) : base(user, "Списання / Інвентаризація")
        {
            Toolbar.Children.Add(Search);
            Command("Знайти", Reload);
            Command("Залишки", () => Show(false, null));
            Command("Рух товару", () => { if (Grid.SelectedItem is StockBalanceRow row) new StockMovementsWindow(row.ProductId, row.ProductName) { Owner = Window.GetWindow(this) }.ShowDialog(); });
            bool count = PermissionService.Has(user, "inventory.count");
            Command("Списати товар", () => Open(new WriteOffWindow(user)), count);
            Command("Списання", () => Show(true, null));
            Command("Історія списання", () => { if (Grid.SelectedItem is WriteOffDocument w) new WriteOffHistoryWindow(new InventoryRepository().WriteOffHistory(w.Id, user)) { Owner = Window.GetWindow(this) }.ShowDialog(); });
            Command("Інвентаризація", () => Show(false, new InventoryRepository().FindDraftInventory(Warehouse) ?? new InventoryRepository().CreateInventory(Warehouse, string.Empty, user.Id)), count);
            Command("Провести інвентаризацію", PostCount, count);
            Grid.AutoGenerateColumns = true;
            Grid.CanUserDeleteRows = false;
            Grid.CellEditEnding += (_, e) =>
            {
                // The typed count is saved at once, with the moment it was counted.
                if (e.EditAction != DataGridEditAction.Commit || !(e.Row.Item is InventoryItem item) || !(e.EditingElement is TextBox box) || !_count.HasValue) return;
                decimal? actual = string.IsNullOrWhiteSpace(box.Text) ? null : DialogUi.Amount(box.Text);
                if (actual == null && !string.IsNullOrWhiteSpace(box.Text)) { e.Cancel = true; Notice("Вкажіть кількість числом."); return; }
                item.ActualQuantity = actual; item.CountedAt = DateTime.Now;
                try { new InventoryRepository().SaveInventoryItem(_count.Value, item); }
                catch (Exception ex) { e.Cancel = true; Notice(ex.Message); }
            };
        }

        private void Show(bool writeOffs, long? count)
        {
            _writeOffs = writeOffs; _count = count;
            Grid.Columns.Clear();
            Grid.AutoGenerateColumns = !writeOffs && count == null;
            Grid.IsReadOnly = count == null;
            if (writeOffs)
            {
                Column("Номер", "Number", 120); Column("Дата", "CreatedAt", 140, "dd.MM.yyyy HH:mm"); Column("Склад", "WarehouseName", 130); Column("Причина", "Reason"); Column("Сума", "TotalCost", 110, "N2");
            }
            else if (count != null)
            {
                Column("Код", "InternalCode", 90).IsReadOnly = true; Column("Товар", "ProductName").IsReadOnly = true; Column("Од.", "UnitName", 60).IsReadOnly = true;
                Column("Облік", "SnapshotQuantity", 110, "N3").IsReadOnly = true;
                Column("Факт", "ActualQuantity", 110).Binding = new Binding("ActualQuantity") { TargetNullValue = string.Empty };
            }
            Reload();
        }

        private void PostCount()
        {
            long id = _count ?? new InventoryRepository().FindDraftInventory(Warehouse) ?? throw new InvalidOperationException(LocalizationService.T("Немає відкритої інвентаризації."));
            Grid.CommitEdit(DataGridEditingUnit.Row, true);
            InventoryDocument document = new InventoryRepository().GetInventory(id);
            if (MessageBox.Show(Window.GetWindow(this), LocalizationService.T("Провести інвентаризацію") + " " + document.Number + " (" + LocalizationService.T("підраховано") + ": " + document.Items.Count(x => x.IsCounted) + ")?",
                "NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            new InventoryRepository().PostInventory(id, User.Id);
            Notice(LocalizationService.T("Інвентаризацію проведено") + ": " + document.Number);
            Show(false, null);
        }

        protected override void Reload()
        {
            if (_writeOffs) Grid.ItemsSource = new ReportRepository().GetWriteOffs(DateTime.Today.AddYears(-1), DateTime.Today.AddDays(1), 1000);
            else if (_count.HasValue) Grid.ItemsSource = new InventoryRepository().GetInventory(_count.Value, Search.Text).Items;
            else Grid.ItemsSource = new StockRepository().SearchBalances(Search.Text ?? string.Empty, Warehouse, 1000);
        }
    }
}
