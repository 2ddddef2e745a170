/*
 * Builds the WPF cash and bank page of the accounting workspace. It shows a table of active money
 * accounts, a bank statement workbench and a monthly cash movement grid. BuildCashBankOperations
 * composes the page. BuildBankWorkbench ties a bank account selector to a shared reload delegate,
 * which loads a fresh month snapshot and rebuilds the summary, line grid, per-line action panel
 * and import history. Data-changing actions call runtime services and then invoke reload, also
 * after a failure, so the view follows stored state. Accepting or manually classifying a line goes
 * through ApplyBankDecision: append a decision, prepare a batch, then post it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed partial class AccountingWorkspacePresenter
    {
        /// <summary>
        /// Composes the page from one list of active accounts (includeInactive: false), which the
        /// bank and cash sections below both filter by Kind.
        /// </summary>
        private FrameworkElement BuildCashBankOperations(long organizationId, DateTime accountingDateLocal)
        {
            var stack = Vertical();
            var moneyAccounts = _runtime.DesktopDirectory.ListMoneyAccounts(organizationId, includeInactive: false);
            stack.Children.Add(Title("Каса, банківські виписки та звірка"));

            var accountsTable = new System.Data.DataTable();
            foreach (var header in new[] { "Тип", "Назва", "IBAN", "Валюта", "Стан" })
                accountsTable.Columns.Add(header);
            // A Kind of "Cash" shows the cash label and any other Kind shows the bank label,
            // although only rows with Kind "Bank" reach the workbench below.
            foreach (var row in moneyAccounts)
                accountsTable.Rows.Add(row.Kind == "Cash" ? "Каса" : "Банк", row.DisplayName, row.Iban ?? "", row.CurrencyCode, row.IsActive ? "Активний" : "Вимкнений");
            stack.Children.Add(Grid(accountsTable, 190));

            var bankAccounts = moneyAccounts.Where(x => x.Kind == "Bank").ToList();
            stack.Children.Add(Title("Банківські виписки"));
            if (bankAccounts.Count == 0)
            {
                stack.Children.Add(Note("Активних банківських рахунків немає. Додайте рахунок у «Налаштуваннях», після чого поверніться до імпорту."));
            }
            else
            {
                // BuildBankWorkbench is only reached with at least one bank account, which its
                // initial SelectedIndex = 0 relies on to load a snapshot right away.
                stack.Children.Add(BuildBankWorkbench(organizationId, accountingDateLocal, bankAccounts));
            }

            // Only the first active cash account gets a movement grid; any other cash accounts
            // appear only in the accounts table above.
            var cashAccount = moneyAccounts.FirstOrDefault(x => x.Kind == "Cash");
            stack.Children.Add(Title("Каса"));
            if (cashAccount is null)
            {
                stack.Children.Add(Note("Активної каси немає. Її можна додати в «Налаштуваннях»."));
            }
            else
            {
                // Loads the calendar month that contains accountingDateLocal; amounts are minor
                // units, and Money formats them for display.
                var cash = _runtime.CashWorkbench.Load(organizationId, cashAccount.Id, accountingDateLocal.Year, accountingDateLocal.Month);
                stack.Children.Add(Note($"Рух по касі «{cashAccount.DisplayName}». Початок: {Money(cash.OpeningMinor)}   Надходження: {Money(cash.ReceiptMinor)}   Видаток: {Money(cash.ExpenseMinor)}   Кінець: {Money(cash.ClosingMinor)}"));
                var cashTable = new System.Data.DataTable();
                foreach (var header in new[] { "Дата", "Надходження", "Видаток", "Різниця", "Стан зміни", "Звірка" })
                    cashTable.Columns.Add(header);
                foreach (var row in cash.Days)
                    cashTable.Rows.Add(row.DateLocal, Money(row.ReceiptMinor), Money(row.ExpenseMinor), Money(row.NetMinor), row.SessionState ?? "", row.ReconciliationStatus ?? "");
                stack.Children.Add(Grid(cashTable, 220));
            }
            return Scroll(stack);
        }

        /// <summary>
        /// Every panel below is filled by the reload delegate rather than at build time, so a
        /// changed account selection or any completed action rebuilds all four hosts from one fresh
        /// snapshot.
        /// </summary>
        private FrameworkElement BuildBankWorkbench(long organizationId, DateTime accountingDateLocal, IList<MoneyAccountDirectoryRow> bankAccounts)
        {
            var root = Vertical();
            root.Children.Add(Note($"Період {accountingDateLocal:yyyy-MM}. Імпорт спочатку показує preview і нічого не записує, доки всі рядки не пройдуть перевірку. Після обробки кожної операції запустіть звірку за місяць."));

            var selectorRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            selectorRow.Children.Add(new TextBlock { Text = "Банківський рахунок:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            var bank = new ComboBox { ItemsSource = bankAccounts, Width = 560, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 8, 0) };
            selectorRow.Children.Add(bank);
            root.Children.Add(selectorRow);

            var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var importButton = Button("Імпортувати CSV/TXT");
            var templateButton = Button("Зберегти шаблон CSV");
            var reconcileButton = Button("Запустити звірку місяця");
            var refresh = Button("Оновити");
            actions.Children.Add(importButton); actions.Children.Add(templateButton); actions.Children.Add(reconcileButton); actions.Children.Add(refresh);
            root.Children.Add(actions);

            var summaryHost = new ContentControl();
            var linesHost = new ContentControl();
            var detailHost = new ContentControl();
            var importsHost = new ContentControl();
            root.Children.Add(summaryHost);
            root.Children.Add(Title("Операції виписки"));
            root.Children.Add(linesHost);
            root.Children.Add(Title("Обробка вибраної операції"));
            root.Children.Add(detailHost);
            root.Children.Add(Title("Історія імпортів"));
            root.Children.Add(importsHost);

            // The delegate is declared before it is assigned so the lambda can pass itself to
            // BuildBankLineActions; the null placeholder is replaced on the next statement, before
            // anything can call it.
            Action reload = null!;
            reload = () =>
            {
                // With no account selected, all four hosts are cleared or reset so no data from a
                // previous account stays visible.
                if (bank.SelectedItem is not MoneyAccountDirectoryRow selectedBank)
                {
                    summaryHost.Content = Note("Оберіть банківський рахунок.");
                    linesHost.Content = null; detailHost.Content = null; importsHost.Content = null;
                    return;
                }
                try
                {
                    // Each reload reads a new snapshot for the same year and month, so results of
                    // imports, decisions and runs show up without rebuilding the page.
                    var snapshot = _runtime.BankWorkbench.Load(organizationId, selectedBank.Id, accountingDateLocal.Year, accountingDateLocal.Month);
                    summaryHost.Content = BuildBankSummary(snapshot);
                    var gridLines = BuildBankLineGrid(snapshot);
                    linesHost.Content = gridLines;
                    detailHost.Content = Note("Оберіть рядок у таблиці. Для нього буде показано пропозиції за IBAN та контрольовані дії.");
                    // The handler is attached to the grid that was just built, so the detail panel
                    // always reads rows from the current snapshot's table; the replaced grid is
                    // dropped from the host along with its handler.
                    gridLines.SelectionChanged += (_, _) =>
                    {
                        if (gridLines.SelectedItem is not System.Data.DataRowView selected) return;
                        // The "ID" column holds line.LineId as untyped DataTable content, so it is
                        // converted with the invariant culture; renaming that column header in
                        // BuildBankLineGrid would break this lookup.
                        var lineId = Convert.ToInt64(selected["ID"], System.Globalization.CultureInfo.InvariantCulture);
                        detailHost.Content = BuildBankLineActions(lineId, organizationId, selectedBank.Id, bankAccounts, reload);
                    };
                    // This runs after the handler is attached, so selecting the first row at once
                    // fills the detail panel for that line and replaces the placeholder note set
                    // above.
                    if (gridLines.Items.Count > 0) gridLines.SelectedIndex = 0;
                    importsHost.Content = BuildBankImports(snapshot);
                }
                catch (Exception ex) { summaryHost.Content = Error(ex); }
            };

            bank.SelectionChanged += (_, _) => reload();
            refresh.Click += (_, _) => reload();
            // The import button does nothing when no account is selected; the selected row is
            // passed through to the import.
            importButton.Click += (_, _) => { if (bank.SelectedItem is MoneyAccountDirectoryRow bankAccount) ImportBankStatement(organizationId, bankAccount, reload); };
            templateButton.Click += (_, _) => SaveBankCsvTemplate();
            reconcileButton.Click += (_, _) =>
            {
                if (bank.SelectedItem is not MoneyAccountDirectoryRow bankAccount) return;
                var periodStart = new DateTime(accountingDateLocal.Year, accountingDateLocal.Month, 1);
                // The last day of the month, not the first day of the next one: for March 2024,
                // periodStart is 01.03.2024, AddMonths(1) gives 01.04.2024 and AddDays(-1) gives
                // 31.03.2024. The reconciliation run includes its end day.
                var periodEnd = periodStart.AddMonths(1).AddDays(-1);
                // Any answer other than Yes stops here, before a run is recorded.
                if (MessageBox.Show($"Зафіксувати immutable reconciliation run за {periodStart:MM.yyyy} для рахунку {bankAccount.DisplayName}?\n\nЯкщо є необроблені рядки або різниця з головною книгою, результат буде Mismatch.", "Банківська звірка", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                try
                {
                    // No id goes in the fourth argument, and the current UTC time is passed. After
                    // a successful run the view reloads first, then shows the totals. A Status of
                    // "Match" gets the information icon and any other status gets a warning icon.
                    var run = _runtime.BankReconciliationRuns.Run(organizationId, bankAccount.Id, periodStart, periodEnd, null, DateTime.UtcNow);
                    reload();
                    MessageBox.Show($"Reconciliation run #{run.RunId}: {run.Status}\nРядків: {run.Items.Count}\nНевирішених: {run.UnresolvedLineCount}\nВиписка: {SignedMoney(run.StatementSignedMinor)}\nVerified: {SignedMoney(run.VerifiedSignedMinor)}\nГоловна книга: {SignedMoney(run.LedgerSignedMinor)}\nРізниця: {SignedMoney(run.DifferenceMinor)}", "Результат банківської звірки", MessageBoxButton.OK, run.Status == "Match" ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }
                catch (Exception ex) { ShowBankError(ex, "Не вдалося виконати звірку"); reload(); }
            };
            // Handlers are hooked up before this line, so setting the index raises
            // SelectionChanged and performs the first reload for the first bank account.
            bank.SelectedIndex = 0;
            return root;
        }

        /// <summary>
        /// Builds summary cards from the snapshot's counts and minor-unit totals, plus the bank,
        /// IBAN and currency line.
        /// </summary>
        private FrameworkElement BuildBankSummary(BankWorkbenchSnapshot snapshot)
        {
            var stack = Vertical();
            var cards = new WrapPanel();
            cards.Children.Add(Card("Рядків", snapshot.Lines.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            cards.Children.Add(Card("Потребують уваги", snapshot.AttentionCount.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            cards.Children.Add(Card("Надходження", Money(snapshot.IncomeMinor)));
            cards.Children.Add(Card("Списання", Money(snapshot.ExpenseMinor)));
            cards.Children.Add(Card("Звірка", BankReconciliationState(snapshot)));
            stack.Children.Add(cards);
            stack.Children.Add(Note($"{snapshot.BankName} · {snapshot.Iban} · {snapshot.CurrencyCode}"));
            // The pattern match also guards the timestamp, which is read with the null-forgiving
            // operator, converted from UTC to local time and shown in the short "g" format.
            if (snapshot.LatestReconciliationRunId is long latestRunId)
                stack.Children.Add(Note($"Останній run #{latestRunId} від {snapshot.LatestReconciliationAtUtc!.Value.ToLocalTime():g}: statement {SignedMoney(snapshot.LatestStatementSignedMinor)}, verified {SignedMoney(snapshot.LatestVerifiedSignedMinor)}, ledger {SignedMoney(snapshot.LatestLedgerSignedMinor)}, difference {SignedMoney(snapshot.LatestDifferenceMinor)}."));
            return stack;
        }

        private DataGrid BuildBankLineGrid(BankWorkbenchSnapshot snapshot)
        {
            var table = new System.Data.DataTable();
            foreach (var header in new[] { "ID", "Дата", "Напрям", "Сума", "Валюта", "Контрагент", "IBAN", "Призначення", "Стан", "Класифікація", "Batch", "Evidence", "Помилка" })
                table.Columns.Add(header);
            // Each statement line becomes one row, and the labels for direction, state and
            // classification are turned into display text by the helper methods.
            foreach (var line in snapshot.Lines)
                table.Rows.Add(line.LineId, line.DateLocal.ToString("dd.MM.yyyy"), BankDirection(line.Direction), Money(line.AmountMinor), line.CurrencyCode, line.CounterpartyName ?? "", line.CounterpartyIban ?? "", line.Purpose ?? "", BankLineState(line.LineState), BankClassification(line.Classification), line.BatchState ?? "", line.HasVerifiedEvidence ? "Так" : "Ні", line.LastError ?? "");
            var grid = Grid(table, 420);
            grid.RowStyle = BankAttentionRowStyle();
            return grid;
        }

        private FrameworkElement BuildBankLineActions(long lineId, long organizationId, long bankAccountId, IList<MoneyAccountDirectoryRow> bankAccounts, Action reload)
        {
            // Reads the line again from the store instead of using the grid row, so the buttons
            // reflect its current state; a null result means it was removed after the grid was
            // built.
            var line = _runtime.BankStatements.GetLine(lineId);
            if (line is null) return Note("Рядок банківської виписки більше не існує.");
            // Proposals are sorted by Score from highest to lowest, so proposals.First() in the
            // accept handler takes the highest-scoring one.
            var proposals = _runtime.BankMatchProposals.Propose(line).OrderByDescending(x => x.Score).ToList();
            var stack = Vertical();
            stack.Children.Add(Note($"#{line.Id} · {line.TransactionDateLocal:dd.MM.yyyy} · {BankDirection(line.Direction)} {Money(line.AmountMinor)} · {line.CounterpartyName ?? "контрагент не вказаний"}\nIBAN: {line.CounterpartyIban ?? "—"}\nПризначення: {line.Purpose ?? "—"}\nСтан: {BankLineState(line.State)}{(string.IsNullOrWhiteSpace(line.LastError) ? "" : $"\nПричина: {line.LastError}")}"));

            if (proposals.Count > 0)
            {
                var proposalTable = new System.Data.DataTable();
                foreach (var header in new[] { "Клас", "Score", "Контрагент", "Цільовий рахунок", "Пояснення" })
                    proposalTable.Columns.Add(header);
                foreach (var item in proposals)
                    proposalTable.Rows.Add(BankClassification(item.Classification), item.Score, item.CounterpartyId.HasValue ? "#" + item.CounterpartyId : "", item.TargetBankAccountId.HasValue ? "#" + item.TargetBankAccountId : "", item.Explanation);
                stack.Children.Add(Grid(proposalTable, 180));
            }
            else stack.Children.Add(Note("Для проведеного або виключеного рядка нові пропозиції не формуються."));

            var actionPanel = new WrapPanel();
            var accept = Button("Прийняти найкращу пропозицію й провести");
            var manual = Button("Класифікувати вручну й провести");
            var retry = Button("Повторити незавершене проведення");
            var needsReview = Button("Позначити для перевірки");
            var ignore = Button("Виключити рядок");
            var opendocs = Button("Відкрити документи");
            actionPanel.Children.Add(accept); actionPanel.Children.Add(manual); actionPanel.Children.Add(retry); actionPanel.Children.Add(needsReview); actionPanel.Children.Add(ignore); actionPanel.Children.Add(opendocs);
            stack.Children.Add(actionPanel);

            // Lines in Imported or NeedsReview can be accepted, classified or excluded. Accept
            // also needs at least one proposal, so First() always finds an element when that
            // button can be clicked.
            bool editable = line.State is "Imported" or "NeedsReview";
            accept.IsEnabled = editable && proposals.Count > 0;
            manual.IsEnabled = editable;
            retry.IsEnabled = false;
            // Loads a second snapshot for the line's own transaction month, which is the only
            // source of BatchId and BatchState for the retry decision.
            var workbench = _runtime.BankWorkbench.Load(organizationId, bankAccountId, line.TransactionDateLocal.Year, line.TransactionDateLocal.Month);
            var workbenchLine = workbench.Lines.FirstOrDefault(x => x.LineId == lineId);
            if (workbenchLine is not null)
                retry.IsEnabled = workbenchLine.BatchId is not null && (workbenchLine.BatchState is "NeedsReview" or "DraftLinked");
            // The review flag uses a different set of states from editable: a Matched line can be
            // flagged but not reclassified, and a line already in NeedsReview cannot be flagged
            // again.
            needsReview.IsEnabled = line.State is "Imported" or "Matched";
            ignore.IsEnabled = editable;
            // Enabled only when the line has an accounting document; the click goes to the
            // "Documents" page without passing that document id.
            opendocs.IsEnabled = line.AccountingDocumentId is not null;

            accept.Click += (_, _) =>
            {
                var proposal = proposals.First();
                // A score below 100 needs an extra Yes confirmation. For example, a score of 80
                // shows the warning, while a score of 100 goes straight to the reason prompt. A
                // null reason means the prompt was cancelled.
                if (proposal.Score < 100 && MessageBox.Show($"Ця пропозиція не має точного identity match (score {proposal.Score}).\n{proposal.Explanation}\n\nПродовжити лише після ручної перевірки призначення платежу?", "Ручне підтвердження", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                var reason = PromptReason("Підтвердження банківської операції", "Опишіть, чому пропозицію можна прийняти. Рішення буде append-only і потрапить до доказів обробки.");
                if (reason is null) return;
                try
                {
                    // The decision carries the proposal's fingerprint along with its
                    // classification and targets, which ties the stored decision to the exact
                    // proposal shown to the user.
                    var decision = new BankMatchDecisionDraft { BankStatementLineId = line.Id, DecisionKind = "Accept", Classification = proposal.Classification, ProposalFingerprintSha256 = proposal.FingerprintSha256, CounterpartyId = proposal.CounterpartyId, TargetBankAccountId = proposal.TargetBankAccountId, Reason = reason };
                    ApplyBankDecision(decision, reload);
                }
                catch (Exception ex) { ShowBankError(ex, "Банківську операцію не проведено"); reload(); }
            };
            manual.Click += (_, _) =>
            {
                // A null result from the manual dialog stops without appending or posting
                // anything.
                var decision = ShowManualBankDecision(line, organizationId, bankAccounts);
                if (decision is null) return;
                try { ApplyBankDecision(decision, reload); }
                catch (Exception ex) { ShowBankError(ex, "Банківську операцію не проведено"); reload(); }
            };
            retry.Click += (_, _) =>
            {
                // workbenchLine was captured when this panel was built, so the batch id comes from
                // that snapshot and is not read again at click time.
                if (workbenchLine?.BatchId is null) return;
                try
                {
                    // Retry posts the existing batch directly, skipping the decision and
                    // batch-preparation steps that ApplyBankDecision performs.
                    var documentId = _runtime.BankApplicationPosting.Apply(workbenchLine.BatchId.Value, null, DateTime.UtcNow);
                    reload();
                    MessageBox.Show($"Проведення відновлено. Документ #{documentId}.", "Банк", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex) { ShowBankError(ex, "Не вдалося відновити проведення"); reload(); }
            };
            needsReview.Click += (_, _) =>
            {
                var reason = PromptReason("Рядок потребує перевірки", "Опишіть конкретну невідповідність або відсутні дані.");
                if (reason is null) return;
                // Marks the line for review with the entered reason, then reloads, which rebuilds
                // this panel with the new state.
                try { _runtime.BankStatements.MarkNeedsReview(line.Id, reason, DateTime.UtcNow); reload(); } catch (Exception ex) { ShowBankError(ex, "Стан рядка не змінено"); reload(); }
            };
            ignore.Click += (_, _) =>
            {
                var reason = PromptReason("Виключення рядка", "Укажіть обґрунтування. Увага: виключений банківський рух не дасть reconciliation Match, доки його не буде коректно відображено в обліку.");
                if (reason is null) return;
                if (MessageBox.Show($"Виключити рядок #{line.Id}? Це append-only рішення не створює бухгалтерського документа.", "Підтвердження", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                // Exclusion only appends an "Ignore" decision with its reason; unlike
                // ApplyBankDecision, it neither prepares a batch nor posts a document.
                try { _runtime.BankMatchDecisions.Append(new BankMatchDecisionDraft { BankStatementLineId = line.Id, DecisionKind = "Ignore", Reason = reason }, null, DateTime.UtcNow); reload(); }
                catch (Exception ex) { ShowBankError(ex, "Рядок не виключено"); reload(); }
            };
            opendocs.Click += (_, _) => _navigate?.Invoke("Documents");
            return stack;
        }

        /// <summary>
        /// The three calls must run in order, because each one takes the id returned by the
        /// previous step. If Prepare or Apply throws, whatever an earlier step already stored is
        /// not undone here, and the caller's catch reloads to show that state.
        /// </summary>
        private void ApplyBankDecision(BankMatchDecisionDraft decision, Action reload)
        {
            var decisionId = _runtime.BankMatchDecisions.Append(decision, null, DateTime.UtcNow);
            var batchId = _runtime.BankApplicationBatches.Prepare(decisionId, DateTime.UtcNow);
            var documentId = _runtime.BankApplicationPosting.Apply(batchId, null, DateTime.UtcNow);
            // Reloading before the message box refreshes the grid behind the confirmation.
            reload();
            MessageBox.Show($"Рішення #{decisionId} застосовано.\nBatch #{batchId}.\nБухгалтерський документ #{documentId} проведено, evidence перевірено.", "Банківську операцію оброблено", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ImportBankStatement(long organizationId, MoneyAccountDirectoryRow bank, Action reload)
        {
            // Allows only one existing file; a cancelled or closed dialog returns without touching
            // the store.
            var dialog = new OpenFileDialog { Title = "Оберіть CSV/TXT банківської виписки", Filter = "CSV/TXT виписки (*.csv;*.txt)|*.csv;*.txt|Усі файли (*.*)|*.*", CheckFileExists = true, Multiselect = false };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // Reads the whole file into memory and parses it into a preview. Nothing is stored
                // until ShowBankImportPreview returns true, and a false result ends the import.
                var preview = new BankStatementCsvParser().Parse(File.ReadAllBytes(dialog.FileName), dialog.FileName, $"CSV/TXT · {bank.DisplayName}");
                if (!ShowBankImportPreview(preview, bank)) return;
                // The import header is built for this organization and account, and only the
                // preview's valid lines are passed. The message below tells a repeated file
                // (AlreadyImported) apart from a new import with its line count.
                var result = _runtime.BankStatementBatchImport.Import(preview.BuildImport(organizationId, bank.Id), preview.ValidLines(), null, DateTime.UtcNow);
                reload();
                MessageBox.Show(result.AlreadyImported ? $"Цей файл уже був імпортований як пакет #{result.ImportId}. Повторних рядків не створено." : $"Імпорт #{result.ImportId} завершено атомарно. Додано рядків: {result.LineCount}.", "Імпорт банківської виписки", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { ShowBankError(ex, "Імпорт не виконано"); reload(); }
        }
    }
}
