/*
 * Prints non-fiscal merchandise receipts through WPF and runs two background workers for a
 * MINI-T400ME device. AfterSaleReceiptDispatcher decides once per sale whether to print.
 * MerchandiseReceiptPrintService resolves a Windows print queue, fits the page to the printable
 * area and sends a FlowDocument built from a template or from a fixed layout.
 * MiniT400BackgroundQueue and MiniT400ProductBackgroundQueue are shared singletons whose loops
 * wake on a one-slot semaphore or a timeout, process device work through MiniT400Service and
 * report it through StatusChanged. MiniT400ProductQueueSchema backs up the SQLite database and
 * creates the product job table, writing a marker that later backups check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SQLite = Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure {

/// <summary>
/// Gates post-sale printing so each sale id is acted on at most once per dispatcher instance;
/// confirmation and printing come from the caller as delegates.
/// </summary>
public sealed class AfterSaleReceiptDispatcher {
    /// <summary>
    /// Sale ids already dispatched; locked because Dispatch may run on more than one thread.
    /// </summary>
    private readonly HashSet<long> _handled = new HashSet<long>();

    /// <summary>
    /// Runs in a fixed order: null checks and validation, the once-per-sale gate, the mode, then
    /// confirm and print. A false from print maps to Cancelled. Exceptions from validation or the
    /// delegates reach the caller.
    /// </summary>
    public ReceiptDispatchResult Dispatch(MerchandiseReceipt receipt, ReceiptPrintSettings settings, Func<bool> confirm, Func<MerchandiseReceipt, ReceiptPrintSettings, bool> print) {
        if (receipt == null) throw new ArgumentNullException(nameof(receipt));
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        settings.Validate();
        // The id is recorded before the mode is checked, so a sale that ended as Off, Declined or
        // Cancelled, or whose print threw, returns AlreadyHandled on every later call.
        lock (_handled) if (!_handled.Add(receipt.SaleId)) return ReceiptDispatchResult.AlreadyHandled;
        if (settings.Mode == ReceiptAfterSaleMode.Off) return ReceiptDispatchResult.Off;
        // confirm is invoked only in Ask mode.
        if (settings.Mode == ReceiptAfterSaleMode.Ask && !confirm()) return ReceiptDispatchResult.Declined;
        if (!print(receipt, settings)) return ReceiptDispatchResult.Cancelled;
        return ReceiptDispatchResult.Printed;
    }
}

/// <summary>
/// Sends receipts to the queue named in the settings or to one chosen in the print dialog, and
/// builds the printed FlowDocument.
/// </summary>
public sealed class MerchandiseReceiptPrintService {
    /// <summary>
    /// WPF device-independent pixels per millimetre: 96 per inch over 25.4 mm per inch, about
    /// 3.7795.
    /// </summary>
    public const double DipsPerMm = 96.0 / 25.4;

    /// <summary>
    /// Local and connected queue names, with case-insensitive duplicates removed and the rest
    /// sorted.
    /// </summary>
    public static IReadOnlyList<string> GetPrinters() {
        using (var server = new LocalPrintServer()) using (var queues = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })) return queues.Select(x => x.FullName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();
    }

    /// <summary>
    /// Returns false only when the user cancels the dialog; a missing, offline or faulted saved
    /// printer, or Automatic mode without one, throws InvalidOperationException. With a saved name
    /// and choosePrinter false no dialog appears.
    /// </summary>
    public bool Print(MerchandiseReceipt receipt, ReceiptPrintSettings settings, bool choosePrinter = false) {
        if (receipt == null) throw new ArgumentNullException(nameof(receipt));
        settings.Validate();
        var dialog = new PrintDialog();
        if (choosePrinter || string.IsNullOrWhiteSpace(settings.PrinterName)) {
            // Automatic mode without a saved printer fails here rather than opening a dialog,
            // unless the caller asked to choose a printer.
            if (settings.Mode == ReceiptAfterSaleMode.Automatic && !choosePrinter) throw new InvalidOperationException(LocalizationService.T("Для автоматичного друку оберіть принтер Windows."));
            if (dialog.ShowDialog() != true) return false;
            Send(dialog, receipt, settings);
            return true;
        }
        using (var server = new LocalPrintServer()) using (var queues = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })) {
            var queue = queues.FirstOrDefault(x => string.Equals(x.FullName, settings.PrinterName, StringComparison.OrdinalIgnoreCase));
            if (queue == null) throw new InvalidOperationException(LocalizationService.T("Збережений принтер Windows не знайдено. Оберіть доступний принтер у налаштуваннях друку."));
            // Refresh loads current status so the offline, error, jam and paper checks below see
            // up-to-date values.
            queue.Refresh();
            if (queue.IsOffline || queue.IsInError || queue.IsPaperJammed || queue.IsOutOfPaper) throw new InvalidOperationException(LocalizationService.T("Принтер недоступний або потребує уваги. Перевірте підключення та папір."));
            dialog.PrintQueue = queue;
            // The queue's user ticket is preferred; the default ticket is used only when there is
            // none.
            dialog.PrintTicket = queue.UserPrintTicket ?? queue.DefaultPrintTicket;
            Send(dialog, receipt, settings);
            return true;
        }
    }

    /// <summary>
    /// Checks the printable area, narrows the page to it, lays out the document from a copy of the
    /// settings and prints pages of the printable height.
    /// </summary>
    private static void Send(PrintDialog dialog, MerchandiseReceipt receipt, ReceiptPrintSettings settings) {
        double availableWidth = dialog.PrintableAreaWidth, availableHeight = dialog.PrintableAreaHeight;
        // NaN or infinite values, widths under 40 DIPs and heights under 80 DIPs all count as no
        // usable area.
        if (double.IsNaN(availableWidth) || double.IsInfinity(availableWidth) || availableWidth < 40 || double.IsNaN(availableHeight) || double.IsInfinity(availableHeight) || availableHeight < 80) throw new InvalidOperationException(LocalizationService.T("Принтер не повідомив коректну область друку."));
        // Example: 80 mm is about 302.4 DIPs; with a printable width of 280 DIPs the page is 280
        // DIPs, about 74.1 mm. The result must still reach 40 mm, about 151.2 DIPs.
        double pageWidth = Math.Min(availableWidth, settings.WidthMm * DipsPerMm);
        if (pageWidth < 40 * DipsPerMm) throw new InvalidOperationException(LocalizationService.T("Недостатня ширина області друку для товарного чека."));
        // Only the narrowed width and the template id are copied, so the template is resolved for
        // the width the printer can hold.
        var effectiveSettings = new ReceiptPrintSettings { WidthMm = pageWidth / DipsPerMm, TemplateId = settings.TemplateId };
        string printLayoutWarning;
        var document = BuildDocument(receipt, effectiveSettings, out printLayoutWarning, availableHeight);
        // A template warning is shown modally; printing continues after the user closes it.
        if (printLayoutWarning != null) System.Windows.MessageBox.Show(printLayoutWarning, "NorvaFen", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        document.PageHeight = availableHeight;
        document.IsColumnWidthFlexible = false;
        IDocumentPaginatorSource source = document;
        var paginator = source.DocumentPaginator;
        // The paginator repeats the page width and printable height so each page matches the area
        // checked above.
        paginator.PageSize = new Size(pageWidth, availableHeight);
        dialog.PrintDocument(paginator, "NorvaFen · " + LocalizationService.T("Товарний чек") + " " + receipt.Number);
    }

    /// <summary>
    /// Resolves the template for the id and width, reporting any substitution through warning, then
    /// renders it at the given height, 800 when none is passed.
    /// </summary>
    public static FlowDocument BuildDocument(MerchandiseReceipt receipt, ReceiptPrintSettings settings, out string warning, double pageHeight = 800) {
        if (receipt == null) throw new ArgumentNullException(nameof(receipt));
        settings.Validate();
        var resolved = new ReceiptTemplateLibrary(null).Resolve(settings.TemplateId, settings.WidthMm, out warning);
        return ReceiptTemplateRenderer.Build(receipt, resolved, settings.WidthMm, pageHeight);
    }

    /// <summary>
    /// Fixed-layout receipt without templates: header, sale details, a block per item, totals,
    /// payments, change, returns and a repeated non-fiscal notice.
    /// </summary>
    public static FlowDocument BuildDocument(MerchandiseReceipt receipt, double widthMm) {
        if (receipt == null) throw new ArgumentNullException(nameof(receipt));
        new ReceiptPrintSettings { WidthMm = widthMm }.Validate();
        // Column width is the page width minus 6 DIPs of padding per side; 58 mm gives about 219.2
        // − 12 = 207.2 DIPs, and the fixed column keeps one narrow column.
        var document = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 11, Foreground = System.Windows.Media.Brushes.Black, Background = System.Windows.Media.Brushes.White, PageWidth = widthMm * DipsPerMm, PagePadding = new Thickness(6), ColumnWidth = widthMm * DipsPerMm - 12, IsColumnWidthFlexible = false };
        document.Blocks.Add(Centered("NORVAFEN", 16));
        document.Blocks.Add(Centered(LocalizationService.T("ТОВАРНИЙ ЧЕК · НЕФІСКАЛЬНИЙ"), 12));
        document.Blocks.Add(Centered(LocalizationService.T("Не замінює фіскальний чек"), 10));
        document.Blocks.Add(Line(LocalizationService.T("Продаж") + ": " + receipt.Number));
        document.Blocks.Add(Line(LocalizationService.T("Дата") + ": " + receipt.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss")));
        if (!string.IsNullOrWhiteSpace(receipt.Cashier)) document.Blocks.Add(Line(LocalizationService.T("Продавець") + ": " + receipt.Cashier));
        if (!string.IsNullOrWhiteSpace(receipt.Customer)) document.Blocks.Add(Line(LocalizationService.T("Клієнт") + ": " + receipt.Customer));
        document.Blocks.Add(Rule());
        foreach (var item in receipt.Items) {
            document.Blocks.Add(Line(item.Name ?? LocalizationService.T("Товар"), true));
            // Quantity shows up to three decimals with trailing zeros dropped, so 2.500 prints as
            // 2,5 or 2.5 depending on the current culture.
            document.Blocks.Add(Line(item.Quantity.ToString("0.###", LocalizationService.CurrentCulture) + " " + item.Unit + " × " + Money(item.Price) + " = " + Money(item.Total)));
            if (item.Discount > 0) document.Blocks.Add(Line(LocalizationService.T("Знижка") + ": " + Money(item.Discount)));
        }
        document.Blocks.Add(Rule());
        // Discount and returned-amount lines appear only for positive amounts; change appears
        // whenever it has a value, zero included.
        if (receipt.Discount > 0) document.Blocks.Add(Line(LocalizationService.T("Знижка разом") + ": " + Money(receipt.Discount)));
        document.Blocks.Add(Line(LocalizationService.T("РАЗОМ") + ": " + Money(receipt.Total), true));
        foreach (var payment in receipt.Payments) document.Blocks.Add(Line(payment.Display + ": " + Money(payment.Amount)));
        if (receipt.Change.HasValue) document.Blocks.Add(Line(LocalizationService.T("Здача") + ": " + Money(receipt.Change.Value)));
        if (receipt.ReturnedAmount > 0) document.Blocks.Add(Line(LocalizationService.T("Повернено за продажем") + ": " + Money(receipt.ReturnedAmount)));
        document.Blocks.Add(Rule());
        document.Blocks.Add(Centered(LocalizationService.T("Не замінює фіскальний чек"), 10));
        return document;
    }

    /// <summary>
    /// Two decimals with the current culture's separators, followed by a localized currency word.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", LocalizationService.CurrentCulture) + " " + LocalizationService.T("грн");
    /// <summary>
    /// KeepTogether keeps the paragraph from being split across pages.
    /// </summary>
    private static Paragraph Line(string text, bool bold = false) => new Paragraph(new Run(text)) { Margin = new Thickness(0, 2, 0, 2), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, KeepTogether = true };
    private static Paragraph Centered(string text, double size) => new Paragraph(new Run(text)) { Margin = new Thickness(0, 2, 0, 2), TextAlignment = TextAlignment.Center, FontSize = size, FontWeight = FontWeights.Bold };
    /// <summary>
    /// An empty paragraph whose 1 DIP bottom border draws a horizontal rule.
    /// </summary>
    private static Paragraph Rule() => new Paragraph { BorderBrush = System.Windows.Media.Brushes.Black, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 5, 0, 5) };
}

/// <summary>
/// SaleId and ReturnId stay 0 when a message is not about a specific document.
/// </summary>
public sealed class MiniT400BackgroundStatusEventArgs : System.EventArgs {
    public string Message { get; set; }
    public bool RequiresAttention { get; set; }
    public long SaleId { get; set; }
    public long ReturnId { get; set; }
}

/// <summary>
/// Process-wide worker that drains pending MINI-T400ME documents in batches when signalled or every
/// 30 seconds, while the settings require fiscalization.
/// </summary>
public sealed class MiniT400BackgroundQueue : System.IDisposable {
    public static MiniT400BackgroundQueue Shared { get; } = new MiniT400BackgroundQueue();
    public event System.EventHandler<MiniT400BackgroundStatusEventArgs> StatusChanged;
    private readonly object _sync = new object();
    /// <summary>
    /// Holds one release at most; with _signalPending, any number of Signal calls before the loop
    /// wakes collapse into one extra pass.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _signal = new System.Threading.SemaphoreSlim(0, 1);
    private System.Threading.CancellationTokenSource _stop;
    private System.Threading.Tasks.Task _loop;
    /// <summary>
    /// 1 while a release is waiting for the loop; exchanged atomically so only the caller that
    /// changes it from 0 releases.
    /// </summary>
    private int _signalPending;

    private MiniT400BackgroundQueue() { }

    /// <summary>
    /// Returns early while a loop is running; otherwise replaces the cancellation source, starts a
    /// loop and signals an immediate pass.
    /// </summary>
    public void Start() {
        lock (_sync) {
            if (_loop != null && !_loop.IsCompleted) return;
            if (_stop != null) _stop.Dispose();
            _stop = new System.Threading.CancellationTokenSource();
            _loop = System.Threading.Tasks.Task.Run(() => RunAsync(_stop.Token));
        }
        Signal();
    }

    /// <summary>
    /// Reports the saved sale before any device work, then wakes the loop.
    /// </summary>
    public void SignalSale(long saleId, string saleNumber) {
        Raise(new MiniT400BackgroundStatusEventArgs {
            SaleId = saleId,
            Message = "Продаж " + saleNumber + " збережено. MINI-T400ME друкує чек у фоні; можна обслуговувати наступного клієнта."
        });
        Signal();
    }

    /// <summary>
    /// Starts the loop if needed, so no prior Start call is required.
    /// </summary>
    public void Signal() {
        Start();
        if (System.Threading.Interlocked.Exchange(ref _signalPending, 1) == 0) {
            // The catch covers a release that races with one already held by the one-slot
            // semaphore.
            try { _signal.Release(); } catch (System.Threading.SemaphoreFullException) { }
        }
    }

    /// <summary>
    /// A pass loads settings, stops unless fiscalization is required, processes up to 20 pending
    /// documents, reports each outcome and, if work remains, waits 15 seconds and signals again.
    /// </summary>
    private async System.Threading.Tasks.Task RunAsync(System.Threading.CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            try {
                // A timeout returns false but is not checked, so the pass still runs; the loop
                // therefore polls every 30 seconds.
                await _signal.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // Clearing the flag before the work lets signals arriving during this pass queue
                // the next one.
                System.Threading.Interlocked.Exchange(ref _signalPending, 0);
                var settings = new MiniT400SettingsService().Load();
                if (!MiniT400FiscalizationPolicy.IsRequired(settings)) continue;
                var service = new MiniT400Service();
                var summary = service.GetRecoverySummary();
                if (summary.PendingTotal <= 0) continue;
                // With 35 pending, this pass handles 20 and the check below sees the other 15.
                foreach (var outcome in service.ProcessPendingDocuments(Math.Min(20, summary.PendingTotal))) {
                    // Successful outcomes keep their message; failures get different prefixes for
                    // needing review and for staying in the queue.
                    Raise(new MiniT400BackgroundStatusEventArgs {
                        SaleId = outcome.SaleId,
                        ReturnId = outcome.ReturnId,
                        RequiresAttention = outcome.NeedsReview,
                        Message = outcome.Success ? outcome.Message : outcome.NeedsReview
                            ? "MINI-T400ME потребує звірки: " + outcome.Message
                            : "MINI-T400ME залишив документ у черзі: " + outcome.Message
                    });
                }
                var remaining = service.GetRecoverySummary();
                if (remaining.PendingTotal > 0) {
                    // The pause spaces retries; Signal then makes the next wait return at once
                    // instead of after 30 seconds.
                    await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
                    Signal();
                }
            } catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                break;
            } catch (Exception ex) {
                // Other failures are logged, reported without RequiresAttention, then followed by
                // a 30 second back-off; cancellation during it ends the loop.
                DiagnosticsService.WriteOperationalLog("mini-t400-background-queue", ex);
                Raise(new MiniT400BackgroundStatusEventArgs {
                    Message = "MINI-T400ME тимчасово недоступний. Чек надійно збережено в черзі; повтор буде автоматичним.",
                    RequiresAttention = false
                });
                try { await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false); }
                catch (System.OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Handler exceptions are logged and swallowed so a failing subscriber cannot stop a worker
    /// loop.
    /// </summary>
    private void Raise(MiniT400BackgroundStatusEventArgs args) {
        try { StatusChanged?.Invoke(this, args); }
        catch (Exception ex) { DiagnosticsService.WriteOperationalLog("mini-t400-background-status", ex); }
    }

    /// <summary>
    /// Cancels the loop and waits up to 2 seconds; the reference is cleared only if the loop
    /// finished and was not replaced meanwhile, after which Start can run a new one.
    /// </summary>
    public void Dispose() {
        Task loop;
        lock (_sync) {
            if (_stop != null) _stop.Cancel();
            loop = _loop;
        }
        if (loop != null) {
            try { loop.Wait(TimeSpan.FromSeconds(2)); }
            catch { }
            lock (_sync) if (_loop == loop && loop.IsCompleted) _loop = null;
        }
    }
}

/// <summary>
/// Worker for product jobs in MiniT400ProductQueueRepository: it recovers the day's jobs once per
/// device key, processes up to 20 due jobs a pass, publishes the summary in Current and sleeps
/// until the next attempt, midnight or a Signal. Enabled and PausedForEntitlement are refreshed
/// each pass.
/// </summary>
internal sealed class MiniT400ProductBackgroundQueue : System.IDisposable { internal static MiniT400ProductBackgroundQueue Shared { get; } = new MiniT400ProductBackgroundQueue(); internal event System.EventHandler StatusChanged; internal bool Enabled { get; private set; } internal bool PausedForEntitlement { get; private set; } internal NorvaFen.Data.MiniT400ProductQueueSummary Current { get; private set; } = new NorvaFen.Data.MiniT400ProductQueueSummary();
 private readonly object _sync=new object(); private readonly SemaphoreSlim _signal=new SemaphoreSlim(0,1); private CancellationTokenSource _stop; private Task _loop;
 public MiniT400ProductBackgroundQueue() { }
 /// <summary>
 /// When the database path, test context or QA data directory is overridden, Start and Signal do
 /// nothing.
 /// </summary>
 private bool TestIsolated() { return Database.IsDatabasePathOverridden || Database.IsAutomatedTestContext || AppPaths.IsQaDataDirectoryOverridden; }
 internal void Start() { if(TestIsolated())return; lock(_sync){ if(_loop!=null && !_loop.IsCompleted)return; if(_stop!=null)_stop.Dispose(); _stop=new CancellationTokenSource(); _loop=Task.Run(()=>RunAsync(_stop.Token)); } Signal(); }
 /// <summary>
 /// Unlike the sale queue, Signal never starts the loop; without a running loop it is ignored.
 /// </summary>
 internal void Signal() { if(TestIsolated())return; lock(_sync){ if(_loop==null||_loop.IsCompleted)return; } try{_signal.Release();} catch(System.Threading.SemaphoreFullException){} }
 /// <summary>
 /// With nothing pending the delay stays infinite, so only Signal or cancellation wakes it.
 /// Example: an attempt due in 0.3 s waits 1 s; one due at 02:00 when it is 23:00 waits 1 h, until
 /// local midnight. Recovery repeats when the device key changes or after disabled or paused
 /// passes; failures retry after 5 minutes.
 /// </summary>
 private async Task RunAsync(CancellationToken cancel){string recoveredKey=null; while(!cancel.IsCancellationRequested){TimeSpan delay=Timeout.InfiniteTimeSpan; try{var settings=new MiniT400SettingsService().Load(); Enabled=settings.Enabled && settings.AutoSyncPurchaseProducts; PausedForEntitlement=Enabled && !DesktopEntitlement.CanBusinessWrite(); var repo=new NorvaFen.Data.MiniT400ProductQueueRepository(); if(Enabled && !PausedForEntitlement){string key=NorvaFen.Data.MiniT400ProductQueueRepository.DeviceKey(settings); if(recoveredKey!=key){repo.RecoverToday(settings,DateTime.Now);recoveredKey=key;} var due=repo.Due(DateTime.Now,DateTime.UtcNow,20); foreach(var job in due){cancel.ThrowIfCancellationRequested();new MiniT400Service().ProcessProductJob(job,DateTime.Now,DateTime.UtcNow);} Current=repo.Summary(DateTime.Now); if(Current.Pending>0 && Current.NextAttemptUtc.HasValue){delay=Current.NextAttemptUtc.Value-DateTime.UtcNow; if(delay<TimeSpan.FromSeconds(1))delay=TimeSpan.FromSeconds(1); var toMidnight=DateTime.Today.AddDays(1).ToUniversalTime()-DateTime.UtcNow; if(toMidnight>TimeSpan.Zero && delay>toMidnight)delay=toMidnight;}} else {recoveredKey=null; Current=Enabled? repo.Summary(DateTime.Now):new NorvaFen.Data.MiniT400ProductQueueSummary();} Raise(); }catch(OperationCanceledException) when(cancel.IsCancellationRequested){break;}catch(Exception ex){DiagnosticsService.WriteOperationalLog("mini-product-worker",ex);delay=TimeSpan.FromMinutes(5);} try{await _signal.WaitAsync(delay,cancel).ConfigureAwait(false);}catch(OperationCanceledException){break;}}}
 private void Raise(){try{StatusChanged?.Invoke(this,EventArgs.Empty);}catch(Exception ex){DiagnosticsService.WriteOperationalLog("mini-product-status",ex);}}
 /// <summary>
 /// Only cancels without waiting; a job already inside ProcessProductJob may still finish after
 /// this returns.
 /// </summary>
 public void Dispose() { lock(_sync){ if(_stop==null)return; _stop.Cancel(); } }
}

/// <summary>
/// App_meta key whose value '1' marks the product job table as created.
/// </summary>
internal static class MiniT400ProductQueueSchema { internal const string Marker="mini_t400_product_queue_schema_version";
    /// <summary>
    /// Copies the database before migration unless the file is missing or the marker already holds
    /// '1'. The source opens read-only without pooling; copies go to MigrationBackups beside it
    /// when paths are overridden, otherwise to the backup directory. A UTC timestamp plus GUID
    /// keeps names unique, and an integrity_check result other than 'ok' throws
    /// InvalidDataException.
    /// </summary>
    internal static void BackupBeforeMigration(string path){ if(!File.Exists(path))return; var probe=new SQLite.SqliteConnectionStringBuilder{DataSource=path,Mode=SQLite.SqliteOpenMode.ReadOnly,Pooling=false}; using(var source=new SQLite.SqliteConnection(probe.ToString())){source.Open(); using(var markCommand=source.CreateCommand()){markCommand.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='app_meta'"; if(Convert.ToInt64(markCommand.ExecuteScalar())>0){markCommand.CommandText="SELECT value FROM app_meta WHERE key='"+Marker+"'"; if(Convert.ToString(markCommand.ExecuteScalar())=="1")return;}} var dir=Database.IsDatabasePathOverridden||AppPaths.IsQaDataDirectoryOverridden?Path.Combine(Path.GetDirectoryName(path),"MigrationBackups"):AppPaths.BackupDirectory; Directory.CreateDirectory(dir); var backup=Path.Combine(dir,"NorvaFen_before-mini-product-queue_"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss",CultureInfo.InvariantCulture)+"_"+Guid.NewGuid().ToString("N")+".db"); var target=new SQLite.SqliteConnectionStringBuilder{DataSource=backup,Pooling=false}; using(var destination=new SQLite.SqliteConnection(target.ToString())){destination.Open(); source.BackupDatabase(destination); using(var verify=destination.CreateCommand()){verify.CommandText="PRAGMA integrity_check"; if(Convert.ToString(verify.ExecuteScalar())!="ok")throw new InvalidDataException("Резервну копію перед оновленням черги MINI не підтверджено.");}}}
 }
 /// <summary>
 /// Creates the job table, one row per session and product with limited statuses and non-negative
 /// attempts, and an index on status, run day and next attempt, then writes the marker so later
 /// backups skip the copy. Repeat calls leave the existing table and index unchanged; app_meta must
 /// already exist.
 /// </summary>
 internal static void EnsureSchema(SQLite.SqliteConnection c){using(var m=c.CreateCommand()){m.CommandText="\nCREATE TABLE IF NOT EXISTS mini_t400_product_jobs (\n id INTEGER PRIMARY KEY AUTOINCREMENT,\n session_id INTEGER NOT NULL REFERENCES purchase_sessions(id),\n product_id INTEGER NOT NULL REFERENCES products(id),\n generation TEXT NOT NULL,\n source_posted_at TEXT NOT NULL,\n run_day TEXT NOT NULL,\n device_key TEXT NOT NULL,\n created_by INTEGER NULL REFERENCES users(id),\n status TEXT NOT NULL CHECK(status IN ('Pending','Confirmed','Attention','Cancelled')),\n attempts INTEGER NOT NULL DEFAULT 0 CHECK(attempts>=0),\n next_attempt_at TEXT NOT NULL,\n last_error TEXT NOT NULL DEFAULT '',\n verified_at TEXT,\n UNIQUE(session_id,product_id)\n);\nCREATE INDEX IF NOT EXISTS ix_mini_product_jobs_due ON mini_t400_product_jobs(status,run_day,next_attempt_at);\nINSERT OR REPLACE INTO app_meta(key,value) VALUES('"+Marker+"','1');"; m.ExecuteNonQuery();}
 }
}

}
