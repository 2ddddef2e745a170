/*
 * Builds, in code, the accounting workspace's setup and mapping screens as WPF elements: a modal
 * dialog that matches counterparties from a connected NorvaFen source to accounting
 * counterparties, a readiness report, a first-run form that creates an organization, and a
 * settings page with period, cash, bank and opening-balance actions. Each screen reads and writes
 * through services on _runtime. After a write it either rebuilds its own grid or calls the shell
 * callbacks _organizationCreated, _refreshShell and _navigate when they are set. Readiness and
 * settings fall back to the first-run form when the organization id is null or not positive. Small
 * static builders at the end give the screens shared margins and resource-referenced styles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Desktop
{
    public sealed partial class AccountingWorkspacePresenter
    {
        /// <summary>
        /// Opens a modal dialog for one source connection. The grid and the rows list are local
        /// variables captured by the reload, selection and click closures, so each of them sees
        /// what the last reload produced.
        /// </summary>
        private void ShowNorvafenCounterpartyMappings(NorvafenDatabaseConnectionRow sourceConnection)
        {
            Window dialog = Dialog("Мапінги контрагентів — " + sourceConnection.DisplayName,
                920, 650);
            dialog.ResizeMode = ResizeMode.CanResize;
            StackPanel panel = Vertical();
            panel.Children.Add(Note(sourceConnection.IsInternetRelay
                ? "Тут показано контрагентів із уже отриманих зашифрованих пакетів цього магазину. "
                + "Якщо список порожній, спочатку імпортуйте пакет. Зіставлення з бухгалтерським "
                + "контрагентом виконується лише після вашого підтвердження."
                : "Оберіть покупця або постачальника з бази NorvaFen. Його можна зіставити з наявним "
                + "бухгалтерським контрагентом або створити нового. Мапінг належить лише цьому джерелу."));
            // The items are BusinessDirectoryRow objects from ListCounterparties, and
            // DisplayMemberPath shows their DisplayName.
            ComboBox accountant = new ComboBox { Width = 420, HorizontalAlignment = HorizontalAlignment.Left,
                DisplayMemberPath = "DisplayName", Margin = new Thickness(0, 4, 0, 8) };
            panel.Children.Add(Label("Бухгалтерський контрагент"));
            panel.Children.Add(accountant);
            WrapPanel buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            Button map = Button("Зіставити з обраним");
            Button create = Button("Створити нового і зіставити");
            buttons.Children.Add(map);
            buttons.Children.Add(create);
            panel.Children.Add(buttons);
            TextBlock status = Note("");
            panel.Children.Add(status);
            ContentControl gridHost = new ContentControl();
            panel.Children.Add(gridHost);
            // Both stay null until reload first runs, which is why selectedSource checks grid for
            // null before reading from it.
            DataGrid grid = null;
            IList<NorvafenSourceCounterpartyRow> rows = null;
            // Fetches the source rows and the accounting counterparty list, then builds a new
            // DataTable and a new grid and puts the grid in gridHost. Because the grid is replaced
            // on every call, the grid selection is lost after each save. The combo's first item is
            // selected only when it has items and nothing is selected.
            Action reload = delegate
            {
                rows = _runtime.NorvafenDatabaseImport.ListSourceCounterparties(sourceConnection.ConnectionId);
                accountant.ItemsSource = _runtime.DesktopDirectory.ListCounterparties(false, null, 10000);
                if (accountant.Items.Count > 0 && accountant.SelectedIndex < 0) accountant.SelectedIndex = 0;
                DataTable table = new DataTable();
                // SourceType and SourceId hold the key used to find the source row again; the
                // AutoGeneratingColumn handler below cancels both, so they stay in the table but
                // are not shown.
                foreach (string column in new[] { "SourceType", "SourceId", "Тип", "Назва NorvaFen",
                    "ЄДРПОУ/ІПН", "Активний", "Бухгалтерський контрагент" })
                {
                    table.Columns.Add(column);
                }
                foreach (NorvafenSourceCounterpartyRow row in rows)
                {
                    // The Тип column shows Постачальник only when SourceEntityType is exactly
                    // "Supplier"; any other value shows Покупець. A null CounterpartyName is shown
                    // as Не зіставлено.
                    table.Rows.Add(row.SourceEntityType, row.SourceEntityId,
                        row.SourceEntityType == "Supplier" ? "Постачальник" : "Покупець", row.DisplayName,
                        row.TaxId ?? "", row.IsActive ? "Так" : "Ні",
                        row.CounterpartyName ?? "Не зіставлено");
                }
                grid = Grid(table, 430);
                grid.AutoGeneratingColumn += delegate (object sender, DataGridAutoGeneratingColumnEventArgs e)
                {
                    if (e.PropertyName == "SourceType" || e.PropertyName == "SourceId")
                        e.Cancel = true;
                };
                gridHost.Content = grid;
                // Example: 5 source rows with 2 mapped give "Джерельних контрагентів: 5; не
                // зіставлено: 3.".
                status.Text = "Джерельних контрагентів: " + rows.Count.ToString()
                    + "; не зіставлено: " + rows.Count(x => !x.IsMapped).ToString() + ".";
            };
            // Maps the selected grid row back to its NorvafenSourceCounterpartyRow by type and id.
            // DataTable columns added by name are string columns, so SourceId was stored as text
            // and is parsed back to long here. Returns null when no grid exists yet or no row is
            // selected.
            Func<NorvafenSourceCounterpartyRow> selectedSource = delegate
            {
                if (grid == null) return null;
                DataRowView view = grid.SelectedItem as DataRowView;
                if (view == null) return null;
                string type = Convert.ToString(view["SourceType"]);
                long id = Convert.ToInt64(view["SourceId"]);
                return rows.FirstOrDefault(x => x.SourceEntityType == type && x.SourceEntityId == id);
            };
            // Needs both a source row and an accounting counterparty; without either it shows a
            // prompt and saves nothing. On success the grid is rebuilt, so the new mapping appears
            // in the last column.
            map.Click += delegate
            {
                NorvafenSourceCounterpartyRow row = selectedSource();
                BusinessDirectoryRow target = accountant.SelectedItem as BusinessDirectoryRow;
                if (row == null || target == null)
                {
                    MessageBox.Show(dialog, "Оберіть джерельного та бухгалтерського контрагента.",
                        "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                try
                {
                    // The source id is passed as invariant-culture text, so id 42 becomes "42"
                    // whatever the current culture.
                    _runtime.IntegrationMappingEditor.SetCounterpartyMapping(sourceConnection.ConnectionId,
                        row.SourceEntityType, row.SourceEntityId.ToString(CultureInfo.InvariantCulture),
                        target.Id, "Ручне зіставлення контрагента джерела NorvaFen", CurrentUserId,
                        DateTime.UtcNow);
                    reload();
                }
                catch (Exception exception)
                {
                    // A failed save shows the exception text and leaves the dialog and grid as
                    // they were.
                    MessageBox.Show(dialog, exception.Message, "Не вдалося зберегти мапінг",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            // Creates a new accounting counterparty from the source row and then maps the source
            // row to it, as two separate calls. If the mapping call throws, the counterparty
            // created just before is already saved, the message is shown and reload is not run.
            create.Click += delegate
            {
                NorvafenSourceCounterpartyRow row = selectedSource();
                if (row == null)
                {
                    MessageBox.Show(dialog, "Оберіть контрагента NorvaFen.", "NorvaFen Бухгалтерія",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                try
                {
                    // The source name fills both DisplayName and LegalName, and SourceEntityType
                    // is copied into CounterpartyType unchanged.
                    long counterpartyId = _runtime.BusinessDirectory.CreateCounterparty(
                        new CounterpartyDirectoryDraft
                        {
                            DisplayName = row.DisplayName,
                            LegalName = row.DisplayName,
                            CounterpartyType = row.SourceEntityType,
                            TaxId = row.TaxId,
                            IsResident = true
                        }, "Створення контрагента з підключеної бази NorvaFen", CurrentUserId, DateTime.UtcNow);
                    _runtime.IntegrationMappingEditor.SetCounterpartyMapping(sourceConnection.ConnectionId,
                        row.SourceEntityType, row.SourceEntityId.ToString(CultureInfo.InvariantCulture),
                        counterpartyId, "Мапінг новоствореного контрагента джерела NorvaFen", CurrentUserId,
                        DateTime.UtcNow);
                    reload();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(dialog, exception.Message,
                        "Не вдалося створити та зіставити контрагента", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            };
            dialog.Content = new ScrollViewer { Content = panel, Margin = new Thickness(16),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // The first reload runs before ShowDialog, so the grid and the combo are filled when
            // the dialog appears; ShowDialog then blocks until it is closed.
            reload();
            dialog.ShowDialog();
        }

        /// <summary>
        /// Turns a probe state code into a Ukrainian label; any unknown value, including null,
        /// falls to the default "Не перевірялась".
        /// </summary>
        private static string ProbeState(string state)
        {
            switch (state)
            {
                case "Ready": return "Готова";
                case "Unavailable": return "Недоступна";
                case "Ambiguous": return "Неоднозначна";
                case "Invalid": return "Некоректна";
                default: return "Не перевірялась";
            }
        }

        /// <summary>
        /// Turns a sync state code into a Ukrainian label; null or any unlisted code gives "Не
        /// запускалась".
        /// </summary>
        private static string SyncState(string state)
        {
            switch (state)
            {
                case "Ready": return "На актуальному курсорі";
                case "Partial": return "Є продовження";
                case "Blocked": return "Заблокована";
                case "Failed": return "Помилка";
                default: return "Не запускалась";
            }
        }

        /// <summary>
        /// Without a positive organization id there is nothing to assess, so the first-run form is
        /// returned instead. Otherwise it runs the readiness assessment for the given date and
        /// shows two grids: one Так/Ні row per operation flag, then one row per check.
        /// </summary>
        private FrameworkElement BuildReadiness(long? org, DateTime date)
        {
            if (!org.HasValue || org.Value <= 0)
                return BuildFirstRunSetup(date);

            StackPanel panel = Vertical();
            var report = _runtime.AccountingReadiness.Assess(new AccountingReadinessRequest
            {
                OrganizationId = org.Value,
                AccountingDateLocal = date
            });
            // The title switches on HasErrors alone, while each operation row shows its own flag.
            panel.Children.Add(Title(report.HasErrors ? "Налаштування ще не завершено" : "Базова готовність системи"));
            DataTable summary = new DataTable();
            summary.Columns.Add("Операція"); summary.Columns.Add("Готовність");
            summary.Rows.Add("Продаж", YesNo(report.CanPostRetailSale));
            summary.Rows.Add("Надходження товару", YesNo(report.CanPostGoodsReceipt));
            summary.Rows.Add("Оплата постачальнику", YesNo(report.CanPostSupplierPayment));
            summary.Rows.Add("Оплата покупця", YesNo(report.CanPostCustomerPayment));
            summary.Rows.Add("Банк", YesNo(report.CanReconcileBank));
            summary.Rows.Add("Закриття місяця", YesNo(report.CanAttemptPeriodClose));
            panel.Children.Add(Grid(summary, 220));
            DataTable items = new DataTable();
            foreach (string c in new[] { "Стан", "Область", "Код", "Повідомлення" }) items.Columns.Add(c);
            // Passed checks are marked ✓ and failed ones !; Area, Code and Message are copied as
            // they are.
            foreach (AccountingReadinessItem item in report.Items)
                items.Rows.Add(item.Passed ? "✓" : "!", item.Area, item.Code, item.Message);
            panel.Children.Add(Title("Перевірки"));
            panel.Children.Add(Grid(items, 440));
            return Scroll(panel);
        }

        /// <summary>
        /// Builds the form that creates the first organization. The apply handler does all the work
        /// in one fixed order: organization, bootstrap administrator, retail starter setup, then a
        /// first-run record.
        /// </summary>
        private FrameworkElement BuildFirstRunSetup(DateTime date)
        {
            StackPanel panel = Vertical();
            panel.Children.Add(Title("Початкове налаштування нової бази"));
            panel.Children.Add(Note("Ця форма створить організацію, відкриє поточний період, додасть базовий план рахунків/ролі/правила для роздрібної торгівлі та основну касу. Банківський рахунок можна додати пізніше."));
            TextBox name = Field(panel, "Назва організації / ФОП", "");
            TextBox legal = Field(panel, "Юридична назва", "");
            TextBox tax = Field(panel, "ЄДРПОУ / ІПН", "");
            TextBox cash = Field(panel, "Назва основної каси", "Основна каса");
            // The selected code (FOP, TOV or Other) is stored as LegalForm as text; the first one
            // is preselected.
            ComboBox form = new ComboBox { Width = 240, Margin = new Thickness(0, 4, 0, 10),
                ItemsSource = new[] { "FOP", "TOV", "Other" }, SelectedIndex = 0 };
            panel.Children.Add(Label("Форма")); panel.Children.Add(form);
            CheckBox zero = new CheckBox { Content = "Початкові залишки нульові",
                IsChecked = true, Margin = new Thickness(0, 10, 0, 4) };
            panel.Children.Add(zero);
            panel.Children.Add(Note("Зніміть прапорець для діючого бізнесу. Організація буде створена, а програма відкриє безпечний майстер введення фінансових і товарних залишків."));
            TextBlock resultText = Note("");
            panel.Children.Add(resultText);
            Button apply = Button("Створити і продовжити");
            panel.Children.Add(apply);
            apply.Click += delegate
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(name.Text))
                        throw new InvalidOperationException("Вкажіть назву організації.");
                    // The button is disabled only after the name check passes and is enabled again
                    // in the catch block, so a failed run can be retried.
                    apply.IsEnabled = false;
                    // A null session does not block creation; only a session present without
                    // bootstrap-administrator rights does.
                    if (_session != null && !_session.IsBootstrapAdministrator)
                        throw new InvalidOperationException("Створювати нову організацію може лише початковий адміністратор.");
                    // Each step below is a separate service call. If a later step throws, the
                    // earlier ones are already saved, and pressing the button again starts over
                    // from CreateOrganization.
                    long orgId = _runtime.BusinessDirectory.CreateOrganization(new OrganizationDirectoryDraft
                    {
                        DisplayName = name.Text,
                        LegalName = legal.Text,
                        LegalForm = Convert.ToString(form.SelectedItem),
                        TaxId = tax.Text,
                        DefaultCurrencyCode = "UAH"
                    }, "Початкове налаштування організації", CurrentUserId, DateTime.UtcNow);
                    // Administrator access for the new organization is granted only when there is
                    // a current user id.
                    if (CurrentUserId.HasValue)
                        _runtime.Access.EnsureBootstrapAdministratorForOrganization(
                            orgId, CurrentUserId.Value, DateTime.UtcNow);
                    var starter = _runtime.StarterConfiguration.ApplyRetailStarter(orgId, date,
                        cash.Text, CurrentUserId, DateTime.UtcNow);
                    // A null IsChecked counts as false, which means the opening balances are not
                    // confirmed.
                    bool zeroBalances = zero.IsChecked.GetValueOrDefault();
                    var firstRun = new AccountingFirstRunRequest
                    {
                        OrganizationId = orgId,
                        AccountingDateLocal = date,
                        UseNorvafenIntegration = false,
                        RequireBankAccount = false,
                        OpeningBalanceConfirmed = zeroBalances
                    };
                    // OpeningBalanceConfirmed follows the checkbox, so an unchecked box records a
                    // run that still waits for opening balances.
                    long setup = _runtime.FirstRun.Record(firstRun, CurrentUserId, DateTime.UtcNow);
                    // With the box checked, the text reports the starter counts and the setup run
                    // id; without it, it shows that run id as blocked until the balances are
                    // posted.
                    resultText.Text = zeroBalances
                        ? "Готово. Організація створена, період відкрито, рахунків створено: "
                          + starter.AccountsCreated + ", ролей: " + starter.RoleBindingsCreated
                          + ", правил: " + starter.PostingRulesCreated + ", setup run: " + setup + "."
                        : "Організацію створено. Тепер введіть і проведіть початкові залишки; до цього setup run залишається Blocked (#"
                          + setup + ").";
                    // Each callback is called only when set: the shell learns of the new
                    // organization, refreshes, and goes to OpeningBalances only when the balances
                    // are not zero.
                    if (_organizationCreated != null) _organizationCreated(orgId);
                    if (_refreshShell != null) _refreshShell();
                    if (!zeroBalances && _navigate != null) _navigate("OpeningBalances");
                }
                catch (Exception exception)
                {
                    resultText.Text = "Не вдалося завершити налаштування: " + exception.Message;
                    apply.IsEnabled = true;
                }
            };
            return Scroll(panel);
        }

        /// <summary>
        /// Falls back to the first-run form without a positive organization id, like
        /// BuildReadiness. Otherwise it shows the organization header, action buttons and the chart
        /// of accounts.
        /// </summary>
        private FrameworkElement BuildSettings(long? org, DateTime date)
        {
            if (!org.HasValue || org.Value <= 0)
                return BuildFirstRunSetup(date);

            StackPanel panel = Vertical();
            panel.Children.Add(Title("Організація та облікова база"));
            var orgs = _runtime.DesktopDirectory.ListOrganizations(true);
            // When the id is not in the returned list, the header note is left out; the tax id
            // part is added only when TaxId is not blank.
            var current = orgs.FirstOrDefault(x => x.Id == org.Value);
            if (current != null)
                panel.Children.Add(Note(current.DisplayName + (string.IsNullOrWhiteSpace(current.TaxId) ? "" : " · ІПН/ЄДРПОУ " + current.TaxId)));
            StackPanel baseActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 12) };
            Button openPeriod = Button("Відкрити поточний період");
            Button cash = Button("Додати касу"); Button bank = Button("Додати банк");
            Button opening = Button("Початкові залишки");
            baseActions.Children.Add(openPeriod); baseActions.Children.Add(cash); baseActions.Children.Add(bank); baseActions.Children.Add(opening);
            panel.Children.Add(baseActions);
            TextBlock msg = Note(""); panel.Children.Add(msg);
            // Ensures the period for the year and month of the given date and reports it as
            // yyyy-MM; any exception text replaces the message instead of a dialog.
            openPeriod.Click += delegate { try { _runtime.Periods.EnsureOpenPeriod(org.Value, date.Year, date.Month); msg.Text = "Період " + date.ToString("yyyy-MM") + " відкритий."; _refreshShell?.Invoke(); } catch (Exception ex) { msg.Text = ex.Message; } };
            // ShowDialog blocks, so the shell refreshes after the dialog closes, whether a cash
            // account was saved or not.
            cash.Click += delegate { ShowCashDialog(org.Value); _refreshShell?.Invoke(); };
            bank.Click += delegate { ShowBankDialog(org.Value); _refreshShell?.Invoke(); };
            opening.Click += delegate { _navigate?.Invoke("OpeningBalances"); };
            panel.Children.Add(Title("План рахунків"));
            // The chart of accounts is listed without an organization id.
            var accounts = _runtime.DesktopDirectory.ListAccounts(true);
            DataTable t = new DataTable(); foreach (string c in new[] { "Код", "Назва", "Тип", "Сальдо", "Ручні проводки", "Стан" }) t.Columns.Add(c);
            foreach (var a in accounts) t.Rows.Add(a.Code, a.Name, a.AccountType, a.NormalBalance, a.AllowManualPosting ? "Так" : "Ні", a.IsActive ? "Активний" : "Вимкнений");
            panel.Children.Add(Grid(t, 280));
            return Scroll(panel);
        }

        /// <summary>
        /// Opens a small modal form for a new counterparty, with Both preselected as the type. A
        /// successful save sets DialogResult, which closes the dialog; a failed one shows the
        /// message and keeps the form open.
        /// </summary>
        private void ShowCounterpartyDialog(long org)
        {
            Window dialog = Dialog("Новий контрагент", 430, 380);
            StackPanel panel = Vertical();
            TextBox name = Field(panel, "Назва", ""); TextBox tax = Field(panel, "ЄДРПОУ / ІПН", "");
            ComboBox type = new ComboBox { ItemsSource = new[] { "Supplier", "Customer", "Both", "Other" }, SelectedIndex = 2, Width = 220, Margin = new Thickness(0, 4, 0, 10) };
            panel.Children.Add(Label("Тип")); panel.Children.Add(type);
            Button save = Button("Зберегти"); panel.Children.Add(save);
            dialog.Content = new ScrollViewer { Content = panel, Margin = new Thickness(16) };
            save.Click += delegate { try { _runtime.BusinessDirectory.CreateCounterparty(new CounterpartyDirectoryDraft { DisplayName = name.Text, CounterpartyType = Convert.ToString(type.SelectedItem), TaxId = tax.Text, IsResident = true }, "Створення контрагента з робочого простору", CurrentUserId, DateTime.UtcNow); dialog.DialogResult = true; } catch (Exception e) { MessageBox.Show(dialog, e.Message, "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Warning); } };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens a modal form for a new cash account of the organization in UAH; it closes on
        /// success and stays open with a warning on failure.
        /// </summary>
        private void ShowCashDialog(long org)
        {
            Window dialog = Dialog("Нова каса", 420, 260);
            StackPanel p = Vertical(); TextBox name = Field(p, "Назва каси", "Основна каса"); Button save = Button("Створити"); p.Children.Add(save);
            dialog.Content = new ScrollViewer { Content = p, Margin = new Thickness(16) };
            save.Click += delegate { try { _runtime.MoneyDirectory.CreateCash(new CashAccountDirectoryDraft { OrganizationId = org, Name = name.Text, CurrencyCode = "UAH" }, "Створення каси з налаштувань", CurrentUserId, DateTime.UtcNow); dialog.DialogResult = true; } catch (Exception e) { MessageBox.Show(dialog, e.Message, "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Warning); } };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens a modal form for a new UAH bank account with IBAN and bank name; it closes on
        /// success and stays open with a warning on failure.
        /// </summary>
        private void ShowBankDialog(long org)
        {
            Window dialog = Dialog("Новий банківський рахунок", 460, 320);
            StackPanel p = Vertical(); TextBox iban = Field(p, "IBAN", ""); TextBox name = Field(p, "Банк", ""); Button save = Button("Створити"); p.Children.Add(save);
            dialog.Content = new ScrollViewer { Content = p, Margin = new Thickness(16) };
            save.Click += delegate { try { _runtime.MoneyDirectory.CreateBank(new BankAccountDirectoryDraft { OrganizationId = org, Iban = iban.Text, BankName = name.Text, CurrencyCode = "UAH" }, "Створення банківського рахунку з налаштувань", CurrentUserId, DateTime.UtcNow); dialog.DialogResult = true; } catch (Exception e) { MessageBox.Show(dialog, e.Message, "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Warning); } };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Builds the empty register table; AddDocument fills it by position, so the two column
        /// orders must stay in step.
        /// </summary>
        private static DataTable DocumentTable()
        {
            DataTable table = new DataTable();
            foreach (string c in new[] { "Дата", "№", "Тип", "Стан", "Сума", "Валюта", "Контрагент", "Джерело" }) table.Columns.Add(c);
            return table;
        }
        /// <summary>
        /// Values are added in the same order as DocumentTable's columns; a null counterparty name
        /// is shown as empty.
        /// </summary>
        private static void AddDocument(DataTable t, AccountingDocumentRegisterRow x) { t.Rows.Add(x.AccountingDateLocal.ToString("dd.MM.yyyy"), x.DocumentNumber, x.DocumentType, x.Status, Money(x.TotalMinor), x.CurrencyCode, x.CounterpartyName ?? "", x.SourceKind); }
        /// <summary>
        /// Divides the minor units by 100 in decimal and formats them with N2 in the current
        /// culture, so 123456 becomes 1234.56 with that culture's separators, and -250 becomes
        /// -2.50.
        /// </summary>
        private static string Money(long minor) { return (minor / 100m).ToString("N2") + " грн"; }
        private static string YesNo(bool value) { return value ? "Так" : "Ні"; }
        private static StackPanel Vertical() { return new StackPanel { Orientation = Orientation.Vertical }; }
        private static TextBlock Title(string text)
        {
            TextBlock title = new TextBlock { Text = text, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 10), TextWrapping = TextWrapping.Wrap };
            // The style is looked up by resource key at run time; values set in the initializer
            // are local values and take precedence over the same properties in that style.
            title.SetResourceReference(FrameworkElement.StyleProperty, "AccountingSectionTitle");
            return title;
        }
        private static TextBlock Note(string text)
        {
            TextBlock note = new TextBlock { Text = text, Margin = new Thickness(0, 2, 0, 8), TextWrapping = TextWrapping.Wrap };
            // The foreground brush comes from a resource key, so it follows whatever brush the
            // resources hold when the note is shown.
            note.SetResourceReference(TextBlock.ForegroundProperty, "AccountingTextMutedBrush");
            return note;
        }
        private static TextBlock Label(string text) { return new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) }; }
        /// <summary>
        /// Adds a label and a text box to the given panel and returns the box so the caller can
        /// read Text later; a null value gives an empty box.
        /// </summary>
        private static TextBox Field(Panel panel, string label, string value)
        {
            panel.Children.Add(Label(label));
            TextBox box = new TextBox { Text = value ?? "", Width = 420, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8), Padding = new Thickness(5) };
            panel.Children.Add(box); return box;
        }
        private static Button Button(string text) { return new Button { Content = text, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 4, 8, 8), MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Left }; }
        /// <summary>
        /// Builds a small card with a muted label above a large value, styled through the
        /// AccountingCard resource.
        /// </summary>
        private static Border Card(string name, string value)
        {
            StackPanel p = Vertical();
            TextBlock label = new TextBlock { Text = name, FontSize = 12 };
            label.SetResourceReference(TextBlock.ForegroundProperty, "AccountingTextMutedBrush");
            p.Children.Add(label);
            p.Children.Add(new TextBlock { Text = value, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
            Border card = new Border { Child = p, Padding = new Thickness(12), Margin = new Thickness(0, 0, 10, 10), MinWidth = 180, BorderThickness = new Thickness(1) };
            card.SetResourceReference(FrameworkElement.StyleProperty, "AccountingCard");
            return card;
        }

        /// <summary>
        /// accentBrush is a resource key, not a brush, and colours only the value line; the label
        /// and the hint use the muted brush.
        /// </summary>
        private static Border DashboardCard(string name, string value, string hint,
            string accentBrush)
        {
            StackPanel panel = Vertical();
            TextBlock label = new TextBlock { Text = name, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            label.SetResourceReference(TextBlock.ForegroundProperty, "AccountingTextMutedBrush");
            panel.Children.Add(label);
            TextBlock amount = new TextBlock { Text = value, FontSize = 22,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 4) };
            amount.SetResourceReference(TextBlock.ForegroundProperty, accentBrush);
            panel.Children.Add(amount);
            TextBlock details = new TextBlock { Text = hint, FontSize = 11, TextWrapping = TextWrapping.Wrap };
            details.SetResourceReference(TextBlock.ForegroundProperty, "AccountingTextMutedBrush");
            panel.Children.Add(details);
            Border card = new Border { Child = panel, Width = 215, MinHeight = 112 };
            card.SetResourceReference(FrameworkElement.StyleProperty, "AccountingCard");
            return card;
        }

        /// <summary>
        /// Wraps any element in a padded border that uses the AccountingCard style.
        /// </summary>
        private static Border CardPanel(FrameworkElement content)
        {
            Border panel = new Border { Child = content, Padding = new Thickness(14) };
            panel.SetResourceReference(FrameworkElement.StyleProperty, "AccountingCard");
            return panel;
        }
    }
}
