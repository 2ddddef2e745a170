/*
 * Builds the workspace screen that lists NorvaFen source connections and lets the user register
 * new ones. BuildNorvafenConnections lays out notices, a row of summary cards, an action bar and a
 * grid. A local reload closure re-reads the connection list for the date and replaces the grid,
 * the message and the cards. A selected closure maps the grid's selected row back to a freshly
 * listed connection through its hidden ConnectionId. Registration buttons open dialogs and refresh
 * the whole shell on success. Per-connection buttons call the runtime services, report the outcome
 * in a message box and usually call reload; ShowNorvafenSamePcRegistrationDialog registers a
 * gateway found on this PC.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Desktop
{
    public sealed partial class AccountingWorkspacePresenter
    {
        /// <summary>
        /// Builds the NorvaFen connections screen for one organization and date. Every action that
        /// changes a connection works on the row selected in the grid, and afterwards either
        /// rebuilds this grid through reload or refreshes the whole shell.
        /// </summary>
        private FrameworkElement BuildNorvafenConnections(long org, DateTime date)
        {
            // Read once for the screen; here it only decides whether the pairing-code and
            // .norvafen-link buttons are shown.
            var canManage = CanManageConnections(org);
            var root = Vertical();
            root.Children.Add(Title("Зв’язок з NorvaFen"));
            root.Children.Add(StateNotice(
                "Кожен магазин підключається окремим read-only джерелом. На цьому ПК Бухгалтерія знаходить NorvaFen автоматично; для іншого ПК використовуйте лише захищений HTTPS Source Gateway.",
                "AccountingPrimarySoftBrush", "AccountingPrimaryBrush"));
            // Availability is read once, when the screen is built. The notice below does not
            // change if NorvaFen grants access later; it updates only when the screen is rebuilt.
            var sourceDiscovery = new NorvafenSamePcDiscoveryService();
            root.Children.Add(StateNotice(sourceDiscovery.IsAvailable
                ? "✓ На цьому ПК виявлено integration manifest NorvaFen. Натисніть «Додати NorvaFen / магазин…», щоб перевірити identity перед підключенням."
                : "NorvaFen на цьому ПК ще не надав доступ. У NorvaFen відкрийте «Налаштування → Бухгалтерія» та увімкніть підключення для цього ПК.",
                sourceDiscovery.IsAvailable ? "AccountingSuccessSoftBrush" : "AccountingSurfaceMutedBrush",
                sourceDiscovery.IsAvailable ? "AccountingSuccessBrush" : "AccountingTextMutedBrush"));
            // Placeholder above the action bar; it stays empty until reload puts the dashboard
            // cards into it.
            var connectionSummary = new ContentControl();
            root.Children.Add(connectionSummary);
            var actions = new WrapPanel { Margin = new Thickness(0,0,0,8) };
            var discover = Button("Додати NorvaFen / магазин…");
            var securePairingCode = Button("Додати за одноразовим кодом…");
            var secureNorvafenLink = Button("Імпорт захищеного .norvafen-link…");
            var browse = Button("Розширено: локальний файл…");
            var remote = Button("Розширено: інший ПК…");
            var help = Button("Інструкція підключення");
            var check = Button("Перевірити");
            var plan = Button("Імпортувати пакет");
            var syncAll = Button("Синхронізувати все");
            syncAll.SetResourceReference(FrameworkElement.StyleProperty, "AccountingPrimaryButton");
            var process = Button("Обробити отримані");
            var mappings = Button("Мапінги контрагентів…");
            var requeue = Button("Повторити NeedsReview");
            var summary = Button("Зведення джерела");
            var toggle = Button("Увімкнути / вимкнути");
            discover.SetResourceReference(FrameworkElement.StyleProperty, "AccountingPrimaryButton");
#pragma warning disable CS0618
            securePairingCode.Visibility = NorvafenAccountingInternetRelayFeature.CompiledEnabled && canManage
                ? Visibility.Visible : Visibility.Collapsed;
#pragma warning restore CS0618
            // The .norvafen-link import is hidden from users who cannot manage connections. Its
            // click handler still checks permission on its own.
            secureNorvafenLink.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
            actions.Children.Add(discover);
            actions.Children.Add(securePairingCode);
            actions.Children.Add(secureNorvafenLink);
            actions.Children.Add(browse);
            actions.Children.Add(remote);
            actions.Children.Add(help);
            actions.Children.Add(check);
            actions.Children.Add(plan);
            actions.Children.Add(process);
            actions.Children.Add(mappings);
            actions.Children.Add(requeue);
            actions.Children.Add(summary);
            actions.Children.Add(toggle);
            // Runs after all buttons are added, so plan's index is 7 at this point; syncAll takes
            // index 7 and plan moves to 8, placing "sync all" just before "import batch".
            actions.Children.Insert(actions.Children.IndexOf(plan), syncAll);
            root.Children.Add(actions);
            var msg = Note("");
            var host = new ContentControl();
            root.Children.Add(msg);
            root.Children.Add(host);
            // Shared by reload and selected. It stays null until the first reload, and selected
            // returns null while it is null.
            DataGrid currentGrid = null;
            // Rebuilds everything that depends on the connection list: grid, status message and
            // cards. Handlers call it after an action so the counters and cursor columns show the
            // service's new state.
            Action reload = () =>
            {
                var rows = _runtime.NorvafenDatabases.List(date);
                var dt = new DataTable();
                // The columns are added by name only, so each has the DataTable default type of
                // string and numeric values are stored as text.
                foreach (var c in new[] { "ConnectionId", "Назва", "Організація", "Тип", "Схема", "База", "Синхронізація", "Увімкнено", "Подій", "Курсор", "Очікує", "Inbox", "NeedsReview", "Остання синхронізація", "Адреса / шлях" })
                    dt.Columns.Add(c);
                // Relay is checked before IsRemote, so a relay row is labelled relay even if it is
                // also remote. The address column shows EndpointUrl for remote rows and
                // DatabasePath otherwise, using "" when the value is null. The last sync time is
                // converted to local time in the short "g" format.
                foreach (var r in rows)
                    dt.Rows.Add(r.ConnectionId, r.DisplayName, r.OrganizationName ?? "Не зіставлено",
                        r.IsInternetRelay ? "Зашифрований Internet relay" : r.IsRemote ? "Віддалений шлюз" : "Локальний файл", r.SchemaVersion ?? "—", ProbeState(r.ProbeState), SyncState(r.LastSyncState), r.IsEnabled ? "Так" : "Ні",
                        r.SourceOutboxMaxId, r.SyncCursorOutboxId, r.PendingOutboxCount, r.ReceivedInboxCount, r.NeedsReviewInboxCount,
                        r.LastSyncAtUtc?.ToLocalTime().ToString("g") ?? "—", r.IsRemote ? r.EndpointUrl ?? "" : r.DatabasePath ?? "");
                // A new grid is created on every reload, so any earlier selection is lost after
                // each action.
                currentGrid = Grid(dt, 420);
                // Cancels the generated ConnectionId column so the id is not displayed. The id
                // stays in each DataRowView, where selected reads it.
                currentGrid.AutoGeneratingColumn += (sender, e) =>
                {
                    if (e.PropertyName == "ConnectionId")
                        e.Cancel = true;
                };
                host.Content = currentGrid;
                msg.Text = rows.Count == 0
                    ? "Ще немає підключених баз NorvaFen."
                    : "Підключено джерел: " + rows.Count + ". Для кожного джерела зберігаються власні стан перевірки та курсор синхронізації.";
                // Cards are rebuilt from the same rows as the grid. For example, two rows with 5
                // and 7 pending events show 12 under "awaiting import". Only rows whose ProbeState
                // is exactly "Ready" count as ready.
                var cards = new WrapPanel { Margin = new Thickness(0,5,0,5) };
                cards.Children.Add(DashboardCard("Джерела", rows.Count.ToString(CultureInfo.InvariantCulture), "Локальні й віддалені", "AccountingPrimaryBrush"));
                cards.Children.Add(DashboardCard("Готові", rows.Count(x => x.ProbeState == "Ready").ToString(CultureInfo.InvariantCulture), "Перевірку пройдено", "AccountingSuccessBrush"));
                cards.Children.Add(DashboardCard("Очікують імпорту", rows.Sum(x => x.PendingOutboxCount).ToString(CultureInfo.InvariantCulture), "Події журналу NorvaFen", "AccountingWarningBrush"));
                cards.Children.Add(DashboardCard("Потребують уваги", rows.Sum(x => x.NeedsReviewInboxCount).ToString(CultureInfo.InvariantCulture), "Неоднозначні події", "AccountingDangerBrush"));
                connectionSummary.Content = cards;
            };
            // Returns the current service row rather than the grid snapshot, so handlers see
            // up-to-date flags and counts. It returns null when there is no grid, no selection, or
            // the id is no longer listed for the date. Convert.ToInt64 parses the id back from its
            // string cell.
            Func<NorvafenDatabaseConnectionRow> selected = () =>
            {
                if (currentGrid == null) return null;
                if (!(currentGrid.SelectedItem is DataRowView item)) return null;
                long id = Convert.ToInt64(item["ConnectionId"]);
                return _runtime.NorvafenDatabases.List(date).FirstOrDefault(x => x.ConnectionId == id);
            };
            discover.Click += (sender, e) =>
            {
                // A new connection can affect other parts of the workspace, so the whole shell is
                // refreshed instead of just this grid.
                if (ShowNorvafenSamePcRegistrationDialog(org, date))
                    _refreshShell?.Invoke();
            };
            securePairingCode.Click += (sender, e) =>
            {
                // Permission is checked when the button is clicked, not only through the button's
                // visibility.
                DemandManageConnections(org);
                if (ShowNorvafenInternetRegistrationDialog(org, date, null))
                    _refreshShell?.Invoke();
            };
            secureNorvafenLink.Click += (sender, e) =>
            {
                DemandManageConnections(org);
                var open = new OpenFileDialog
                {
                    Title = "Відкрити захищене підключення NorvaFen",
                    Filter = "Підключення NorvaFen Бухгалтерії (*.norvafen-link)|*.norvafen-link",
                    CheckFileExists = true, Multiselect = false
                };
                if (open.ShowDialog() != true) return;
                // The password prompt is owned by the main window so it stays modal over the
                // application.
                var passwordDialog = new AccountingPairingLinkPasswordDialog { Owner = System.Windows.Application.Current?.MainWindow };
                if (passwordDialog.ShowDialog() != true) return;
                var password = passwordDialog.TakePassword();
                try
                {
                    // OpenFile reads the link file with the password. The result is sent either to
                    // the LAN/VPN dialog or to the Internet relay dialog.
                    var prepared = NorvafenAccountingPairingLinkService.OpenFile(open.FileName, password);
                    // The inner finally calls ClearSecrets on the prepared link whether the dialog
                    // saved, was cancelled or threw.
                    try
                    {
                        if (prepared.IsLanVpn)
                        {
                            if (ShowNorvafenLanVpnLinkRegistrationDialog(org, date, prepared))
                                _refreshShell?.Invoke();
                        }
                        else
                        {
                            // A non-LAN link needs the relay feature. Without it, this exception
                            // is caught below and shown as "could not open".
                            if (!NorvafenAccountingInternetRelayFeature.CompiledEnabled)
                                throw new InvalidOperationException("Internet relay ще не активований у цій збірці. Для іншого ПК використайте LAN/VPN .norvafen-link.");
                            if (ShowNorvafenInternetRegistrationDialog(org, date, prepared))
                                _refreshShell?.Invoke();
                        }
                    }
                    finally { prepared.ClearSecrets(); }
                }
                catch (Exception ex)
                {
                    // Covers failures from OpenFile, the relay check and either registration
                    // dialog.
                    MessageBox.Show(ex.Message, "Не вдалося відкрити .norvafen-link", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                finally { password = null; }
            };
            browse.Click += (sender, e) =>
            {
                var open = new OpenFileDialog
                {
                    Title = "Оберіть базу NorvaFen",
                    Filter = "База NorvaFen (retailpos.db)|retailpos.db|SQLite (*.db;*.sqlite)|*.db;*.sqlite|Усі файли (*.*)|*.*",
                    CheckFileExists = true, Multiselect = false
                };
                if (open.ShowDialog() != true) return;
                // The file is probed before the registration dialog opens; only a ready probe is
                // passed on, and the probe message explains any refusal.
                var probe = _runtime.NorvafenDatabases.ProbePath(open.FileName);
                if (!probe.IsReady)
                {
                    MessageBox.Show(probe.Message, "Перевірка бази NorvaFen", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                if (ShowNorvafenRegistrationDialog(org, date, probe))
                    _refreshShell?.Invoke();
            };
            remote.Click += (sender, e) => { if (ShowNorvafenRemoteRegistrationDialog(org, date)) _refreshShell?.Invoke(); };
            help.Click += (sender, e) =>
            {
                // The search text is set before navigating so the Help page opens already filtered
                // to the connection guide.
                _helpInitialSearch = "Підключення NorvaFen: інструкція для клієнта";
                _navigate?.Invoke("Help");
            };
            check.Click += (sender, e) =>
            {
                var row = selected();
                if (row == null) { MessageBox.Show("Оберіть підключення у таблиці.", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                try
                {
                    // Probes the selected connection and stores the result with the current UTC
                    // time. The grid reloads only when the probe call returns; an exception leaves
                    // it as it was.
                    var result = _runtime.NorvafenDatabases.ProbeAndRefresh(row.ConnectionId, DateTime.UtcNow);
                    MessageBox.Show(result.Message, "Перевірка: " + row.DisplayName, MessageBoxButton.OK, result.IsReady ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    reload();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Не вдалося перевірити базу", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            syncAll.Click += (sender, e) =>
            {
                var row = selected();
                if (row == null) { MessageBox.Show("Оберіть підключення у таблиці.", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                // The automatic import dialog runs without a try here, and the grid reloads after
                // it closes, whatever its outcome.
                ShowNorvafenAutomaticImport(row);
                reload();
            };
            plan.Click += (sender, e) =>
            {
                var row = selected();
                if (row == null) { MessageBox.Show("Оберіть підключення у таблиці.", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                try
                {
                    // Reads at most 1000 source outbox events past the connection's cursor.
                    var result = _runtime.NorvafenDatabaseImport.ImportNextBatch(row.ConnectionId, 1000, DateTime.UtcNow);
                    // An empty batch from the server means the source has not sent more yet; it
                    // does not mean the history is complete. The user is pointed to "sync all" for
                    // continuous waiting.
                    if (result.WaitingForSource)
                    {
                        MessageBox.Show("Очікую наступний пакет від магазину. Порожня черга сервера не означає завершення історії. Для автоматичного очікування натисніть «Синхронізувати все».",
                            "Очікування джерела", MessageBoxButton.OK, MessageBoxImage.Information);
                        reload();
                        return;
                    }
                    // The cursor line shows progress through the source journal; for example "0 →
                    // 1000 із 4200" means 1000 of 4200 events have been read.
                    var text = "Прочитано подій outbox: " + result.ReadCount
                               + "\nНових бухгалтерських подій: " + result.ReceivedCount
                               + "\nІдемпотентних дублів: " + result.DuplicateCount
                               + "\nПропущено технічних/застарілих: " + result.SkippedCount
                               + "\nКурсор: " + result.CursorBefore + " → " + result.CursorAfter + " із " + result.SourceOutboxMaxId
                               + "\nКінець журналу: " + (result.ReachedEnd ? "так" : "ні");
                    // Warnings are joined as bullet lines, and any warning switches the icon to a
                    // warning.
                    if (result.Warnings.Count > 0) text += "\n\nПерші попередження:\n• " + string.Join("\n• ", result.Warnings);
                    MessageBox.Show(text, "Імпорт пакета: " + row.DisplayName, MessageBoxButton.OK, result.Warnings.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    reload();
                }
                catch (Exception ex)
                {
                    // Reloads on failure as well, so the grid shows whatever state the import
                    // service left behind.
                    MessageBox.Show(ex.Message, "Не вдалося імпортувати пакет", MessageBoxButton.OK, MessageBoxImage.Warning);
                    reload();
                }
            };
            process.Click += (sender, e) =>
            {
                var row = selected();
                if (row == null) { MessageBox.Show("Оберіть підключення у таблиці.", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                // The user must confirm, because valid events create and post accounting
                // documents.
                if (MessageBox.Show("Буде оброблено до 200 отриманих подій. Валідні події створять і проведуть бухгалтерські документи; неоднозначні залишаться у NeedsReview. Продовжити?",
                        "Обробка бухгалтерських подій", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                try
                {
                    // Handles up to 200 received events, recording the current user and UTC time.
                    var result = _runtime.NorvafenDatabaseImport.ProcessReceivedBatch(
                        row.ConnectionId, 200, CurrentUserId, DateTime.UtcNow);
                    var text = "Розглянуто: " + result.ConsideredCount
                               + "\nПроведено документів: " + result.AppliedCount
                               + "\nПотребують уваги: " + result.NeedsReviewCount;
                    if (result.Messages.Count > 0)
                        text += "\n\nРезультати:\n• " + string.Join("\n• ", result.Messages);
                    // The icon becomes a warning whenever at least one event was left in
                    // NeedsReview.
                    MessageBox.Show(text, "Обробка: " + row.DisplayName, MessageBoxButton.OK,
                        result.NeedsReviewCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    reload();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Обробку зупинено", MessageBoxButton.OK, MessageBoxImage.Warning);
                    reload();
                }
            };
            mappings.Click += (sender, e) =>
            {
                var row = selected();
                if (row == null) { MessageBox.Show("Оберіть підключення у таблиці.", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                ShowNorvafenCounterpartyMappings(row);
                reload();
            };
            requeue.Click += (sender, e) =>
            {
                var row = selected();
                if (row == null) { MessageBox.Show("Оберіть підключення у таблиці.", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                if (MessageBox.Show("Повернути до 200 подій NeedsReview на повторну обробку? Використовуйте це після виправлення мапінгів або налаштувань.",
                        "Повторна перевірка", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                try
                {
                    // Moves up to 200 NeedsReview events back for processing, with a fixed reason
                    // and the current user. Unlike plan and process, a failure here does not
                    // reload the grid.
                    var count = _runtime.NorvafenDatabaseImport.RequeueNeedsReviewBatch(
                        row.ConnectionId, 200,
                        "Повторна перевірка після оновлення мапінгів у робочому просторі",
                        CurrentUserId, DateTime.UtcNow);
                    MessageBox.Show("Повернуто до обробки: " + count + ".", "NorvaFen Бухгалтерія",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    reload();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Не вдалося повернути події", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            summary.Click += (sender, e) =>
            {
                var row = selected();
                if (row == null) { MessageBox.Show("Оберіть підключення у таблиці.", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                try
                {
                    // Reads totals for the selected source. This action does not reload the grid.
                    var result = _runtime.NorvafenDatabases.Summarize(row.ConnectionId);
                    var text = "Проведені продажі: " + result.PostedSales
                               + "\nПовернення: " + result.PostedReturns
                               + "\nНадходження товару: " + result.PostedPurchaseSessions
                               + "\nОплати постачальникам: " + result.SupplierPayments
                               + "\nОплати боргу покупців: " + result.CustomerDebtPayments
                               + "\nРучні рухи каси: " + result.ManualCashMovements
                               + "\nОстання подія outbox: " + result.OutboxMaxId;
                    if (result.Warnings.Count > 0) text += "\n\nУвага:\n• " + string.Join("\n• ", result.Warnings);
                    MessageBox.Show(text, "Зведення: " + result.DisplayName, MessageBoxButton.OK,
                        result.Warnings.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Не вдалося прочитати джерело", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            toggle.Click += (sender, e) =>
            {
                var row = selected();
                if (row == null) { MessageBox.Show("Оберіть підключення у таблиці.", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                // The new state is the inverse of IsEnabled taken from the freshly listed row. The
                // change is recorded with a reason and the current user, then the grid reloads.
                try { _runtime.NorvafenDatabases.SetEnabled(row.ConnectionId, !row.IsEnabled, "Зміна стану підключення бази NorvaFen у робочому просторі", CurrentUserId, DateTime.UtcNow); reload(); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Не вдалося змінити стан", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            // The first reload fills the grid, message and cards before the screen is shown.
            reload();
            return Scroll(root);
        }

        /// <summary>
        /// Discovers NorvaFen on this PC, shows its identity, and registers it as a verified remote
        /// source. Returns true only if a connection was saved.
        /// </summary>
        private bool ShowNorvafenSamePcRegistrationDialog(long org, DateTime date)
        {
            NorvafenSamePcDiscoveryResult discovered;
            // If discovery throws, the error is shown and the method returns false without opening
            // the dialog.
            try { discovered = new NorvafenSamePcDiscoveryService().Discover(); }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Не вдалося знайти NorvaFen на цьому ПК", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The window is built only after discovery succeeds, so every identity field shown
            // comes from this one discovery result.
            Window w = Dialog("Додати NorvaFen / магазин на цьому ПК", 680, 650);
            var root = Vertical();
            root.Children.Add(StateNotice(
                "✓ Локальний Gateway відповів, API і identity перевірено. Звірте магазин нижче та лише потім підтвердьте облікову прив’язку. Токен не показується і буде збережений у Бухгалтерії через Windows DPAPI.",
                "AccountingSuccessSoftBrush", "AccountingSuccessBrush"));
            root.Children.Add(Title("1. Знайдений магазин"));
            root.Children.Add(Note(
                "Компанія: " + (discovered.CompanyName ?? "—") +
                "\nМагазин: " + (discovered.StoreName ?? "—") +
                "\nСхема: " + (discovered.SchemaVersion ?? "—") +
                "; таблиць: " + discovered.TableCount +
                "; подій outbox: " + discovered.OutboxEventCount +
                "; останній ID: " + discovered.OutboxMaxId +
                "\nSourceInstallationId: " + discovered.SourceInstallationId.ToString("D").ToUpperInvariant() +
                "\nStoreGlobalId: " + discovered.StoreGlobalId.ToUpperInvariant() +
                "\nGatewayInstanceId: " + discovered.GatewayInstanceId.ToUpperInvariant() +
                "\nEndpoint: " + discovered.EndpointUrl));
            root.Children.Add(Title("2. Назва та облікова прив’язка"));
            // Joins the non-blank company and store names. For example, "North" and "Main" give
            // "North — Main", while a blank store gives just "North". If both are blank, a fixed
            // default name is used.
            var suggestedName = string.Join(" — ", new[] { discovered.CompanyName, discovered.StoreName }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            var name = Field(root, "Назва підключення", string.IsNullOrWhiteSpace(suggestedName)
                ? "NorvaFen — цей ПК" : suggestedName);
            root.Children.Add(Label("Прив’язка до організації діє з дати"));
            var from = new DatePicker
            {
                SelectedDate = date.Date, Width = 180, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 8)
            };
            root.Children.Add(from);
            var reason = Field(root, "Причина зміни", "Автоматичне підключення NorvaFen на цьому ПК через перевірений integration manifest");
            var save = Button("Підключити знайдений магазин");
            save.SetResourceReference(FrameworkElement.StyleProperty, "AccountingPrimaryButton");
            root.Children.Add(save);
            // Content is wrapped in a ScrollViewer because the identity block and fields can be
            // taller than the dialog.
            w.Content = new ScrollViewer { Content = root, Margin = new Thickness(16) };
            save.Click += (sender, e) =>
            {
                try
                {
                    // The binding start date is required; clearing the picker causes this error
                    // instead of a registration.
                    if (from.SelectedDate is null) throw new InvalidOperationException("Вкажіть дату початку прив’язки джерела.");
                    // Registers using the discovered endpoint, token and identity values. The user
                    // supplies only the name, organization start date and reason.
                    var result = _runtime.NorvafenDatabases.RegisterRemoteVerified(
                        name.Text, discovered.EndpointUrl, discovered.ApiToken,
                        discovered.SourceInstallationId, discovered.StoreGlobalId, discovered.GatewayInstanceId,
                        org, from.SelectedDate.Value, reason.Text, CurrentUserId, DateTime.UtcNow);
                    MessageBox.Show(w,
                        "Магазин підключено без ручного введення адреси або токена. Identity повторно перевірено перед записом; ID підключення: " + result.ConnectionId + ".",
                        "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Setting DialogResult closes the window and makes ShowDialog return true,
                    // which is the only path to a true result.
                    w.DialogResult = true;
                }
                catch (Exception ex) { MessageBox.Show(w, ex.Message, "Не вдалося підключити знайдений магазин", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            // After the dialog closes, the token reference on the discovery result is dropped,
            // whatever the outcome.
            try { return w.ShowDialog() == true; }
            finally { discovered.ApiToken = null; }
        }
    }
}
