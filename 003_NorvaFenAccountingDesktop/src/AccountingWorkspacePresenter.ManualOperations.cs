/*
 * Builds modal WPF dialogs for three kinds of manually entered accounting drafts: a free operation
 * made of balanced debit and credit lines, an "other income" or "other expense" money document,
 * and a transfer between two money accounts. Each dialog loads its choices from
 * `_runtime.DesktopDirectory` and pre-fills its controls from `existing` when editing. On Save it
 * builds a draft through `ManualAccountingDocumentFactory` and hands it to `SaveManualDraft`,
 * which either creates the draft or asks for an audit reason and then updates it. Each dialog
 * returns true only when a save completed, tracked by a local flag that the Save handler sets.
 * Exceptions raised in a handler are shown as warnings, and the window stays open so the user can
 * correct the input.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed partial class AccountingWorkspacePresenter
    {
        /// <summary>
        /// Returns false without opening a window when no account passes the plain-manual-operation
        /// policy; otherwise returns whether a draft was saved before the window closed.
        /// </summary>
        private bool ShowManualOperationDialog(long organizationId, DateTime dateLocal, AccountingDocumentDetail existing)
        {
            // Sorting by Code makes the first combo item, selected by default, the account with
            // the lowest code.
            var accounts = _runtime.DesktopDirectory.ListAccounts(false)
                .Where(AccountingDocumentWorkbenchPolicy.CanUseInPlainManualOperation)
                .OrderBy(x => x.Code).ToList();
            if (accounts.Count == 0)
            {
                MessageBox.Show("Немає активних рахунків із дозволом ручного проведення.", "Ручна операція", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            var window = ManualWindow(existing == null ? "Нова ручна операція" : "Редагування ручної операції " + existing.DocumentNumber, 980, 760);
            var panel = Vertical();
            panel.Children.Add(Note("Додавайте окремі рядки дебету або кредиту. Чернетка збережеться лише тоді, коли загальні суми дебету й кредиту рівні. Тут доступні лише рахунки витрат, доходів і капіталу без субреєстрової аналітики; касу, банк, товари й розрахунки змінюйте тільки типізованими документами."));
            var head = new WrapPanel();
            head.Children.Add(InlineLabel("Дата:"));
            // When editing, the date comes from the stored accounting date rather than the
            // caller's date; `.Date` drops any time part.
            var date = new DatePicker { SelectedDate = (existing == null ? dateLocal : existing.AccountingDateLocal).Date, Width = 135, Margin = new Thickness(0, 0, 12, 8) };
            head.Children.Add(date);
            head.Children.Add(InlineLabel("Валюта:"));
            // A new operation starts in UAH; the box forces upper case and at most three
            // characters, and the text is passed to the factory as typed.
            var currency = new TextBox { Text = existing == null ? "UAH" : existing.CurrencyCode, Width = 75, MaxLength = 3, CharacterCasing = CharacterCasing.Upper, Padding = new Thickness(5), Margin = new Thickness(0, 0, 12, 8) };
            head.Children.Add(currency);
            panel.Children.Add(head);
            var memo = Field(panel, "Зміст операції", existing == null ? "" : existing.Memo);
            memo.Width = 760;
            panel.Children.Add(Title("Новий рядок"));
            var entryBar = new WrapPanel();
            var account = new ComboBox { ItemsSource = accounts, SelectedIndex = 0, Width = 330, Margin = new Thickness(0, 0, 8, 8) };
            var side = new ComboBox { ItemsSource = new[] { "Дебет", "Кредит" }, SelectedIndex = 0, Width = 100, Margin = new Thickness(0, 0, 8, 8) };
            var amount = new TextBox { Width = 120, Padding = new Thickness(5), Margin = new Thickness(0, 0, 8, 8), ToolTip = "Сума у валюті документа, до двох знаків після коми" };
            var lineMemo = new TextBox { Width = 250, Padding = new Thickness(5), Margin = new Thickness(0, 0, 8, 8), ToolTip = "Примітка до рядка" };
            var addLine = Button("Додати рядок");
            entryBar.Children.Add(account); entryBar.Children.Add(side); entryBar.Children.Add(amount); entryBar.Children.Add(lineMemo); entryBar.Children.Add(addLine);
            panel.Children.Add(entryBar);
            // Each row keeps the numeric account id and minor-unit debit and credit in their own
            // columns, and totals and save read only those columns; the "Дебет" and "Кредит"
            // columns hold formatted text for display.
            var lines = Table(new[] { "AccountId", "Рахунок", "Дебет", "Кредит", "DebitMinor", "CreditMinor", "Примітка" });
            // Loaded lines are formatted with the document's stored currency, while lines added
            // later use whatever is in the currency box at that moment.
            if (existing != null) foreach (var line in existing.DirectLines)
                lines.Rows.Add(line.AccountId, line.AccountCode + " — " + line.AccountName, MoneyOrBlank(line.DebitMinor, existing.CurrencyCode), MoneyOrBlank(line.CreditMinor, existing.CurrencyCode), line.DebitMinor, line.CreditMinor, line.Memo ?? "");
            var grid = EditableSupportGrid(lines, new[] { "AccountId", "DebitMinor", "CreditMinor" });
            // A read-only grid means rows change only through the add and remove buttons, so the
            // minor-unit columns always match what the handlers wrote.
            grid.IsReadOnly = true; grid.MinHeight = 250; grid.MaxHeight = 330;
            panel.Children.Add(grid);
            var actions = new WrapPanel();
            var removeLine = Button("Видалити вибраний рядок");
            actions.Children.Add(removeLine);
            panel.Children.Add(actions);
            var totals = new TextBlock { FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 10) };
            panel.Children.Add(totals);
            // Recomputes both totals from the minor-unit columns. `checked` makes an overflow
            // throw instead of wrapping. The status is green only when debit is positive and
            // equals credit: debit 15000 with credit 15000 is balanced, while an empty table (0
            // and 0) still shows the red warning.
            Action updateTotals = () =>
            {
                long debit = 0, credit = 0;
                foreach (DataRow row in lines.Rows)
                {
                    debit = checked(debit + Convert.ToInt64(row["DebitMinor"], CultureInfo.InvariantCulture));
                    credit = checked(credit + Convert.ToInt64(row["CreditMinor"], CultureInfo.InvariantCulture));
                }
                totals.Text = "Разом: Дебет " + MoneyWithCurrency(debit, currency.Text) + " · Кредит " + MoneyWithCurrency(credit, currency.Text) + (debit > 0 && debit == credit ? " · Баланс сходиться" : " · ПОТРІБНО ЗБАЛАНСУВАТИ");
                totals.Foreground = debit > 0 && debit == credit ? Brushes.DarkGreen : Brushes.DarkRed;
            };
            // Builds one row from the entry bar. Any failure, such as no account selected or an
            // amount that `ParseMoneyMinor` rejects, is reported in a warning and no row is added.
            addLine.Click += delegate
            {
                try
                {
                    var selected = account.SelectedItem as AccountingAccountDirectoryRow;
                    if (selected == null) throw new InvalidOperationException("Оберіть рахунок.");
                    long total = ParseMoneyMinor(amount.Text, "Сума рядка");
                    // The side is read from the combo's display text, so renaming the "Дебет" item
                    // would send every line to credit.
                    long debit = Convert.ToString(side.SelectedItem, CultureInfo.InvariantCulture) == "Дебет" ? total : 0;
                    // Exactly one side receives the amount. If `ParseMoneyMinor` returns 15000
                    // with "Дебет" selected, the row gets debit 15000 and credit 0; with "Кредит"
                    // it gets debit 0 and credit 15000. A zero amount yields a row with both sides
                    // zero.
                    long credit = debit == 0 ? total : 0;
                    lines.Rows.Add(selected.Id, selected.ToString(), MoneyOrBlank(debit, currency.Text), MoneyOrBlank(credit, currency.Text), debit, credit, lineMemo.Text.Trim());
                    // Only the amount and line note are cleared; the account and side selections
                    // stay set for entering the next line.
                    amount.Clear(); lineMemo.Clear(); updateTotals();
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Рядок не додано", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            // Deletes the row behind the selected grid item and recomputes totals; nothing happens
            // when no row is selected.
            removeLine.Click += delegate { var view = grid.SelectedItem as DataRowView; if (view != null) { view.Row.Delete(); updateTotals(); } };
            var footer = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var save = Button(existing == null ? "Зберегти чернетку" : "Зберегти зміни");
            var cancel = Button("Відміна"); cancel.IsCancel = true;
            footer.Children.Add(save); footer.Children.Add(cancel);
            panel.Children.Add(footer);
            // ShowDialog's return value is not used; this flag, set only after a successful save,
            // is what the method returns.
            bool saved = false;
            save.Click += delegate
            {
                try
                {
                    // Every table row becomes a direct posting line. This handler does not check
                    // that debit equals credit, so any rejection from the factory or the save call
                    // surfaces through the catch below.
                    if (!date.SelectedDate.HasValue) throw new InvalidOperationException("Укажіть дату документа.");
                    var draftLines = new List<AccountingDirectPostingLineDraft>();
                    foreach (DataRow row in lines.Rows)
                        draftLines.Add(new AccountingDirectPostingLineDraft
                        {
                            AccountId = Convert.ToInt64(row["AccountId"], CultureInfo.InvariantCulture),
                            DebitMinor = Convert.ToInt64(row["DebitMinor"], CultureInfo.InvariantCulture),
                            CreditMinor = Convert.ToInt64(row["CreditMinor"], CultureInfo.InvariantCulture),
                            Memo = Convert.ToString(row["Примітка"], CultureInfo.InvariantCulture)
                        });
                    var draft = ManualAccountingDocumentFactory.ManualOperation(organizationId, date.SelectedDate.Value.Date, currency.Text, memo.Text, draftLines);
                    // Setting DialogResult closes the modal window. When `SaveManualDraft` returns
                    // false, for example because the reason prompt was cancelled, the window stays
                    // open.
                    if (SaveManualDraft(existing, draft, window)) { saved = true; window.DialogResult = true; }
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Чернетку не збережено", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            window.Content = new ScrollViewer { Content = new Border { Child = panel, Padding = new Thickness(16) }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // One initial recompute shows the totals of any loaded lines before the window
            // appears.
            updateTotals(); window.ShowDialog(); return saved;
        }

        /// <summary>
        /// `income` chooses both the title and the posting direction passed to the factory. At
        /// least one active money account with a stable analytic UID must exist, because the draft
        /// identifies the cash desk or bank by that UID.
        /// </summary>
        private bool ShowOtherResultDialog(long organizationId, DateTime dateLocal, bool income, AccountingDocumentDetail existing)
        {
            var moneyAccounts = _runtime.DesktopDirectory.ListMoneyAccounts(organizationId, false)
                .Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.AnalyticStableUid)).ToList();
            if (moneyAccounts.Count == 0)
            {
                MessageBox.Show("Спочатку створіть активну касу або банківський рахунок у налаштуваннях.", "Ручний грошовий документ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            string title = income ? "Інший дохід" : "Інша витрата";
            var window = ManualWindow((existing == null ? "Новий документ: " : "Редагування: ") + title, 650, 590);
            var panel = Vertical();
            panel.Children.Add(Note(income ? "Документ дебетує вибрану касу/банк і кредитує рахунок інших доходів." : "Документ дебетує рахунок інших витрат і кредитує вибрану касу/банк."));
            panel.Children.Add(Label("Дата"));
            var date = new DatePicker { SelectedDate = (existing == null ? dateLocal : existing.AccountingDateLocal).Date, Width = 180, Margin = new Thickness(0, 4, 0, 9), HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(date);
            panel.Children.Add(Label("Каса або банківський рахунок"));
            var moneyBox = new ComboBox { ItemsSource = moneyAccounts, SelectedIndex = 0, Width = 520, Margin = new Thickness(0, 4, 0, 9), HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(moneyBox);
            // A placeholder with Id 0 is put first and selected by default; the save handler maps
            // Id 0 to "no counterparty".
            var counterparties = _runtime.DesktopDirectory.ListCounterparties(false, null, 2000);
            counterparties.Insert(0, new BusinessDirectoryRow { Id = 0, DisplayName = "— Без контрагента —", IsActive = true });
            panel.Children.Add(Label("Контрагент — необов’язково"));
            var counterparty = new ComboBox { ItemsSource = counterparties, SelectedIndex = 0, Width = 520, Margin = new Thickness(0, 4, 0, 9), HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(counterparty);
            // The stored minor total is shown with two decimals using the current culture's
            // separators: 123456 becomes 1234.56, with grouping, before `ParseMoneyMinor` reads it
            // back on save.
            var amount = Field(panel, "Сума", existing == null ? "" : ((decimal)existing.TotalMinor / 100m).ToString("N2"));
            var memo = Field(panel, "Підстава / зміст", existing == null ? "" : existing.Memo);
            amount.Width = 200; memo.Width = 520;
            if (existing != null)
            {
                // The money account is restored from the first payment's dimension UID, compared
                // case-insensitively; if nothing matches, the first account stays selected.
                var payment = existing.Payments.FirstOrDefault();
                if (payment != null) { var selected = moneyAccounts.FirstOrDefault(x => string.Equals(x.AnalyticStableUid, payment.DimensionValueStableUid, StringComparison.OrdinalIgnoreCase)); if (selected != null) moneyBox.SelectedItem = selected; }
                var selectedCounterparty = existing.CounterpartyId.HasValue ? counterparties.FirstOrDefault(x => x.Id == existing.CounterpartyId.Value) : null;
                if (selectedCounterparty != null) counterparty.SelectedItem = selectedCounterparty;
            }
            var footer = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var save = Button(existing == null ? "Зберегти чернетку" : "Зберегти зміни");
            var cancel = Button("Відміна"); cancel.IsCancel = true;
            footer.Children.Add(save); footer.Children.Add(cancel);
            panel.Children.Add(footer);
            bool saved = false;
            save.Click += delegate
            {
                try
                {
                    if (!date.SelectedDate.HasValue) throw new InvalidOperationException("Укажіть дату документа.");
                    var selected = moneyBox.SelectedItem as MoneyAccountDirectoryRow;
                    if (selected == null) throw new InvalidOperationException("Оберіть касу або банк.");
                    var selectedCounterparty = counterparty.SelectedItem as BusinessDirectoryRow;
                    // A null or placeholder selection becomes a null counterparty id; any real
                    // directory row passes its Id.
                    long? counterpartyId = selectedCounterparty != null && selectedCounterparty.Id != 0 ? selectedCounterparty.Id : (long?)null;
                    // The currency is taken from the chosen money account, so this dialog has no
                    // separate currency input.
                    var direct = ManualAccountingDocumentFactory.OtherResult(organizationId, date.SelectedDate.Value.Date, income, ParseMoneyMinor(amount.Text, "Сума"), selected.Kind, selected.AnalyticStableUid, selected.CurrencyCode, counterpartyId, memo.Text);
                    if (SaveManualDraft(existing, direct, window)) { saved = true; window.DialogResult = true; }
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Чернетку не збережено", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            window.Content = new Border { Child = panel, Padding = new Thickness(16) };
            window.ShowDialog(); return saved;
        }

        /// <summary>
        /// A transfer needs at least two active money accounts with stable UIDs; with fewer, the
        /// method warns and returns false.
        /// </summary>
        private bool ShowMoneyTransferDialog(long organizationId, DateTime dateLocal, AccountingDocumentDetail existing)
        {
            var moneyAccounts = _runtime.DesktopDirectory.ListMoneyAccounts(organizationId, false)
                .Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.AnalyticStableUid)).ToList();
            if (moneyAccounts.Count < 2)
            {
                MessageBox.Show("Для переказу потрібні щонайменше два активні грошові рахунки.", "Переказ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            var window = ManualWindow(existing == null ? "Новий переказ між касами/банками" : "Редагування переказу " + existing.DocumentNumber, 690, 610);
            var panel = Vertical();
            panel.Children.Add(Note("Тип документа визначається автоматично: каса→каса, банк→банк або каса↔банк. Валюта обох рахунків повинна збігатися."));
            panel.Children.Add(Label("Дата"));
            var date = new DatePicker { SelectedDate = (existing == null ? dateLocal : existing.AccountingDateLocal).Date, Width = 180, Margin = new Thickness(0, 4, 0, 9), HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(date);
            panel.Children.Add(Label("Звідки"));
            var source = new ComboBox { ItemsSource = moneyAccounts, SelectedIndex = 0, Width = 550, Margin = new Thickness(0, 4, 0, 9), HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(source);
            panel.Children.Add(Label("Куди"));
            // Target starts at the second account, so a new transfer opens with two different
            // accounts selected.
            var target = new ComboBox { ItemsSource = moneyAccounts, SelectedIndex = moneyAccounts.Count > 1 ? 1 : 0, Width = 550, Margin = new Thickness(0, 4, 0, 9), HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(target);
            var amount = Field(panel, "Сума", existing == null ? "" : ((decimal)existing.TotalMinor / 100m).ToString("N2"));
            var memo = Field(panel, "Підстава / зміст", existing == null ? "" : existing.Memo);
            amount.Width = 200; memo.Width = 550;
            if (existing != null)
            {
                // Source and target are restored from the components coded "Source" and "Target"
                // by matching their dimension UIDs. A missing component or an unmatched UID leaves
                // that combo at its default.
                var src = existing.Components.FirstOrDefault(x => x.Code == "Source"); var dst = existing.Components.FirstOrDefault(x => x.Code == "Target");
                var s = src == null ? null : moneyAccounts.FirstOrDefault(x => string.Equals(x.AnalyticStableUid, src.DimensionValueStableUid, StringComparison.OrdinalIgnoreCase));
                var t = dst == null ? null : moneyAccounts.FirstOrDefault(x => string.Equals(x.AnalyticStableUid, dst.DimensionValueStableUid, StringComparison.OrdinalIgnoreCase));
                if (s != null) source.SelectedItem = s; if (t != null) target.SelectedItem = t;
            }
            var footer = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var save = Button(existing == null ? "Зберегти чернетку" : "Зберегти зміни");
            var cancel = Button("Відміна"); cancel.IsCancel = true;
            footer.Children.Add(save); footer.Children.Add(cancel);
            panel.Children.Add(footer);
            bool saved = false;
            save.Click += delegate
            {
                try
                {
                    if (!date.SelectedDate.HasValue) throw new InvalidOperationException("Укажіть дату документа.");
                    var src = source.SelectedItem as MoneyAccountDirectoryRow;
                    var dst = target.SelectedItem as MoneyAccountDirectoryRow;
                    if (src == null || dst == null) throw new InvalidOperationException("Оберіть обидва грошові рахунки.");
                    // Currency codes are compared ignoring case; transfers across currencies are
                    // refused here before any draft is built.
                    if (!string.Equals(src.CurrencyCode, dst.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Переказ між різними валютами потребує окремого валютного workflow.");
                    // The factory receives both account kinds, and the dialog's note states that
                    // the document type follows from them, such as cash to cash or cash to bank.
                    var draft = ManualAccountingDocumentFactory.Transfer(
                        organizationId, date.SelectedDate.Value.Date, ParseMoneyMinor(amount.Text, "Сума"),
                        src.Kind, src.AnalyticStableUid, dst.Kind, dst.AnalyticStableUid, src.CurrencyCode, memo.Text);
                    // When editing, the kinds chosen must produce the same document type. If an
                    // existing cash-to-cash transfer is edited to target a bank account, the new
                    // type differs, and the user is told to cancel the draft and create a new one.
                    if (existing != null && !string.Equals(existing.DocumentType, draft.DocumentType, StringComparison.Ordinal))
                        throw new InvalidOperationException("Під час редагування не можна змінити вид переказу. Скасуйте чернетку й створіть нову.");
                    if (SaveManualDraft(existing, draft, window)) { saved = true; window.DialogResult = true; }
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Чернетку не збережено", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            window.Content = new Border { Child = panel, Padding = new Thickness(16) };
            window.ShowDialog(); return saved;
        }

        /// <summary>
        /// Returns true after creating or updating a draft and false only when the reason prompt
        /// returns null. Exceptions from the document service reach the calling Save handler's
        /// catch, so the dialog stays open.
        /// </summary>
        private bool SaveManualDraft(AccountingDocumentDetail existing, AccountingDocumentDraft draft, Window owner)
        {
            AccountingDocumentSnapshot created;
            if (existing == null) created = _runtime.Documents.CreateDraft(draft, CurrentUserId, DateTime.UtcNow);
            else
            {
                // Editing requires a reason, which the prompt text says is stored in the audit; a
                // null reason ends the save without calling the service.
                string reason = PromptReason("Причина зміни чернетки", "Опишіть, чому змінюється документ " + existing.DocumentNumber + ". Причина буде збережена в аудиті.");
                if (reason == null) return false;
                created = _runtime.Documents.UpdateManualDraft(existing.Id, draft, CurrentUserId, reason, DateTime.UtcNow);
            }
            // The confirmation shows the number, type and total from the returned snapshot, not
            // from the draft, so the user sees what was actually stored.
            MessageBox.Show(owner, "Чернетку збережено.\nДокумент: " + created.DocumentNumber + "\nТип: " + created.DocumentType + "\nСума: " + MoneyWithCurrency(created.TotalMinor, created.CurrencyCode) + "\n\nПеред проведенням відкрийте картку та перевірте реквізити й майбутню операцію.", "Чернетку збережено", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
    }
}
