/*
 * Builds four modal WPF dialogs that register a NorvaFen data source for an organization: a local
 * database that was already probed, a remote gateway reached by address and token, a gateway
 * described by a LAN/VPN pairing link with a pinned certificate, and an internet relay reached by
 * a one-time code. Each dialog builds its controls in code with shared helpers such as Dialog,
 * Vertical, Field and Note, and keeps its per-dialog state in locals captured by the click
 * handlers. In the three network dialogs, save stays disabled until a check succeeds, and the save
 * handler checks again that the check took place. A successful save sets DialogResult to true,
 * which closes the window and makes the method return true. Failures are shown in a message box or
 * the status panel, and the dialog stays open so the user can retry.
 */
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;
using NorvaFen.Accounting.Desktop;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Desktop
{
    public sealed partial class AccountingWorkspacePresenter
    {
        /// <summary>
        /// Shows a form for registering a local database described by probe. The probe supplies the
        /// database path and the facts shown to the user. The method returns true only when
        /// Register succeeded and the save handler set DialogResult.
        /// </summary>
        private bool ShowNorvafenRegistrationDialog(long org, DateTime date, NorvafenDatabaseProbeResult probe)
        {
            Window w = Dialog("Підключення бази NorvaFen", 620, 520);
            StackPanel root = Vertical();
            // Joins only the non-blank company and store names. For example, company "A" with
            // store "B" gives "A — B", and company "A" with a null store gives "A". When both are
            // blank the result is empty, and the default becomes "NorvaFen " plus the installation
            // GUID in hyphenated form.
            string suggested = string.Join(" — ", new[] { probe.CompanyName, probe.StoreName }.Where(x => !string.IsNullOrWhiteSpace(x)));
            TextBox name = Field(root, "Назва підключення", string.IsNullOrWhiteSpace(suggested) ? "NorvaFen " + probe.SourceInstallationId.ToString("D") : suggested);
            root.Children.Add(Label("Файл бази"));
            // Read-only display of the path; a null path is shown as empty text. Registration
            // takes probe.DatabasePath directly, not this box.
            root.Children.Add(new TextBox { Text = probe.DatabasePath ?? "", IsReadOnly = true, Width = 560, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8), Padding = new Thickness(5), TextWrapping = TextWrapping.Wrap });
            // Missing text values are shown as a dash. The source identity is uppercased so it
            // reads the same way as in the other dialogs.
            root.Children.Add(Note("Компанія: " + (probe.CompanyName ?? "—") + "\nМагазин: " + (probe.StoreName ?? "—") + "\nВерсія схеми: " + (probe.SchemaVersion ?? "—") + "\nТаблиць: " + probe.TableCount + "; подій outbox: " + probe.OutboxEventCount + "\nІдентичність джерела: " + probe.SourceInstallationId.ToString("D").ToUpperInvariant()));
            root.Children.Add(Label("Прив’язка до організації діє з дати"));
            // Defaults to the date part of the supplied date. The user can clear the picker, which
            // is why save checks HasValue.
            DatePicker effectiveFrom = new DatePicker { SelectedDate = date.Date, Width = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) };
            root.Children.Add(effectiveFrom);
            TextBox reason = Field(root, "Причина зміни", "Підключення бази NorvaFen для бухгалтерського обліку");
            System.Windows.Controls.Button save = Button("Підключити"); root.Children.Add(save);
            w.Content = new ScrollViewer { Content = root, Margin = new Thickness(16) };
            // Any exception here, whether from validation or from Register, becomes a warning box.
            // DialogResult stays unset, so the window remains open.
            save.Click += (_, __) =>
            {
                try
                {
                    if (!effectiveFrom.SelectedDate.HasValue) throw new InvalidOperationException("Вкажіть дату початку прив’язки джерела до організації.");
                    // The timestamp is taken in UTC at click time, alongside the current user ID,
                    // the organization and the user-chosen effective date.
                    var result = _runtime.NorvafenDatabases.Register(name.Text, probe.DatabasePath, org, effectiveFrom.SelectedDate.Value, reason.Text, CurrentUserId, DateTime.UtcNow);
                    MessageBox.Show(w, "Базу підключено. Збережено окрему ідентичність джерела та курсор синхронізації. ID підключення: " + result.ConnectionId + ".", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Setting DialogResult closes the modal window, and ShowDialog then returns
                    // true.
                    w.DialogResult = true;
                }
                catch (Exception ex) { MessageBox.Show(w, ex.Message, "Не вдалося підключити базу", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            // Closing the window any other way leaves DialogResult unset, so ShowDialog returns
            // false and the method returns false.
            return w.ShowDialog() == true;
        }

        /// <summary>
        /// Two-step registration of a remote gateway: the user enters an address and token and
        /// tests them, then names the connection and saves. Save is enabled only after a successful
        /// test.
        /// </summary>
        private bool ShowNorvafenRemoteRegistrationDialog(long org, DateTime date)
        {
            Window w = Dialog("Підключення NorvaFen на іншому ПК", 720, 690);
            StackPanel root = Vertical();
            root.Children.Add(StateNotice("Безпечна схема: NorvaFen на робочому ПК → HTTPS Source Gateway → Бухгалтерія. База магазину відкривається тільки для читання; API-токен зберігається зашифрованим для поточного користувача Windows.", "AccountingPrimarySoftBrush", "AccountingPrimaryBrush"));
            root.Children.Add(Title("1. Дані шлюзу"));
            TextBox endpoint = Field(root, "HTTPS-адреса шлюзу", "https://norvafen-pc:9443/");
            root.Children.Add(Label("API-токен шлюзу"));
            // A PasswordBox keeps the token hidden on screen; handlers read it through the
            // Password property.
            PasswordBox token = new PasswordBox { Width = 600, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8), Padding = new Thickness(5) };
            root.Children.Add(token);
            System.Windows.Controls.Button testButton = Button("Перевірити з’єднання");
            // SetResourceReference resolves the style key from application resources at runtime
            // and follows later resource changes.
            testButton.SetResourceReference(FrameworkElement.StyleProperty, "AccountingPrimaryButton");
            root.Children.Add(testButton);
            TextBlock status = new TextBlock { Text = "Перевірку ще не виконано.", TextWrapping = TextWrapping.Wrap };
            status.SetResourceReference(TextBlock.ForegroundProperty, "AccountingTextMutedBrush");
            Border statusPanel = new Border { Child = status, Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8), CornerRadius = new CornerRadius(5) };
            statusPanel.SetResourceReference(Border.BackgroundProperty, "AccountingSurfaceMutedBrush");
            root.Children.Add(statusPanel);
            root.Children.Add(Title("2. Назва та облікова прив’язка"));
            TextBox name = Field(root, "Назва підключення", "Віддалений NorvaFen");
            root.Children.Add(Label("Прив’язка до організації діє з дати"));
            DatePicker effectiveFrom = new DatePicker { SelectedDate = date.Date, Width = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) };
            root.Children.Add(effectiveFrom);
            TextBox reason = Field(root, "Причина зміни", "Підключення віддаленої бази NorvaFen через захищений шлюз");
            System.Windows.Controls.Button save = Button("Підключити віддалене джерело");
            // Save starts disabled; only the test handler's success path enables it.
            save.SetResourceReference(FrameworkElement.StyleProperty, "AccountingPrimaryButton"); save.IsEnabled = false;
            root.Children.Add(save);
            w.Content = new ScrollViewer { Content = root, Margin = new Thickness(16) };
            // Shared by both handlers. A null value means no test has succeeded since the last
            // failure.
            NorvafenSourceGatewayProbeResponse checkedProbe = null;
            testButton.Click += (_, __) =>
            {
                try
                {
                    // Probes with whatever is in the address and password boxes at click time. Any
                    // exception from the call goes to the catch block below.
                    var response = _runtime.NorvafenDatabases.ProbeRemote(endpoint.Text, token.Password);
                    checkedProbe = response;
                    var probe = response.Probe;
                    // This dialog shows OutboxMaxId, while the local dialog shows
                    // OutboxEventCount.
                    status.Text = "З’єднання захищене та база готова.\nКомпанія: " + (probe.CompanyName ?? "—") + "\nМагазин: " + (probe.StoreName ?? "—") + "\nСхема: " + (probe.SchemaVersion ?? "—") + "; outbox: " + probe.OutboxMaxId + "\nІдентичність: " + probe.SourceInstallationId.ToString("D").ToUpperInvariant();
                    statusPanel.SetResourceReference(Border.BackgroundProperty, "AccountingSuccessSoftBrush"); status.SetResourceReference(TextBlock.ForegroundProperty, "AccountingSuccessBrush");
                    string suggested = string.Join(" — ", new[] { probe.CompanyName, probe.StoreName }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    // Replaces the name box with the joined company and store names plus an online
                    // suffix, for example "A — B (онлайн)". A name the user typed is overwritten
                    // by each successful test, unless both names are blank.
                    if (!string.IsNullOrWhiteSpace(suggested)) name.Text = suggested + " (онлайн)";
                    save.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    // Clearing the probe and disabling save means a failed retest cancels an
                    // earlier success.
                    checkedProbe = null; save.IsEnabled = false;
                    status.Text = "Перевірку не пройдено: " + ex.Message;
                    statusPanel.SetResourceReference(Border.BackgroundProperty, "AccountingDangerSoftBrush"); status.SetResourceReference(TextBlock.ForegroundProperty, "AccountingDangerBrush");
                    MessageBox.Show(w, ex.Message, "Не вдалося підключитися до шлюзу", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            save.Click += (_, __) =>
            {
                try
                {
                    // Guards save even though the button is disabled until a test succeeds.
                    if (checkedProbe == null) throw new InvalidOperationException("Спочатку виконайте перевірку з’єднання.");
                    if (!effectiveFrom.SelectedDate.HasValue) throw new InvalidOperationException("Вкажіть дату початку прив’язки джерела.");
                    // Reads the address and token boxes again at click time; checkedProbe acts
                    // only as the gate.
                    var result = _runtime.NorvafenDatabases.RegisterRemote(name.Text, endpoint.Text, token.Password, org, effectiveFrom.SelectedDate.Value, reason.Text, CurrentUserId, DateTime.UtcNow);
                    MessageBox.Show(w, "Віддалене джерело підключено. Токен збережено у зашифрованому вигляді; для магазину ведеться окремий курсор. ID: " + result.ConnectionId + ".", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Closes the dialog with a true result once registration has returned.
                    w.DialogResult = true;
                }
                catch (Exception ex) { MessageBox.Show(w, ex.Message, "Не вдалося зареєструвати віддалене джерело", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            return w.ShowDialog() == true;
        }

        /// <summary>
        /// Registers a gateway described by a LAN/VPN pairing link. The address, token and
        /// certificate thumbprint all come from the link. A probe must show the same protocol and
        /// IDs as the link before save is allowed.
        /// </summary>
        private bool ShowNorvafenLanVpnLinkRegistrationDialog(long org, DateTime date, NorvafenAccountingPairingLink link)
        {
            // Called before any window is built, so an exception here propagates to the caller and
            // no dialog appears.
            DemandManageConnections(org);
            // Rejects a null link, a link that is not LAN/VPN, or one without a token, by throwing
            // to the caller.
            if (link == null || !link.IsLanVpn || string.IsNullOrWhiteSpace(link.ApiToken))
                throw new InvalidOperationException("Захищений LAN/VPN-файл не містить даних підключення.");

            Window w = Dialog("Підключення магазину через LAN / VPN", 760, 740);
            // Resizing is allowed, and the content sits in a scroll viewer with an automatic
            // vertical bar.
            w.ResizeMode = ResizeMode.CanResize;
            StackPanel root = Vertical();
            root.Children.Add(StateNotice("Файл містить захищені адресу, токен, identity магазину та відбиток TLS-сертифіката. Перед збереженням Бухгалтерія перевірить HTTPS, точний сертифікат і повторно звірить Source, Store та Gateway ID.", "AccountingPrimarySoftBrush", "AccountingPrimaryBrush"));
            root.Children.Add(Title("1. Звірка захищеного шлюзу"));
            // Shown read-only; probe and registration use link.EndpointUrl, not this box.
            TextBox endpoint = Field(root, "HTTPS-адреса шлюзу", link.EndpointUrl); endpoint.IsReadOnly = true;
            // Lists the values claimed by the link, which the test handler compares against what
            // the gateway reports.
            TextBlock identityDetails = Note("Магазин у файлі: " + link.StoreName + "\nSourceInstallationId: " + link.ClaimedSourceInstallationId + "\nStoreGlobalId: " + link.ClaimedStoreGlobalId + "\nGatewayInstanceId: " + link.ClaimedGatewayInstanceId + "\nПротокол: Source Gateway v" + link.ProtocolVersion + "\nThumbprint, заявлений NorvaFen: " + link.CertificateThumbprint + "\n\nWindows вимагає правильне ім’я вузла та довірений ланцюжок сертифіката. Додатково Бухгалтерія на кожному запиті вимагає точний thumbprint із захищеного файлу.");
            root.Children.Add(identityDetails);
            System.Windows.Controls.Button testButton = Button("Перевірити HTTPS та identity");
            testButton.SetResourceReference(FrameworkElement.StyleProperty, "AccountingPrimaryButton");
            root.Children.Add(testButton);
            TextBlock status = new TextBlock { Text = "З’єднання ще не перевірено.", TextWrapping = TextWrapping.Wrap };
            status.SetResourceReference(TextBlock.ForegroundProperty, "AccountingTextMutedBrush");
            Border statusPanel = new Border { Child = status, Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 8), CornerRadius = new CornerRadius(5) };
            statusPanel.SetResourceReference(Border.BackgroundProperty, "AccountingSurfaceMutedBrush");
            root.Children.Add(statusPanel);
            root.Children.Add(Title("2. Назва та облікова прив’язка"));
            TextBox name = Field(root, "Назва підключення", link.StoreName + " (LAN/VPN)");
            root.Children.Add(Label("Прив’язка до організації діє з дати"));
            DatePicker effectiveFrom = new DatePicker { SelectedDate = date.Date, Width = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) };
            root.Children.Add(effectiveFrom);
            TextBox reason = Field(root, "Причина зміни", "Підключення NorvaFen через захищений LAN/VPN-файл");
            System.Windows.Controls.Button save = Button("Підтвердити і підключити магазин");
            save.SetResourceReference(FrameworkElement.StyleProperty, "AccountingPrimaryButton"); save.IsEnabled = false;
            root.Children.Add(save);
            w.Content = new ScrollViewer { Content = root, Margin = new Thickness(16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            NorvafenSourceGatewayProbeResponse checkedProbe = null;
            testButton.Click += (_, __) =>
            {
                // Both buttons are disabled while the probe runs. Finally re-enables only the test
                // button; save comes back only on the success path.
                testButton.IsEnabled = false; save.IsEnabled = false;
                try
                {
                    // The pinned probe receives the thumbprint from the link, so the certificate
                    // check uses the link's value and not anything typed by the user.
                    var response = _runtime.NorvafenDatabases.ProbeRemotePinned(link.EndpointUrl, link.ApiToken, link.CertificateThumbprint);
                    // Four checks, each of which must pass. The protocol must be exactly "1". The
                    // gateway ID and store ID match ignoring case. The source GUID is formatted as
                    // uppercase hyphenated text and compared ordinally, so a lowercase claimed ID
                    // in the link fails this check.
                    if (!string.Equals(response.ProtocolVersion, "1", StringComparison.Ordinal)
                        || !string.Equals(response.GatewayInstanceId, link.ClaimedGatewayInstanceId, StringComparison.OrdinalIgnoreCase)
                        || response.Probe.SourceInstallationId.ToString("D").ToUpperInvariant() != link.ClaimedSourceInstallationId
                        || !string.Equals(response.Probe.StoreGlobalId, link.ClaimedStoreGlobalId, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Identity шлюзу не збігається із захищеним .norvafen-link. Підключення заблоковано.");

                    // Stored only after every identity comparison has passed.
                    checkedProbe = response;
                    var probe = response.Probe;
                    status.Text = "✓ HTTPS-з’єднання встановлено, TLS-сертифікат закріплено, база готова, усі три ID та версію протоколу звірено.\nКомпанія: " + (probe.CompanyName ?? "—") + "\nМагазин: " + (probe.StoreName ?? "—") + "\nСхема: " + (probe.SchemaVersion ?? "—") + "; outbox: " + probe.OutboxMaxId;
                    statusPanel.SetResourceReference(Border.BackgroundProperty, "AccountingSuccessSoftBrush");
                    status.SetResourceReference(TextBlock.ForegroundProperty, "AccountingSuccessBrush");
                    string suggested = string.Join(" — ", new[] { probe.CompanyName, probe.StoreName }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (!string.IsNullOrWhiteSpace(suggested)) name.Text = suggested + " (LAN/VPN)";
                    save.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    // Unlike the remote dialog, failure is reported only in the status panel, with
                    // no message box. Save stays disabled from the start of the handler.
                    checkedProbe = null;
                    status.Text = "Перевірку не пройдено: " + ex.Message;
                    statusPanel.SetResourceReference(Border.BackgroundProperty, "AccountingDangerSoftBrush");
                    status.SetResourceReference(TextBlock.ForegroundProperty, "AccountingDangerBrush");
                }
                finally { testButton.IsEnabled = true; }
            };
            // Save checks permission again, requires a verified probe and a date, and asks the
            // user to confirm before registering.
            save.Click += (_, __) =>
            {
                try
                {
                    // Permission is checked again at save time, not only when the dialog opened.
                    DemandManageConnections(org);
                    if (checkedProbe == null) throw new InvalidOperationException("Спочатку перевірте HTTPS-з’єднання та identity магазину.");
                    if (!effectiveFrom.SelectedDate.HasValue) throw new InvalidOperationException("Вкажіть дату початку прив’язки джерела.");
                    // The confirmation defaults to No. It shows the store name from the probe,
                    // falling back to the link's name, and the IDs from the link.
                    var confirm = MessageBox.Show(w, "Підключити саме цей магазин?\n\n" + (checkedProbe.Probe.StoreName ?? link.StoreName) + "\nSource ID: " + link.ClaimedSourceInstallationId + "\nStore ID: " + link.ClaimedStoreGlobalId + "\nGateway ID: " + link.ClaimedGatewayInstanceId, "Звірка магазину", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                    // Declining returns without changes: save stays enabled and the dialog stays
                    // open.
                    if (confirm != MessageBoxResult.Yes) return;
                    // Disabled during registration so a second click cannot start a duplicate
                    // registration.
                    save.IsEnabled = false;
                    // Guid.Parse receives the claimed source ID, which the test already matched
                    // against a formatted GUID string. The call registers with the link's address,
                    // token, thumbprint and claimed IDs.
                    var result = _runtime.NorvafenDatabases.RegisterRemoteVerifiedPinned(name.Text, link.EndpointUrl, link.ApiToken, link.CertificateThumbprint, Guid.Parse(link.ClaimedSourceInstallationId), link.ClaimedStoreGlobalId, link.ClaimedGatewayInstanceId, org, effectiveFrom.SelectedDate.Value, reason.Text, CurrentUserId, DateTime.UtcNow);
                    MessageBox.Show(w, "Магазин підключено через LAN/VPN. Токен і відбиток сертифіката збережено в захищеному Windows DPAPI контейнері; точний сертифікат перевірятиметься на кожному запиті. Для джерела ведеться окремий курсор. ID: " + result.ConnectionId + ".", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information);
                    w.DialogResult = true;
                }
                catch (Exception ex)
                {
                    // Errors here, including a permission failure, are shown in the status panel
                    // rather than a message box.
                    status.Text = "Підключення не завершено: " + ex.Message;
                    statusPanel.SetResourceReference(Border.BackgroundProperty, "AccountingDangerSoftBrush");
                    status.SetResourceReference(TextBlock.ForegroundProperty, "AccountingDangerBrush");
                    // Re-enables save only if a verified probe is still held.
                    save.IsEnabled = checkedProbe != null;
                }
            };
            return w.ShowDialog() == true;
        }

        /// <summary>
        /// Registers a store through an internet relay using a one-time code. The flow is preview,
        /// confirm, redeem, save locally, then activate on the server. When initialLink is given it
        /// pre-fills the service and code, and the preview must match its claimed IDs.
        /// </summary>
        private bool ShowNorvafenInternetRegistrationDialog(long org, DateTime date, NorvafenAccountingPairingLink initialLink = null)
        {
            // A permission failure here propagates to the caller before the window is built.
            DemandManageConnections(org);
            Window w = Dialog("Додати магазин за одноразовим кодом", 760, 760);
            w.ResizeMode = ResizeMode.CanResize;
            StackPanel root = Vertical();
            root.Children.Add(StateNotice("NorvaFen і Бухгалтерія обмінюються даними через вихідні HTTPS-з’єднання. Вхідні порти, IP-адреса, копіювання бази та довгий токен не потрібні. Сервер зберігає лише зашифровані пакети, які може прочитати цей бухгалтерський ПК.", "AccountingPrimarySoftBrush", "AccountingPrimaryBrush"));
            root.Children.Add(Title("1. Одноразовий код"));
            // Read-only; without a link it uses a built-in service address.
            TextBox service = Field(root, "Захищений сервіс", initialLink == null ? "https://norvafen-sync-api.example/" : initialLink.ServiceUrl); service.IsReadOnly = true;
            // The code is limited to 24 characters and shown in a monospaced font.
            TextBox code = Field(root, "Код з NorvaFen", initialLink == null ? "" : initialLink.PairingCode); code.MaxLength = 24; code.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            System.Windows.Controls.Button previewButton = Button("Перевірити код і показати магазин"); previewButton.SetResourceReference(FrameworkElement.StyleProperty, "AccountingPrimaryButton"); root.Children.Add(previewButton);
            // The initial status text differs depending on whether the dialog was opened from a
            // link.
            TextBlock status = new TextBlock { Text = initialLink == null ? "Код ще не перевірено." : "Захищений файл відкрито. Натисніть «Перевірити код», звірте магазин та ID; код ще не використано.", TextWrapping = TextWrapping.Wrap }; status.SetResourceReference(TextBlock.ForegroundProperty, "AccountingTextMutedBrush");
            Border statusPanel = new Border { Child = status, Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 8), CornerRadius = new CornerRadius(5) };
            statusPanel.SetResourceReference(Border.BackgroundProperty, "AccountingSurfaceMutedBrush"); root.Children.Add(statusPanel);
            root.Children.Add(Title("2. Звірка та облікова прив’язка"));
            TextBlock identityDetails = Note("Після перевірки тут з’являться назва магазину та три його ідентифікатори."); root.Children.Add(identityDetails);
            TextBox name = Field(root, "Назва підключення", "Інтернет-магазин NorvaFen");
            root.Children.Add(Label("Прив’язка до організації діє з дати")); DatePicker effectiveFrom = new DatePicker { SelectedDate = date.Date, Width = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) }; root.Children.Add(effectiveFrom);
            TextBox reason = Field(root, "Причина зміни", "Підключення NorvaFen за одноразовим кодом через зашифрований Internet relay");
            System.Windows.Controls.Button save = Button("Підтвердити і підключити магазин"); save.SetResourceReference(FrameworkElement.StyleProperty, "AccountingPrimaryButton"); save.IsEnabled = false; root.Children.Add(save);
            w.Content = new ScrollViewer { Content = root, Margin = new Thickness(16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // One pairing client per dialog, shared by both handlers. preview stays null until a
            // preview call succeeds.
            var pairing = new NorvafenAccountingInternetPairingClient();
            NorvafenAccountingInternetPairingPreview preview = null;
            previewButton.Click += (_, __) =>
            {
                // Both buttons are disabled during the preview. Finally re-enables preview, and
                // save returns only when the relay is ready.
                previewButton.IsEnabled = false; save.IsEnabled = false;
                try
                {
                    // Asks the service about the code without redeeming it, as the status texts
                    // below state.
                    preview = pairing.Preview(service.Text, code.Text);
                    if (initialLink != null)
                    {
                        // The three IDs must match the link, ignoring case. The protocol version
                        // is not compared in this dialog.
                        if (!string.Equals(preview.SourceInstallationId, initialLink.ClaimedSourceInstallationId, StringComparison.OrdinalIgnoreCase)
                            || !string.Equals(preview.StoreGlobalId, initialLink.ClaimedStoreGlobalId, StringComparison.OrdinalIgnoreCase)
                            || !string.Equals(preview.GatewayInstanceId, initialLink.ClaimedGatewayInstanceId, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("Identity магазину на сервері не збігається із захищеним .norvafen-link. Код не використано.");
                    }
                    // Remaining minutes are rounded up with a minimum of 1. For example, 61
                    // seconds gives 61/60 ≈ 1.02, which rounds up to 2; 30 seconds gives 1; zero
                    // or a negative value also shows 1. Dividing by 60m uses decimal, so the
                    // fraction is not cut off before Ceiling.
                    identityDetails.Text = "Магазин: " + preview.StoreName + "\nSourceInstallationId: " + preview.SourceInstallationId + "\nStoreGlobalId: " + preview.StoreGlobalId + "\nGatewayInstanceId: " + preview.GatewayInstanceId + "\nПротокол: Source Gateway v" + preview.ProtocolVersion + "\nКод діє ще приблизно " + Math.Max(1, (int)Math.Ceiling(preview.ExpiresInSeconds / 60m)) + " хв.";
                    // A null store name becomes empty after trimming, so the name box keeps its
                    // current text.
                    string suggestedStoreName = (preview.StoreName ?? string.Empty).Trim();
                    if (suggestedStoreName.Length > 0) name.Text = suggestedStoreName + " (онлайн)";
                    // A valid code whose relay is not ready gets a warning style and leaves save
                    // disabled.
                    status.Text = preview.RelayReady ? "✓ Код чинний. Звірте назву та ID магазину перед підтвердженням. Код ще не використано." : "Код чинний, але серверний relay ще не активований. Підключення поки заблоковано.";
                    statusPanel.SetResourceReference(Border.BackgroundProperty, preview.RelayReady ? "AccountingSuccessSoftBrush" : "AccountingWarningSoftBrush");
                    status.SetResourceReference(TextBlock.ForegroundProperty, preview.RelayReady ? "AccountingSuccessBrush" : "AccountingWarningBrush");
                    save.IsEnabled = preview.RelayReady;
                }
                catch (Exception ex)
                {
                    // A failed preview clears the stored preview, so a later save is rejected at
                    // the guard below.
                    preview = null;
                    status.Text = "Перевірку не пройдено: " + ex.Message;
                    statusPanel.SetResourceReference(Border.BackgroundProperty, "AccountingDangerSoftBrush");
                    status.SetResourceReference(TextBlock.ForegroundProperty, "AccountingDangerBrush");
                }
                finally { previewButton.IsEnabled = true; }
            };
            // Order matters: redeem the code, save the connection locally, then activate the grant
            // on the server. A failed local save revokes the pending grant; a failed activation
            // keeps the local record.
            save.Click += (_, __) =>
            {
                try
                {
                    DemandManageConnections(org);
                    // Requires a preview whose relay is ready, the same condition that enables the
                    // button.
                    if (preview == null || !preview.RelayReady) throw new InvalidOperationException("Спочатку перевірте чинний одноразовий код.");
                    if (!effectiveFrom.SelectedDate.HasValue) throw new InvalidOperationException("Вкажіть дату початку прив’язки джерела.");
                    // The confirmation defaults to No and warns that confirming uses up the
                    // one-time code.
                    var confirmConnect = MessageBox.Show(w, "Підключити саме цей магазин?\n\n" + preview.StoreName + "\nSource ID: " + preview.SourceInstallationId + "\nStore ID: " + preview.StoreGlobalId + "\nGateway ID: " + preview.GatewayInstanceId + "\n\nПісля підтвердження одноразовий код буде використано.", "Звірка магазину", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                    if (confirmConnect != MessageBoxResult.Yes) return;
                    save.IsEnabled = false;
                    // Redeems the code against the previewed identity and returns a grant whose ID
                    // the local registration stores.
                    var grant = pairing.RedeemVerified(service.Text, code.Text, preview);
                    NorvafenRemoteRegistrationResult result;
                    try
                    {
                        // The local connection refers to the grant by ID only.
                        result = _runtime.NorvafenDatabases.RegisterInternetRelay(name.Text, grant.GrantId, org, effectiveFrom.SelectedDate.Value, reason.Text, CurrentUserId, DateTime.UtcNow);
                    }
                    catch (Exception registrationExc)
                    {
                        // On local failure the pending grant is revoked. If revocation also fails,
                        // both messages are combined in a new exception with the original as
                        // inner; otherwise the original exception is rethrown. Either way control
                        // reaches the outer catch.
                        try { pairing.RevokePending(grant.GrantId); }
                        catch (Exception cleanupExc) { throw new InvalidOperationException(registrationExc.Message + " Серверний доступ залишився неактивним, але локальне очищення потрібно повторити: " + cleanupExc.GetBaseException().Message, registrationExc); }
                        throw;
                    }
                    // Activation runs only after the local record exists.
                    try { pairing.Activate(grant.GrantId); }
                    catch (Exception activationExc)
                    {
                        // The local record exists, so the dialog clears the consumed code, warns
                        // the user, and still closes with true.
                        code.Text = string.Empty;
                        MessageBox.Show(w, "Магазин збережено локально, але підтвердження активації сервера не отримано. Доступ не буде використовуватися без підтвердження. Закрийте це вікно, оберіть підключення та натисніть «Перевірити» для безпечного повтору.\n\n" + activationExc.GetBaseException().Message, "Активацію ще не підтверджено", MessageBoxButton.OK, MessageBoxImage.Warning);
                        w.DialogResult = true;
                        return;
                    }
                    // Clears the redeemed code before reporting success.
                    code.Text = string.Empty;
                    MessageBox.Show(w, "Магазин підключено через зашифрований Internet relay. Довгостроковий секрет збережено тільки через Windows DPAPI. ID підключення: " + result.ConnectionId + ".", "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information);
                    w.DialogResult = true;
                }
                catch (Exception ex)
                {
                    // Any failure not handled inside is shown in the status panel, and the dialog
                    // stays open.
                    status.Text = "Підключення не завершено: " + ex.Message;
                    statusPanel.SetResourceReference(Border.BackgroundProperty, "AccountingDangerSoftBrush");
                    status.SetResourceReference(TextBlock.ForegroundProperty, "AccountingDangerBrush");
                    // Save is re-enabled when the last preview still reports a ready relay.
                    save.IsEnabled = preview != null && preview.RelayReady;
                }
            };
            return w.ShowDialog() == true;
        }
    }
}
