/*
 * Boots and shuts down the WPF desktop application. On startup it either runs a one-shot
 * accounting connector command and exits, or follows a fixed sequence. That sequence prepares the
 * data folders and settings, claims a session-wide named mutex so only one copy runs, and installs
 * crash handlers and window behaviours. It then checks the previous session's database, offering a
 * restore from the latest healthy backup, initializes the database, and runs several recovery
 * steps whose errors are only logged. Finally it shows the login window and starts backups and
 * cloud sync in the background. Shutdown funnels into CompleteLocalShutdown, which a lock and a
 * completion flag keep to a single run; _fatalException and _ownsMutex decide whether Exit may
 * touch the database at all.
 */
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Accounting;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;
using NorvaFen.Views;
using System.Windows;
using System.Windows.Threading;
namespace NorvaFen;

public partial class App
{
    /// <summary>
    /// Named mutex handle kept for the whole process lifetime; ReleaseSingleInstance releases and
    /// disposes it on exit.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// True only while this process holds the mutex. A blocked second copy leaves it false, so its
    /// Exit never checkpoints or backs up the database the first copy is using.
    /// </summary>
    private bool _ownsMutex;
    /// <summary>
    /// Set by startup failures and by the crash handlers. Once true, PrepareGracefulShutdownAsync
    /// returns at once and Exit skips the checkpoint and backup, leaving the database as it was
    /// after the failure.
    /// </summary>
    private bool _fatalException;
    /// <summary>
    /// Read and written under _shutdownLock; it keeps CompleteLocalShutdown's work to one run even
    /// when both the graceful path and App_OnExit call it.
    /// </summary>
    private bool _localShutdownCompleted;
    /// <summary>
    /// Shared by PrepareGracefulShutdownAsync and App_OnExit so the remote backup sync is attempted
    /// at most once per shutdown.
    /// </summary>
    private bool _remoteSyncAttempted;
    /// <summary>
    /// True when the process ran only as a connector command; App_OnExit then returns early,
    /// because none of the normal startup state was created.
    /// </summary>
    private bool _accountingConnectorCommandMode;
    private readonly StartupRecoveryService _recoveryService = new();
    private readonly BackupService _backupService = new();
    private readonly CloudSyncCoordinator _cloudSyncCoordinator = new();
    /// <summary>
    /// CompleteLocalShutdown can run on a thread-pool thread (through PrepareGracefulShutdownAsync)
    /// and on the UI thread (through Exit), so this lock serializes the two.
    /// </summary>
    private readonly object _shutdownLock = new();

