/*
 * Handles the "--accounting-connector" command line of the main executable by choosing a mode from
 * the second argument and mapping the outcome to an exit code: 0 for success, 1 for failure, 2
 * when the switch is absent. Serve runs the HTTP gateway while holding a per-installation named
 * mutex and stops when a named manual-reset event is set. Supervise holds its own mutex, checks
 * every second and starts a serve child process whenever the gateway mutex is free, and it can run
 * the internet relay on a separate backoff. SignalStop, SignalSupervisorStop and
 * IsSupervisorRunning let other processes act through the same named objects. Every name is built
 * from the source installation id under the Local\ prefix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NorvaFen.Infrastructure.Accounting;

/// <summary>
/// Автономні команди Connector. Вони виконуються в штатному NorvaFen.exe з --accounting-connector,
/// без окремої програми-обгортки.
/// </summary>
internal static class AccountingConnectorCommand
{
    private const string CommandSwitch = "--accounting-connector";

    /// <summary>
    /// Only the first argument is checked for the switch, case-insensitively.
    /// </summary>
    public static bool IsRequested(string[] args) =>
        args != null && args.Length != 0 && string.Equals(args[0], CommandSwitch, StringComparison.OrdinalIgnoreCase);

    public static int Run(string[] args)
    {
        // 2 tells the caller the switch was not given, unlike 1 for a failed command.
        if (!IsRequested(args)) return 2;
        try
        {
            SQLitePCL.Batteries_V2.Init();
            // With no mode argument the command serves.
            var mode = args.Length >= 2 ? args[1] : "serve";
            if (string.Equals(mode, "smoke", StringComparison.OrdinalIgnoreCase))
            {
                // smoke takes exactly three arguments: the switch, "smoke" and the report path.
                if (args.Length != 3)
                    throw new InvalidOperationException("Команда smoke вимагає шлях до нового звіту.");
                AccountingConnectorSmokeRunner.Run(args[2]);
                return 0;
            }
            if (string.Equals(mode, "lan-vpn-system", StringComparison.OrdinalIgnoreCase))
            {
                // Exactly four arguments: the switch, the mode, a path and a SHA-256 value.
                if (args.Length != 4)
                    throw new InvalidOperationException("Системна команда LAN/VPN вимагає шлях і SHA-256 одноразового запиту.");
                return AccountingLanVpnSystemProvisioner.RunPrivileged(args[2], args[3]);
            }

            // smoke and lan-vpn-system return before this step; every later mode runs after the
            // data layout is prepared and migrated.
            AppPaths.EnsureDataLayoutAndMigrateLegacy();
            // A third argument overrides the default configuration path and is made absolute
            // first.
            var configPath = args.Length >= 3
                ? Path.GetFullPath(args[2])
                : AppPaths.AccountingConnectorConfigurationPath;
            if (string.Equals(mode, "serve", StringComparison.OrdinalIgnoreCase))
                return Serve(configPath);
            // autostart is handled exactly like supervise.
            if (string.Equals(mode, "supervise", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mode, "autostart", StringComparison.OrdinalIgnoreCase))
                return Supervise(configPath);
            if (string.Equals(mode, "enable", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mode, "install-enable", StringComparison.OrdinalIgnoreCase))
            {
                Database.Initialize();
                var report = new AccountingConnectorLifecycleService().EnableSamePc();
                // EnableSamePc finishing without an exception still gives exit code 1 if its local
                // health check did not pass.
                return report.LocalHealthPassed ? 0 : 1;
            }
            if (string.Equals(mode, "disable", StringComparison.OrdinalIgnoreCase))
            {
                Database.Initialize();
                new AccountingConnectorLifecycleService().Disable();
                return 0;
            }
            if (string.Equals(mode, "uninstall", StringComparison.OrdinalIgnoreCase))
            {
                // Unlike enable and disable, uninstall does not initialize the database first.
                new AccountingConnectorLifecycleService().UninstallConnectorArtifacts();
                return 0;
            }
            if (string.Equals(mode, "probe", StringComparison.OrdinalIgnoreCase))
            {
                var config = AccountingConnectorConfiguration.Load(configPath);
                var probe = new AccountingConnectorDataSource().Probe(config.DatabasePath);
                // A probe that is not ready becomes an exception, which the catch below logs and
                // turns into exit code 1.
                if (!probe.IsReady) throw new InvalidOperationException(probe.Message);
                AccountingConnectorDiagnostics.Write("probe-ok", probe.StoreName);
                return 0;
            }
            // An unknown mode also ends in the catch and returns 1.
            throw new InvalidOperationException("Невідома команда Accounting Connector.");
        }
        catch (Exception ex)
        {
            AccountingConnectorDiagnostics.Write("command-failed", details: ex);
            return 1;
        }
    }

    public static void SignalStop(Guid sourceInstallationId)
    {
        // An empty id would name no installation, so nothing is signalled.
        if (sourceInstallationId == Guid.Empty) return;
        try
        {
            // If no process has created the event, there is nothing to stop and the method returns
            // quietly. All errors are swallowed.
            if (!EventWaitHandle.TryOpenExisting(StopEventName(sourceInstallationId), out var stop)) return;
            using (stop) stop.Set();
        }
        catch
        {
        }
    }

    public static void SignalSupervisorStop(Guid sourceInstallationId)
    {
        if (sourceInstallationId == Guid.Empty) return;
        try
        {
            if (!EventWaitHandle.TryOpenExisting(SupervisorStopEventName(sourceInstallationId), out var stop)) return;
            using (stop) stop.Set();
        }
        catch
        {
        }
    }

    /// <summary>
    /// True only while some other holder keeps the supervisor mutex; see IsMutexOwned.
    /// </summary>
    public static bool IsSupervisorRunning(Guid sourceInstallationId)
    {
        return IsMutexOwned(SupervisorMutexName(sourceInstallationId));
    }

    private static int Serve(string configPath)
    {
        var config = AccountingConnectorConfiguration.Load(configPath);
        // A disabled configuration exits with 0 and starts nothing.
        if (!config.Enabled) return 0;
        if (string.Equals(config.Mode, "LanVpn", StringComparison.Ordinal))
        {
            // In LanVpn mode the ownership manifest is checked before the mutex is taken. A throw
            // here reaches Run's catch and gives exit code 1.
            AccountingLanVpnSystemProvisioner.DemandOwnershipManifestMatches(
                AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(
                    config.ClientEndpointUrl,
                    config.TlsCertificateThumbprint,
                    config.FirewallRemoteAddresses));
        }

        // Mutex ідентифікує установку, а не лише вигляд БД: кілька локальних установок
        // можуть тимчасово читати різні бази, але не повинні мати право замінити Gateway.
        using (var instanceMutex = new Mutex(false, MutexName(config.SourceInstallationId)))
        {
            var ownsInstance = false;
            try
            {
                // Waits up to 8 seconds so a gateway that is shutting down can release the mutex.
                // An abandoned mutex is acquired and counts as owned.
                try { ownsInstance = instanceMutex.WaitOne(TimeSpan.FromSeconds(8), false); }
                catch (AbandonedMutexException) { ownsInstance = true; }
                // Another process already serves this installation, so this one exits with 0.
                if (!ownsInstance) return 0;

                using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset, StopEventName(config.SourceInstallationId)))
                using (var server = new AccountingConnectorServer(config, null))
                {
                    // A pool thread blocks on the stop event and then calls server.Stop, which
                    // ends the blocking Run below.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { stop.WaitOne(); server.Stop(); }
                        catch { }
                    });
                    server.Run();
                    return 0;
                }
            }
            finally
            {
                // The mutex is released only if it was acquired, since releasing an unowned mutex
                // throws.
                if (ownsInstance)
                {
                    try { instanceMutex.ReleaseMutex(); } catch { }
                }
            }
        }
    }

    private static int Supervise(string configPath)
    {
        var initial = AccountingConnectorConfiguration.Load(configPath);
        if (!initial.Enabled) return 0;
        using (var supervisorMutex = new Mutex(false, SupervisorMutexName(initial.SourceInstallationId)))
        {
            var ownsSupervisor = false;
            try
            {
                // A zero timeout makes a second supervisor for the same installation exit at once.
                try { ownsSupervisor = supervisorMutex.WaitOne(0, false); }
                catch (AbandonedMutexException) { ownsSupervisor = true; }
                if (!ownsSupervisor) return 0;

                using (var supervisorStop = new EventWaitHandle(false, EventResetMode.ManualReset, SupervisorStopEventName(initial.SourceInstallationId)))
                {
                    // Backoff for config errors and restarts: 1, 2, 4, 8, 16 and then a 30-second
                    // ceiling, reset to 1 once the gateway is seen running.
                    var delay = TimeSpan.FromSeconds(1);
                    var relayDelay = TimeSpan.FromSeconds(5);
                    // Starts at the current time, so the first loop pass may already run the
                    // relay.
                    var nextRelayAttemptUtc = DateTime.UtcNow;
                    var relayPublisher = new AccountingInternetRelayPublisher();
                    // Wakes every second and ends as soon as the supervisor stop event is set.
                    while (!supervisorStop.WaitOne(TimeSpan.FromSeconds(1)))
                    {
                        AccountingConnectorConfiguration current;
                        try
                        {
                            // A deleted configuration, a disabled one or a different installation
                            // id ends the supervisor normally.
                            if (!File.Exists(configPath)) break;
                            current = AccountingConnectorConfiguration.Load(configPath);
                            if (!current.Enabled || current.SourceInstallationId != initial.SourceInstallationId)
                                break;
                        }
                        catch (Exception ex)
                        {
                            AccountingConnectorDiagnostics.Write("supervisor-config-failed", details: ex);
                            // Waits out the backoff, but still leaves at once if stop is signalled
                            // meanwhile.
                            if (supervisorStop.WaitOne(delay)) break;
                            delay = NextDelay(delay);
                            continue;
                        }

                        // A free gateway mutex means no serve process is running, so a child is
                        // started.
                        if (!IsMutexOwned(MutexName(current.SourceInstallationId)))
                        {
                            try
                            {
                                StartServeChild(configPath);
                                AccountingConnectorDiagnostics.Write("supervisor-restart", current.Prefix);
                            }
                            catch (Exception ex)
                            {
                                AccountingConnectorDiagnostics.Write("supervisor-restart-failed", details: ex);
                            }
                            // Waiting after a start gives the child time to take the mutex before
                            // the next check.
                            if (supervisorStop.WaitOne(delay)) break;
                            delay = NextDelay(delay);
                        }
                        else
                        {
                            delay = TimeSpan.FromSeconds(1);
                        }

                        // Зовнішня публікація ізольована від локального Gateway: помилка мережі
                        // лише затримує повтор і не зупиняє як HTTP-сервер, так і LAN-трафік.
                        if (AccountingInternetRelayFeature.CompiledEnabled &&
                            current.InternetRelayEnabled &&
                            DateTime.UtcNow >= nextRelayAttemptUtc)
                        {
                            AccountingInternetRelayPublishResult result;
                            try
                            {
                                // The relay runs synchronously on the supervisor thread, so a slow
                                // publish delays the next gateway check.
                                result = relayPublisher.RunOnceAsync(current, CancellationToken.None)
                                    .GetAwaiter().GetResult();
                                AccountingConnectorDiagnostics.Write("internet-relay-ok",
                                    "Cursor=" + result.CursorAfter +
                                    ";Events=" + result.EventCount +
                                    (string.IsNullOrWhiteSpace(result.BatchId)
                                        ? string.Empty
                                        : ";BatchId=" + result.BatchId));
                                relayDelay = TimeSpan.FromSeconds(5);
                                // After a publish the next try comes 1 second later, otherwise
                                // after 15. Success also resets the failure backoff to 5 seconds.
                                nextRelayAttemptUtc = DateTime.UtcNow.AddSeconds(result.Published ? 1 : 15);
                            }
                            catch (Exception ex)
                            {
                                AccountingConnectorDiagnostics.Write("internet-relay-failed", details: ex);
                                // The current backoff schedules the retry before it grows: 5, 10,
                                // 20 and on up to 300 seconds.
                                nextRelayAttemptUtc = DateTime.UtcNow.Add(relayDelay);
                                relayDelay = NextRelayDelay(relayDelay);
                            }
                        }
                    }
                }
                return 0;
            }
            finally
            {
                if (ownsSupervisor)
                {
                    try { supervisorMutex.ReleaseMutex(); } catch { }
                }
            }
        }
    }

    private static void StartServeChild(string configPath)
    {
        // Uses the file location of the assembly containing this type as the program to start.
        var executablePath = typeof(AccountingConnectorCommand).Assembly.Location;
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            throw new InvalidOperationException("Не знайдено штатний NorvaFen.exe для запуску Gateway.");
        var start = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = "--accounting-connector serve \"" + configPath.Replace("\"", "\\\"") + "\"",
            WorkingDirectory = Path.GetDirectoryName(executablePath)!,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // Дочірній Gateway-процес готує HTTP-сервер і захоплює named mutex.
        Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// Probes a named mutex: returns true when it exists and cannot be taken immediately. If it can
    /// be taken, or was abandoned, it is released again and false is returned. A missing mutex or
    /// any error also returns false.
    /// </summary>
    private static bool IsMutexOwned(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        try
        {
            if (!Mutex.TryOpenExisting(name, out var mutex)) return false;
            using (mutex)
            {
                try
                {
                    if (!mutex.WaitOne(0, false)) return true;
                    mutex.ReleaseMutex();
                    return false;
                }
                catch (AbandonedMutexException)
                {
                    try { mutex.ReleaseMutex(); } catch { }
                    return false;
                }
            }
        }
        catch
        {
            return false;
        }
    }

    private static TimeSpan NextDelay(TimeSpan current)
    {
        // Doubles the delay within 1 to 30 seconds, for example 16 becomes 30 instead of 32.
        var seconds = Math.Min(30, Math.Max(1, current.TotalSeconds * 2));
        return TimeSpan.FromSeconds(seconds);
    }

    private static TimeSpan NextRelayDelay(TimeSpan current)
    {
        // Doubles within 5 to 300 seconds, for example 160 becomes 300 instead of 320.
        return TimeSpan.FromSeconds(Math.Min(300, Math.Max(5, current.TotalSeconds * 2)));
    }

    /// <summary>
    /// "N" formatting gives 32 hex digits without hyphens, and Local\ keeps the name within the
    /// current session.
    /// </summary>
    private static string MutexName(Guid sourceInstallationId) =>
        @"Local\NorvaFen.AccountingConnector.Mutex." + sourceInstallationId.ToString("N");

    private static string StopEventName(Guid sourceInstallationId) =>
        @"Local\NorvaFen.AccountingConnector.Stop." + sourceInstallationId.ToString("N");

    private static string SupervisorMutexName(Guid sourceInstallationId) =>
        @"Local\NorvaFen.AccountingConnector.Supervisor.Mutex." + sourceInstallationId.ToString("N");

    private static string SupervisorStopEventName(Guid sourceInstallationId) =>
        @"Local\NorvaFen.AccountingConnector.Supervisor.Stop." + sourceInstallationId.ToString("N");
}
