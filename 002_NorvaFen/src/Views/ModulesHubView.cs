/*
 * Shows the shop's optional modules as tabs, one for each module that ModuleRuntime reports as
 * enabled, or a note when none is. Each tab has a factory in _factories. LoadSelected builds the
 * tab's workspace the first time the tab is selected and keeps it afterwards. Two workspaces are
 * built here: supplier orders, whose commands act on the selected order, and the replenishment
 * plan, whose ticked rows become draft orders. Both read and write through ReplenishmentRepository
 * and reload their grids after each change. An error while building any workspace goes to the
 * state card above the tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>
    /// One tab per enabled optional module; a tab's workspace is built when the tab is first
    /// selected, and a failure shows in the state card instead of the workspace.
    /// </summary>
    public sealed class ModulesHubView : UserControl
    {
        private readonly User _user;
        private readonly TabControl _tabs = new TabControl();
        private readonly Border _stateCard = new Border { Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed, BorderThickness = new Thickness(1) };
        private readonly TextBlock _stateText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Maps each tab to the function that builds its workspace. A tab whose Content is still
        /// null has not been built yet.
        /// </summary>
        private readonly Dictionary<TabItem, Func<FrameworkElement>> _factories = new Dictionary<TabItem, Func<FrameworkElement>>();

        public ModulesHubView(User user)
        {
            _user = user;
            // Each entry holds the module key, the tab header and the workspace factory. The key
            // is checked against ModuleRuntime and kept in the tab's Tag.
            var modules = new List<Tuple<string, string, Func<FrameworkElement>>>
            {
                Tuple.Create<string, string, Func<FrameworkElement>>("purchase-orders", "Замовлення постачальникам", SupplierOrders),
                Tuple.Create<string, string, Func<FrameworkElement>>("auto-replenishment", "Автопоповнення", Replenishment),
                Tuple.Create<string, string, Func<FrameworkElement>>("multi-location-transfers", "Переміщення", () => new StockTransferWorkspaceView(_user)),
                Tuple.Create<string, string, Func<FrameworkElement>>("promotions-loyalty", "Акції та бонуси", () => new PromotionsLoyaltyWorkspaceView(_user)),
                Tuple.Create<string, string, Func<FrameworkElement>>("labels-printing", "Етикетки", () => new LabelWorkspaceView(_user)),
                Tuple.Create<string, string, Func<FrameworkElement>>("batch-expiry", "Партії та терміни", () => new BatchExpiryWorkspaceView(_user)),
                Tuple.Create<string, string, Func<FrameworkElement>>("advanced-analytics", "Аналітика", () => new AnalyticsWorkspaceView(_user)),
                Tuple.Create<string, string, Func<FrameworkElement>>("director-network", "Кабінет директора", () => new DirectorWorkspaceView(_user))
            };
            foreach (var module in modules)
                if (ModuleRuntime.IsEnabled(module.Item1))
                {
                    var tab = new TabItem { Header = module.Item2, Tag = module.Item1 };
                    _factories.Add(tab, module.Item3);
                    _tabs.Items.Add(tab);
                }
            // SelectionChanged is a routed event that also bubbles up from grids inside the tabs.
            // The source check keeps a row selection in a workspace from triggering a tab load.
            _tabs.SelectionChanged += (s, e) => { if (e.OriginalSource == _tabs) LoadSelected(); };
            _stateCard.Child = _stateText;
            var root = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(_stateCard, Dock.Top);
            root.Children.Add(_stateCard);
            // With no enabled module, the tab control is never added to the layout and only the
            // note is shown.
            if (_tabs.Items.Count == 0) root.Children.Add(Note("Додаткові модулі вимкнені. Увімкнути їх можна в «Налаштування → Модулі»."));
            else root.Children.Add(_tabs);
            Content = root;
            NameScope.SetNameScope(this, new NameScope());
            RegisterName("ModulesTabs", _tabs);
            RegisterName("ModulesStateCard", _stateCard);
            // Setting the first index raises SelectionChanged, which loads that tab. When a tab is
            // already selected, it is loaded directly.
            Loaded += (_, __) => { if (_tabs.SelectedIndex < 0 && _tabs.Items.Count > 0) _tabs.SelectedIndex = 0; else LoadSelected(); };
        }

        private void LoadSelected()
        {
            // When no tab is selected or the selected tab is already built, there is nothing to
            // build, so any earlier error card is hidden.
            if (!(_tabs.SelectedItem is TabItem tab) || tab.Content != null) { _stateCard.Visibility = Visibility.Collapsed; return; }
            try
            {
                // A factory that throws leaves Content null, so selecting the tab again retries
                // the build.
                tab.Content = _factories[tab]();
                _stateCard.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                _stateText.Text = "Модуль «" + tab.Header + "» не вдалося відкрити: " + ex.Message;
                _stateCard.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The supplier orders, newest first; a selected order's goods are received through the
        /// order receipt window, a selected draft is edited in the draft window, marked ordered or cancelled.
        /// </summary>
        private FrameworkElement SupplierOrders()
        {
            var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false };
            // Each tuple holds the header, bound property, width and string format. A width of 0
            // makes the column take the remaining space, and a null format shows the value as it
            // is.
            foreach (var column in new[] { ("Номер", "Number", 120.0, (string)null), ("Постачальник", "SupplierName", 0.0, null), ("Стан", "Status", 110.0, null), ("Очікується", "ExpectedDate", 110.0, "dd.MM.yyyy"), ("Сума", "TotalCost", 110.0, "N2") })
                grid.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new System.Windows.Data.Binding(column.Item2) { StringFormat = column.Item4 }, Width = column.Item3 > 0 ? new DataGridLength(column.Item3) : new DataGridLength(1, DataGridLengthUnitType.Star) });
            // Replaces the whole item source with the repository's current list; every command
            // calls it to show the changed state.
            void Reload() => grid.ItemsSource = new ReplenishmentRepository().GetOrders();
            var commands = new StackPanel { Orientation = Orientation.Horizontal };
            // Each command acts on the selected order; a refusal shows its message.
            void Command(string text, Action<SupplierOrder> act)
            {
                // The first button gets no left margin and each later one gets an 8-unit gap.
                var button = new Button { Content = text, MinHeight = 30, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(commands.Children.Count == 0 ? 0 : 8, 0, 0, 8) };
                button.Click += (_, __) =>
                {
                    // A click with no selected order does nothing.
                    if (!(grid.SelectedItem is SupplierOrder order)) return;
                    try { act(order); }
                    catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "Замовлення постачальникам", MessageBoxButton.OK, MessageBoxImage.Warning); }
                };
                commands.Children.Add(button);
            }
            // The order is read again by its id, so the receipt window works on current data
            // rather than on the grid row. The grid reloads however the window was closed.
            Command("Прийняти товар", order => { new SupplierOrderReceiptWindow(new ReplenishmentRepository().GetOrder(order.Id), _user) { Owner = Window.GetWindow(this) }.ShowDialog(); Reload(); });
            // The grid reloads only when the edit window returns true.
            Command("Редагувати чернетку", order => { if (new SupplierOrderEditWindow(new ReplenishmentRepository().GetOrder(order.Id), _user) { Owner = Window.GetWindow(this) }.ShowDialog() == true) Reload(); });
            // A draft is sent to the supplier (then its goods can be received) or cancelled, as the order repository allows.
            Command("Замовлено", order => { new ReplenishmentRepository().MarkOrdered(order.Id, order.ExpectedDate == default(DateTime) ? (DateTime?)null : order.ExpectedDate, _user.Id); Reload(); });
            // Asks for confirmation first, with No as the default button.
            Command("Скасувати замовлення", order =>
            {
                if (MessageBox.Show(Window.GetWindow(this), "Скасувати замовлення " + order.Number + "?", "Замовлення постачальникам", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                new ReplenishmentRepository().CancelOrder(order.Id, _user.Id);
                Reload();
            });
            var panel = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(commands, Dock.Top);
            panel.Children.Add(commands); panel.Children.Add(grid);
            Reload();
            return panel;
        }

        /// <summary>
        /// The replenishment plan of warehouse 1 from its stock and sales; the ticked rows become
        /// draft supplier orders.
        /// </summary>
        private FrameworkElement Replenishment()
        {
            var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false };
            // PropertyChanged writes a tick to IsSelected at once instead of waiting for the cell
            // to lose focus.
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "✓", Binding = new System.Windows.Data.Binding("IsSelected") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 40 });
            foreach (var column in new[] { ("Код", "InternalCode", 80.0, (string)null), ("Товар", "ProductName", 0.0, null), ("Постачальник", "SupplierName", 150.0, null), ("Залишок", "Stock", 90.0, "N3"), ("Пропозиція", "SuggestedQuantity", 100.0, "N3") })
                grid.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new System.Windows.Data.Binding(column.Item2) { StringFormat = column.Item4 }, Width = column.Item3 > 0 ? new DataGridLength(column.Item3) : new DataGridLength(1, DataGridLengthUnitType.Star), IsReadOnly = true });
            // The only editable text column, holding the quantity to order, shown with three
            // decimals.
            grid.Columns.Add(new DataGridTextColumn { Header = "Замовити", Binding = new System.Windows.Data.Binding("OrderQuantity") { StringFormat = "N3" }, Width = 100 });
            ReplenishmentPlan plan = null;
            // plan lives in the closure, so the create button works on the same plan object that
            // the grid shows.
            void Reload() { plan = new ReplenishmentRepository().LoadPlan(new ReplenishmentOptions()); grid.ItemsSource = plan.Rows; }
            var create = new Button { Content = "Створити чернетки замовлень", MinHeight = 30, Padding = new Thickness(10, 2, 10, 2), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
            create.Click += (_, __) =>
            {
                try
                {
                    // Commits any pending cell or row edit, such as a typed quantity or a tick, so
                    // the rows read below include it.
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                    // With no plan loaded, the selection is empty and the same message is raised.
                    var selected = plan?.Rows.Where(x => x.IsSelected).ToList() ?? new List<ReplenishmentPlanRow>();
                    // Thrown so that the catch below shows it as a warning, like any refusal from
                    // the repository.
                    if (selected.Count == 0) throw new InvalidOperationException("Позначте товари для замовлення.");
                    // A new Guid is made for each click and passed to CreateDraftPlan together
                    // with the plan and the ticked rows.
                    var orders = new ReplenishmentRepository().CreateDraftPlan(plan, selected, Guid.NewGuid(), _user.Id);
                    MessageBox.Show(Window.GetWindow(this), "Створено чернеток замовлень: " + orders.Count + ".", "Автопоповнення", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reloads after creating the drafts, so the grid shows a freshly loaded plan.
                    Reload();
                }
                catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "Автопоповнення", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            var panel = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(create, Dock.Top);
            panel.Children.Add(create); panel.Children.Add(grid);
            // The plan loads while the factory runs, so a failing LoadPlan ends up in the hub's
            // state card instead of an empty grid.
            Reload();
            return panel;
        }

        /// <summary>
        /// Plain wrapped text, used for the message shown when no module is enabled.
        /// </summary>
        private static FrameworkElement Note(string text) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) };
    }
}