    private void App_OnStartup(object sender, StartupEventArgs e)
    {

        // This check comes before any data layout, mutex or database work. A command invocation
        // can therefore run next to a normal instance, and the command's return value becomes the
        // process exit code.
        if (AccountingConnectorCommand.IsRequested(e.Args))
        {
            _accountingConnectorCommandMode = true;
            // OnExplicitShutdown stops WPF from ending the app based on its windows; only the
            // explicit Shutdown call below sets the exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(AccountingConnectorCommand.Run(e.Args));
            return;
        }
        // Records a named mark after each phase below. It is completed either when the login
        // window first renders or with "startup-failed" in the outer catch.
        var startupTiming = new StartupTiming("application-start");
        try
        {
            AppPaths.EnsureDataLayoutAndMigrateLegacy();
            startupTiming.Mark("data-layout");
            new RetailPriceSettingsService().LoadAndApply();
            // Localization must be ready before the first message box, because the MessageBox
            // wrapper passes every text and caption through LocalizationService.T. The
            // duplicate-instance notice below is the earliest such box.
            LocalizationService.Initialize(new LanguageSettingsService().Load().LanguageCode);
            UiLocalizationBehavior.Register();
            // A second copy shows a notice and exits with code 0 before crash handlers or any
            // database work. It does not own the mutex, so App_OnExit skips local shutdown for it.
            if (!AcquireSingleInstance())
            {
                MessageBox.Show(
                    "NorvaFen уже запущений на цьому комп'ютері.\n\n" +
                    "Одночасний запуск двох копій програми заблоковано для захисту бази даних.",
                    "NorvaFen вже працює",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown(0);
                return;
            }

            // Crash handlers are installed only after the mutex is owned. From here on a fatal
            // error sets _fatalException, which keeps Exit from checkpointing or backing up.
            RegisterCrashHandlers();
            EscapeCloseBehavior.Initialize();
            DialogKeyboardBehavior.Initialize();
            DataGridColumnLayoutBehavior.Initialize();

            var appearance = new AppearanceSettingsService();
            appearance.Apply(appearance.Load());
            // Both class handlers fire on Loaded for every Window created later, dialogs included.
            // The first applies the current appearance and the second attaches placement handling.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((windowSender, args) => AppearanceSettingsService.ApplyToWindow(windowSender as Window)));
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((windowSender, args) => WindowPlacementBehavior.Attach(windowSender as Window)));

            // Throws FileNotFoundException when the native SQLite library is missing from the
            // executable's folder. The outer catch turns that into the startup error dialog and
            // exit code 1, before any database call.
            EnsureNativeSqlitePresent();
            startupTiming.Mark("ui-and-settings");
            // Inspection runs before Database.Initialize, so a damaged file can be replaced from a
            // backup before anything opens it for normal work.
            var recovery = _recoveryService.InspectPreviousSession();
            startupTiming.Mark("database-health-and-recovery");
            if (!recovery.DatabaseWasHealthy)
            {
                var healthyBackup = _recoveryService.FindLatestHealthyBackup();
                // With no healthy backup the app exits with code 2 and leaves the working database
                // unchanged; _fatalException keeps Exit from checkpointing it.
                if (healthyBackup == null)
                {
                    MessageBox.Show(
                        $"{recovery.Message}\n\n" +
                        "NorvaFen не знайшов справної резервної копії для автоматичного відновлення. " +
                        "Робоча база залишена без змін.\n\n" +
                        $"Папка даних:\n{AppPaths.DataDirectory}",
                        "Потрібне відновлення",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    _fatalException = true;
                    Shutdown(2);
                    return;
                }

                // Yes is the default button, so Enter starts the restore. Closing the box without
                // choosing returns No through the MessageBox wrapper, which also ends with exit
                // code 2.
                var response = MessageBox.Show(
                    $"{recovery.Message}\n\n" +
                    $"Знайдено останню справну копію:\n{healthyBackup.CreatedAt:dd.MM.yyyy HH:mm:ss}\n\n" +
                    "Відновити її автоматично? Пошкоджена база не буде перезаписана без страховочної копії.",
                    "Аварійне відновлення NorvaFen",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.Yes);
                if (response != MessageBoxResult.Yes)
                {
                    _fatalException = true;
                    Shutdown(2);
                    return;
                }

                // Runs only after the user agreed; startup then goes on to Database.Initialize.
                _recoveryService.Restore(recovery, healthyBackup);
            }

            // Reached only when the health check passed or a restore completed.
            NorvaFen.Infrastructure.Database.Initialize();
            startupTiming.Mark("database-initialize");
            new AccountingConnectorLifecycleService().EnsureRunningIfEnabled();
            startupTiming.Mark("accounting-connector");
            // Each recovery step from here on has its own try. A failure is appended to that
            // step's log file and startup continues, and the empty inner catch stops a failed log
            // write from aborting startup.
            try
            {
                new NetworkIdentityService().EnsureDeviceIdentity();
            }
            catch (Exception identityError)
            {
                try
                {
                    File.AppendAllText(
                        AppPaths.NetworkSyncLogPath,
                        DateTime.Now.ToString("O") + " [identity-startup-error] " + identityError + Environment.NewLine);
                }
                catch
                {
                }
            }

            try
            {
                new FiscalStartupRecoveryService().Run();
            }
            catch (Exception recoveryError)
            {
                try
                {
                    File.AppendAllText(
                        AppPaths.CheckBoxLogPath,
                        DateTime.Now.ToString("O") + " [startup-recovery-error] " + recoveryError + Environment.NewLine);
                }
                catch
                {
                }
            }

            try
            {
                new MiniT400StartupRecoveryService().Run();
            }
            catch (Exception recoveryError)
            {
                try
                {
                    File.AppendAllText(
                        AppPaths.MiniT400LogPath,
                        DateTime.Now.ToString("O") + " [startup-recovery-error] " + recoveryError + Environment.NewLine);
                }
                catch
                {
                }
            }

            try
            {
                // This recovery runs only when the module is reported enabled; its errors go to
                // the operational log rather than to a dedicated file.
                if (NorvaFen.Infrastructure.ModuleRuntime.IsEnabled("native-prro"))
                {
                    new NorvaFen.Infrastructure.PrroAcquiringStartupRecoveryService().Recover();
                }
            }
            catch (Exception recoveryError) { try { NorvaFen.Infrastructure.DiagnosticsService.WriteOperationalLog("prro-acquiring-startup-recovery", recoveryError); } catch { } }

            startupTiming.Mark("local-identity-and-fiscal-recovery");
            // Paired with EndSession at the end of CompleteLocalShutdown. A fatal exit skips
            // CompleteLocalShutdown, so EndSession never runs for that session.
            _recoveryService.BeginSession();
            // The all-clear notice appears only when the last run ended uncleanly but its database
            // passed the check; damaged databases were handled above.
            if (recovery.PreviousSessionWasUnclean && recovery.DatabaseWasHealthy)
            {
                MessageBox.Show(
                    "Попередній запуск NorvaFen завершився некоректно " +
                    "(наприклад, зависання або вимкнення живлення).\n\n" +
                    "База пройшла повну перевірку: помилок не знайдено. " +
                    "Перед продовженням створено окрему страховочну копію.",
                    "Базу перевірено",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            var login = new LoginWindow();
            // Making the login window MainWindow also makes it the fallback owner that the
            // MessageBox wrapper uses.
            MainWindow = login;
            startupTiming.Mark("login-construction");
            // Timing ends on the first render, so the total includes drawing the login window and
            // not just constructing it.
            login.ContentRendered += (s, args) => startupTiming.Complete("login-rendered");
            login.Show();
            // Started after login.Show so backup and sync work does not delay the first window.
            QueueStartupBackupMaintenance();
            _cloudSyncCoordinator.Start();
        }
        catch (Exception ex)
        {
            // Any exception not caught by an inner step ends startup. The timing is closed, the
            // error is logged, a dialog shows the innermost cause, and the process exits with code
            // 1.
            startupTiming.Complete("startup-failed");
            _fatalException = true;
            _recoveryService.LogFatal(ex);
            ShowStartupError(ex);
            Shutdown(1);
        }
    }

    private void QueueStartupBackupMaintenance()
    {
        // The task is discarded, so its exceptions are caught inside. Daily backup runs first,
        // then rolling backup, then pending copies are pushed to remote storage.
        _ = Task.Run(async () =>
        {
            try
            {
                _backupService.EnsureDailyBackup();
                _backupService.EnsureRollingBackup();
                await _backupService.SyncPendingRemoteCopiesAsync().ConfigureAwait(false);
            }
            catch (Exception backupError)
            {
                // Резервне копіювання не повинно блокувати робочий запуск,
                // але причина мусить лишатися діагностованою.
                try
                {
                    File.AppendAllText(
                        AppPaths.BackupErrorLogPath,
                        DateTime.Now.ToString("O") + Environment.NewLine + backupError + Environment.NewLine);
                }
                catch
                {
                }
            }
        });
    }

    /// <summary>
    /// Runs on every exit path, including startup failures and a blocked second copy. Only a mutex
    /// owner that did not crash performs local shutdown here.
    /// </summary>
    private void App_OnExit(object sender, ExitEventArgs e)
    {
        if (_accountingConnectorCommandMode)
        {
            return;
        }

        try
        {
            // Disposed first, with its errors swallowed, so a sync fault cannot block the database
            // shutdown below.
            _cloudSyncCoordinator.Dispose();
        }
        catch
        {
        }

        if (!_fatalException && _ownsMutex)
        {
            try
            {
                // False selects a rolling backup rather than the end-of-day one. If
                // PrepareGracefulShutdownAsync already finished, the completed flag makes this
                // call a no-op.
                CompleteLocalShutdown(false);
            }
            catch
            {
            }

            if (!_remoteSyncAttempted)
            {
                try
                {
                    _remoteSyncAttempted = true;
                    // Blocks the UI thread for at most 2 seconds; a sync still running after that
                    // is left behind as the process ends.
                    _backupService.SyncPendingRemoteCopiesAsync().Wait(TimeSpan.FromSeconds(2));
                }
                catch
                {
                }
            }

        }

        ReleaseSingleInstance();
    }

    /// <summary>
    /// Waits up to 45 seconds for both fiscal services to finish their current work, then
    /// checkpoints and backs up, then gives remote sync 2 seconds. reportStage receives a title and
    /// a detail text for each stage. If either service does not quiesce in time, it throws
    /// TimeoutException. On any exception it cancels both quiesce requests before rethrowing.
    /// </summary>
    public async Task PrepareGracefulShutdownAsync(
        bool ensureEndOfDayBackup,
        Action<string, string>? reportStage = null)
    {
        if (_fatalException)
        {
            return;
        }

        bool fiscalQuiesced = false;
        bool miniT400Quiesced = false;

        try
        {
            reportStage?.Invoke(
                "Очікування фіскальних операцій…",
                "Нові запити CheckBox і MINI-T400ME вже призупинені. " +
                "NorvaFen чекає завершення поточних операцій, щоб не закрити SQLite посеред запису стану чека.");

            var shutdownTimeout = TimeSpan.FromSeconds(45);
            // Both waits start together and run in parallel, so the worst case is about 45 seconds
            // in total, not 90.
            var fiscalTask = FiscalReceiptProcessor.BeginShutdownQuiesceAsync(shutdownTimeout);
            var miniT400Task = MiniT400Service.BeginShutdownQuiesceAsync(shutdownTimeout);
            // WhenAll returns results in argument order: index 0 belongs to FiscalReceiptProcessor
            // and index 1 to MiniT400Service.
            var quiesceResults = await Task.WhenAll(fiscalTask, miniT400Task);
            fiscalQuiesced = quiesceResults[0];
            miniT400Quiesced = quiesceResults[1];

            if (!fiscalQuiesced || !miniT400Quiesced)
            {
                throw new TimeoutException(
                    "Одна з фіскальних операцій не завершилася за 45 секунд. " +
                    "NorvaFen залишено відкритим, щоб не перервати запис чека або синхронізацію РРО.");
            }

            reportStage?.Invoke(
                "Збереження локальної бази…",
                "Виконується SQLite WAL checkpoint і перевіряється локальна резервна копія. " +
                "Повторна копія за той самий день не створюється без потреби.");

            // Runs the checkpoint and backup on a thread-pool thread, so the UI thread stays free
            // to show the stage text.
            await Task.Run(() => CompleteLocalShutdown(ensureEndOfDayBackup));

            if (!_remoteSyncAttempted)
            {
                reportStage?.Invoke(
                    "Завершення резервного копіювання…",
                    "NorvaFen очікує віддалену синхронізацію не довше 2 секунд. Локальні дані вже збережені.");
                // The flag is set before the sync starts, so Exit will not begin a second sync
                // even if this one is still running.
                _remoteSyncAttempted = true;
                try
                {
                    var syncTask = _backupService.SyncPendingRemoteCopiesAsync();
                    // WhenAny finishes at whichever comes first, and it does not rethrow the
                    // sync's exception. The catch below therefore sees only errors thrown while
                    // the sync is being started.
                    await Task.WhenAny(syncTask, Task.Delay(TimeSpan.FromSeconds(2)));
                }
                catch (Exception syncError)
                {
                    try
                    {
                        File.AppendAllText(
                            AppPaths.BackupErrorLogPath,
                            DateTime.Now.ToString("O") + Environment.NewLine + syncError + Environment.NewLine);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
            FiscalReceiptProcessor.CancelShutdownQuiesce();
            MiniT400Service.CancelShutdownQuiesce();
            throw;
        }
    }

    /// <summary>
    /// Performs the database side of shutdown once, under _shutdownLock: checkpoint, then backup,
    /// then pool clearing, then EndSession. The completed flag is set only at the end, so if the
    /// checkpoint throws, a later call tries again.
    /// </summary>
    private void CompleteLocalShutdown(bool ensureEndOfDayBackup)
    {
        lock (_shutdownLock)
        {
            if (_localShutdownCompleted)
            {
                return;
            }

            // Явно переносимо WAL до єдиного SQLite-файла перед процесом копії та завершенням роботи.
            Database.CheckpointWalAndTruncate();

            // The backup runs after the checkpoint so it copies a single file with the WAL already
            // merged in. Backup errors are only logged, so the session is still ended.
            try
            {
                if (ensureEndOfDayBackup)
                {
                    _backupService.EnsureShutdownBackup(DateTime.Today);
                }
                else
                {
                    _backupService.EnsureRollingBackup();
                }
            }
            catch (Exception backupError)
            {
                try
                {
                    File.AppendAllText(
                        AppPaths.BackupErrorLogPath,
                        DateTime.Now.ToString("O") + Environment.NewLine + backupError + Environment.NewLine);
                }
                catch
                {
                }
            }

            // Закриваємо пулові з'єднання ADO.NET перед завершенням роботи.
            try
            {
                // Closes pooled connections so the process no longer holds the database files open
                // as it ends.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            }
            catch
            {
            }

            // Runs last, after the pools are cleared. If the checkpoint throws, neither this call
            // nor the flag is reached.
            _recoveryService.EndSession();
            _localShutdownCompleted = true;
        }
    }

    private void ReleaseSingleInstance()
    {
        // Only the owner releases. ReleaseMutex throws ApplicationException when the calling
        // thread does not own the mutex, and the empty catch absorbs that.
        if (_ownsMutex && _singleInstanceMutex != null)
        {
            try
            {
                _singleInstanceMutex.ReleaseMutex();
            }
            catch
            {
            }

            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            _ownsMutex = false;
        }
    }

    private bool AcquireSingleInstance()
    {
        // The Local\ prefix scopes the name to the current Windows session, so copies in other
        // user sessions do not block this one.
        _singleInstanceMutex = new Mutex(false, @"Local\NorvaFen.SingleInstance.v011");

        try
        {
            // A zero timeout tests the mutex without waiting: it returns true if acquired and
            // false if another process holds it.
            _ownsMutex = _singleInstanceMutex.WaitOne(0, false);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the previous owner ended without releasing it. The wait
            // still grants ownership, so this process counts as the owner.
            _ownsMutex = true;
        }

        return _ownsMutex;
    }

    /// <summary>
    /// Hooks three sources: UI-thread exceptions, unhandled exceptions anywhere in the domain, and
    /// faulted tasks whose exceptions were never observed.
    /// </summary>
    private void RegisterCrashHandlers()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // e.Handled is left unset, so the exception continues as unhandled after it has been
        // logged.
        _fatalException = true;

        _recoveryService.LogFatal(e.Exception);
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        _fatalException = true;

        // ExceptionObject is typed as object, so a value that is not an Exception is wrapped using
        // its string form, giving LogFatal an Exception in every case.
        _recoveryService.LogFatal(
            e.ExceptionObject as Exception ??
            new Exception(Convert.ToString(e.ExceptionObject)));
    }

    /// <summary>
    /// Unlike the other two handlers, this one does not set _fatalException, so a failed background
    /// task does not cancel the normal shutdown checkpoint and backup.
    /// </summary>
    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Збій фонової задачі не повинен зникнути безслідно:
        // записуємо його в журнал і позначаємо як оброблений.
        NorvaFen.Infrastructure.DiagnosticsService.WriteOperationalLog("unobserved-task", e.Exception);
        e.SetObserved();
    }

    /// <summary>
    /// Writes a diagnostic file with process bitness, directories and the full exception chain,
    /// then shows only the innermost message. For example, an outer exception wrapping a
    /// FileNotFoundException displays the FileNotFoundException text.
    /// </summary>
    private static void ShowStartupError(Exception ex)
    {
        var root = ex;
        while (root.InnerException != null) root = root.InnerException;
        // Stays null if reading the log path throws; the dialog then leaves out the log location.
        string? logFile = null;
        try
        {
            logFile = AppPaths.StartupErrorLogPath;
            // WriteAllText overwrites the file, so it holds only the latest startup failure.
            File.WriteAllText(logFile,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                "Process: " + (Environment.Is64BitProcess ? "x64" : "x86") + Environment.NewLine +
                "OS 64-bit: " + Environment.Is64BitOperatingSystem + Environment.NewLine +
                "Base directory: " + AppDomain.CurrentDomain.BaseDirectory + Environment.NewLine +
                "Data directory: " + AppPaths.DataDirectory + Environment.NewLine +
                Environment.NewLine + ex);
        }
        catch
        {
        }

        string message = "Не вдалося запустити NorvaFen.\n\n" + "Причина: " + root.Message;
        if (!string.IsNullOrWhiteSpace(logFile))
            message += "\n\nТехнічний журнал:\n" + logFile;

        MessageBox.Show(message, "Помилка запуску", MessageBoxButton.OK, MessageBoxImage.Error);
    }
    private static void EnsureNativeSqlitePresent()
    {
        // Resolved against the application's base directory rather than the working directory, so
        // launching from another folder does not affect the check.
        string expected = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "e_sqlite3.dll");
        if (!File.Exists(expected))
            throw new FileNotFoundException(
                "Не знайдено e_sqlite3.dll поруч із NorvaFen.exe. Перезбери v0.24.4 після NuGet Restore і запускай програму з усієї папки bin, а не копіюй лише NorvaFen.exe.",
                expected);
    }
}
