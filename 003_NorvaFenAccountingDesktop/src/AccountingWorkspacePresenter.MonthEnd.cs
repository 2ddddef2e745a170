/*
 * Builds the month-end close screen for one organization and period. It loads a workbench snapshot
 * and the period register once, then renders status cards, a five-step navigation wizard, action
 * buttons, the latest check results, an evidence table and the period history inside a scroll
 * view. Each action button runs a chain of runtime service calls behind a confirmation dialog and
 * then calls the caller's reload callback, so the screen is rebuilt from fresh data rather than
 * updated in place. Button enablement combines the ClosePeriod permission with
 * AccountingPeriodCloseWorkbenchPolicy gates evaluated against the snapshot taken at build time.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed partial class AccountingWorkspacePresenter
    {
        /// <summary>
        /// Returns the whole month-end view as a scrollable element. The reload callback is how
        /// every action refreshes the screen. Handlers call it after success, and after failure in
        /// all of them except Open, whose catch only shows the error.
        /// </summary>
        private FrameworkElement BuildPeriodCloseBody(long organizationId, int year, int month, Action reload)
        {
            // Loaded once per build. The dashboard, button states and tables all reflect this
            // moment, so any change has to go through reload to become visible.
            var snapshot = _runtime.PeriodCloseWorkbench.Load(organizationId, year, month);
            var register = _runtime.PeriodRegister.List(organizationId);
            var stack = Vertical();
            // Zero-padded period key used in titles and prompts, so month 3 renders as 03 and keys
            // sort correctly as text.
            string period = year.ToString("D4") + "-" + month.ToString("D2");
            stack.Children.Add(Title("Закриття місяця " + period));
            stack.Children.Add(Note("Майстер веде через підготовку, фінансовий пакет, усі blocker checks, атомарне закриття, immutable close evidence та acceptance. Якщо будь-який blocker не пройде, період автоматично залишиться Open, а невдала спроба збережеться в історії."));

            var dashboard = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
            // Only a Closed period gets the success brush; every other state, including Missing,
            // uses the primary brush.
            dashboard.Children.Add(DashboardCard(
                "Період",
                PeriodState(snapshot.PeriodState),
                period,
                snapshot.PeriodState == "Closed" ? "AccountingSuccessBrush" : "AccountingPrimaryBrush"));
            // A null or whitespace run state means no close run exists yet. Any state other than
            // Completed, including Blocked, is shown with the warning brush.
            dashboard.Children.Add(DashboardCard(
                "Остання перевірка",
                string.IsNullOrWhiteSpace(snapshot.CloseRunState) ? "Не запускалась" : CloseRunState(snapshot.CloseRunState),
                "Контрольний запуск",
                snapshot.CloseRunState == "Completed" ? "AccountingSuccessBrush" : "AccountingWarningBrush"));
            // Red whenever at least one blocker check failed in the latest run, matching the
            // "needs 0" hint.
            dashboard.Children.Add(DashboardCard(
                "Непройдені блокери",
                snapshot.BlockerFailureCount.ToString(CultureInfo.InvariantCulture),
                "Закриття потребує 0",
                snapshot.BlockerFailureCount == 0 ? "AccountingSuccessBrush" : "AccountingDangerBrush"));
            dashboard.Children.Add(DashboardCard(
                "Фінансовий пакет",
                FinancialState(snapshot),
                "Запечатані звіти",
                snapshot.FinancialPackIsFresh ? "AccountingSuccessBrush" : "AccountingWarningBrush"));
            dashboard.Children.Add(DashboardCard(
                "Acceptance",
                AcceptanceState(snapshot),
                "Контрольний доказ",
                snapshot.AcceptanceIsFresh ? "AccountingSuccessBrush" : "AccountingWarningBrush"));
            stack.Children.Add(dashboard);

            stack.Children.Add(Title("Послідовність роботи"));
            var wizard = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Each wizard card only navigates to its target section through _navigate; none of
            // them is gated by period state or permission.
            wizard.Children.Add(MonthEndStep("1", "Синхронізувати NorvaFen", "Імпортувати пакети з усіх джерел та обробити Received.", "Integration"));
            wizard.Children.Add(MonthEndStep("2", "Усунути проблеми", "Закрити NeedsReview та перевірити всі блокери.", "ReviewCenter"));
            wizard.Children.Add(MonthEndStep("3", "Завершити документи", "Провести або скасувати всі Draft місяця.", "Documents"));
            wizard.Children.Add(MonthEndStep("4", "Звірити гроші", "Перевірити касу, банк і reconciliation.", "CashBank"));
            wizard.Children.Add(MonthEndStep("5", "Перевірити звіти", "ОСВ, баланс, доходи/витрати та проводки.", "TrialBalance"));
            stack.Children.Add(wizard);

            var actions = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
            var open = Button("1. Відкрити період");
            var financialPack = Button("2. Сформувати й запечатати фінансовий пакет");
            var close = Button("3. Запустити контроль і закрити");
            var acceptance = Button("4. Зафіксувати acceptance");
            var reopen = Button("Повторно відкрити…");
            // Styles are applied by resource reference so they follow the active theme resources
            // at runtime.
            close.SetResourceReference(FrameworkElement.StyleProperty, "AccountingPrimaryButton");
            reopen.SetResourceReference(FrameworkElement.StyleProperty, "AccountingDangerButton");
            // Evaluated once at build time; every action button below requires this permission in
            // addition to its policy gate.
            bool canClosePeriod = CurrentUserCan(organizationId, "ClosePeriod");
            open.IsEnabled = canClosePeriod && AccountingPeriodCloseWorkbenchPolicy.CanOpen(snapshot.PeriodState);
            // The pack can be rebuilt unless it is both fresh and finalized. For example, a fresh
            // pack whose close state is still Started keeps the button enabled, and so does a
            // stale finalized pack.
            financialPack.IsEnabled = canClosePeriod &&
                                      AccountingPeriodCloseWorkbenchPolicy.CanPrepareFinancialPack(snapshot.PeriodState) &&
                                      (!snapshot.FinancialPackIsFresh || snapshot.FinancialCloseState != "Finalized");
            close.IsEnabled = canClosePeriod && AccountingPeriodCloseWorkbenchPolicy.CanAttemptClose(snapshot.PeriodState);
            // Same pattern as the pack: acceptance is disabled only once it is Finalized and still
            // fresh, so a reopen that drops freshness re-enables it.
            acceptance.IsEnabled = canClosePeriod &&
                                   AccountingPeriodCloseWorkbenchPolicy.CanCaptureAcceptance(snapshot.PeriodState, snapshot.CloseEvidenceState) &&
                                   (snapshot.AcceptanceState != "Finalized" || !snapshot.AcceptanceIsFresh);
            reopen.IsEnabled = canClosePeriod && AccountingPeriodCloseWorkbenchPolicy.CanReopen(snapshot.PeriodState);
            actions.Children.Add(open); actions.Children.Add(financialPack); actions.Children.Add(close);
            actions.Children.Add(acceptance); actions.Children.Add(reopen);
            stack.Children.Add(actions);

            // On success the view is reloaded; on failure only the error message is shown and the
            // screen keeps its old state.
            open.Click += (_, _) => { try { _runtime.Periods.EnsureOpenPeriod(organizationId, year, month); reload(); } catch (Exception ex) { ShowMonthEndError(ex, "Період не відкрито"); } };
            financialPack.Click += (_, _) =>
            {
                var result = MessageBox.Show(
                    "Сформувати фінансові звіти станом на кінець " + period +
                    ", перевірити їх цілісність, запечатати SHA-256 і створити financial-close run?",
                    "Фінансовий пакет місяця",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
                try
                {
                    // Order matters: the seal and the financial-close run both refer to pack.Id,
                    // so the pack must exist first. Each call takes its own UtcNow, so their
                    // timestamps can differ slightly. If a later step throws, the earlier records
                    // are not rolled back here; the catch reloads so the screen reflects whatever
                    // was saved.
                    var pack = _runtime.FinancialStatementPacks.Prepare(organizationId, year, month, CurrentUserId, DateTime.UtcNow);
                    var seal = _runtime.FinancialStatementSeals.Seal(pack.Id, CurrentUserId, DateTime.UtcNow);
                    long runId = _runtime.FinancialCloseRuns.CreateAndFinalize(
                        organizationId,
                        year,
                        month,
                        pack.Id,
                        CurrentUserId,
                        DateTime.UtcNow);
                    reload();
                    // The snapshot is loaded again because the local one predates the action. Its
                    // FinancialCloseState decides the message text and whether the icon is
                    // information or warning.
                    var updated = _runtime.PeriodCloseWorkbench.Load(organizationId, year, month);
                    MessageBox.Show(
                        "Фінансовий пакет #" + pack.Id.ToString() + " запечатано.\n" +
                        "SHA-256: " + seal.ContentSha256 + "\n" +
                        "Financial-close run: #" + runId.ToString() + " · " +
                        (updated.FinancialCloseState ?? "невідомо"),
                        "Фінансовий пакет сформовано",
                        MessageBoxButton.OK,
                        updated.FinancialCloseState == "Finalized" ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }
                catch (Exception ex)
                {
                    ShowMonthEndError(ex, "Фінансовий пакет не сформовано");
                    reload();
                }
            };
            close.Click += (_, _) =>
            {
                var result = MessageBox.Show(
                    "Запустити всі контрольні перевірки для " + period + "?\n\n" +
                    "Якщо blocker checks пройдуть, період буде одразу закрито й створено незмінний close evidence pack. Якщо ні — він залишиться відкритим.",
                    "Контрольоване закриття місяця",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes) return;
                try
                {
                    // Close decides everything server-side: it either closes the period or leaves
                    // it open. The dialog then reports the outcome, and the blocker failure count
                    // is recomputed from outcome.Checks as checks with severity Blocker that did
                    // not pass.
                    var outcome = _runtime.PeriodClose.Close(organizationId, year, month, CurrentUserId, DateTime.UtcNow);
                    reload();
                    MessageBox.Show(
                        outcome.Message + "\n\nПеревірок: " + outcome.Checks.Count.ToString() +
                        "\nBlocker failures: " + System.Linq.Enumerable.Count(outcome.Checks, x => x.Severity == "Blocker" && !x.Passed).ToString(),
                        outcome.Closed ? "Місяць закрито" : "Закриття заблоковано",
                        MessageBoxButton.OK,
                        outcome.Closed ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }
                catch (Exception ex)
                {
                    ShowMonthEndError(ex, "Закриття не виконано");
                    reload();
                }
            };
            acceptance.Click += (_, _) =>
            {
                var result = MessageBox.Show(
                    "Зібрати cross-domain checks і canonical artifacts, фіналізувати acceptance та зафіксувати release-readiness для " + period + "?",
                    "Acceptance місяця",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
                try
                {
                    // The acceptance chain is ordered. Prepare returns the run id that the
                    // cross-domain capture, canonical artifact capture and finalize steps all use,
                    // and finalize returns the SHA-256 shown to the user. Release readiness is
                    // captured last against the same run and organization. A failure part-way
                    // leaves the earlier steps as saved, and the catch reloads.
                    long acceptanceRunId = _runtime.BusinessMonthAcceptanceRuns.Prepare(
                        organizationId,
                        year,
                        month,
                        CurrentUserId,
                        DateTime.UtcNow);
                    _runtime.BusinessMonthCrossDomain.Capture(acceptanceRunId);
                    int artifacts = _runtime.BusinessMonthArtifacts.CaptureCanonical(acceptanceRunId);
                    string sha = _runtime.BusinessMonthFinalize.Finalize(
                        acceptanceRunId,
                        CurrentUserId,
                        DateTime.UtcNow);
                    var readiness = _runtime.ReleaseReadiness.Capture(
                        organizationId,
                        acceptanceRunId,
                        "0.402",
                        CurrentUserId,
                        DateTime.UtcNow);
                    // The icon is information only when readiness status is exactly Ready; any
                    // other status still completes but shows a warning.
                    reload();
                    MessageBox.Show(
                        "Acceptance #" + acceptanceRunId.ToString() + " фіналізовано.\n" +
                        "Artifacts: " + artifacts.ToString() + "\n" +
                        "SHA-256: " + sha + "\n" +
                        "Release readiness: " + readiness.Status,
                        "Acceptance зафіксовано",
                        MessageBoxButton.OK,
                        readiness.Status == "Ready"
                            ? MessageBoxImage.Information
                            : MessageBoxImage.Warning);
                }
                catch (Exception ex)
                {
                    ShowMonthEndError(ex, "Acceptance не зафіксовано");
                    reload();
                }
            };
            reopen.Click += (_, _) =>
            {
                // PromptReason returning null means the user cancelled, so nothing happens. A
                // non-null reason goes through a second yes/no confirmation before Reopen receives
                // it.
                string reason = PromptReason(
                    "Повторне відкриття " + period,
                    "Укажіть конкретну причину повторного відкриття. Попередній close evidence стане SupersededByReopen, а acceptance втратить freshness.");
                if (reason == null) return;
                var confirm = MessageBox.Show(
                    "Повторно відкрити " + period + "?\n\nПісля виправлень місяць потрібно знову закрити й сформувати новий acceptance.",
                    "Підтвердження повторного відкриття",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;
                try { _runtime.Periods.Reopen(organizationId, year, month, CurrentUserId, reason, DateTime.UtcNow); reload(); }
                catch (Exception ex) { ShowMonthEndError(ex, "Період не відкрито повторно"); reload(); }
            };

            stack.Children.Add(Title("Останні контрольні перевірки"));
            // With no checks there is no grid, so the navigate button and its handlers are never
            // created.
            if (snapshot.Checks.Count == 0)
            {
                stack.Children.Add(Note("Перевірки ще не запускалися. Спочатку сформуйте фінансовий пакет, потім натисніть «Запустити контроль і закрити»."));
            }
            else
            {
                var table = new DataTable();
                foreach (var column in new[] { "Код", "Рівень", "Результат", "Повідомлення" }) table.Columns.Add(column);
                foreach (var item in snapshot.Checks)
                    table.Rows.Add(item.Code, Severity(item.Severity), CheckResult(item.Result), item.Message);
                var grid = Grid(table, 360);
                grid.RowStyle = FailureRowStyle();
                stack.Children.Add(grid);
                var navigate = Button("Відкрити місце виправлення");
                // Disabled until a row is selected. The SelectionChanged handler keeps it in sync,
                // including when the selection is cleared.
                navigate.IsEnabled = false;
                grid.SelectionChanged += (_, _) => { navigate.IsEnabled = grid.SelectedItem is DataRowView; };
                // Shared by the button and double-click. The null check covers a double-click when
                // no data row is selected. The navigation target is derived from the check code in
                // the "Код" column.
                Action go = () =>
                {
                    var row = grid.SelectedItem as DataRowView;
                    if (row == null) return;
                    _navigate?.Invoke(AccountingPeriodCloseWorkbenchPolicy.NavigationTarget(Convert.ToString(row["Код"])));
                };
                navigate.Click += (_, _) => go();
                grid.MouseDoubleClick += (_, _) => go();
                stack.Children.Add(navigate);
            }

            stack.Children.Add(Title("Evidence та контрольні відбитки"));
            var evidence = new DataTable();
            evidence.Columns.Add("Артефакт");
            evidence.Columns.Add("ID");
            evidence.Columns.Add("Стан");
            evidence.Columns.Add("Fresh");
            evidence.Columns.Add("Checks / artifacts");
            evidence.Columns.Add("SHA-256");
            // For the pack row, the checks/artifacts column holds the financial-close run state
            // rather than a count. A null pack id leaves the ID cell empty.
            evidence.Rows.Add(
                "Financial statement pack",
                snapshot.FinancialPackId,
                snapshot.FinancialPackState ?? "—",
                snapshot.FinancialPackIsFresh ? "Так" : "Ні",
                snapshot.FinancialCloseState ?? "—",
                ShortSha(snapshot.FinancialSealSha256));
            // The close pack counts as fresh only when its evidence state is exactly
            // CurrentCloseEvidence; any other state, such as one superseded by a reopen, shows No.
            evidence.Rows.Add(
                "Month-end close pack",
                snapshot.ClosePackId,
                snapshot.CloseEvidenceState ?? "—",
                snapshot.CloseEvidenceState == "CurrentCloseEvidence" ? "Так" : "Ні",
                snapshot.ClosePackCheckCount.ToString() + " / warnings " + snapshot.ClosePackWarningFailCount.ToString(),
                ShortSha(snapshot.ClosePackSha256));
            // The last column shows check count and artifact count separated by a slash.
            evidence.Rows.Add(
                "Business-month acceptance",
                snapshot.AcceptanceRunId,
                snapshot.AcceptanceState ?? "—",
                snapshot.AcceptanceIsFresh ? "Так" : "Ні",
                snapshot.AcceptanceCheckCount.ToString() + " / " + snapshot.AcceptanceArtifactCount.ToString(),
                ShortSha(snapshot.AcceptanceSha256));
            stack.Children.Add(Grid(evidence, 230));

            stack.Children.Add(Title("Історія періодів"));
            var periods = new DataTable();
            foreach (var column in new[] { "Період", "Стан", "Закрито", "Повторно відкрито", "Причина", "Close runs" }) periods.Columns.Add(column);
            // One history row per registered period. Null close or reopen times render as empty
            // text through Local, and a null reopen reason becomes an empty string.
            foreach (var item in register.Periods)
                periods.Rows.Add(item.Year.ToString("D4") + "-" + item.Month.ToString("D2"), PeriodState(item.Status), Local(item.ClosedAtUtc), Local(item.ReopenedAtUtc), item.ReopenReason ?? "", item.CloseRunCount);
            stack.Children.Add(Grid(periods, 260));
            return Scroll(stack);
        }

        /// <summary>
        /// Fixed-width card for one wizard step; its button navigates to the target key without any
        /// checks.
        /// </summary>
        private Border MonthEndStep(string number, string title, string text, string target)
        {
            var stack = Vertical();
            stack.Children.Add(new TextBlock { Text = number + ". " + title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) });
            var button = Button("Відкрити");
            button.Click += (_, _) => _navigate?.Invoke(target);
            stack.Children.Add(button);
            var card = new Border { Child = stack, Width = 230, MinHeight = 145, Padding = new Thickness(12), Margin = new Thickness(0, 0, 9, 9) };
            card.SetResourceReference(FrameworkElement.StyleProperty, "AccountingCard");
            return card;
        }

        /// <summary>
        /// The binding path "[Результат]" indexes the DataRowView column by name, and the value
        /// must equal the label CheckResult produces for failures. Renaming the column or changing
        /// that label silently stops the highlighting without any error.
        /// </summary>
        private static Style FailureRowStyle()
        {
            var style = new Style(typeof(DataGridRow));
            var trigger = new DataTrigger { Binding = new Binding("[Результат]"), Value = "Не пройдено" };
            trigger.Setters.Add(new Setter(DataGridRow.BackgroundProperty, new DynamicResourceExtension("AccountingDangerSoftBrush")));
            style.Triggers.Add(trigger);
            return style;
        }

        /// <summary>
        /// Only the exception message is shown; the exception type and inner exceptions are not
        /// displayed.
        /// </summary>
        private static void ShowMonthEndError(Exception ex, string title)
        {
            MessageBox.Show(ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Checks in order: no pack, stale pack, finalized close. Otherwise it falls back to the
        /// raw close-run state, or the pack state when that is null.
        /// </summary>
        private static string FinancialState(PeriodCloseWorkbenchSnapshot snapshot)
        {
            if (!snapshot.FinancialPackId.HasValue) return "Не сформовано";
            if (!snapshot.FinancialPackIsFresh) return "Застарів";
            return snapshot.FinancialCloseState == "Finalized"
                ? "Готово"
                : snapshot.FinancialCloseState ?? snapshot.FinancialPackState;
        }

        /// <summary>
        /// A finalized but no longer fresh acceptance reads as stale. Any non-finalized state is
        /// returned raw and may be null.
        /// </summary>
        private static string AcceptanceState(PeriodCloseWorkbenchSnapshot snapshot)
        {
            if (!snapshot.AcceptanceRunId.HasValue) return "Не сформовано";
            if (snapshot.AcceptanceState == "Finalized" && snapshot.AcceptanceIsFresh) return "Готово";
            return snapshot.AcceptanceState == "Finalized" ? "Застарів" : snapshot.AcceptanceState;
        }

        /// <summary>
        /// Unknown codes pass through unchanged, and null becomes a dash.
        /// </summary>
        private static string PeriodState(string value)
        {
            if (value == "Open") return "Відкритий";
            if (value == "Closing") return "Закривається";
            if (value == "Closed") return "Закритий";
            if (value == "Missing") return "Не створений";
            return value ?? "—";
        }

        private static string CloseRunState(string value)
        {
            if (value == "Completed") return "Успішно";
            if (value == "Blocked") return "Заблоковано";
            if (value == "Started") return "Виконується";
            return value ?? "—";
        }

        private static string CheckResult(string value)
        {
            // Anything other than exactly "Pass", including null, is labelled as failed.
            return value == "Pass" ? "Пройдено" : "Не пройдено";
        }

        private static string Severity(string value)
        {
            if (value == "Blocker") return "Блокер";
            if (value == "Warning") return "Попередження";
            // Unknown codes and null are returned unchanged.
            return value;
        }

        private static string Local(DateTime? value)
        {
            // ToLocalTime treats Unspecified kinds as UTC. "g" gives the current culture's short
            // date and short time, and null becomes an empty string.
            return value.HasValue ? value.Value.ToLocalTime().ToString("g") : "";
        }

        private static string ShortSha(string value)
        {
            // Returns the hash unchanged, or a dash when it is null, empty or whitespace.
            return string.IsNullOrWhiteSpace(value) ? "—" : value;
        }
    }
}
