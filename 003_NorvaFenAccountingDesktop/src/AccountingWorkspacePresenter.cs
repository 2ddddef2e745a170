/*
 * Builds two WPF tabs for one accounting document: one lists attached evidence files and one lists
 * archived PDF print forms. Each builder creates a button bar, a read-only grid of items, a status
 * line and a grid of events. It then wires closures that share those controls. `reload` refills
 * both grids from `_runtime` services, `updateActions` enables buttons from the current grid
 * selection, and each button handler calls one runtime operation and then `reload`. Opening or
 * saving content first asks the runtime for a verified read, and a file is written only after that
 * call returns.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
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
        /// Returns the attachments tab for `document`. Grid rows carry hidden `Id` and `StateCode`
        /// values that the selection closures read back by column name.
        /// </summary>
        private FrameworkElement BuildDocumentAttachments(AccountingDocumentDetail document)
        {
            StackPanel panel = Vertical();
            panel.Children.Add(Note("Скан-копії та інші первинні докази зберігаються атомарно всередині БД. Вміст і метадані незмінні, резервна копія БД включає вкладення. Видалення немає: помилковий файл відкликається з обов’язковою причиною."));
            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
            // Open, save and verify need a selected row, and withdraw also needs that row's state
            // to be `Active`. Add, verify-all and refresh do not depend on the selection.
            Button add = Button("Додати файл"); Button open = Button("Відкрити перевірену копію"); Button save = Button("Зберегти копію…"); Button verify = Button("Перевірити SHA-256"); Button verifyAll = Button("Перевірити всі"); Button withdraw = Button("Відкликати"); Button refresh = Button("Оновити");
            actions.Children.Add(add); actions.Children.Add(open); actions.Children.Add(save); actions.Children.Add(verify); actions.Children.Add(verifyAll); actions.Children.Add(withdraw); actions.Children.Add(refresh);
            panel.Children.Add(actions);
            // Single selection makes `selectedId` and `selectedState` always describe exactly one
            // row or none.
            DataGrid table = new DataGrid { AutoGenerateColumns = true, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single, MinHeight = 220, MaxHeight = 340, Margin = new Thickness(0, 0, 0, 6) };
            // Cancelling column generation only hides `Id` and `StateCode` from view. The
            // `DataTable` still holds both, so `row["Id"]` and `row["StateCode"]` keep working.
            table.AutoGeneratingColumn += delegate(object sender, DataGridAutoGeneratingColumnEventArgs e) { if (e.PropertyName == "Id" || e.PropertyName == "StateCode") e.Cancel = true; };
            panel.Children.Add(table);
            TextBlock status = Note(string.Empty); panel.Children.Add(status);
            panel.Children.Add(Title("Історія вкладень"));
            DataGrid events = new DataGrid { AutoGenerateColumns = true, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, MinHeight = 180, MaxHeight = 280, Margin = new Thickness(0, 0, 0, 6) };
            panel.Children.Add(events);
            // Gives null when nothing is selected or the selected item is not a `DataRowView`,
            // such as right after `ItemsSource` is cleared.
            Func<long?> selectedId = delegate { DataRowView row = table.SelectedItem as DataRowView; return row == null ? (long?)null : Convert.ToInt64(row["Id"], CultureInfo.InvariantCulture); };
            Func<string> selectedState = delegate { DataRowView row = table.SelectedItem as DataRowView; return row == null ? null : Convert.ToString(row["StateCode"], CultureInfo.InvariantCulture); };
            // Withdraw compares the raw `StateCode`, not the displayed state text. A selected row
            // whose code is anything other than `Active` keeps open, save and verify enabled but
            // leaves withdraw disabled.
            Action updateActions = delegate { bool hasSelected = selectedId().HasValue; open.IsEnabled = hasSelected; save.IsEnabled = hasSelected; verify.IsEnabled = hasSelected; withdraw.IsEnabled = hasSelected && selectedState() == "Active"; };
            Action reload = null;
            reload = delegate
            {
                try
                {
                    // Every grid refresh re-reads from the runtime. Nothing is cached between
                    // reloads, so changes made by any handler show up after its `reload` call.
                    IReadOnlyList<AccountingDocumentAttachment> rows = _runtime.DocumentAttachments.List(document.Id);
                    // Column order must match the value order in `Rows.Add` below, because rows
                    // are added positionally.
                    DataTable data = Table("Id", "StateCode", "Файл", "Стан", "Розмір", "SHA-256", "Перевірка", "Додано UTC", "Зберігання", "Опис");
                    // A verification status of `Match` shows the word for intact plus the last
                    // check time in "u" format, or an empty time if none is recorded. Any other
                    // status, including null, shows the error word. The retention kind
                    // `Indefinite` shows "indefinitely", and any other kind shows "until" with
                    // `RetainUntilDateLocal` as dd.MM.yyyy.
                    foreach (AccountingDocumentAttachment row in rows) data.Rows.Add(row.Id, row.State, row.OriginalFileName, AttachmentStateDisplay(row.State), HumanBytes(row.ContentSizeBytes), row.ContentSha256, row.LatestVerificationStatus == "Match" ? "Ціле · " + (row.LatestVerifiedAtUtc.HasValue ? row.LatestVerifiedAtUtc.Value.ToString("u") : "") : "ПОМИЛКА", row.CreatedAtUtc.ToString("u"), row.RetentionKind == "Indefinite" ? "Безстроково" : "До " + row.RetainUntilDateLocal.Value.ToString("dd.MM.yyyy"), row.Memo ?? "");
                    table.ItemsSource = data.DefaultView;
                    DataTable audit = Table("Час UTC", "Вкладення", "Подія", "Повідомлення", "Користувач");
                    // The history grid holds events for the document's attachments. Attachment 7
                    // appears as "#7", and an event with no user id shows "Система" (the system)
                    // in the user column.
                    foreach (AccountingDocumentAttachmentEvent item in _runtime.DocumentAttachments.ListEvents(document.Id)) audit.Rows.Add(item.CreatedAtUtc.ToString("u"), "#" + item.AttachmentId.ToString(CultureInfo.InvariantCulture), item.EventKind, item.Message ?? "", item.CreatedByUserId.HasValue ? item.CreatedByUserId.Value.ToString(CultureInfo.InvariantCulture) : "Система");
                    events.ItemsSource = audit.DefaultView;
                    // Verify-all is disabled for a document with no attachments, even though its
                    // handler checks the whole organization.
                    verifyAll.IsEnabled = rows.Count != 0;
                    // An empty list shows the file-count and size limits. Otherwise the status
                    // shows the attachment count, for example "Вкладень: 3.".
                    status.Text = rows.Count == 0 ? "Вкладень ще немає. Дозволено до 50 файлів, кожен — не більше 25 МБ." : "Вкладень: " + rows.Count.ToString(CultureInfo.InvariantCulture) + ". Перед відкриттям та експортом програма щоразу перевіряє SHA-256 і розмір.";
                    // Runs after both grids get new views, so the buttons match whatever selection
                    // the new view leaves.
                    updateActions();
                }
                catch (Exception error) { status.Text = "Не вдалося завантажити вкладення: " + error.Message; table.ItemsSource = null; events.ItemsSource = null; updateActions(); }
            };
            add.Click += delegate
            {
                try
                {
                    // The first filter lists the accepted extensions, but the second filter lets
                    // the user pick any file.
                    Microsoft.Win32.OpenFileDialog picker = new Microsoft.Win32.OpenFileDialog { Title = "Додати первинний доказ", Filter = "Дозволені документи|*.pdf;*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.webp;*.txt;*.csv;*.xml;*.doc;*.docx;*.xls;*.xlsx;*.ods;*.p7s;*.asice|Усі файли|*.*", Multiselect = false, CheckFileExists = true };
                    // `ShowDialog` returns `bool?`. Comparing with `!= true` treats both `false`
                    // and `null` as a cancel.
                    if (picker.ShowDialog() != true) return;
                    FileInfo file = new FileInfo(picker.FileName);
                    // 26214400 bytes is 25 × 1024 × 1024, the 25 MB in the message. A 0-byte file
                    // fails the first test. The thrown exception reaches the catch below and is
                    // shown as a warning.
                    if (file.Length <= 0 || file.Length > 26214400L) throw new InvalidOperationException("Файл має бути непорожнім і не перевищувати 25 МБ.");
                    string memo, retentionKind; DateTime? retainUntil;
                    // Cancelling the metadata prompt returns before the file content is read or
                    // stored.
                    if (!PromptAttachmentMetadata(file.Name, out memo, out retentionKind, out retainUntil)) return;
                    byte[] content = File.ReadAllBytes(file.FullName);
                    // The draft ties the bytes to `document.Id` under the picked file's short
                    // name, with the memo and retention choices from the prompt. The current user
                    // and UTC time go with it.
                    AccountingDocumentAttachment stored = _runtime.DocumentAttachments.Add(new AccountingDocumentAttachmentDraft { AccountingDocumentId = document.Id, OriginalFileName = file.Name, Content = content, Memo = memo, RetentionKind = retentionKind, RetainUntilDateLocal = retainUntil }, CurrentUserId, DateTime.UtcNow);
                    // `reload` runs before the message box, so the new row and its event are
                    // already in the grids while the stored hash is shown.
                    reload(); MessageBox.Show("Вкладення збережено незмінно.\nSHA-256: " + stored.ContentSha256, "Вкладення додано", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception error) { MessageBox.Show(error.Message, "Вкладення не додано", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            open.Click += delegate
            {
                // Handlers recheck the selection themselves, because a double-click can also raise
                // this handler.
                long? id = selectedId(); if (!id.HasValue) return;
                try
                {
                    // If the verified read throws, nothing is written to disk and the catch shows
                    // the error.
                    AccountingDocumentAttachmentContent verified = _runtime.DocumentAttachments.ReadVerified(id.Value, CurrentUserId, DateTime.UtcNow);
                    // The folder is keyed by the attachment's `StableUid`. Two attachments with
                    // the same original name get different folders and don't overwrite each other.
                    string directory = Path.Combine(Path.GetTempPath(), "NorvaFen-Accounting-Verified-Attachments", verified.Attachment.StableUid);
                    Directory.CreateDirectory(directory);
                    // The stored file name passes through `NormalizeFileName` before it is joined
                    // to the folder path.
                    string temp = Path.Combine(directory, AccountingDocumentAttachmentPolicy.NormalizeFileName(verified.Attachment.OriginalFileName));
                    // `WriteAllBytes` replaces any copy left at this path by an earlier open of
                    // the same attachment.
                    File.WriteAllBytes(temp, verified.Content);
                    // `UseShellExecute` hands the path to the shell, which opens it with whatever
                    // application is associated with its extension.
                    Process.Start(new ProcessStartInfo { FileName = temp, UseShellExecute = true });
                    // Reloads after opening so any history entry from the verified read becomes
                    // visible.
                    reload();
                }
                catch (Exception error) { MessageBox.Show(error.Message, "Вкладення не відкрито", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            save.Click += delegate
            {
                long? id = selectedId(); if (!id.HasValue) return;
                try
                {
                    // Only metadata is fetched here, to suggest a file name. The content is read
                    // after the dialog, so cancelling makes no `ReadVerified` call.
                    AccountingDocumentAttachment metadata = _runtime.DocumentAttachments.Get(id.Value);
                    Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog { Title = "Зберегти перевірену копію", FileName = metadata.OriginalFileName, AddExtension = true, OverwritePrompt = true };
                    if (dialog.ShowDialog() != true) return;
                    AccountingDocumentAttachmentContent verified = _runtime.DocumentAttachments.ReadVerified(id.Value, CurrentUserId, DateTime.UtcNow);
                    // The bytes go straight to the user's chosen path. The message shows the
                    // stored hash of the copy that was written.
                    File.WriteAllBytes(dialog.FileName, verified.Content); reload(); MessageBox.Show("Перевірену копію збережено.\nSHA-256: " + verified.Attachment.ContentSha256, "Експорт завершено", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception error) { MessageBox.Show(error.Message, "Копію не збережено", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            verify.Click += delegate
            {
                long? id = selectedId(); if (!id.HasValue) return;
                // `result.Passed` picks both the text and the icon. A failed check shows an error
                // saying open and export are blocked.
                try { AccountingDocumentAttachmentVerification result = _runtime.DocumentAttachments.Verify(id.Value, CurrentUserId, DateTime.UtcNow); reload(); MessageBox.Show(result.Passed ? "SHA-256 і розмір збігаються." : "Виявлено пошкодження. Відкриття та експорт заблоковано.", "Перевірка вкладення", MessageBoxButton.OK, result.Passed ? MessageBoxImage.Information : MessageBoxImage.Error); }
                catch (Exception error) { MessageBox.Show(error.Message, "Перевірку не завершено", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            verifyAll.Click += delegate
            {
                // Uses `document.OrganizationId`, so the counts cover every attachment in the
                // organization, not just this document's. For example, 12 items with 11 matches
                // and 1 mismatch show an error icon whenever `report.Passed` is false.
                try { AccountingDocumentAttachmentHealthReport report = _runtime.DocumentAttachments.VerifyOrganization(document.OrganizationId, CurrentUserId, DateTime.UtcNow); reload(); MessageBox.Show("Перевірено вкладень організації: " + report.Items.Count.ToString(CultureInfo.InvariantCulture) + ".\nЦілі: " + report.MatchCount.ToString(CultureInfo.InvariantCulture) + ".\nПошкоджені: " + report.MismatchCount.ToString(CultureInfo.InvariantCulture) + ".", "Контроль цілісності", MessageBoxButton.OK, report.Passed ? MessageBoxImage.Information : MessageBoxImage.Error); }
                catch (Exception error) { MessageBox.Show(error.Message, "Перевірку не завершено", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            withdraw.Click += delegate
            {
                long? id = selectedId(); if (!id.HasValue) return;
                // `PromptReason` returning null means the user cancelled, and no withdrawal is
                // attempted.
                string reason = PromptReason("Відкликання вкладення", "Укажіть, чому вкладення більше не є чинним доказом. Файл не видаляється й залишається в історії."); if (reason == null) return;
                // Withdraw takes the reason, user and time. The reload then shows the changed
                // state and turns the withdraw button off for the row.
                try { _runtime.DocumentAttachments.Withdraw(id.Value, reason, CurrentUserId, DateTime.UtcNow); reload(); }
                catch (Exception error) { MessageBox.Show(error.Message, "Вкладення не відкликано", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            refresh.Click += delegate { reload(); };
            table.SelectionChanged += delegate { updateActions(); };
            // Double-click raises the open button's `Click` routed event, so the same handler and
            // its error box run.
            table.MouseDoubleClick += delegate { if (selectedId().HasValue) open.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
            // The buttons are set once before the first load, so none start enabled without a
            // selection. The first load then runs before the panel is returned.
            updateActions(); reload();
            return Scroll(panel);
        }

        /// <summary>
        /// Returns the print-forms tab for `document`. It is wired like the attachments tab but has
        /// no withdraw action, and it marks each PDF as current or historical.
        /// </summary>
        private FrameworkElement BuildDocumentPrintArtifacts(AccountingDocumentDetail document)
        {
            StackPanel panel = Vertical();
            panel.Children.Add(Note("PDF формується з поточного стану документа й метаданих вкладень, після чого архівується незмінно всередині Accounting.db. Зовнішній файл є лише перевіреною копією. Старі форми не видаляються: після зміни документа вони позначаються як історичні."));
            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
            Button generate = Button("Сформувати актуальний PDF"); Button open = Button("Відкрити для друку"); Button save = Button("Зберегти перевірену копію…"); Button verify = Button("Перевірити SHA-256"); Button verifyAll = Button("Перевірити всі PDF"); Button refresh = Button("Оновити");
            actions.Children.Add(generate); actions.Children.Add(open); actions.Children.Add(save); actions.Children.Add(verify); actions.Children.Add(verifyAll); actions.Children.Add(refresh);
            panel.Children.Add(actions);
            DataGrid table = new DataGrid { AutoGenerateColumns = true, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single, MinHeight = 220, MaxHeight = 340, Margin = new Thickness(0, 0, 0, 6) };
            // `SourceSha` is hidden but kept in the table for each row's source hash.
            table.AutoGeneratingColumn += delegate(object sender, DataGridAutoGeneratingColumnEventArgs e) { if (e.PropertyName == "Id" || e.PropertyName == "SourceSha") e.Cancel = true; };
            panel.Children.Add(table);
            TextBlock status = Note(string.Empty); panel.Children.Add(status);
            panel.Children.Add(Title("Історія формування та експорту"));
            DataGrid events = new DataGrid { AutoGenerateColumns = true, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, MinHeight = 170, MaxHeight = 260 };
            panel.Children.Add(events);
            Func<long?> selectedId = delegate { DataRowView row = table.SelectedItem as DataRowView; return row == null ? (long?)null : Convert.ToInt64(row["Id"], CultureInfo.InvariantCulture); };
            // Unlike attachments, no row state limits any action here.
            Action updateActions = delegate { bool hasSelected = selectedId().HasValue; open.IsEnabled = hasSelected; save.IsEnabled = hasSelected; verify.IsEnabled = hasSelected; };
            Action reload = null;
            reload = delegate
            {
                try
                {
                    // The document's current source hash is read once per reload. Each artifact
                    // row whose `SourceSha256` equals it is marked "Актуальна" (current), and
                    // every other row is marked "Історична" (historical).
                    string currentSha = _runtime.DocumentPrint.CurrentSourceSha256(document.Id);
                    IReadOnlyList<AccountingDocumentPrintArtifact> artifacts = _runtime.DocumentPrintArtifacts.List(document.Id);
                    DataTable data = Table("Id", "SourceSha", "Файл", "Актуальність", "Стан документа", "Шаблон", "Сторінки", "Розмір", "PDF SHA-256", "Перевірка", "Створено UTC");
                    // The template shows as code + " v" + version, so version 2 gives "… v2". The
                    // check column shows only intact or error, with no time.
                    foreach (AccountingDocumentPrintArtifact artifact in artifacts) data.Rows.Add(artifact.Id, artifact.SourceSha256, artifact.OutputFileName, artifact.SourceSha256 == currentSha ? "Актуальна" : "Історична", StateDisplay(artifact.SourceDocumentStatus), artifact.TemplateCode + " v" + artifact.TemplateVersion.ToString(), artifact.PageCount, HumanBytes(artifact.PdfSizeBytes), artifact.PdfSha256, artifact.LatestVerificationStatus == "Match" ? "Цілий" : "ПОМИЛКА", artifact.CreatedAtUtc.ToString("u"));
                    table.ItemsSource = data.DefaultView; verifyAll.IsEnabled = artifacts.Count != 0;
                    DataTable audit = Table("Час UTC", "Artifact", "Подія", "Повідомлення", "Користувач");
                    // Artifact ids are prefixed with "#", and a missing user id shows "Система"
                    // (the system).
                    foreach (AccountingDocumentPrintEvent item in _runtime.DocumentPrintArtifacts.ListEvents(document.Id)) audit.Rows.Add(item.CreatedAtUtc.ToString("u"), "#" + item.ArtifactId.ToString(), item.EventKind, item.Message ?? "", item.CreatedByUserId.HasValue ? item.CreatedByUserId.Value.ToString(CultureInfo.InvariantCulture) : "Система");
                    events.ItemsSource = audit.DefaultView;
                    // For example, 3 archived forms with 1 matching the current hash give "Форм:
                    // 3" and "…: 1".
                    status.Text = artifacts.Count == 0 ? "Архівних PDF ще немає. Сформуйте поточну форму перед друком або передачею." : "Форм: " + artifacts.Count.ToString() + ". Актуальних для поточного source SHA-256: " + artifacts.Count(x => x.SourceSha256 == currentSha).ToString() + ". Повторне формування незміненого документа не створює дубль.";
                    updateActions();
                }
                catch (Exception error) { status.Text = "Не вдалося завантажити друковані форми: " + error.Message; table.ItemsSource = null; events.ItemsSource = null; updateActions(); }
            };
            generate.Click += delegate
            {
                try
                {
                    // Fetches the document again instead of trusting the captured `document`,
                    // whose status may have changed since the tab was built.
                    AccountingDocumentDetail current = _runtime.DocumentDetails.Get(document.Id);
                    // Only a draft asks for confirmation, and any answer other than Yes stops
                    // before anything is generated.
                    if (current.Status == "Draft" && MessageBox.Show("Документ є чернеткою. PDF матиме помітку «ЧЕРНЕТКА» і стане історичним після редагування або проведення. Продовжити?", "Формування PDF", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                    // The message below reports the page count and PDF hash of the artifact this
                    // call returns.
                    AccountingDocumentPrintArtifact artifact = _runtime.DocumentPrint.GenerateOrGet(document.Id, CurrentUserId, DateTime.UtcNow);
                    reload(); MessageBox.Show("PDF архівовано незмінно.\nСторінок: " + artifact.PageCount.ToString() + "\nPDF SHA-256: " + artifact.PdfSha256, "Форму створено", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception error) { MessageBox.Show(error.Message, "PDF не сформовано", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            open.Click += delegate
            {
                long? id = selectedId(); if (!id.HasValue) return;
                try
                {
                    AccountingDocumentPrintArtifactContent verified = _runtime.DocumentPrintArtifacts.ReadVerified(id.Value, CurrentUserId, DateTime.UtcNow);
                    // This uses its own temp root, separate from attachments, with one folder per
                    // artifact `StableUid`.
                    string directory = Path.Combine(Path.GetTempPath(), "NorvaFen-Accounting-Verified-Prints", verified.Artifact.StableUid);
                    Directory.CreateDirectory(directory);
                    // The output name passes through `SafeOutputFileName` before it is joined to
                    // the folder path.
                    string path = Path.Combine(directory, AccountingDocumentPrintPolicy.SafeOutputFileName(verified.Artifact.OutputFileName));
                    // Writes through `AccountingVerifiedPdfFileWriter` and passes the stored PDF
                    // hash along with the bytes.
                    AccountingVerifiedPdfFileWriter.Write(path, verified.PdfBytes, verified.Artifact.PdfSha256);
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); reload();
                }
                catch (Exception error) { MessageBox.Show(error.Message, "PDF не відкрито", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            save.Click += delegate
            {
                long? id = selectedId(); if (!id.HasValue) return;
                try
                {
                    AccountingDocumentPrintArtifact metadata = _runtime.DocumentPrintArtifacts.Get(id.Value);
                    // The filter and `DefaultExt` keep the suggested and typed names ending in
                    // .pdf.
                    SaveFileDialog dialog = new SaveFileDialog { Title = "Зберегти перевірену PDF-копію", FileName = metadata.OutputFileName, Filter = "PDF document|*.pdf", DefaultExt = ".pdf", AddExtension = true, OverwritePrompt = true };
                    if (dialog.ShowDialog() != true) return;
                    // Export uses `ReadVerifiedForExport`, not the `ReadVerified` used for
                    // opening, and it runs only after the dialog is confirmed.
                    AccountingDocumentPrintArtifactContent verified = _runtime.DocumentPrintArtifacts.ReadVerifiedForExport(id.Value, CurrentUserId, DateTime.UtcNow);
                    AccountingVerifiedPdfFileWriter.Write(dialog.FileName, verified.PdfBytes, verified.Artifact.PdfSha256);
                    // The export is recorded only after the write succeeds, and the record holds
                    // only the file name, not its folder. If the write throws, no export is
                    // recorded.
                    _runtime.DocumentPrintArtifacts.RecordExport(id.Value, Path.GetFileName(dialog.FileName), CurrentUserId, DateTime.UtcNow);
                    reload(); MessageBox.Show("Перевірену PDF-копію збережено.\nSHA-256: " + verified.Artifact.PdfSha256, "Експорт завершено", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception error) { MessageBox.Show(error.Message, "PDF не збережено", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            verify.Click += delegate
            {
                long? id = selectedId(); if (!id.HasValue) return;
                // Verifies one artifact and reloads before showing the result. A failure message
                // says viewing and export are blocked.
                try { AccountingDocumentPrintVerification result = _runtime.DocumentPrintArtifacts.Verify(id.Value, CurrentUserId, DateTime.UtcNow); reload(); MessageBox.Show(result.Passed ? "SHA-256 і розмір PDF збігаються." : "PDF пошкоджено. Перегляд та експорт заблоковано.", "Перевірка PDF", MessageBoxButton.OK, result.Passed ? MessageBoxImage.Information : MessageBoxImage.Error); }
                catch (Exception error) { MessageBox.Show(error.Message, "Перевірку не завершено", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            verifyAll.Click += delegate
            {
                // The counts come from the result list itself. For 5 results with 2 failing, the
                // box shows 3 intact and 2 damaged, and any failure gives the error icon.
                try { IReadOnlyList<AccountingDocumentPrintVerification> results = _runtime.DocumentPrintArtifacts.VerifyOrganization(document.OrganizationId, CurrentUserId, DateTime.UtcNow); int bad = results.Count(x => !x.Passed); reload(); MessageBox.Show("Перевірено PDF: " + results.Count.ToString() + ".\nЦілі: " + (results.Count - bad).ToString() + ".\nПошкоджені: " + bad.ToString() + ".", "Контроль PDF", MessageBoxButton.OK, bad == 0 ? MessageBoxImage.Information : MessageBoxImage.Error); }
                catch (Exception error) { MessageBox.Show(error.Message, "Перевірку не завершено", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            refresh.Click += delegate { reload(); };
            table.SelectionChanged += delegate { updateActions(); };
            // Double-click reuses the open handler by raising its `Click` event, and only when a
            // row is selected.
            table.MouseDoubleClick += delegate { if (selectedId().HasValue) open.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
            // As in the attachments tab, the buttons are set before the first load fills the
            // grids.
            updateActions(); reload();
            return Scroll(panel);
        }
    }
}
