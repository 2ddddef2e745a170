/*
 * Builds the presenter's code-only WPF screens and modal dialogs: the document workbench and card,
 * stock tabs, access management, bank import views and decisions, and the automatic import window.
 * Each builder reads through _runtime services and wires its buttons to small local "run" lambdas.
 * These catch any exception, show it in a warning box, and on success close the dialog, reload the
 * calling list or refresh the whole shell. The document card is opened from the workbench and gets
 * the workbench's reload action so the list is rebuilt after a change. The automatic import window
 * is built by a static factory and wired afterwards by ShowNorvafenAutomaticImport, which finds
 * its controls by child position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// The screens and dialogs that the other presenter pieces open: document workbench and
    /// document card, stock, access, bank import preview and manual bank decision, and the
    /// automatic NorvaFen import window.
    /// </summary>
    public sealed partial class AccountingWorkspacePresenter
    {
        /// <summary>
        /// These display strings are passed unchanged as the selected item to
        /// ShowManualDocumentCreate. The first entry is preselected.
        /// </summary>
        private static readonly string[] ManualDocumentChoices = { "Надходження товарів", "Оплата постачальнику", "Оплата від покупця", "Переміщення товарів", "Списання товарів", "Ручна операція", "Інший дохід", "Інша витрата", "Переказ між касами/банками" };

        private FrameworkElement BuildInventory(long organizationId, DateTime accountingDateLocal)
        {
            var tabs = new TabControl();
            // Both tabs are built at once for the same organization and accounting date.
            tabs.Items.Add(Tab("Залишки", BuildInventoryBalances(organizationId, accountingDateLocal)));
            tabs.Items.Add(Tab("Інвентаризації", BuildInventoryCounts(organizationId, accountingDateLocal)));
            return tabs;
        }

        /// <summary>
        /// The month's documents of the given types (all types when null), with creation of manual
        /// documents and the document card.
        /// </summary>
        private FrameworkElement BuildDocumentWorkbench(long organizationId, DateTime accountingDateLocal, string[] documentTypes, string heading)
        {
            var panel = Vertical();
            panel.Children.Add(Title(heading));
            var actions = new WrapPanel();
            var choice = new ComboBox { ItemsSource = ManualDocumentChoices, SelectedIndex = 0, Width = 260, Margin = new Thickness(0, 4, 8, 8) };
            var create = Button("Створити"); var open = Button("Відкрити"); var edit = Button("Редагувати чернетку"); var refresh = Button("Оновити");
            actions.Children.Add(choice); actions.Children.Add(create); actions.Children.Add(open); actions.Children.Add(edit); actions.Children.Add(refresh);
            panel.Children.Add(actions);
            var host = new ContentControl();
            panel.Children.Add(host);
            DataGrid grid = null;
            // The lambda reads the captured grid variable, which every reload replaces. It
            // therefore always looks at the current grid, and it gives null when there is no grid
            // or no selected row.
            Func<long?> selectedId = () => grid == null || !(grid.SelectedItem is DataRowView row) ? (long?)null : Convert.ToInt64(row["Id"], CultureInfo.InvariantCulture);
            // Reload is declared before it is assigned so the lambda can pass itself to
            // ShowAccountingDocument as the refresh callback.
            Action reload = null;
            reload = () =>
            {
                try
                {
                    // The range runs from day 1 of the accounting month to the day before the next
                    // month's first day; any date in a 30-day month gives day 1 through day 30.
                    // The type filter runs in memory on the at most 2000 rows returned, not in the
                    // register query.
                    var from = new DateTime(accountingDateLocal.Year, accountingDateLocal.Month, 1);
                    var rows = _runtime.OperationalRead.ListDocuments(new AccountingDocumentRegisterFilter { OrganizationId = organizationId, FromLocal = from, ToLocal = from.AddMonths(1).AddDays(-1), Limit = 2000 })
                        .Where(x => documentTypes == null || documentTypes.Contains(x.DocumentType)).ToList();
                    var table = DocumentTable();
                    table.Columns.Add("Id");
                    // The Id cell is written to the last row, which relies on AddDocument adding
                    // exactly one row per document. The Id is stored as invariant text so
                    // selectedId can parse it back.
                    foreach (var row in rows) { AddDocument(table, row); table.Rows[table.Rows.Count - 1]["Id"] = row.AccountingDocumentId.ToString(CultureInfo.InvariantCulture); }
                    grid = Grid(table, 520);
                    // The Id column stays in the row view for selectedId but is not shown as a
                    // column.
                    grid.AutoGeneratingColumn += (_, e) => { if (e.PropertyName == "Id") e.Cancel = true; };
                    grid.MouseDoubleClick += (_, _) => { long? id = selectedId(); if (id.HasValue) ShowAccountingDocument(id.Value, reload); };
                    // An empty month shows a note instead of the grid, yet grid is still assigned.
                    host.Content = rows.Count == 0 ? (FrameworkElement)Note("За цей місяць документів немає.") : grid;
                }
                catch (Exception ex) { grid = null; host.Content = Error(ex); }
            };
            // The list reloads only when the create dialog reports success.
            create.Click += (_, _) => { if (ShowManualDocumentCreate(organizationId, accountingDateLocal, choice.SelectedItem as string)) reload(); };
            open.Click += (_, _) => { long? id = selectedId(); if (id.HasValue) ShowAccountingDocument(id.Value, reload); };
            edit.Click += (_, _) => { long? id = selectedId(); if (id.HasValue && ShowManualDocumentEdit(id.Value)) reload(); };
            refresh.Click += (_, _) => reload();
            // The first load runs at build time, so the screen opens already filled.
            reload();
            return Scroll(panel);
        }

        /// <summary>
        /// The document card: header, lines and journal, attachments, print copies and approval,
        /// with the actions the workbench policy allows for the document's state.
        /// </summary>
        private void ShowAccountingDocument(long documentId, Action reload)
        {
            AccountingDocumentDetail document;
            // If loading fails, a warning is shown and the method returns before any window is
            // created.
            try { document = _runtime.DocumentDetails.Get(documentId); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Документ не відкрито", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            Window window = Dialog(document.DocumentNumber + " · " + document.DocumentType, 1080, 760);
            var summary = Vertical();
            summary.Children.Add(Title(document.DocumentNumber + " від " + document.DocumentDateLocal.ToString("dd.MM.yyyy")));
            summary.Children.Add(Note("Тип: " + document.DocumentType + " · стан: " + StateDisplay(document.Status) + " · джерело: " + document.SourceKind + " · сума: " + MoneyWithCurrency(document.TotalMinor, document.CurrencyCode) + (string.IsNullOrWhiteSpace(document.CounterpartyName) ? "" : " · контрагент: " + document.CounterpartyName) + (string.IsNullOrWhiteSpace(document.Memo) ? "" : "\n" + document.Memo)));
            var lines = Table("№", "Товар", "Од.", "Кількість", "Ціна", "Сума", "Собівартість", "Примітка");
            // The optional unit price and cost appear as blank cells when they have no value.
            foreach (var line in document.Lines) lines.Rows.Add(line.LineNo, line.ProductName, line.UnitCode, line.QuantityDecimal, line.UnitPriceMinor.HasValue ? MoneyWithCurrency(line.UnitPriceMinor.Value, document.CurrencyCode) : "", MoneyWithCurrency(line.LineTotalMinor, document.CurrencyCode), line.CostTotalMinor.HasValue ? MoneyWithCurrency(line.CostTotalMinor.Value, document.CurrencyCode) : "", line.Memo ?? "");
            if (lines.Rows.Count > 0) { summary.Children.Add(Label("Рядки")); summary.Children.Add(Grid(lines, 240)); }
            var journal = Table("Проводка", "Стан", "Дата", "Рахунок", "Дебет", "Кредит", "Примітка");
            foreach (var entry in document.JournalEntries)
                foreach (var line in entry.Lines) journal.Rows.Add("#" + entry.Id.ToString(CultureInfo.InvariantCulture) + (entry.ReversesEntryId.HasValue ? " ↩ #" + entry.ReversesEntryId.Value.ToString(CultureInfo.InvariantCulture) : ""), entry.State, entry.EntryDateLocal.ToString("dd.MM.yyyy"), line.AccountCode + " " + line.AccountName, MoneyOrBlank(line.DebitMinor, line.CurrencyCode), MoneyOrBlank(line.CreditMinor, line.CurrencyCode), line.Memo ?? "");
            summary.Children.Add(Label("Бухгалтерські проводки"));
            summary.Children.Add(journal.Rows.Count == 0 ? (FrameworkElement)Note("Документ ще не проведено.") : Grid(journal, 260));

            var actions = new WrapPanel();
            var post = Button("Провести"); var submit = Button("На погодження"); var approve = Button("Погодити"); var editDraft = Button("Редагувати"); var cancel = Button("Скасувати чернетку"); var reverse = Button("Сторнувати"); var close = Button("Закрити");
            close.IsCancel = true;
            foreach (var button in new[] { post, submit, approve, editDraft, cancel, reverse, close }) actions.Children.Add(button);
            AccountingDocumentApprovalStatus approval = null;
            // A failing approval lookup only adds a note. Approval stays null, which leaves both
            // Submit and Approve disabled.
            try { approval = _runtime.DocumentApprovals.GetStatus(document.Id); } catch (Exception ex) { summary.Children.Add(Note("Стан погодження недоступний: " + ex.Message)); }
            if (approval != null) summary.Children.Add(Note(approval.ApprovalRequired ? "Погодження: " + (approval.State ?? "не подано") + (string.IsNullOrWhiteSpace(approval.Reason) ? "" : " · " + approval.Reason) : "Погодження для цього документа не потрібне."));
            post.IsEnabled = AccountingDocumentWorkbenchPolicy.CanPost(document.Status);
            cancel.IsEnabled = AccountingDocumentWorkbenchPolicy.CanCancel(document.Status);
            reverse.IsEnabled = AccountingDocumentWorkbenchPolicy.CanReverse(document.Status);
            editDraft.IsEnabled = AccountingDocumentWorkbenchPolicy.CanEdit(document.Status, document.SourceKind, document.DocumentType);
            // Submitting needs a signed-in session, a Draft document, a policy that requires
            // approval, and no existing request.
            submit.IsEnabled = _session != null && document.Status == "Draft" && approval != null && approval.ApprovalRequired && !approval.RequestId.HasValue;
            // Approval needs a signed-in session and an existing request that is still "Pending".
            approve.IsEnabled = _session != null && approval != null && approval.RequestId.HasValue && approval.State == "Pending";
            summary.Children.Add(actions);

            // On success the card closes and the caller's list reloads. Reload may be null, hence
            // the null-conditional call.
            Action done = () => { window.Close(); reload?.Invoke(); };
            Action<string, Action> run = (title, work) =>
            {
                // On failure the warning is owned by the card, and the card stays open so the user
                // can retry.
                try { work(); done(); }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            post.Click += (_, _) => run("Документ не проведено", () => _runtime.Posting.Post(document.Id, CurrentUserId, DateTime.UtcNow));
            // A null reason from the prompt skips the action entirely.
            submit.Click += (_, _) => { var reason = PromptReason("Подання на погодження", "Коротко опишіть документ для погоджувача."); if (reason != null) run("Документ не подано", () => _runtime.DocumentApprovals.Submit(document.Id, _session.UserId, reason, DateTime.UtcNow)); };
            approve.Click += (_, _) => { var reason = PromptReason("Погодження документа", "Укажіть підставу погодження."); if (reason != null) run("Документ не погоджено", () => _runtime.DocumentApprovals.Approve(approval.RequestId.Value, _session.UserId, reason, DateTime.UtcNow)); };
            // Editing bypasses run. The card closes only when the edit dialog returns true, and
            // exceptions from that dialog are not caught here.
            editDraft.Click += (_, _) => { if (ShowManualDocumentEdit(document.Id)) done(); };
            cancel.Click += (_, _) => { var reason = PromptReason("Скасування чернетки", "Укажіть причину скасування."); if (reason != null) run("Чернетку не скасовано", () => _runtime.Documents.CancelDraft(document.Id, CurrentUserId, reason, DateTime.UtcNow)); };
            // The reversal targets the journal entry that the workbench policy picks from the
            // loaded document detail, not the document id.
            reverse.Click += (_, _) => { var reason = PromptReason("Сторнування", "Укажіть причину сторнування. Буде створено дзеркальну проводку."); if (reason != null) run("Документ не сторновано", () => _runtime.InventoryAwareReversal.Reverse(AccountingDocumentWorkbenchPolicy.FindOriginalPostedJournalEntryId(document), reason, CurrentUserId, DateTime.UtcNow)); };

            var tabs = new TabControl();
            tabs.Items.Add(Tab("Документ", Scroll(summary)));
            tabs.Items.Add(Tab("Вкладення", Scroll(BuildDocumentAttachments(document))));
            tabs.Items.Add(Tab("Друк", Scroll(BuildDocumentPrintArtifacts(document))));
            tabs.Margin = new Thickness(12);
            window.Content = tabs;
            window.ShowDialog();
        }

        /// <summary>Users and roles of the organization, and its document approval policy.</summary>
        private FrameworkElement BuildAccess(long organizationId)
        {
            var panel = Vertical();
            panel.Children.Add(Title("Користувачі та ролі"));
            // Without a session or the "ManageAccess" permission, only a notice is returned. No
            // roles, users or policy are read in that case.
            if (_session == null || !CurrentUserCan(organizationId, "ManageAccess"))
            {
                panel.Children.Add(StateNotice("Керувати доступом може лише користувач із дозволом «Керування доступом» після входу.", "AccountingWarningSoftBrush", "AccountingWarningBrush"));
                return panel;
            }
            // The acting user is captured once, when the screen is built, and is used for every
            // change made from it.
            long actor = _session.UserId;
            var roles = _runtime.Access.ListRoles(organizationId);
            var table = Table("UserId", "Логін", "Ім’я", "Роль", "Активна", "Призначено UTC");
            foreach (var row in roles) table.Rows.Add(row.UserId.ToString(CultureInfo.InvariantCulture), row.Login, row.DisplayName, AccountingRoleCodes.DisplayName(row.RoleCode), YesNo(row.IsActive), row.AssignedAtUtc.ToString("u"));
            var grid = Grid(table, 320);
            // UserId is hidden from view but stays in the row for selectedUser.
            grid.AutoGeneratingColumn += (_, e) => { if (e.PropertyName == "UserId") e.Cancel = true; };
            panel.Children.Add(grid);
            Func<long?> selectedUser = () => grid.SelectedItem is DataRowView row ? Convert.ToInt64(row["UserId"], CultureInfo.InvariantCulture) : (long?)null;

            panel.Children.Add(Title("Новий користувач"));
            var login = Field(panel, "Логін", ""); var name = Field(panel, "Ім’я", "");
            panel.Children.Add(Label("Пароль (щонайменше " + AccountingPasswordPolicy.MinimumLength + " символів)"));
            var password = new PasswordBox { Width = 420, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8), Padding = new Thickness(5) };
            panel.Children.Add(password);
            var role = new ComboBox { ItemsSource = AccountingRoleCodes.All, SelectedItem = AccountingRoleCodes.Accountant, Width = 220, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) };
            panel.Children.Add(role);
            var actions = new WrapPanel();
            var create = Button("Створити користувача"); var assign = Button("Додати роль вибраному"); var reset = Button("Скинути пароль вибраному");
            actions.Children.Add(create); actions.Children.Add(assign); actions.Children.Add(reset);
            panel.Children.Add(actions);
            // Unlike the document card, a successful change refreshes the whole shell through
            // _refreshShell, and this screen is rebuilt with it.
            Action<string, Action> run = (title, work) =>
            {
                try { work(); _refreshShell?.Invoke(); }
                catch (Exception ex) { MessageBox.Show(ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            // Login and name are trimmed, but the password is passed as typed. The same password
            // box also feeds the reset action.
            create.Click += (_, _) => run("Користувача не створено", () => _runtime.Access.CreateUser(organizationId, login.Text.Trim(), name.Text.Trim(), password.Password, (string)role.SelectedItem, actor, DateTime.UtcNow));
            assign.Click += (_, _) => { long? user = selectedUser(); if (user.HasValue) run("Роль не додано", () => _runtime.Access.AssignRole(organizationId, user.Value, (string)role.SelectedItem, actor, DateTime.UtcNow)); };
            // Assign and reset do nothing when no user row is selected.
            reset.Click += (_, _) => { long? user = selectedUser(); if (user.HasValue) run("Пароль не змінено", () => _runtime.Access.ResetPassword(organizationId, user.Value, password.Password, actor, DateTime.UtcNow)); };

            panel.Children.Add(Title("Погодження документів"));
            var policy = _runtime.Access.GetApprovalPolicy(organizationId);
            var enabled = new CheckBox { Content = "Погодження увімкнено", IsChecked = policy.Enabled, Margin = new Thickness(0, 4, 0, 4) };
            var manual = new CheckBox { Content = "Для ручних документів", IsChecked = policy.RequireManual, Margin = new Thickness(0, 4, 0, 4) };
            var import = new CheckBox { Content = "Для імпортованих документів", IsChecked = policy.RequireImport, Margin = new Thickness(0, 4, 0, 4) };
            var norvafen = new CheckBox { Content = "Для документів NorvaFen", IsChecked = policy.RequireNorvafen, Margin = new Thickness(0, 4, 0, 4) };
            var self = new CheckBox { Content = "Заборонити самопогодження", IsChecked = policy.ProhibitSelfApproval, Margin = new Thickness(0, 4, 0, 4) };
            foreach (var box in new[] { enabled, manual, import, norvafen, self }) panel.Children.Add(box);
            // The threshold is kept in minor units and shown with two decimals in the current
            // culture, so 150000 shows as 1500.00 with the culture's decimal separator.
            // ParseMoneyMinor converts it back on save.
            var threshold = Field(panel, "Поріг суми, грн", (policy.ThresholdMinor / 100m).ToString("0.00", CultureInfo.CurrentCulture));
            var save = Button("Зберегти політику");
            panel.Children.Add(save);
            // Only a checked box counts as true; unchecked and indeterminate both save false. A
            // threshold that cannot be parsed throws inside run and nothing is saved.
            save.Click += (_, _) => run("Політику не збережено", () => _runtime.Access.SaveApprovalPolicy(new AccountingDocumentApprovalPolicy { OrganizationId = organizationId, Enabled = enabled.IsChecked == true, ThresholdMinor = ParseMoneyMinor(threshold.Text, "Поріг суми"), RequireManual = manual.IsChecked == true, RequireImport = import.IsChecked == true, RequireNorvafen = norvafen.IsChecked == true, ProhibitSelfApproval = self.IsChecked == true }, actor, DateTime.UtcNow));
            return Scroll(panel);
        }

        private FrameworkElement BuildBankImports(BankWorkbenchSnapshot snapshot)
        {
            if (snapshot.Imports.Count == 0) return Note("Імпортів за цей рахунок ще немає.");
            var table = Table("Імпорт", "Джерело", "Файл", "Період", "Рядків", "Імпортовано UTC", "SHA-256");
            foreach (var item in snapshot.Imports)
                table.Rows.Add("#" + item.ImportId.ToString(CultureInfo.InvariantCulture), item.SourceName, item.SourceFileName ?? "", (item.StatementFromLocal.HasValue ? item.StatementFromLocal.Value.ToString("dd.MM.yyyy") : "") + " – " + (item.StatementToLocal.HasValue ? item.StatementToLocal.Value.ToString("dd.MM.yyyy") : ""), item.LineCount, item.ImportedAtUtc.ToString("u"), item.SourceFileSha256);
            return Grid(table, 220);
        }

        private static string BankReconciliationState(BankWorkbenchSnapshot snapshot)
        {
            // Without any run the state reads as not performed. A status that is neither "Match"
            // nor "Mismatch" is shown raw, and a run that is no longer current gets a suffix.
            if (!snapshot.LatestReconciliationRunId.HasValue) return "Не виконувалась";
            string state = snapshot.LatestReconciliationStatus == "Match" ? "Збігається" : snapshot.LatestReconciliationStatus == "Mismatch" ? "Розбіжність" : snapshot.LatestReconciliationStatus ?? "";
            return snapshot.LatestReconciliationIsCurrent ? state : state + " (застаріла)";
        }

        /// <summary>
        /// Unknown codes pass through unchanged, and null becomes an empty string; the two mappers
        /// below follow the same rule.
        /// </summary>
        private static string BankDirection(string direction) { return direction == "Income" ? "Надходження" : direction == "Expense" ? "Списання" : direction ?? ""; }

        private static string BankLineState(string state)
        {
            switch (state)
            {
                case "Imported": return "Імпортовано";
                case "Matched": return "Зіставлено";
                case "NeedsReview": return "Потребує перевірки";
                case "Posted": return "Проведено";
                case "Ignored": return "Виключено";
                default: return state ?? "";
            }
        }

        private static string BankClassification(string classification)
        {
            switch (classification)
            {
                case "CustomerPayment": return "Оплата від покупця";
                case "SupplierPayment": return "Оплата постачальнику";
                case "InternalTransfer": return "Внутрішній переказ";
                case "AcquiringSettlement": return "Еквайринг";
                case "OtherIncome": return "Інший дохід";
                case "OtherExpense": return "Інша витрата";
                default: return classification ?? "";
            }
        }

        /// <summary>Rows that still need the accountant are highlighted.</summary>
        private static Style BankAttentionRowStyle()
        {
            // The triggers bind to the "[Стан]" indexer, so highlighting works only in grids with
            // a column of that name holding BankLineState output. The two matched strings are its
            // texts for Imported and NeedsReview.
            var style = new Style(typeof(DataGridRow));
            foreach (string state in new[] { "Імпортовано", "Потребує перевірки" })
            {
                var trigger = new DataTrigger { Binding = new System.Windows.Data.Binding("[Стан]"), Value = state };
                // The brush is referenced as a dynamic resource, so it follows the current
                // resource dictionary and does not capture a fixed colour.
                trigger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("AccountingWarningSoftBrush")));
                style.Triggers.Add(trigger);
            }
            return style;
        }

        private static void ShowBankError(Exception error, string title) { MessageBox.Show(error.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning); }

        private static bool ShowBankImportPreview(BankStatementCsvPreview preview, MoneyAccountDirectoryRow bank)
        {
            // Returns true only when Import was clicked. Import is disabled whenever the preview
            // cannot import, and cancelling or closing the window gives false.
            Window window = Dialog("Перевірка виписки — " + preview.FileName, 1000, 640);
            var root = new DockPanel { Margin = new Thickness(12) };
            var summary = Note("Рахунок: " + bank.DisplayName + " · валідних рядків: " + preview.ValidCount + " · з помилками: " + preview.InvalidCount + " · надходження " + Money(preview.IncomeMinor) + " · списання " + Money(preview.ExpenseMinor) + (string.IsNullOrWhiteSpace(preview.Error) ? "" : "\n" + preview.Error) + (preview.CanImport ? "" : "\nІмпорт неможливий, доки у файлі є помилки."));
            DockPanel.SetDock(summary, Dock.Top); root.Children.Add(summary);
            var buttons = new WrapPanel(); DockPanel.SetDock(buttons, Dock.Bottom);
            var import = Button("Імпортувати"); import.IsEnabled = preview.CanImport; import.IsDefault = true; var cancel = Button("Скасувати"); cancel.IsCancel = true;
            buttons.Children.Add(import); buttons.Children.Add(cancel); root.Children.Add(buttons);
            var table = Table("Рядок", "Дата", "Напрям", "Сума", "Валюта", "Контрагент", "IBAN", "Призначення", "ID", "Помилка");
            foreach (var row in preview.Rows)
            {
                var line = row.Line;
                // A row that did not parse shows its raw text in the purpose column next to its
                // error.
                if (line == null) table.Rows.Add(row.RowNo, "", "", "", "", "", "", row.RawText, "", row.Error);
                else table.Rows.Add(row.RowNo, line.TransactionDateLocal.ToString("dd.MM.yyyy"), BankDirection(line.Direction), Money(line.AmountMinor), line.CurrencyCode, line.CounterpartyName ?? "", line.CounterpartyIban ?? "", line.Purpose ?? "", line.ExternalTransactionId ?? "", row.Error ?? "");
            }
            root.Children.Add(Grid(table, 2000));
            import.Click += (_, _) => window.DialogResult = true;
            window.Content = root;
            return window.ShowDialog() == true;
        }

        /// <summary>A manual classification of one bank line with its reason; null when cancelled.</summary>
        private BankMatchDecisionDraft ShowManualBankDecision(BankStatementLineSnapshot line, long organizationId, IList<MoneyAccountDirectoryRow> bankAccounts)
        {
            Window window = Dialog("Ручна класифікація банківського рядка", 640, 640);
            var panel = Vertical(); panel.Margin = new Thickness(16);
            panel.Children.Add(Note(BankDirection(line.Direction) + " " + Money(line.AmountMinor) + " · " + (line.CounterpartyName ?? "контрагент не вказаний") + "\n" + (line.Purpose ?? "")));
            panel.Children.Add(Label("Класифікація"));
            // The offered classifications depend on the direction: only "Income" gets the income
            // list, and every other direction gets the expense list.
            var kinds = line.Direction == "Income" ? new[] { "CustomerPayment", "InternalTransfer", "AcquiringSettlement", "OtherIncome" } : new[] { "SupplierPayment", "InternalTransfer", "OtherExpense" };
            var kind = new ComboBox { ItemsSource = kinds.Select(x => new KeyValuePair<string, string>(x, BankClassification(x))).ToList(), DisplayMemberPath = "Value", SelectedIndex = 0, Width = 420, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) };
            panel.Children.Add(kind);
            panel.Children.Add(Label("Контрагент"));
            var counterparty = new ComboBox { ItemsSource = _runtime.DesktopDirectory.ListCounterparties(false, null, 5000), DisplayMemberPath = "DisplayName", Width = 420, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) };
            panel.Children.Add(counterparty);
            panel.Children.Add(Label("Цільовий рахунок (для внутрішнього переказу)"));
            // The target list leaves out the line's own bank account.
            var target = new ComboBox { ItemsSource = bankAccounts.Where(x => x.Id != line.BankAccountId).ToList(), Width = 420, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) };
            panel.Children.Add(target);
            var gross = Field(panel, "Еквайринг: валова сума, грн", ""); var fee = Field(panel, "Еквайринг: комісія, грн", "");
            var reason = Field(panel, "Причина рішення", "");
            var buttons = new WrapPanel(); var ok = Button("Провести"); ok.IsDefault = true; var cancel = Button("Скасувати"); cancel.IsCancel = true;
            buttons.Children.Add(ok); buttons.Children.Add(cancel); panel.Children.Add(buttons);
            BankMatchDecisionDraft decision = null;
            ok.Click += (_, _) =>
            {
                try
                {
                    string classification = ((KeyValuePair<string, string>)kind.SelectedItem).Key;
                    // DecisionKind is always "Accept". Counterparty and target stay null when
                    // nothing is selected.
                    var draft = new BankMatchDecisionDraft { BankStatementLineId = line.Id, DecisionKind = "Accept", Classification = classification, Reason = reason.Text.Trim(), CounterpartyId = (counterparty.SelectedItem as BusinessDirectoryRow)?.Id, TargetBankAccountId = (target.SelectedItem as MoneyAccountDirectoryRow)?.Id };
                    // Gross and fee amounts are parsed only for acquiring. A parse failure lands
                    // in the catch below and keeps the dialog open.
                    if (classification == "AcquiringSettlement") { draft.AcquiringGrossMinor = ParseMoneyMinor(gross.Text, "Валова сума"); draft.AcquiringFeeMinor = ParseMoneyMinor(fee.Text, "Комісія"); }
                    // The policy throws when the draft is incomplete. The decision is assigned
                    // only after validation passes, so a cancelled or failed dialog returns null.
                    BankMatchDecisionPolicy.Demand(draft);
                    decision = draft; window.DialogResult = true;
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message, "Рішення неповне", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            window.Content = Scroll(panel);
            return window.ShowDialog() == true ? decision : null;
        }

        /// <summary>Saves an empty CSV with the header and one example row that the importer reads.</summary>
        private static void SaveBankCsvTemplate()
        {
            var dialog = new SaveFileDialog { Title = "Зберегти шаблон CSV", FileName = "bank-statement-template.csv", Filter = "CSV (*.csv)|*.csv" };
            // Cancelling the save dialog writes nothing.
            if (dialog.ShowDialog() != true) return;
            try
            {
                // The file is written as UTF-8 with a byte order mark. It is semicolon-separated
                // with a comma decimal, and the example row uses today's date and a negative
                // amount, which the message below explains means an expense.
                File.WriteAllText(dialog.FileName, "Дата;Сума;Валюта;Контрагент;IBAN контрагента;Призначення;ID операції\r\n" + DateTime.Today.ToString("dd.MM.yyyy") + ";-100,00;UAH;Постачальник;UA000000000000000000000000000;Оплата рахунку;TX-1\r\n", new UTF8Encoding(true));
                MessageBox.Show("Шаблон збережено. Від’ємна сума — списання, додатна — надходження.", "Шаблон CSV", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { ShowBankError(ex, "Шаблон не збережено"); }
        }

        /// <summary>
        /// The window of the automatic import: progress on top and the stop button docked at the
        /// bottom, so it stays visible on small screens. The import starts when the window loads.
        /// </summary>
        public static Window CreateAutomaticImportWindow(NorvafenDatabaseConnectionRow connection, Action start)
        {
            Window window = Dialog("Синхронізація — " + connection.DisplayName, 680, 500);
            // The child order is fixed: stop button at 0, progress bar at 1, scrolled note at 2.
            // ShowNorvafenAutomaticImport finds these controls by those indices, so reordering
            // breaks it. LastChildFill lets the note take the remaining space.
            var root = new DockPanel { Margin = new Thickness(16), LastChildFill = true };
            var stop = Button("Зупинити"); stop.IsCancel = true; stop.Focusable = true;
            DockPanel.SetDock(stop, Dock.Bottom);
            root.Children.Add(stop);
            var bar = new ProgressBar { Height = 18, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            root.Children.Add(Scroll(Note("Курсор " + connection.SyncCursorOutboxId.ToString(CultureInfo.InvariantCulture) + " із " + connection.SourceOutboxMaxId.ToString(CultureInfo.InvariantCulture) + ". Імпорт іде пакетами; зупинка спрацьовує між пакетами і зберігає вже прийняті події.")));
            window.Content = root;
            // Start runs on Loaded, so the import begins only once the modal window is shown.
            window.Loaded += (_, _) => start();
            return window;
        }

        private void ShowNorvafenAutomaticImport(NorvafenDatabaseConnectionRow connection)
        {
            // A single token source is shared by the stop button, the Closing handler and the
            // running import.
            var cancellation = new CancellationTokenSource();
            bool running = false;
            Window window = null;
            // Window is assigned before the lambda can run, because start fires only on Loaded,
            // after ShowDialog.
            window = CreateAutomaticImportWindow(connection, async () =>
            {
                var root = (DockPanel)window.Content;
                var bar = (ProgressBar)root.Children[1];
                var text = (TextBlock)((ScrollViewer)root.Children[2]).Content;
                // Progress<T> is created on the UI thread inside Loaded, so its callbacks are
                // posted back to that thread and can update the controls directly.
                var progress = new Progress<NorvafenAutomaticImportProgress>(p =>
                {
                    // Percentage = cursor × 100 / maximum, capped at 100: a cursor of 250 of 1000
                    // gives 25. A maximum of zero or less shows 100.
                    bar.Value = p.SourceMaximum <= 0 ? 100 : Math.Min(100, p.Cursor * 100d / p.SourceMaximum);
                    text.Text = "Курсор " + p.Cursor + " із " + p.SourceMaximum + "\nПакетів: " + p.Batches + " · прочитано: " + p.Read + " · нових: " + p.Received + " · дублів: " + p.Duplicates + " · пропущено: " + p.Skipped + (p.Waiting ? "\nОчікую наступний пакет від магазину…" : "") + (p.Warnings.Count == 0 ? "" : "\n\nПопередження:\n• " + string.Join("\n• ", p.Warnings));
                });
                running = true;
                // Each batch call asks for up to 1000 events and takes a fresh UTC timestamp.
                var import = new NorvafenAutomaticImport(() => _runtime.NorvafenDatabaseImport.ImportNextBatch(connection.ConnectionId, 1000, DateTime.UtcNow));
                NorvafenAutomaticImportProgress result = await import.RunAsync(connection.SyncCursorOutboxId, connection.SourceOutboxMaxId, progress, cancellation.Token);
                running = false;
                // Any state other than Completed, Stopped or WaitingForSource is reported with the
                // result's error text.
                string state = result.State == "Completed" ? "Синхронізацію завершено." : result.State == "Stopped" ? "Зупинено; прийняті пакети збережено." : result.State == "WaitingForSource" ? "Магазин поки не надсилає нових подій; продовжіть пізніше." : "Помилка: " + result.Error;
                text.Text += "\n\n" + state;
                ((Button)root.Children[0]).Content = "Закрити";
            });
            var stop = (Button)((DockPanel)window.Content).Children[0];
            // While the import runs, a click only requests cancellation; once it has finished, the
            // same button closes the window.
            stop.Click += (_, _) => { if (running) cancellation.Cancel(); else window.Close(); };
            // Closing is refused while running and turned into a cancellation request, so the
            // window must be closed again after the import stops.
            window.Closing += (_, e) => { if (running) { cancellation.Cancel(); e.Cancel = true; } };
            window.ShowDialog();
            // The shell refreshes after the modal window closes, whatever the import's outcome.
            _refreshShell?.Invoke();
        }
    }
}
