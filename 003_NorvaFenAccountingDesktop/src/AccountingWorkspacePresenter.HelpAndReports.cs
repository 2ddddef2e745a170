/*
 * Builds the workspace's help browser, dashboard, counterparty list and ledger and review report
 * screens as WPF element trees created in code, each returned for the caller to host. The report
 * screens all follow one pattern: call a service on _runtime for the organisation and date, copy
 * its rows into an untyped DataTable with amounts passed through Money, and wrap it with the
 * shared Grid helper. The month-based reports cover the first day of the date's month through the
 * date itself. The interactive screens wire closures that re-query and replace a ContentControl's
 * content on text or selection changes. Navigation buttons go through _navigate, which is
 * null-checked on each click.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NorvaFen.Accounting.Desktop
{
    public sealed partial class AccountingWorkspacePresenter
    {
        /// <summary>
        /// Lays out a search bar with a topic counter in an auto-height top row and, below it, a
        /// 310-pixel topic list beside a star-sized host that shows the selected topic's page. One
        /// closure, refresh, keeps the list, the counter and the host in step with the search text.
        /// </summary>
        private FrameworkElement BuildHelp()
        {
            var topics = AccountingHelpCatalog.Create();
            var root = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } } };
            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            count.SetResourceReference(TextBlock.ForegroundProperty, "AccountingTextMutedBrush");
            DockPanel.SetDock(count, Dock.Right);
            top.Children.Add(count);
            var searchPanel = new StackPanel { Orientation = Orientation.Horizontal };
            searchPanel.Children.Add(new TextBlock { Text = "Пошук у довідці:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
            var search = new TextBox { MinWidth = 320, Padding = new Thickness(7, 5, 7, 5), ToolTip = "Пошук за назвою, дією, статусом або текстом інструкції" };
            // The pending search is used once and then cleared, so a later rebuild of help starts
            // empty. TextChanged is not attached yet, so setting Text here does not filter; the
            // explicit refresh() at the end applies it.
            if (!string.IsNullOrWhiteSpace(_helpInitialSearch))
            {
                search.Text = _helpInitialSearch;
                _helpInitialSearch = null;
            }
            searchPanel.Children.Add(search);
            var clear = new Button { Content = "Очистити", Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(7, 0, 0, 0) };
            // Clearing raises TextChanged, which refreshes the list back to every topic. Focus
            // goes back to the box so the user can type again at once.
            clear.Click += (s, e) => { search.Clear(); search.Focus(); };
            searchPanel.Children.Add(clear);
            top.Children.Add(searchPanel);
            System.Windows.Controls.Grid.SetRow(top, 0);
            root.Children.Add(top);
            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var list = new ListBox { DisplayMemberPath = "DisplayTitle", Margin = new Thickness(0, 0, 12, 0), Padding = new Thickness(3), HorizontalContentAlignment = HorizontalAlignment.Stretch };
            var host = new ContentControl();
            System.Windows.Controls.Grid.SetColumn(list, 0);
            System.Windows.Controls.Grid.SetColumn(host, 1);
            body.Children.Add(list);
            body.Children.Add(host);
            System.Windows.Controls.Grid.SetRow(body, 1);
            root.Children.Add(body);
            // Runs on every keystroke and filters the whole catalogue, not the previous result.
            // The earlier selection is kept when it still matches, compared by Key; otherwise the
            // first match is selected. For example, if 3 of 40 topics match, the counter reads 3
            // of 40 and the first of the three is opened.
            Action refresh = () =>
            {
                var previous = list.SelectedItem as AccountingHelpTopic;
                var filtered = topics.Where(x => x.Matches(search.Text)).ToList();
                list.ItemsSource = filtered;
                count.Text = "Тем: " + filtered.Count + " із " + topics.Count;
                // If the previous topic was filtered out, FirstOrDefault gives null, nothing stays
                // selected, and the next line falls back to the first item.
                if (previous != null) list.SelectedItem = filtered.FirstOrDefault(x => x.Key == previous.Key);
                if (list.SelectedItem == null && filtered.Count > 0) list.SelectedIndex = 0;
                // With no matches nothing is selected, so SelectionChanged never replaces the
                // host. The not-found notice is set here, or the last topic page would stay on
                // screen.
                if (filtered.Count == 0)
                {
                    host.Content = Info("Нічого не знайдено", "Спробуйте коротше слово: «імпорт», «каса», «контрагент», «помилка», «ОСВ» або «backup». ");
                }
            };
            // Both handlers are attached after the initial text is set. The refresh() call below
            // does the first fill, which also selects a topic and so renders its page.
            search.TextChanged += (s, e) => refresh();
            list.SelectionChanged += (s, e) =>
            {
                // Replacing ItemsSource can raise this with no selection. That case is ignored,
                // and refresh decides what the host shows.
                if (list.SelectedItem is AccountingHelpTopic selected) host.Content = BuildHelpTopic(selected);
            };
            refresh();
            return root;
        }

        /// <summary>
        /// Renders one topic as a scrolling page: the muted group label, the title and the intro,
        /// an optional navigation button, then for each section its heading, text, numbered steps,
        /// bullets and tip and warning callouts, in that order.
        /// </summary>
        private FrameworkElement BuildHelpTopic(AccountingHelpTopic topic)
        {
            var panel = Vertical();
            var group = new TextBlock { Text = topic.Group, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
            group.SetResourceReference(TextBlock.ForegroundProperty, "AccountingTextMutedBrush");
            panel.Children.Add(group);
            panel.Children.Add(Title(topic.Title));
            panel.Children.Add(new TextBlock { Text = topic.Intro, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
            // The button is left out when the topic has no screen key or points at the help screen
            // itself, where navigating would only rebuild the help.
            if (!string.IsNullOrWhiteSpace(topic.ScreenKey) && !string.Equals(topic.ScreenKey, "Help", StringComparison.Ordinal))
            {
                var open = Button("Відкрити відповідний екран");
                open.Click += (s, e) => _navigate?.Invoke(topic.ScreenKey);
                panel.Children.Add(open);
            }
            foreach (var section in topic.Sections)
            {
                panel.Children.Add(new TextBlock { Text = section.Heading, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 7), TextWrapping = TextWrapping.Wrap });
                if (!string.IsNullOrWhiteSpace(section.Text)) panel.Children.Add(HelpText(section.Text));
                // Numbering restarts at 1 in each section. The invariant culture keeps the digits
                // the same whatever the current culture is.
                var number = 1;
                foreach (var step in section.Steps)
                {
                    panel.Children.Add(HelpText(number.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " + step));
                    number++;
                }
                foreach (var bullet in section.Bullets) panel.Children.Add(HelpText("• " + bullet));
                if (!string.IsNullOrWhiteSpace(section.Tip)) panel.Children.Add(HelpCallout("Порада", section.Tip, "AccountingPrimarySoftBrush"));
                if (!string.IsNullOrWhiteSpace(section.Warning)) panel.Children.Add(HelpCallout("Важливо", section.Warning, "AccountingWarningSoftBrush"));
            }
            var foot = new TextBlock { Text = "Інструкція відповідає checkpoint v0.402.", Margin = new Thickness(0, 18, 0, 8) };
            foot.SetResourceReference(TextBlock.ForegroundProperty, "AccountingTextMutedBrush");
            panel.Children.Add(foot);
            return Scroll(panel);
        }

        /// <summary>
        /// Shared style for paragraphs, numbered steps and bullets: wrapped text with a fixed
        /// 20-unit line height and a right margin that keeps text off the scroll bar edge.
        /// </summary>
        private static TextBlock HelpText(string text)
        {
            return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 8, 6), LineHeight = 20 };
        }

        /// <summary>
        /// Boxed note whose background brush comes from the resource key the caller passes in.
        /// SetResourceReference binds by key, so the brush follows later changes to that resource,
        /// while the border brush stays fixed.
        /// </summary>
        private static Border HelpCallout(string title, string text, string backgroundResource)
        {
            var panel = Vertical();
            panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 20 });
            var border = new Border { Child = panel, BorderThickness = new Thickness(1), Padding = new Thickness(10), Margin = new Thickness(0, 5, 8, 8), CornerRadius = new CornerRadius(5) };
            border.SetResourceReference(Border.BackgroundProperty, backgroundResource);
            border.SetResourceReference(Border.BorderBrushProperty, "AccountingBorderBrush");
            return border;
        }

        /// <summary>
        /// Reads one dashboard snapshot for the organisation and date. Any exception from the read
        /// becomes a blocked screen that shows the exception message, so a failing read never
        /// reaches the caller.
        /// </summary>
        private FrameworkElement BuildDashboard(long org, DateTime date)
        {
            Core.AccountingOperationalDashboard d;
            try { d = _runtime.OperationalRead.BuildDashboard(org, date); }
            catch (Exception ex) { return SetupBlocked("Огляд поки недоступний", ex.Message); }
            var panel = Vertical();
            panel.Children.Add(Note((d.OrganizationName ?? "Організація") + " · стан обліку на " + date.ToString("dd.MM.yyyy")));
            var cards = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
            // The headline figure adds the cash and bank minor-unit balances before formatting,
            // and the subtitle shows the two parts separately.
            cards.Children.Add(DashboardCard("Грошові кошти", Money(d.CashBalanceMinor + d.BankBalanceMinor), "Каса " + Money(d.CashBalanceMinor) + " · банк " + Money(d.BankBalanceMinor), "AccountingPrimaryBrush"));
            cards.Children.Add(DashboardCard("Дебіторська заборгованість", Money(d.CustomerReceivableMinor), "Очікуємо від покупців", "AccountingWarningBrush"));
            cards.Children.Add(DashboardCard("Кредиторська заборгованість", Money(d.SupplierPayableMinor), "Маємо сплатити", "AccountingDangerBrush"));
            cards.Children.Add(DashboardCard("Дохід за місяць", Money(d.MonthRevenueMinor), date.ToString("MMMM yyyy"), "AccountingSuccessBrush"));
            cards.Children.Add(DashboardCard("Витрати за місяць", Money(d.MonthExpenseMinor), date.ToString("MMMM yyyy"), "AccountingWarningBrush"));
            // A zero result counts as profit and gets the success brush; only a negative result
            // switches both the caption and the brush to the loss style.
            cards.Children.Add(DashboardCard("Фінансовий результат", Money(d.MonthNetResultMinor), d.MonthNetResultMinor >= 0 ? "Прибуток / нуль" : "Збиток", d.MonthNetResultMinor >= 0 ? "AccountingSuccessBrush" : "AccountingDangerBrush"));
            panel.Children.Add(cards);

            var status = Vertical();
            status.Children.Add(Title("Стан роботи"));
            // The columns are added without a type, so they default to string and the numeric
            // counts are stored as text next to the yes/no labels.
            var t = new System.Data.DataTable();
            t.Columns.Add("Показник"); t.Columns.Add("Значення");
            t.Rows.Add("Період", d.PeriodOpen ? "Відкритий" : "Не відкритий");
            t.Rows.Add("Чернетки документів", d.DraftDocuments);
            t.Rows.Add("Банк потребує уваги", d.UnresolvedBankLines);
            t.Rows.Add("Події NorvaFen потребують уваги", d.UnresolvedIntegrationEvents);
            t.Rows.Add("Критичні проблеми", d.ReviewBlockers);
            t.Rows.Add("Можна закривати місяць", d.CanAttemptPeriodClose ? "Так" : "Ні");
            status.Children.Add(Grid(t, 260));
            var navs = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            // Each pair holds a button caption and the screen key that the click passes to
            // _navigate.
            foreach (var nav in new[] { new[] { "Документи", "Documents" }, new[] { "Зв’язок з NorvaFen", "Integration" }, new[] { "Потребує уваги", "ReviewCenter" }, new[] { "Закриття місяця", "PeriodClose" } })
            {
                var b = Button(nav[0]);
                var target = nav[1];
                b.Click += (s, e) => _navigate?.Invoke(target);
                navs.Children.Add(b);
            }
            status.Children.Add(navs);

            var attention = Vertical();
            attention.Children.Add(Title("Потребує уваги"));
            // An empty attention list shows a single success notice in place of the warning list.
            if (d.AttentionMessages.Count == 0)
            {
                attention.Children.Add(StateNotice("Усі поточні контрольні сигнали опрацьовані.", "AccountingSuccessSoftBrush", "AccountingSuccessBrush"));
            }
            else
            {
                foreach (var message in d.AttentionMessages) attention.Children.Add(StateNotice(message, "AccountingWarningSoftBrush", "AccountingWarningBrush"));
            }
            var panes = ResponsiveTwoPane(CardPanel(status), CardPanel(attention), 920);
            panel.Children.Add(panes);
            return Scroll(panel);
        }

        /// <summary>
        /// A null type gives a null filter to the workbench; any other type becomes a one-element
        /// filter array.
        /// </summary>
        private FrameworkElement BuildDocuments(long org, DateTime date, string type, string heading)
        {
            return BuildDocumentWorkbench(org, date, type == null ? null : new[] { type }, heading);
        }

        /// <summary>
        /// Sales screens reuse the document workbench with a fixed set of four document type keys.
        /// </summary>
        private FrameworkElement BuildSales(long org, DateTime date)
        {
            return BuildDocumentWorkbench(org, date, new[] { "RetailSale", "CustomerReturn", "CustomerPayment", "AcquiringSettlement" }, "Продажі, повернення та оплати");
        }

        /// <summary>
        /// Purchases use the same workbench with a different fixed set of four document type keys.
        /// </summary>
        private FrameworkElement BuildPurchases(long org, DateTime date)
        {
            return BuildDocumentWorkbench(org, date, new[] { "GoodsReceipt", "SupplierPayment", "InventoryTransfer", "InventoryWriteOff" }, "Закупівлі, складські операції та оплати постачальникам");
        }

        private FrameworkElement BuildCashBank(long org, DateTime date)
        {
            return BuildCashBankOperations(org, date);
        }

        /// <summary>
        /// Shows a search box, an add button and a counterparty table that is rebuilt from a fresh
        /// query on every keystroke.
        /// </summary>
        private FrameworkElement BuildCounterparties(long org)
        {
            var panel = Vertical();
            var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            var search = new TextBox { Width = 260, Margin = new Thickness(0, 0, 8, 0), ToolTip = "Назва або ІПН" };
            var add = Button("Додати контрагента");
            top.Children.Add(search); top.Children.Add(add); panel.Children.Add(top);
            var host = new ContentControl(); panel.Children.Add(host);
            Action reload = () =>
            {
                // Each query asks for at most 1000 rows, matched against the current search text.
                var rows = _runtime.DesktopDirectory.ListCounterparties(false, search.Text, 1000);
                var table = new System.Data.DataTable();
                foreach (var c in new[] { "Назва", "Тип", "ЄДРПОУ/ІПН", "ПДВ", "Стан" }) table.Columns.Add(c);
                // Missing tax and VAT numbers are shown as empty cells; the active flag becomes a
                // status label.
                foreach (var r in rows) table.Rows.Add(r.DisplayName, r.TypeOrLegalForm, r.TaxId ?? "", r.VatNumber ?? "", r.IsActive ? "Активний" : "Вимкнений");
                host.Content = Grid(table, 440);
            };
            search.TextChanged += (s, e) => reload();
            // The list is reloaded after the dialog closes, whether or not a counterparty was
            // added, so a new entry shows up at once.
            add.Click += (s, e) => { ShowCounterpartyDialog(org); reload(); };
            reload();
            return panel;
        }

        /// <summary>
        /// Covers month to date: a date of 17.03 gives 01.03 to 17.03. date.Date drops any time of
        /// day before the query.
        /// </summary>
        private FrameworkElement BuildTrialBalance(long org, DateTime date)
        {
            var start = new DateTime(date.Year, date.Month, 1);
            var report = _runtime.LedgerReports.BuildTrialBalance(org, start, date.Date);
            var table = new System.Data.DataTable();
            foreach (var c in new[] { "Рахунок", "Назва", "Поч. Дт", "Поч. Кт", "Оборот Дт", "Оборот Кт", "Кін. Дт", "Кін. Кт" }) table.Columns.Add(c);
            foreach (var r in report.Rows) table.Rows.Add(r.AccountCode, r.AccountName, Money(r.OpeningDebitMinor), Money(r.OpeningCreditMinor), Money(r.DebitTurnoverMinor), Money(r.CreditTurnoverMinor), Money(r.ClosingDebitMinor), Money(r.ClosingCreditMinor));
            var panel = Vertical();
            // The header gives the closing debit and credit totals side by side so the reader can
            // check that they agree.
            panel.Children.Add(Note("Період: " + start.ToString("dd.MM.yyyy") + " — " + date.ToString("dd.MM.yyyy") + ".  Дт/Кт на кінець: " + Money(report.TotalClosingDebitMinor) + " / " + Money(report.TotalClosingCreditMinor)));
            panel.Children.Add(Grid(table, 440));
            return panel;
        }

        /// <summary>
        /// Loads the account list once and shows one account's entries for month to date, reloading
        /// whenever another account is picked.
        /// </summary>
        private FrameworkElement BuildAccountCard(long org, DateTime date)
        {
            var panel = Vertical();
            var accounts = _runtime.DesktopDirectory.ListAccounts(false);
            var combo = new ComboBox { Width = 420, ItemsSource = accounts, DisplayMemberPath = "Code", Margin = new Thickness(0, 0, 0, 10) };
            var host = new ContentControl(); panel.Children.Add(combo); panel.Children.Add(host);
            Action load = () =>
            {
                // With no account selected, the host asks the user to pick one and no report is
                // queried.
                if (!(combo.SelectedItem is Core.AccountingAccountDirectoryRow account)) { host.Content = Note("Оберіть рахунок."); return; }
                var start = new DateTime(date.Year, date.Month, 1);
                var rows = _runtime.LedgerReports.BuildAccountCard(org, account.Id, start, date.Date);
                var table = new System.Data.DataTable();
                foreach (var c in new[] { "Дата", "Документ", "Тип", "Дт", "Кт", "Стан", "Примітка" }) table.Columns.Add(c);
                foreach (var r in rows) table.Rows.Add(r.EntryDateLocal.ToString("dd.MM.yyyy"), r.DocumentNumber, r.DocumentType, Money(r.DebitMinor), Money(r.CreditMinor), r.JournalState, r.Memo ?? "");
                host.Content = WithHeader(account.Code + " — " + account.Name, Grid(table, 440));
            };
            combo.SelectionChanged += (s, e) => load();
            // Setting SelectedIndex raises SelectionChanged, which runs the first load. With an
            // empty chart of accounts, load never runs and a setup hint is shown.
            if (accounts.Count > 0) { combo.SelectedIndex = 0; } else { host.Content = Note("План рахунків порожній. Виконайте початкове налаштування."); }
            return panel;
        }

        /// <summary>
        /// Month-to-date profit and loss, with a header of total revenue, total expense and net
        /// result.
        /// </summary>
        private FrameworkElement BuildProfitLoss(long org, DateTime date)
        {
            var start = new DateTime(date.Year, date.Month, 1);
            var report = _runtime.ProfitLoss.Build(org, start, date.Date);
            var table = new System.Data.DataTable();
            foreach (var c in new[] { "Рахунок", "Назва", "Тип", "Сума" }) table.Columns.Add(c);
            // Only the exact type "Revenue" is labelled income; every other account type is shown
            // as expense.
            foreach (var r in report.Rows) table.Rows.Add(r.AccountCode, r.AccountName, r.AccountType == "Revenue" ? "Дохід" : "Витрата", Money(r.AmountMinor));
            var panel = Vertical();
            panel.Children.Add(Note("Доходи: " + Money(report.RevenueMinor) + "   Витрати: " + Money(report.ExpenseMinor) + "   Результат: " + Money(report.NetResultMinor)));
            panel.Children.Add(Grid(table, 440));
            return panel;
        }

        /// <summary>
        /// Settlements are a balance as of the date rather than a period, so only date.Date is
        /// passed.
        /// </summary>
        private FrameworkElement BuildSettlements(long org, DateTime date)
        {
            var report = _runtime.Settlements.Build(org, date.Date);
            var table = new System.Data.DataTable();
            foreach (var c in new[] { "Контрагент", "Дебіторка", "Кредиторка", "Чиста дебіторка", "Чиста кредиторка" }) table.Columns.Add(c);
            foreach (var r in report.Rows) table.Rows.Add(r.CounterpartyName, Money(r.ReceivableMinor), Money(r.PayableMinor), Money(r.NetReceivableMinor), Money(r.NetPayableMinor));
            var panel = Vertical();
            panel.Children.Add(Note("Всього дебіторка: " + Money(report.TotalReceivableMinor) + "   кредиторка: " + Money(report.TotalPayableMinor)));
            panel.Children.Add(Grid(table, 440));
            return panel;
        }

        private FrameworkElement BuildPeriods(long org, DateTime accountingDateLocal)
        {
            return BuildPeriodCloseWorkbench(org, accountingDateLocal);
        }

        /// <summary>
        /// Fetches up to 500 open review items. The integration-only view filters by Area in
        /// memory, so it can list fewer items than were fetched.
        /// </summary>
        private FrameworkElement BuildReview(long org, bool integrationOnly)
        {
            var summary = _runtime.ReviewCenter.ListOpen(org, 500);
            var items = integrationOnly ? summary.Items.Where(x => x.Area == "Integration") : summary.Items;
            var table = new System.Data.DataTable();
            foreach (var c in new[] { "Рівень", "Область", "Стан", "Назва", "Повідомлення", "Дата" }) table.Columns.Add(c);
            // Creation times are converted from UTC to local time and formatted with the current
            // culture's short general pattern.
            foreach (var r in items) table.Rows.Add(r.Severity, r.Area, r.CurrentState, r.Title, r.Message, r.CreatedAtUtc.ToLocalTime().ToString("g"));
            // The header count is the number of rows after filtering, not the number of items
            // fetched.
            return WithHeader((integrationOnly ? "Події інтеграції" : "Потребує уваги") + " · " + table.Rows.Count, Grid(table, 440));
        }
    }
}
