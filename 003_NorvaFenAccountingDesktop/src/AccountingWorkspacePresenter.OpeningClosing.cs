/*
 * Builds the opening-balance and period-close screens of the accounting workspace. A stock-line
 * dialog turns a chosen warehouse, product, quantity text and total cost into an
 * OpeningBalanceStockInput. A batch dialog shows one opening-balance batch's totals, plan
 * documents, latest reconciliation and event journal, and can apply the batch. Applying goes
 * through the runtime's application service, then records a first-run setup run and refreshes the
 * shell. Static helpers build import requests, parse money into minor units and translate state
 * codes, and the period-close workbench re-renders its body through a shared reload closure
 * whenever the year or month changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop;

public sealed partial class AccountingWorkspacePresenter
{
    /// <summary>
    /// Returns true with a filled result only when the Add button validated a line and closed the
    /// dialog; an empty warehouse or product list, or cancelling, yields false with a null result.
    /// </summary>
    private bool ShowStockOpeningLine(out OpeningBalanceStockInput result)
    {
        result = null;
        // The click handler fills this local because a lambda cannot capture an out parameter; it
        // is copied to result only after the dialog returns.
        OpeningBalanceStockInput output = null;
        var warehouses = _runtime.DesktopDirectory.ListAnalyticValues("Warehouse", false, 10000);
        var products = _runtime.DesktopDirectory.ListAnalyticValues("Product", false, 10000);
        if (warehouses.Count == 0 || products.Count == 0)
        {
            MessageBox.Show("Для товарних залишків потрібні активні склад і товар. Спочатку імпортуйте довідники NorvaFen або створіть їх у складському контурі.", "Початкові залишки", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return false;
        }
        var dialog = Dialog("Товарний залишок", 620, 440);
        var panel = Vertical();
        panel.Children.Add(Note("Кількість — до 6 знаків після коми. Вартість — повна облікова вартість усього введеного залишку, не ціна одиниці."));
        var warehouse = new ComboBox { ItemsSource = warehouses, DisplayMemberPath = "DisplayName", SelectedIndex = 0, Width = 520, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) };
        panel.Children.Add(Label("Склад")); panel.Children.Add(warehouse);
        var product = new ComboBox { ItemsSource = products, DisplayMemberPath = "DisplayName", SelectedIndex = 0, Width = 520, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) };
        panel.Children.Add(Label("Товар")); panel.Children.Add(product);
        var quantity = Field(panel, "Кількість", "1");
        var cost = Field(panel, "Загальна облікова вартість, грн", "");
        var add = Button("Додати рядок"); panel.Children.Add(add);
        add.Click += delegate
        {
            try
            {
                if (warehouse.SelectedItem is not AnalyticDirectoryRow storage || product.SelectedItem is not AnalyticDirectoryRow goods) throw new InvalidOperationException("Оберіть склад і товар.");
                // Called only to validate the quantity, and its return value is discarded: the raw
                // text is stored as QuantityDecimal, and any exception lands in the catch below,
                // which keeps the dialog open.
                InventoryQuantityPolicy.ParsePositiveMicrounits(quantity.Text);
                // The unit code is fixed to "unit", and the cost goes through ParseMoneyMinor, so
                // "1250,5" becomes 125050.
                output = new OpeningBalanceStockInput { WarehouseStableUid = storage.StableUid, WarehouseNameSnapshot = storage.DisplayName, ProductStableUid = goods.StableUid, ProductNameSnapshot = goods.DisplayName, UnitCode = "unit", QuantityDecimal = quantity.Text, CostTotalMinor = ParseMoneyMinor(cost.Text) };
                // Setting DialogResult closes the modal window and makes ShowDialog return true.
                dialog.DialogResult = true;
            }
            catch (Exception error) { MessageBox.Show(dialog, error.Message, "Некоректний рядок", MessageBoxButton.OK, MessageBoxImage.Exclamation); }
        };
        dialog.Content = new ScrollViewer { Content = panel, Margin = new Thickness(16) };
        var accepted = dialog.ShowDialog() == true;
        if (accepted) result = output;
        return accepted;
    }

    /// <summary>
    /// Loads the batch once, so the displayed data stays as it was when opened. A successful apply
    /// or the documents button closes the dialog with true; Close gives false.
    /// </summary>
    private void ShowOpeningBalanceBatch(long batchId, DateTime accountingDateLocal)
    {
        var batch = _runtime.OpeningBalances.Get(batchId);
        var dialog = Dialog($"Початкові залишки — пакет #{batch.Id}", 1080, 760); dialog.ResizeMode = ResizeMode.CanResize;
        var panel = Vertical();
        panel.Children.Add(Title($"Пакет #{batch.Id} · {OpeningState(batch.Status)}"));
        // The applied time appears only when AppliedAtUtc has a value, and the last error line
        // only when it is not blank.
        panel.Children.Add(Note($"Дата: {batch.AsOfDateLocal:dd.MM.yyyy} · валюта: {batch.CurrencyCode} · створено: {batch.CreatedAtUtc.ToLocalTime():g}{(batch.AppliedAtUtc is null ? "" : " · проведено: " + batch.AppliedAtUtc.Value.ToLocalTime().ToString("g"))}{Environment.NewLine}SHA-256: {batch.PlanSha256}" + (string.IsNullOrWhiteSpace(batch.LastError) ? "" : Environment.NewLine + "Остання помилка: " + batch.LastError)));
        var totals = new DataTable(); totals.Columns.Add("Показник"); totals.Columns.Add("Сума");
        totals.Rows.Add("Введено Дт", Money(batch.EnteredDebitMinor)); totals.Rows.Add("Введено Кт", Money(batch.EnteredCreditMinor));
        totals.Rows.Add("Запаси", Money(batch.InventoryTotalMinor));
        totals.Rows.Add("Автоматичний баланс Дт", Money(batch.BalancingDebitMinor)); totals.Rows.Add("Автоматичний баланс Кт", Money(batch.BalancingCreditMinor));
        panel.Children.Add(Grid(totals, 180));
        var documents = new DataTable(); foreach (var column in new[] { "Група", "Документ", "Тип", "Стан" }) documents.Columns.Add(column);
        // A document with no accounting id shows "not created", a null type shows empty and a null
        // status shows "not linked".
        foreach (var document in batch.Documents) documents.Rows.Add(document.DisplayName, document.AccountingDocumentId is null ? "Не створено" : "#" + document.AccountingDocumentId + " " + document.DocumentNumber, document.DocumentType ?? "", document.DocumentStatus ?? "Не прив’язано");
        panel.Children.Add(Title("Документи плану")); panel.Children.Add(Grid(documents, 220));
        // The reconciliation note is added only if a latest run exists for this batch.
        var reconciliation = _runtime.OpeningBalanceReconciliation.GetLatest(batchId);
        if (reconciliation is not null)
        {
            panel.Children.Add(Note($"Остання звірка #{reconciliation.RunId}: {reconciliation.Status} · документи {reconciliation.PostedDocumentCount}/{reconciliation.ExpectedDocumentCount} · журнал Дт {Money(reconciliation.ActualJournalDebitMinor)} / Кт {Money(reconciliation.ActualJournalCreditMinor)} · запаси {Money(reconciliation.ActualStockCostMinor)} · прогалин взаєморозрахунків: {reconciliation.SettlementEvidenceGapCount}."));
        }
        var events = new DataTable(); foreach (var column in new[] { "№", "Час", "Подія", "Перехід", "Повідомлення" }) events.Columns.Add(column);
        foreach (var item in batch.Events) events.Rows.Add(item.EventNo, item.CreatedAtUtc.ToLocalTime().ToString("g"), item.EventKind, $"{item.PreviousState} → {item.NewState}", item.Message ?? "");
        panel.Children.Add(Title("Незмінний журнал")); panel.Children.Add(Grid(events, 220));
        var actions = new WrapPanel();
        var apply = Button("Провести / відновити"); var documentsButton = Button("Відкрити документи"); var close = Button("Закрити");
        actions.Children.Add(apply); actions.Children.Add(documentsButton); actions.Children.Add(close); panel.Children.Add(actions);
        // The dialog stays open when apply returns false, whether from a declined confirmation or
        // a failure.
        apply.Click += delegate { if (ApplyOpeningBalanceBatch(batchId, accountingDateLocal)) dialog.DialogResult = true; };
        // The dialog closes before navigation to the Documents view is requested.
        documentsButton.Click += delegate { dialog.DialogResult = true; _navigate?.Invoke("Documents"); };
        close.Click += delegate { dialog.DialogResult = false; };
        dialog.Content = new ScrollViewer { Content = panel, Margin = new Thickness(16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Asks for confirmation only when the batch status is not "Applied", so an already applied
    /// batch goes straight to Apply. Any exception from loading, applying or recording is shown in
    /// a message box and returns false, and the shell is then not refreshed.
    /// </summary>
    private bool ApplyOpeningBalanceBatch(long batchId, DateTime accountingDateLocal)
    {
        try
        {
            var batch = _runtime.OpeningBalances.Get(batchId);
            if (batch.Status != "Applied" && MessageBox.Show($"Провести всі документи пакета #{batchId}? Проведені документи не редагуються; виправлення виконується контрольованим сторно.", "Проведення початкових залишків", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                return false;
            var application = _runtime.OpeningBalanceApplication.Apply(batchId, null, DateTime.UtcNow);
            // Runs only after Apply succeeds. It records a first-run request for the batch's
            // organization and as-of date with every flag false, and the returned value is shown
            // as the setup run number.
            var setup = _runtime.FirstRun.Record(new AccountingFirstRunRequest { OrganizationId = batch.OrganizationId, AccountingDateLocal = batch.AsOfDateLocal, UseNorvafenIntegration = false, RequireBankAccount = false, OpeningBalanceConfirmed = false }, null, DateTime.UtcNow);
            MessageBox.Show($"{application.Message}\nПроведено зараз документів: {application.PostedDocumentCount}; створено доказів взаєморозрахунків: {application.SettlementEvidenceCount}.\nЗвірка: #{application.ReconciliationRunId} — {application.ReconciliationStatus}.\nКонтрольний setup run: #{setup}.", "Початкові залишки проведено", MessageBoxButton.OK, MessageBoxImage.Information);
            _refreshShell?.Invoke();
            return true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Не вдалося провести пакет", MessageBoxButton.OK, MessageBoxImage.Exclamation); return false; }
    }

    /// <summary>
    /// A missing date throws before anything is built. The time of day is dropped with .Date, and
    /// the currency is always UAH.
    /// </summary>
    private static OpeningBalanceImportRequest OpeningRequest(long org, DateTime? date, string memo,
        IEnumerable<OpeningBalanceFinancialInput> financial, IEnumerable<OpeningBalanceStockInput> stock)
    {
        if (date is null) throw new InvalidOperationException("Вкажіть дату переходу.");
        var request = new OpeningBalanceImportRequest { OrganizationId = org, AsOfDateLocal = date.Value.Date, CurrencyCode = "UAH", Memo = memo };
        request.FinancialLines.AddRange(financial);
        request.StockLines.AddRange(stock);
        return request;
    }
    private static long ParseMoneyMinor(string text)
    {
        // A comma is treated as the decimal point and parsing is culture-invariant, so "12,3"
        // gives 12.3. Zero, negatives and more than two decimals fail: "12,345" rounds to 12.35,
        // which differs from the input. Thousands separators, exponents, and null or blank text
        // are also rejected.
        if (!decimal.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0 || decimal.Round(amount, 2) != amount) throw new InvalidOperationException("Введіть додатну суму з не більш як 2 знаками після коми.");
        // The product is exact because at most two decimals remain, e.g. 12.30 gives 1230. An
        // amount too large for long makes the explicit decimal-to-long conversion throw
        // OverflowException instead of the message above.
        return (long)(amount * 100);
    }
    /// <summary>
    /// Keeps at most the first 12 characters and always appends an ellipsis, even for shorter
    /// values; blank input gives an empty string.
    /// </summary>
    private static string OpeningShortSha(string value) => string.IsNullOrWhiteSpace(value) ? "" : value.Substring(0, Math.Min(12, value.Length)) + "…";
    /// <summary>
    /// Unknown dimension codes are returned unchanged.
    /// </summary>
    private static string DimensionName(string value) => value switch { "Counterparty" => "контрагента", "CashAccount" => "касу", "BankAccount" => "банківський рахунок", _ => value };
    /// <summary>
    /// Unknown states pass through as-is, and null shows as a dash.
    /// </summary>
    private static string OpeningState(string value) => value switch { "Creating"=>"Створюється", "Prepared"=>"Підготовлено", "PartiallyPosted"=>"Частково проведено", "Applied"=>"Проведено", "NeedsReview"=>"Потребує уваги", "Cancelled"=>"Скасовано", _ => value ?? "—" };
    private static void SelectOpeningBatchMessage() => MessageBox.Show("Оберіть пакет у таблиці.", "Початкові залишки", MessageBoxButton.OK, MessageBoxImage.Information);

    private FrameworkElement BuildPeriodCloseWorkbench(long organizationId, DateTime accountingDateLocal)
    {
        var registeredYears = _runtime.PeriodRegister.List(organizationId).Periods.Select(x => x.Year);
        // Combines registered years with seven years around the accounting date; for 2024 that is
        // 2019 to 2025. It then removes duplicates and sorts newest first, so the accounting year
        // is always present for the initial selection.
        var years = registeredYears.Concat(Enumerable.Range(accountingDateLocal.Year - 5, 7)).Distinct().OrderByDescending(x => x).ToList();
        var months = Enumerable.Range(1, 12).Select(x => new PeriodMonthChoice(x)).ToList();
        var grid = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } } };
        var selectors = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        selectors.Children.Add(InlineLabel("Рік:"));
        var year = new ComboBox { ItemsSource = years, SelectedItem = accountingDateLocal.Year, Width = 100, Margin = new Thickness(0, 0, 12, 8) };
        selectors.Children.Add(year);
        selectors.Children.Add(InlineLabel("Місяць:"));
        // First always finds a match because the choices cover months 1 to 12.
        var month = new ComboBox { ItemsSource = months, SelectedItem = months.First(x => x.Number == accountingDateLocal.Month), Width = 180, Margin = new Thickness(0, 0, 12, 8) };
        selectors.Children.Add(month);
        var refresh = Button("Оновити стан");
        selectors.Children.Add(refresh);
        System.Windows.Controls.Grid.SetRow(selectors, 0); grid.Children.Add(selectors);
        var host = new ContentControl();
        System.Windows.Controls.Grid.SetRow(host, 1); grid.Children.Add(host);
        // Declared as null first so the lambda can refer to itself and hand reload to the body,
        // which can then trigger a re-render.
        Action reload = null;
        reload = () =>
        {
            // Falls back to the accounting year if the selected item is not an int.
            var selectedYear = year.SelectedItem is int value ? value : accountingDateLocal.Year;
            if (month.SelectedItem is not PeriodMonthChoice choice) return;
            try
            {
                // Any failure while building the body is shown in place through Error, so the
                // selectors stay usable for another try.
                host.Content = BuildPeriodCloseBody(organizationId, selectedYear, choice.Number, reload);
            }
            catch (Exception error) { host.Content = Error(error); }
        };
        refresh.Click += delegate { reload(); };
        // Handlers are attached after the initial selections are set, so building the controls
        // does not fire a reload; the first render comes from the explicit call below.
        year.SelectionChanged += delegate { reload(); };
        month.SelectionChanged += delegate { reload(); };
        reload();
        return grid;
    }
}
