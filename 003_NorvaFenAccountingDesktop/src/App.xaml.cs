/*
 * Drives desktop process startup and shutdown. OnStartup checks command-line modes in a fixed
 * order: design preview, dependency probe, startup smoke, workspace smoke, acceptance. The first
 * enabled one takes over, with preview opening a window and the others shutting down with an exit
 * code. Otherwise it preflights paths, locks the data root against a second instance, wraps the
 * startup coordinator in a run marker, authenticates, opens the main window and starts background
 * imports. _startupStage advances before each step so failures are reported against the running
 * step. OnExit releases the scheduler, the lock and any preview folder.
 */
using System;
using System.IO;
using System.Windows;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Last stage reached; the OnStartup catch block reports it unless the exception carries
        /// its own stage.
        /// </summary>
        private string _startupStage = "BOOT";
        /// <summary>
        /// Held from a successful TryAcquire until OnExit disposes it, so a second process on the
        /// same data root exits with code 3.
        /// </summary>
        private AccountingSingleInstanceGuard _singleInstance;
        /// <summary>
        /// Set while the dispatcher handler shows its message box, whose nested message loop can
        /// raise another dispatcher exception; a re-entrant call returns at once.
        /// </summary>
        private bool _handlingUnhandled;
        /// <summary>
        /// Non-null only between Begin and Complete, that is while the startup coordinator runs.
        /// </summary>
        private AccountingStartupRunMarkerReport _startupMarker;
        /// <summary>
        /// Set only in design-preview mode; OnExit deletes this folder when the runner accepts it
        /// as disposable.
        /// </summary>
        private string _designPreviewRoot;
        private AccountingBackgroundImportScheduler _backgroundImports;
        protected void OnStartup(object sender, StartupEventArgs e)
        {
            // Attached first so faults outside the try below, such as later UI-thread exceptions,
            // still reach diagnostics.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            try
            {
                _startupStage = "COMMAND_LINE";
                AccountingDesignResourceVerifier.DemandCurrent(this);
                AccountingDesignPreviewOptions previewOptions = AccountingDesignPreviewCommandLine.Parse(e == null ? null : e.Args);
                // Preview is checked before path preflight and the instance lock, so it runs
                // without them and gives MainWindow no startup result or session.
                if (previewOptions.Enabled)
                {
                    _startupStage = "DESIGN_PREVIEW";
                    AccountingDesignPreviewResult result = AccountingDesignPreviewRunner.Prepare();
                    _designPreviewRoot = result.RootPath;
                    MainWindow previewWindow = new MainWindow(result.Runtime, null, null);
                    previewWindow.Title = "NorvaFen Бухгалтерія · безпечний дизайн-preview";
                    MainWindow = previewWindow;
                    previewWindow.Show();
                    _startupStage = "RUNNING_DESIGN_PREVIEW";
                    return;
                }
                // Each diagnostic mode below ends with Shutdown: code 0 on pass, otherwise its own
                // code (probe 5, startup smoke 4, workspace smoke 6, acceptance 2).
                AccountingManagedDependencyProbeOptions dependencyProbeOptions = AccountingManagedDependencyProbeCommandLine.Parse(e == null ? null : e.Args);
                if (dependencyProbeOptions.Enabled)
                {
                    AccountingManagedDependencyProbeResult dependencyProbe = AccountingManagedDependencyProbeRunner.Run(dependencyProbeOptions);
                    Shutdown(dependencyProbe.Passed ? 0 : 5);
                    return;
                }
                AccountingStartupSmokeOptions startupSmokeOptions = AccountingStartupSmokeCommandLine.Parse(e == null ? null : e.Args);
                if (startupSmokeOptions.Enabled)
                {
                    AccountingStartupSmokeRunResult smoke = AccountingStartupSmokeRunner.Run(startupSmokeOptions);
                    Shutdown(smoke.Passed ? 0 : 4);
                    return;
                }
                AccountingWorkspaceSmokeOptions workspaceSmokeOptions = AccountingWorkspaceSmokeCommandLine.Parse(e == null ? null : e.Args);
                if (workspaceSmokeOptions.Enabled)
                {
                    AccountingWorkspaceSmokeResult workspaceSmoke = AccountingWorkspaceSmokeRunner.Run(workspaceSmokeOptions);
                    Shutdown(workspaceSmoke.Passed ? 0 : 6);
                    return;
                }
                AccountingAcceptanceOptions acceptanceOptions = AccountingAcceptanceCommandLine.Parse(e == null ? null : e.Args);
                if (acceptanceOptions.Enabled)
                {
                    AccountingAcceptanceRunResult acceptance = AccountingAcceptanceRunner.Run(acceptanceOptions);
                    Shutdown(acceptance.Passed ? 0 : 2);
                    return;
                }
                _startupStage = "PATH_PREFLIGHT";
                // Preflight runs before the instance lock, and its report is passed on to the
                // coordinator.
                AccountingStartupPathReport pathPreflight = AccountingStartupPathPreflight.Run(AccountingAppPaths.DataRoot, AccountingAppPaths.DatabasePath, AccountingAppPaths.BackupRoot);
                AccountingStartupPathPreflight.DemandPassed(pathPreflight);
                _startupStage = "SINGLE_INSTANCE";
                if (!AccountingSingleInstanceGuard.TryAcquire(AccountingAppPaths.DataRoot, out _singleInstance))
                {
                    System.Windows.MessageBox.Show("NorvaFen Бухгалтерія вже запущена для цієї бази даних.\n\nЗакрийте інше вікно програми й повторіть спробу.",
                        "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information);
                    Shutdown(3);
                    return;
                }
                _startupStage = "STARTUP_MARKER";
                // Begun before the coordinator runs; PreviousMarkerFound tells the coordinator
                // whether an earlier marker was already present.
                _startupMarker = AccountingStartupRunMarker.Begin(AccountingAppPaths.DataRoot, DateTime.UtcNow);
                _startupStage = "STARTUP_COORDINATOR";
                AccountingStartupResult startup = AccountingStartupCoordinator.Run(
                    AccountingAppPaths.DataRoot,
                    AccountingAppPaths.DatabasePath,
                    AccountingAppPaths.BackupRoot,
                    DateTime.UtcNow,
                    pathPreflight,
                    _startupMarker.PreviousMarkerFound);
                // Reached only if the coordinator returns; on a throw the marker is not completed
                // and the field keeps it.
                AccountingStartupRunMarker.Complete(_startupMarker);
                _startupMarker = null;
                _startupStage = "AUTHENTICATION";
                // With WPF's default shutdown mode, closing the login dialog while no other window
                // is open would end the application. Explicit mode keeps it alive until the main
                // window is shown, after which shutdown follows that window.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                AccountingUserSession session = AccountingAuthenticationDialog.AuthenticateOrCreateAdministrator(startup.Runtime);
                if (session == null)
                {
                    // A null session exits with 0, not an error code.
                    Shutdown(0);
                    return;
                }
                _startupStage = "MAIN_WINDOW";
                MainWindow window = new MainWindow(startup.Runtime, startup, session);
                MainWindow = window;
                window.Show();
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                // Scheduled NorvaFen imports run only beside the signed-in main window.
                _backgroundImports = new AccountingBackgroundImportScheduler(startup.Runtime);
                _backgroundImports.Start();
                _startupStage = "RUNNING";
            }
            catch (Exception ex)
            {
                // Example: a plain exception from the coordinator reports STARTUP_COORDINATOR,
                // while an AccountingStartupStageException supplies its own Stage.
                string stage = ex is AccountingStartupStageException ? ((AccountingStartupStageException)ex).Stage : _startupStage;
                // The returned diagnostics path is folded into the user message.
                string path = AccountingStartupDiagnostics.TryWriteFailure(SafeDiagnosticDataRoot(), stage, ex);
                System.Windows.MessageBox.Show(AccountingStartupUserMessagePolicy.Build(stage, ex, path), "Помилка запуску", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(-1);
            }
        }
        protected override void OnExit(ExitEventArgs e)
        {
            // Detached first, so faults during the cleanup below no longer reach the domain
            // handler.
            AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
            try
            {
                if (_backgroundImports != null) _backgroundImports.Dispose();
                if (_singleInstance != null) _singleInstance.Dispose();
                // _designPreviewRoot is set only in preview mode, so in a normal run this check
                // sees null.
                if (AccountingDesignPreviewRunner.IsDisposableRoot(_designPreviewRoot))
                {
                    // Pooled SQLite connections can keep database files open and make the folder
                    // deletion fail, so pools are cleared first.
                    try { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); }
                    catch { /* best effort only for isolated design preview */ }
                    try { Directory.Delete(Path.GetFullPath(_designPreviewRoot), true); }
                    catch { /* never delete another path */ }
                }
            }
            finally
            {
                // The fields are cleared and base.OnExit runs even if a Dispose above throws.
                _singleInstance = null;
                _backgroundImports = null;
                _designPreviewRoot = null;
                base.OnExit(e);
            }
        }
        private void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so a placeholder InvalidOperationException
            // is logged then, or when the args are null.
            try { AccountingStartupDiagnostics.TryWriteFailure(SafeDiagnosticDataRoot(), "UNHANDLED_DOMAIN",
                (e == null ? null : e.ExceptionObject as Exception) ?? new InvalidOperationException("Unhandled non-Exception domain failure.")); }
            catch { /* process is already failing; never mask the original fault */ }
        }
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (_handlingUnhandled) return;
            _handlingUnhandled = true;
            try
            {
                string path = AccountingStartupDiagnostics.TryWriteFailure(SafeDiagnosticDataRoot(), "UNHANDLED_UI", e.Exception);
                System.Windows.MessageBox.Show("У програмі сталася неочікувана помилка. Роботу буде завершено, щоб не продовжувати у невідомому стані." + DiagnosticHint(path),
                    "NorvaFen Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Error);
                // Handled stops WPF's default crash for this exception; Shutdown(-2) then ends the
                // application.
                e.Handled = true;
                Shutdown(-2);
            }
            finally { _handlingUnhandled = false; }
        }

        /// <summary>
        /// Returns empty when resolving DataRoot throws, so the handlers do not fail again on the
        /// path lookup.
        /// </summary>
        private static string SafeDiagnosticDataRoot()
        {
            try { return AccountingAppPaths.DataRoot; }
            catch { return string.Empty; }
        }

        private static string DiagnosticHint(string path)
        {
            // A null or blank path adds nothing; otherwise the path follows after a blank line.
            return string.IsNullOrWhiteSpace(path) ? string.Empty : "\n\nДіагностика: " + path;
        }
    }
}
