/*
 * Builds two modal WPF dialogs, one for a goods receipt from a supplier and one for a customer or
 * supplier payment, along with the presenter's constructor, its connection-permission checks and
 * the screen dispatcher. Each dialog loads active lists from `_runtime.DesktopDirectory` and fills
 * combo boxes and fields, from an existing draft when editing. On save it passes the values to
 * `PrimaryAccountingDocumentFactory` and then to `SaveManualDraft`. A dialog returns true only
 * after that save call succeeded. `Build` maps a screen key to a builder method and turns any
 * exception from a builder into an error element instead of letting it propagate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorvaFen.Accounting.Desktop;

public sealed partial class AccountingWorkspacePresenter
{
    /// <summary>
    /// Покупка привезла товар: склад растет на сумму закупки,
    /// а перед поставщиком появляется обязанность заплатить. Платеж закроет эту обязанность отдельно.
    /// </summary>
    private bool ShowGoodsReceiptDialog(long organizationId, DateTime dateLocal, NorvaFen.Accounting.Core.AccountingDocumentDetail? existing)
    {
        // Directory reads are capped at 10000 analytic values and 2000 counterparties. Only
        // counterparties typed "Supplier" or "Both" are offered.
        var warehouses = _runtime.DesktopDirectory.ListAnalyticValues("Warehouse", false, 10000);
        var products = _runtime.DesktopDirectory.ListAnalyticValues("Product", false, 10000);
        var suppliers = _runtime.DesktopDirectory.ListCounterparties(false, null, 2000).Where(x => x.TypeOrLegalForm == "Supplier" || x.TypeOrLegalForm == "Both").ToList();
        // Every combo box below starts at `SelectedIndex` 0, so an empty list would leave it with
        // no selection. In that case a warning is shown and false is returned before any window is
        // created.
        if (warehouses.Count == 0 || products.Count == 0 || suppliers.Count == 0)
        {
            MessageBox.Show(
                "Для надходження потрібні активні склад, товари та постачальник.\n\n"
                + "Синхронізуйте довідники з потрібною базою NorvaFen у «Підключення NorvaFen», "
                + "а постачальника перевірте у «Контрагенти».",
                "Надходження товарів", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        var window = ManualWindow(existing is null ? "Нове надходження товарів" : "Редагування надходження " + existing.DocumentNumber, 1040, 780);
        var panel = Vertical();
        panel.Children.Add(Note("Документ оприбутковує товари на вибраний склад і створює заборгованість перед постачальником. Кількість підтримує до шести знаків після коми; суми зберігаються точно в копійках."));
        var header = new WrapPanel();
        header.Children.Add(InlineLabel("Дата:"));
        // When editing, the dialog uses the draft's accounting date; otherwise it uses the date
        // passed in. The time part is dropped in both cases.
        var date = new DatePicker { SelectedDate = (existing?.AccountingDateLocal ?? dateLocal).Date, Width = 135, Margin = new Thickness(0, 0, 12, 8) };
        header.Children.Add(date);
        header.Children.Add(InlineLabel("Валюта:"));
        // Currency defaults to UAH for a new document and is forced to upper case with at most
        // three characters. It is not checked here and goes to the factory exactly as typed.
        var currency = new TextBox { Text = existing is null ? "UAH" : existing.CurrencyCode, Width = 75, MaxLength = 3, CharacterCasing = CharacterCasing.Upper, Padding = new Thickness(5), Margin = new Thickness(0, 0, 12, 8) };
        header.Children.Add(currency);
        panel.Children.Add(header);
        panel.Children.Add(Label("Постачальник"));
        var supplier = new ComboBox { ItemsSource = suppliers, SelectedIndex = 0, Width = 760, Margin = new Thickness(0, 4, 0, 9), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(supplier);
        panel.Children.Add(Label("Склад оприбуткування"));
        var warehouse = new ComboBox { ItemsSource = warehouses, SelectedIndex = 0, Width = 520, Margin = new Thickness(0, 4, 0, 9), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(warehouse);
        var memo = Field(panel, "Номер накладної / підстава / примітка", existing is null ? "" : existing.Memo);
        memo.Width = 760;
        panel.Children.Add(Title("Додати товар"));
        var addRow = new WrapPanel();
        var product = new ComboBox { ItemsSource = products, SelectedIndex = 0, Width = 310, Margin = new Thickness(0, 0, 8, 8) };
        var unit = new TextBox { Text = "шт", Width = 65, MaxLength = 20, Padding = new Thickness(5), Margin = new Thickness(0, 0, 8, 8), ToolTip = "Одиниця виміру" };
        var quantity = new TextBox { Width = 105, Padding = new Thickness(5), Margin = new Thickness(0, 0, 8, 8), ToolTip = "Кількість, до 6 знаків після коми" };
        var unitCost = new TextBox { Width = 115, Padding = new Thickness(5), Margin = new Thickness(0, 0, 8, 8), ToolTip = "Ціна одиниці з точністю до копійки" };
        var lineMemo = new TextBox { Width = 190, Padding = new Thickness(5), Margin = new Thickness(0, 0, 8, 8), ToolTip = "Примітка до рядка" };
        var add = Button("Додати");
        addRow.Children.Add(product); addRow.Children.Add(unit); addRow.Children.Add(quantity); addRow.Children.Add(unitCost); addRow.Children.Add(lineMemo); addRow.Children.Add(add);
        panel.Children.Add(addRow);
        panel.Children.Add(Note("Поля рядка: товар · одиниця · кількість · ціна одиниці · примітка."));
        // `Кількість` holds the canonical quantity string and `UnitCostMinor` holds the raw
        // integer price. These two columns feed both the totals and the save. `Ціна` and `Сума`
        // are display text only and are never read back.
        var lines = Table("ProductUid", "Товар", "Од.", "Кількість", "Ціна", "Сума", "UnitCostMinor", "Примітка");
        if (existing is not null)
        {
            // If the draft's supplier is no longer in the active supplier list, the combo box
            // keeps its first item. The same applies to the warehouse lookup below, which matches
            // StableUid case-insensitively.
            var selectedSupplier = suppliers.FirstOrDefault(x => existing.CounterpartyId.HasValue && x.Id == existing.CounterpartyId.Value);
            if (selectedSupplier is not null) supplier.SelectedItem = selectedSupplier;
            var selectedWarehouse = warehouses.FirstOrDefault(x => string.Equals(x.StableUid, existing.WarehouseStableUid, StringComparison.OrdinalIgnoreCase));
            if (selectedWarehouse is not null) warehouse.SelectedItem = selectedWarehouse;
            foreach (var line in existing.Lines)
            {
                // This check runs outside any try block. A stored line without a unit price
                // therefore aborts opening the dialog, and the exception reaches the caller.
                if (!line.UnitPriceMinor.HasValue) throw new InvalidOperationException("Чернетка містить рядок без ціни одиниці; скасуйте її та створіть нову.");
                // Stored lines are copied into the table with their stored quantity string and
                // minor-unit price. This lets `updateTotals` recompute them the same way as newly
                // added lines.
                lines.Rows.Add(line.ExternalProductKey, line.ProductName, line.UnitCode ?? "шт", line.QuantityDecimal, MoneyOrBlank(line.UnitPriceMinor.Value, existing.CurrencyCode), MoneyWithCurrency(line.LineTotalMinor, existing.CurrencyCode), line.UnitPriceMinor.Value, line.Memo ?? "");
            }
        }
        var grid = EditableSupportGrid(lines, "ProductUid", "UnitCostMinor");
        grid.MinHeight = 245;
        grid.MaxHeight = 330;
        panel.Children.Add(grid);
        var rowTools = new WrapPanel();
        var remove = Button("Видалити вибраний рядок");
        rowTools.Children.Add(remove);
        panel.Children.Add(rowTools);
        var totals = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 10) };
        panel.Children.Add(totals);
        // `updateTotals` recomputes the whole sum from the table on each call. The `checked`
        // addition makes a total beyond the range of `long` throw instead of wrapping around.
        Action updateTotals = () =>
        {
            long sum = 0L;
            foreach (DataRow row in lines.Rows) sum = checked(sum + ReceiptLineTotalMinor(Convert.ToString(row["Кількість"], System.Globalization.CultureInfo.InvariantCulture) ?? "0", Convert.ToInt64(row["UnitCostMinor"], System.Globalization.CultureInfo.InvariantCulture)));
            totals.Text = "Разом до оприбуткування / кредиторська заборгованість: " + MoneyWithCurrency(sum, currency.Text);
            // The total is green when positive and red when zero, which is the case for an empty
            // table.
            totals.Foreground = sum > 0 ? Brushes.DarkGreen : Brushes.DarkRed;
        };
        // The price is parsed into minor units. The quantity is parsed into positive microunits
        // and then re-formatted, so the table always stores the canonical form of the quantity. If
        // any step throws, a warning is shown and no row is added. On success, only the quantity,
        // price and line note are cleared, so the same product and unit can be used again.
        add.Click += (_, _) => { try { if (product.SelectedItem is not NorvaFen.Accounting.Core.AnalyticDirectoryRow selected) throw new InvalidOperationException("Оберіть товар."); long priceMinor = ParseMoneyMinor(unitCost.Text, "Ціна одиниці"); string qty = NorvaFen.Accounting.Core.InventoryQuantityPolicy.FormatMicrounits(NorvaFen.Accounting.Core.InventoryQuantityPolicy.ParsePositiveMicrounits(quantity.Text)); long total = ReceiptLineTotalMinor(qty, priceMinor); lines.Rows.Add(selected.StableUid, selected.DisplayName, string.IsNullOrWhiteSpace(unit.Text) ? "шт" : unit.Text.Trim(), qty, MoneyOrBlank(priceMinor, currency.Text), MoneyWithCurrency(total, currency.Text), priceMinor, lineMemo.Text.Trim()); quantity.Clear(); unitCost.Clear(); lineMemo.Clear(); updateTotals(); } catch (Exception ex) { MessageBox.Show(window, ex.Message, "Товар не додано", MessageBoxButton.OK, MessageBoxImage.Warning); } };
        // Nothing happens when no row is selected. After a deletion the total is recomputed.
        remove.Click += (_, _) => { if (grid.SelectedItem is DataRowView selected) { selected.Row.Delete(); updateTotals(); } };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var save = Button(existing is null ? "Зберегти чернетку" : "Зберегти зміни");
        var cancel = Button("Відміна"); cancel.IsCancel = true;
        actions.Children.Add(save); actions.Children.Add(cancel);
        panel.Children.Add(actions);
        // The save handler below sets this flag, and the method returns it after `ShowDialog`
        // returns. Closing the window by Cancel or the close button leaves it false.
        bool saved = false;
        // The date, supplier and warehouse are validated first. Then every table row becomes a
        // line input, and the factory builds the draft from them. `DialogResult` is set, which
        // closes the window, only when `SaveManualDraft` reports success. Any exception keeps the
        // window open and shows a warning.
        save.Click += (_, _) => { try { if (!date.SelectedDate.HasValue) throw new InvalidOperationException("Укажіть дату документа."); if (supplier.SelectedItem is not NorvaFen.Accounting.Core.BusinessDirectoryRow supplierRow || warehouse.SelectedItem is not NorvaFen.Accounting.Core.AnalyticDirectoryRow warehouseRow) throw new InvalidOperationException("Оберіть постачальника і склад."); var receiptLines = new List<NorvaFen.Accounting.Core.PrimaryGoodsReceiptLineInput>(); foreach (DataRow row in lines.Rows) receiptLines.Add(new()
        {
            ProductStableUid = Convert.ToString(row["ProductUid"], System.Globalization.CultureInfo.InvariantCulture) ?? "",
            ProductName = Convert.ToString(row["Товар"], System.Globalization.CultureInfo.InvariantCulture) ?? "",
            UnitCode = Convert.ToString(row["Од."], System.Globalization.CultureInfo.InvariantCulture) ?? "",
            QuantityDecimal = Convert.ToString(row["Кількість"], System.Globalization.CultureInfo.InvariantCulture) ?? "",
            UnitCostMinor = Convert.ToInt64(row["UnitCostMinor"], System.Globalization.CultureInfo.InvariantCulture),
            Memo = Convert.ToString(row["Примітка"], System.Globalization.CultureInfo.InvariantCulture) ?? ""
        }); var draft = NorvaFen.Accounting.Core.PrimaryAccountingDocumentFactory.CreateGoodsReceipt(organizationId, date.SelectedDate.Value.Date, currency.Text, supplierRow.Id, warehouseRow.StableUid, receiptLines, memo.Text); if (SaveManualDraft(existing, draft, window)) { saved = true; window.DialogResult = true; } } catch (Exception ex) { MessageBox.Show(window, ex.Message, "Надходження не збережено", MessageBoxButton.OK, MessageBoxImage.Warning); } };
        // The dialog content is wrapped in a ScrollViewer because the receipt form can be taller
        // than its window.
        window.Content = new ScrollViewer { Content = new Border { Child = panel, Padding = new Thickness(16) }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Totals are computed once before showing the window. This way an edited draft opens with
        // its current sum instead of empty text.
        updateTotals();
        window.ShowDialog();
        return saved;
    }

    /// <summary>
    /// Оплата от покупателя или поставщику намеренно использует денежный счет из справочника, а не свободный код,
    /// чтобы проводка всегда получала настоящую аналитику выбранного денежного счета.
    /// </summary>
    private bool ShowCounterpartyPaymentDialog(long organizationId, DateTime dateLocal, bool fromCustomer, NorvaFen.Accounting.Core.AccountingDocumentDetail? existing)
    {
        // Only active money accounts that carry an analytic StableUid are listed. The payment
        // posting takes that uid as its analytic value.
        var accounts = _runtime.DesktopDirectory.ListMoneyAccounts(organizationId, false).Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.AnalyticStableUid)).ToList();
        // `fromCustomer` picks the counterparty filter: "Customer" or "Both" for incoming
        // payments, and "Supplier" or "Both" for outgoing ones.
        var counterparties = _runtime.DesktopDirectory.ListCounterparties(false, null, 2000)
            .Where(x => fromCustomer ? x.TypeOrLegalForm == "Customer" || x.TypeOrLegalForm == "Both" : x.TypeOrLegalForm == "Supplier" || x.TypeOrLegalForm == "Both").ToList();
        string title = fromCustomer ? "Оплата від покупця" : "Оплата постачальнику";
        if (accounts.Count == 0 || counterparties.Count == 0)
        {
            MessageBox.Show("Для платежу потрібні активний контрагент відповідного типу та каса або банківський рахунок.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        var window = ManualWindow((existing is null ? "Новий документ: " : "Редагування: ") + title, 690, 620);
        var panel = Vertical();
        panel.Children.Add(Note(fromCustomer ? "Платіж збільшує кошти у вибраній касі/банку та погашає дебіторську заборгованість покупця." : "Платіж зменшує кошти у вибраній касі/банку та погашає кредиторську заборгованість перед постачальником."));
        panel.Children.Add(Label("Дата"));
        var date = new DatePicker { SelectedDate = (existing?.AccountingDateLocal ?? dateLocal).Date, Width = 180, Margin = new Thickness(0, 4, 0, 9), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(date);
        panel.Children.Add(Label(fromCustomer ? "Покупець" : "Постачальник"));
        var counterparty = new ComboBox { ItemsSource = counterparties, SelectedIndex = 0, Width = 550, Margin = new Thickness(0, 4, 0, 9), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(counterparty);
        panel.Children.Add(Label(fromCustomer ? "Куди надійшли кошти" : "Звідки сплачено"));
        var account = new ComboBox { ItemsSource = accounts, SelectedIndex = 0, Width = 550, Margin = new Thickness(0, 4, 0, 9), HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(account);
        // When editing, the stored minor-unit total is divided by 100 and shown with "N2" in the
        // current culture. For example, 123456 becomes 1234.56 with that culture's separators. On
        // save, `ParseMoneyMinor` reads this text back.
        var amount = Field(panel, "Сума", existing is null ? "" : ((decimal)existing.TotalMinor / 100m).ToString("N2"));
        var memo = Field(panel, "Призначення / підстава", existing is null ? "" : existing.Memo);
        amount.Width = 200; memo.Width = 550;
        if (existing is not null)
        {
            var selectedCounterparty = counterparties.FirstOrDefault(x => existing.CounterpartyId.HasValue && x.Id == existing.CounterpartyId.Value);
            if (selectedCounterparty is not null) counterparty.SelectedItem = selectedCounterparty;
            // Only the first payment of the draft is used to reselect the money account. If it has
            // no payments, or its account no longer matches, the first account stays selected.
            var payment = existing.Payments.FirstOrDefault();
            var selectedAccount = payment is null ? null : accounts.FirstOrDefault(x => string.Equals(x.AnalyticStableUid, payment.DimensionValueStableUid, StringComparison.OrdinalIgnoreCase));
            if (selectedAccount is not null) account.SelectedItem = selectedAccount;
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var save = Button(existing is null ? "Зберегти чернетку" : "Зберегти зміни");
        var cancel = Button("Відміна"); cancel.IsCancel = true;
        actions.Children.Add(save); actions.Children.Add(cancel);
        panel.Children.Add(actions);
        bool saved = false;
        // The payment currency and account kind come from the selected money account, not from
        // user input. The amount is parsed into minor units.
        save.Click += (_, _) => { try { if (!date.SelectedDate.HasValue) throw new InvalidOperationException("Укажіть дату платежу."); if (counterparty.SelectedItem is not NorvaFen.Accounting.Core.BusinessDirectoryRow selected || account.SelectedItem is not NorvaFen.Accounting.Core.MoneyAccountDirectoryRow selectedAccount) throw new InvalidOperationException("Оберіть контрагента та грошовий рахунок."); var draft = NorvaFen.Accounting.Core.PrimaryAccountingDocumentFactory.CreatePayment(organizationId, date.SelectedDate.Value.Date, fromCustomer, selected.Id, ParseMoneyMinor(amount.Text, "Сума"), selectedAccount.Kind, selectedAccount.AnalyticStableUid, selectedAccount.CurrencyCode, memo.Text); if (SaveManualDraft(existing, draft, window)) { saved = true; window.DialogResult = true; } } catch (Exception ex) { MessageBox.Show(window, ex.Message, "Платіж не збережено", MessageBoxButton.OK, MessageBoxImage.Warning); } };
        // Unlike the receipt dialog, the payment form is not placed in a ScrollViewer.
        window.Content = new Border { Child = panel, Padding = new Thickness(16) };
        window.ShowDialog();
        return saved;
    }

    private static long ReceiptLineTotalMinor(string quantity, long unitCostMinor)
    {
        // The quantity is parsed into microunits, multiplied by the unit price in minor units,
        // divided by 1,000,000 and rounded half away from zero. For example, "2.5" becomes
        // 2,500,000 microunits; with a price of 1999, 2,500,000 × 1999 / 1,000,000 = 4997.5, which
        // rounds to 4998.
        decimal totalMinor = decimal.Round((decimal)NorvaFen.Accounting.Core.InventoryQuantityPolicy.ParsePositiveMicrounits(quantity) * unitCostMinor / 1_000_000m, 0, MidpointRounding.AwayFromZero);
        // A line that rounds to zero is rejected, for example 0.000001 at a price of 100 gives
        // 0.0001, which rounds to 0. A line that does not fit in `long` is rejected too.
        if (totalMinor <= 0m || totalMinor > long.MaxValue) throw new InvalidOperationException("Сума товарного рядка виходить за допустимі межі.");
        return (long)totalMinor;
    }

    /// <summary>
    /// This is null when the presenter was built without a session.
    /// </summary>
    private long? CurrentUserId => _session?.UserId;
    /// <summary>
    /// Without a session, connection management is allowed only while no users exist at all. With a
    /// session, the user needs the "ManageAccess" permission in the given organization.
    /// </summary>
    private bool CanManageConnections(long organizationId) => _session is null ? !_runtime.Access.HasUsers() : _runtime.Access.HasPermission(organizationId, _session.UserId, "ManageAccess");
    /// <summary>
    /// This throws so that callers can stop a connection action before it starts.
    /// </summary>
    private void DemandManageConnections(long organizationId) { if (!CanManageConnections(organizationId)) throw new InvalidOperationException("Підключати магазини може лише користувач із дозволом «Керування доступом»."); }
    /// <summary>
    /// `runtime` is required and rejected when null. The session and the three callbacks are stored
    /// as given.
    /// </summary>
    public AccountingWorkspacePresenter(AccountingRuntimeComposition runtime, NorvaFen.Accounting.Core.AccountingUserSession? session, Action<long> organizationCreated, Action refreshShell, Action<string> navigate)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _session = session;
        _organizationCreated = organizationCreated;
        _refreshShell = refreshShell;
        _navigate = navigate;
    }

    public FrameworkElement Build(string screenKey, long? organizationId, DateTime accountingDateLocal)
    {
        try
        {
            // Help, Readiness and Settings are handled before the organization check. This keeps
            // them reachable while no organization exists yet.
            if (screenKey == "Help") return BuildHelp();
            if (screenKey == "Readiness") return BuildReadiness(organizationId, accountingDateLocal);
            if (screenKey == "Settings") return BuildSettings(organizationId, accountingDateLocal);
            // A missing or non-positive organization id sends every other screen key to the prompt
            // for creating an organization.
            if (organizationId is null || organizationId.Value <= 0)
                return BuildNoOrganization();

            long organization = organizationId.Value;
            // Any key not listed falls through to an informational placeholder screen.
            return screenKey switch
            {
                "Dashboard" => BuildDashboard(organization, accountingDateLocal),
                "Documents" => BuildDocuments(organization, accountingDateLocal, null, "Документи за поточний місяць"),
                "Sales" => BuildSales(organization, accountingDateLocal),
                "Purchases" => BuildPurchases(organization, accountingDateLocal),
                "Inventory" => BuildInventory(organization, accountingDateLocal),
                "OpeningBalances" => BuildOpeningBalances(organization, accountingDateLocal),
                "CashBank" => BuildCashBank(organization, accountingDateLocal),
                "Counterparties" => BuildCounterparties(organization),
                "TrialBalance" => BuildTrialBalance(organization, accountingDateLocal),
                "AccountCard" => BuildAccountCard(organization, accountingDateLocal),
                "ProfitLoss" => BuildProfitLoss(organization, accountingDateLocal),
                "Settlements" => BuildSettlements(organization, accountingDateLocal),
                "PeriodClose" => BuildPeriods(organization, accountingDateLocal),
                "Integration" => BuildNorvafenConnections(organization, accountingDateLocal),
                "ReviewCenter" => BuildReview(organization, false),
                "Access" => BuildAccess(organization),
                _ => Info("Екран готовий до підключення.", "Для цього розділу ще немає окремої робочої форми, але технічна заглушка більше не використовується.")
            };
        }
        catch (Exception ex)
        {
            // Exceptions from any builder, including the dispatch itself, are shown as an error
            // element instead of reaching the shell.
            return Error(ex);
        }
    }

    private FrameworkElement BuildNoOrganization()
    {
        // This screen only explains the empty state and offers a jump to Readiness.
        var panel = Vertical();
        panel.Children.Add(Title("Спочатку створіть організацію"));
        panel.Children.Add(Note("Нова база даних порожня. Перейдіть у «Готовність системи» та виконайте початкове налаштування."));
        var button = Button("Відкрити початкове налаштування");
        // `_navigate` is invoked null-safely, so without that callback the button does nothing.
        button.Click += (_, _) => _navigate?.Invoke("Readiness");
        panel.Children.Add(button);
        return panel;
    }
}
