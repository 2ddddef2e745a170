/*
 * Turns a local accounting gateway on, reconfigures it, repairs it and turns it off, keeping
 * several pieces of state in step. That state is a configuration file holding a hash of the token,
 * a protected token, a manifest, two app_meta rows in the database, a per-user Run autostart value
 * and, for LanVpn mode, machine-wide system objects. Enable-style operations check that the
 * database identity matches the configuration, then save the token, configuration, manifest and
 * meta flags. They then register autostart, launch or signal a supervisor process of this same
 * executable, and poll an HTTP probe until it reports the expected identity. Teardown operations
 * stop the supervisor before removing system objects and then delete local state.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure.Accounting
{
    internal sealed class AccountingConnectorLifecycleService
    {
        /// <summary>
        /// Loopback ports from 19443 to 19463 inclusive, 21 candidates, are tried in ascending
        /// order when same-PC mode needs a new port.
        /// </summary>
        private const int FirstLoopbackPort = 19443;
        private const int LastLoopbackPort = 19463;
        /// <summary>
        /// Relative subkey under HKEY_CURRENT_USER. The value named below holds the command line
        /// returned by ExpectedAutostartCommand.
        /// </summary>
        private const string AutostartRegistryPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string AutostartValueName = "NorvaFen Accounting Connector";

        /// <summary>
        /// Reads identity, readiness and outbox counters from a database path. Every operation that
        /// writes the configuration or restarts the host first passes its result through
        /// DemandIdentity or an equivalent check.
        /// </summary>
        private readonly AccountingConnectorDataSource _source = new AccountingConnectorDataSource();
        /// <summary>
        /// Holds the plaintext gateway token. The configuration stores only its Sha256, so the two
        /// must be saved together, and TokenMatches is used to detect a stale or foreign token.
        /// </summary>
        private readonly AccountingConnectorSecretStore _secrets = new AccountingConnectorSecretStore(null);

        /// <summary>
        /// Builds a read-only status snapshot and never throws for a missing or unreadable
        /// configuration. A load failure is surfaced as LastError instead, and it takes precedence
        /// over the runtime's own last error.
        /// </summary>
        public AccountingConnectorState GetState()
        {
            // Probes the database currently in use, not the configured DatabasePath, so the status
            // shows the store the application is working on even when the gateway points
            // elsewhere.
            var probe = _source.Probe(Database.EffectiveDatabasePath);
            AccountingConnectorConfiguration config = null;
            string configError = null;
            try
            {
                if (File.Exists(AppPaths.AccountingConnectorConfigurationPath))
                    config = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            }
            catch (Exception ex)
            {
                configError = ex.GetBaseException().Message;
            }

            var runtime = AccountingConnectorDiagnostics.LoadStatus();
            // Enabled needs both the configuration flag and the app_meta flag equal to "1". A
            // configuration left enabled while the database row says "0" is reported as disabled.
            // Mode falls back to "Disabled" when no configuration exists.
            var state = new AccountingConnectorState
            {
                Enabled = config != null && config.Enabled && ReadEnabledMeta(),
                Configured = config != null,
                AutostartConfigured = IsAutostartConfigured(),
                InternetRelayEnabled = config?.InternetRelayEnabled == true,
                Mode = config?.Mode ?? "Disabled",
                EndpointUrl = ClientEndpoint(config),
                GatewayInstanceId = config?.GatewayInstanceId,
                SourceInstallationId = probe.SourceInstallationId,
                StoreGlobalId = probe.StoreGlobalId,
                StoreName = probe.StoreName,
                SchemaVersion = probe.SchemaVersion,
                OutboxEventCount = probe.OutboxEventCount,
                OutboxMaxId = probe.OutboxMaxId,
                LastSuccessfulRequestAtUtc = runtime?.LastSuccessfulRequestAtUtc,
                LastError = configError ?? runtime?.LastError,
                Message = probe.IsReady ? probe.Message : probe.Message ?? "База NorvaFen недоступна.",
                ConnectedClients = AccountingConnectorClientActivityStore.Load()
            };
            return state;
        }

        /// <summary>
        /// Gate used before a pairing code is created. It requires both enable flags, an identity
        /// match for both the active database and the configured database path, and a stored token
        /// whose hash matches. It then gives the gateway 4 seconds to pass the local health probe.
        /// </summary>
        public AccountingConnectorState VerifyInternetPairingSource()
        {
            if (!File.Exists(AppPaths.AccountingConnectorConfigurationPath) || !ReadEnabledMeta())
                throw new InvalidOperationException("Спочатку натисніть «Увімкнути для цього ПК» в розділі захищеного підключення.");

            var config = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            if (!config.Enabled)
                throw new InvalidOperationException("Підключення Бухгалтерії вимкнене. Спочатку натисніть «Увімкнути для цього ПК».");

            var currentProbe = _source.Probe(Database.EffectiveDatabasePath);
            // The active database and the configured one are checked separately. If the user has
            // switched databases since enabling, the first check fails even when the configured
            // file is still intact.
            DemandIdentity(config, currentProbe);
            var desktopProbe = _source.Probe(config.DatabasePath);
            DemandIdentity(config, desktopProbe);

            var token = _secrets.LoadToken();
            if (string.IsNullOrWhiteSpace(token) || !config.TokenMatches(token))
                throw new InvalidOperationException("Не вдалося прочитати чинний захищений секрет Gateway. Виконайте «Перевірити / відновити»; код не створено.");

            // WaitForLocalHealth reports failure through LocalHealthPassed rather than an
            // exception, so the flag is turned into an exception here.
            var state = WaitForLocalHealth(config, token, TimeSpan.FromSeconds(4));
            if (!state.LocalHealthPassed)
                throw new InvalidOperationException("Підключення увімкнене, але Gateway не пройшов перевірку з’єднання та ідентичності. Натисніть «Перевірити / відновити» і повторіть створення коду.");
            return state;
        }

        /// <summary>
        /// Enables loopback-only mode for the current database. The result is returned even when
        /// the health probe fails; callers must inspect LocalHealthPassed.
        /// </summary>
        public AccountingConnectorState EnableSamePc()
        {
            var probe = _source.Probe(Database.EffectiveDatabasePath);
            if (!probe.IsReady)
                throw new InvalidOperationException(probe.Message);

            AccountingConnectorConfiguration existing = null;
            if (File.Exists(AppPaths.AccountingConnectorConfigurationPath))
                existing = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            // Refuses to overwrite a configuration that belongs to another installation or store.
            // The store id comparison ignores case and the installation id is compared as a Guid.
            // Re-binding goes through RebindToCurrentDatabase instead.
            if (existing != null && (existing.SourceInstallationId != probe.SourceInstallationId ||
                !string.Equals(existing.StoreGlobalId, probe.StoreGlobalId, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Збережена конфігурація належить іншій базі NorvaFen. Автоматична заміна identity заблокована; скористайтеся контрольованим перенесенням/перепідключенням.");

            var existingToken = _secrets.LoadToken();
            bool rotated = false;
            // Reuses the stored token only when it is present, a configuration exists and its hash
            // matches. Otherwise a new token is generated. TokenRotated is reported only when an
            // earlier configuration existed, because a first-time enable is not a rotation.
            if (string.IsNullOrWhiteSpace(existingToken) || existing == null || !existing.TokenMatches(existingToken))
            {
                existingToken = AccountingConnectorConfiguration.NewToken();
                rotated = existing != null;
            }

            var prefix = existing != null && IsLoopbackPrefix(existing.Prefix)
                ? existing.Prefix
                : "http://127.0.0.1:" + FindFreeLoopbackPort().ToString(CultureInfo.InvariantCulture) + "/";

            // GatewayInstanceId survives re-enables and is only minted, as an upper-case
            // hyphenated Guid, when no configuration exists. The TLS and firewall fields are
            // cleared because same-PC mode uses neither. The internet relay setting carries over.
            var config = new AccountingConnectorConfiguration
            {
                GatewayInstanceId = existing?.GatewayInstanceId ?? Guid.NewGuid().ToString("D").ToUpperInvariant(),
                DatabasePath = probe.DatabasePath,
                Prefix = prefix,
                TokenSha256 = AccountingConnectorConfiguration.Sha256(existingToken),
                SourceInstallationId = probe.SourceInstallationId,
                StoreGlobalId = probe.StoreGlobalId,
                Enabled = true,
                Mode = "SamePc",
                ClientEndpointUrl = prefix,
                TlsCertificateThumbprint = null,
                FirewallRemoteAddresses = null,
                InternetRelayEnabled = existing?.InternetRelayEnabled ?? false
            };
            // The token is written before the configuration so that a configuration on disk never
            // carries a hash whose token was not yet saved. The host is restarted only after the
            // manifest, meta flags and autostart are all in place.
            _secrets.SaveToken(existingToken);
            config.Save(AppPaths.AccountingConnectorConfigurationPath);
            WriteManifest(config, probe);
            WriteEnabledMeta(true, "SamePc");
            RegisterAutostart();
            RestartBackground(config.SourceInstallationId);
            var state = WaitForLocalHealth(config, existingToken, TimeSpan.FromSeconds(8));
            state.TokenRotated = rotated;
            return state;
        }

        /// <summary>
        /// Enables the LAN/VPN endpoint, which needs elevated system changes. Any failure after
        /// those changes rolls back both the system objects and the previous local state before the
        /// original exception is rethrown.
        /// </summary>
        public AccountingConnectorState EnableLanVpn(
            string endpointUrl,
            string certificateThumbprint,
            string remoteAddresses)
        {
            var probe = _source.Probe(Database.EffectiveDatabasePath);
            if (!probe.IsReady)
                throw new InvalidOperationException(probe.Message);

            AccountingConnectorConfiguration existing = null;
            if (File.Exists(AppPaths.AccountingConnectorConfigurationPath))
                existing = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            if (existing != null && (existing.SourceInstallationId != probe.SourceInstallationId ||
                !string.Equals(existing.StoreGlobalId, probe.StoreGlobalId, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Збережена конфігурація належить іншій базі NorvaFen. Скористайтеся контрольованим перепідключенням.");
            // An already active LanVpn gateway is not reinstalled here. Changing its parameters
            // goes through UpdateLanVpn, which stops the host first.
            if (existing != null && existing.Enabled && string.Equals(existing.Mode, "LanVpn", StringComparison.Ordinal))
                throw new InvalidOperationException("LAN/VPN Gateway уже активний. Для повторної перевірки використайте «Перевірити / відновити».");

            // The readiness plan validates the endpoint, certificate and remote address list. When
            // it is not ready its TLS message, or a generic one, becomes the exception. Nothing
            // has been changed at that point.
            var plan = AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(
                endpointUrl, certificateThumbprint, remoteAddresses);
            if (!plan.Ready)
                throw new InvalidOperationException(plan.Tls?.Message ?? "LAN/VPN endpoint не готовий.");

            // Preserve and roll back the protected Gateway token if the
            // subsequent elevated system mutation is refused or fails.
            var previousToken = _secrets.LoadToken();
            var existingToken = previousToken;
            bool rotated = false;
            // Unlike EnableSamePc, rotated is set even on first enable. It is masked with existing
            // != null when the state is returned, so the reported flag has the same meaning in
            // both modes.
            if (string.IsNullOrWhiteSpace(existingToken) || existing == null ||
                !existing.TokenMatches(existingToken))
            {
                existingToken = AccountingConnectorConfiguration.NewToken();
                rotated = true;
            }

            // Called outside the try block. If the elevated install is refused or throws, the
            // rollback below does not run, because nothing local has been written yet and the
            // previous token and configuration remain as they were.
            AccountingLanVpnSystemProvisioner.InstallElevated(
                plan.Tls.EndpointUrl,
                plan.Tls.CertificateThumbprint,
                plan.FirewallRemoteAddresses);
            try
            {
                // The host listens on the wildcard HTTPS prefix on port 9443, while clients are
                // given the plan's endpoint URL. ClientEndpoint returns ClientEndpointUrl for this
                // mode, so health checks and the manifest use the client-facing address.
                var config = new AccountingConnectorConfiguration
                {
                    GatewayInstanceId = existing?.GatewayInstanceId
                        ?? Guid.NewGuid().ToString("D").ToUpperInvariant(),
                    DatabasePath = probe.DatabasePath,
                    Prefix = "https://+:9443/",
                    ClientEndpointUrl = plan.Tls.EndpointUrl,
                    TlsCertificateThumbprint = plan.Tls.CertificateThumbprint,
                    FirewallRemoteAddresses = plan.FirewallRemoteAddresses,
                    TokenSha256 = AccountingConnectorConfiguration.Sha256(existingToken),
                    SourceInstallationId = probe.SourceInstallationId,
                    StoreGlobalId = probe.StoreGlobalId,
                    Enabled = true,
                    Mode = "LanVpn",
                    InternetRelayEnabled = existing?.InternetRelayEnabled ?? false
                };

                _secrets.SaveToken(existingToken);
                config.Save(AppPaths.AccountingConnectorConfigurationPath);
                WriteManifest(config, probe);
                WriteEnabledMeta(true, "LanVpn");
                RegisterAutostart();
                RestartBackground(config.SourceInstallationId);
                // The 12-second health window is longer than the same-PC one. A failed health
                // check still returns normally, so the catch below mainly handles save, meta,
                // autostart or process-start errors.
                var state = WaitForLocalHealth(config, existingToken, TimeSpan.FromSeconds(12));
                state.TokenRotated = rotated && existing != null;
                return state;
            }
            catch
            {
                try
                {
                    // Undoes the elevated install first, so the machine-wide objects never outlive
                    // the local configuration that owns them.
                    AccountingLanVpnSystemProvisioner.RemoveElevated();
                }
                catch
                {
                    // A removal failure must not mask the original error.
                }
                // Restore the operator-visible Gateway state after any
                // installer refusal or local commit error.
                if (!string.IsNullOrWhiteSpace(previousToken))
                    _secrets.SaveToken(previousToken);
                else
                    _secrets.Delete();
                try
                {
                    // With a previous configuration, that configuration, its manifest and meta
                    // flags are rewritten, and its host is restarted only if it was enabled.
                    // Without one, every file this call created is removed and the meta flags read
                    // as disabled.
                    if (existing != null)
                    {
                        existing.Save(AppPaths.AccountingConnectorConfigurationPath);
                        WriteManifest(existing, probe);
                        WriteEnabledMeta(existing.Enabled, existing.Mode);
                        if (existing.Enabled)
                        {
                            RegisterAutostart();
                            RestartBackground(existing.SourceInstallationId);
                        }
                    }
                    else
                    {
                        DeleteConnectorFile(AppPaths.AccountingConnectorConfigurationPath);
                        DeleteConnectorFile(AppPaths.AccountingConnectorManifestPath);
                        WriteEnabledMeta(false, "Disabled");
                        UnregisterAutostart();
                    }
                }
                catch
                {
                    // Preserve the original actionable failure.
                }
                // A bare throw rethrows the original exception with its stack trace, not any error
                // from the rollback steps.
                throw;
            }
        }

        /// <summary>
        /// Changes the endpoint, certificate or allowed addresses of an active LanVpn gateway while
        /// keeping its token and GatewayInstanceId. Clients that are already paired therefore keep
        /// their secret.
        /// </summary>
        public AccountingConnectorState UpdateLanVpn(
            string endpointUrl,
            string certificateThumbprint,
            string remoteAddresses)
        {
            var config = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            if (!config.Enabled || !string.Equals(config.Mode, "LanVpn", StringComparison.Ordinal))
                throw new InvalidOperationException("Контрольоване оновлення доступне лише для активного LAN/VPN Gateway.");
            var token = _secrets.LoadToken();
            if (string.IsNullOrWhiteSpace(token) || !config.TokenMatches(token))
                throw new InvalidOperationException("Захищений токен Gateway відсутній або не збігається; оновлення заблоковано.");

            var probe = _source.Probe(config.DatabasePath);
            DemandIdentity(config, probe);
            var plan = AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(
                endpointUrl, certificateThumbprint, remoteAddresses);
            if (!plan.Ready)
                throw new InvalidOperationException(plan.Tls?.Message ?? "Нові LAN/VPN-параметри не готові.");

            // The host and its supervisor are stopped before the elevated update, so the listener
            // and firewall objects are not replaced under a running host. WaitForSupervisorStop
            // gives up after about 5 seconds without throwing.
            AccountingConnectorCommand.SignalStop(config.SourceInstallationId);
            AccountingConnectorCommand.SignalSupervisorStop(config.SourceInstallationId);
            WaitForSupervisorStop(config.SourceInstallationId);
            try
            {
                AccountingLanVpnSystemProvisioner.UpdateElevated(
                    plan.Tls.EndpointUrl,
                    plan.Tls.CertificateThumbprint,
                    plan.FirewallRemoteAddresses);
            }
            catch
            {
                // Restart the host with the unchanged configuration.
                try
                {
                    // On a failed system update the configuration has not been touched, so
                    // restarting with it brings back the previous endpoint.
                    RegisterAutostart();
                    RestartBackground(config.SourceInstallationId);
                }
                catch
                {
                    // Preserve the original provisioning error.
                }
                throw;
            }

            // The in-memory configuration is changed only after the system objects already reflect
            // the new values, so the file on disk never points at objects that do not exist.
            config.ClientEndpointUrl = plan.Tls.EndpointUrl;
            config.TlsCertificateThumbprint = plan.Tls.CertificateThumbprint;
            config.FirewallRemoteAddresses = plan.FirewallRemoteAddresses;

            try
            {
                // The commit is tried twice with the same token. All its steps overwrite rather
                // than append, so the retry rewrites the same content. If both attempts fail, the
                // two exceptions are wrapped together in an AggregateException and the message
                // tells the operator not to create a new secret, because the system already uses
                // the new parameters.
                return CommitLanVpnConfiguration(config, probe, token);
            }
            catch (Exception firstCommitFailure)
            {
                try
                {
                    return CommitLanVpnConfiguration(config, probe, token);
                }
                catch (Exception retryFailure)
                {
                    throw new InvalidOperationException(
                        "Системні LAN/VPN-параметри оновлено, але локальну конфігурацію не вдалося підтвердити. " +
                        "Не створюйте новий секрет; повторіть цю саму операцію або виконайте контрольоване вимкнення.",
                        new AggregateException(firstCommitFailure, retryFailure));
                }
            }
        }

        /// <summary>
        /// Re-applies an enabled configuration without changing its token or identity. In LanVpn
        /// mode it first heals missing system objects, then rewrites local state and restarts the
        /// host.
        /// </summary>
        public AccountingConnectorState Repair()
        {
            var config = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            if (!config.Enabled)
                throw new InvalidOperationException("Accounting Connector вимкнений.");
            var token = _secrets.LoadToken();
            if (string.IsNullOrWhiteSpace(token) || !config.TokenMatches(token))
                throw new InvalidOperationException("Захищений токен відсутній або належить іншому Windows-користувачу/ПК. Виконайте явне оновлення секрету.");
            var probe = _source.Probe(config.DatabasePath);
            DemandIdentity(config, probe);
            if (string.Equals(config.Mode, "LanVpn", StringComparison.Ordinal))
            {
                // The plan is rebuilt from the stored values rather than from user input, so a
                // repair can only restore what was previously approved.
                var plan = AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(
                    config.ClientEndpointUrl,
                    config.TlsCertificateThumbprint,
                    config.FirewallRemoteAddresses);
                // Validate the existing machine-wide ownership manifest before
                // healing incomplete system objects.
                AccountingLanVpnSystemProvisioner.DemandOwnershipManifestMatches(plan);
                bool objectsComplete = AccountingLanVpnSystemProvisioner.SystemObjectsComplete(plan);
                // The host is stopped and elevated work requested only when system objects are
                // incomplete, so a routine repair of a healthy LanVpn setup needs no elevation.
                if (!objectsComplete)
                {
                    AccountingConnectorCommand.SignalStop(config.SourceInstallationId);
                    AccountingConnectorCommand.SignalSupervisorStop(config.SourceInstallationId);
                    WaitForSupervisorStop(config.SourceInstallationId);
                    try
                    {
                        AccountingLanVpnSystemProvisioner.UpdateElevated(
                            plan.Tls.EndpointUrl,
                            plan.Tls.CertificateThumbprint,
                            plan.FirewallRemoteAddresses);
                    }
                    catch
                    {
                        // A later repair can retry.
                        try
                        {
                            RegisterAutostart();
                            RestartBackground(config.SourceInstallationId);
                        }
                        catch
                        {
                            // Preserve the original system-setup error.
                        }
                        throw;
                    }
                }
            }

            // The probe's DatabasePath replaces the stored one before saving. The identity has
            // already been proven equal, so this only updates how the path is recorded.
            config.DatabasePath = probe.DatabasePath;
            config.Save(AppPaths.AccountingConnectorConfigurationPath);
            WriteManifest(config, probe);
            WriteEnabledMeta(true, config.Mode);
            RegisterAutostart();
            RestartBackground(config.SourceInstallationId);
            return WaitForLocalHealth(config, token, TimeSpan.FromSeconds(8));
        }

        /// <summary>
        /// Returns a pairing payload that embeds the plaintext token. It is produced only after
        /// mode, token hash, database identity, system-object ownership and a 4-second HTTPS health
        /// probe have all passed.
        /// </summary>
        public string CreateLanVpnProtectedLinkPayload()
        {
            var config = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            if (!config.Enabled || !string.Equals(config.Mode, "LanVpn", StringComparison.Ordinal))
                throw new InvalidOperationException("Спочатку активуйте LAN/VPN Gateway і дочекайтеся успішної перевірки.");
            var token = _secrets.LoadToken();
            if (string.IsNullOrWhiteSpace(token) || !config.TokenMatches(token))
                throw new InvalidOperationException("Захищений токен LAN/VPN Gateway відсутній або не збігається.");
            var probe = _source.Probe(config.DatabasePath);
            DemandIdentity(config, probe);
            var plan = AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(
                config.ClientEndpointUrl,
                config.TlsCertificateThumbprint,
                config.FirewallRemoteAddresses);
            AccountingLanVpnSystemProvisioner.DemandOwnershipManifestMatches(plan);
            var state = WaitForLocalHealth(config, token, TimeSpan.FromSeconds(4));
            if (!state.LocalHealthPassed)
                throw new InvalidOperationException("LAN/VPN Gateway не пройшов HTTPS health test. Виконайте «Перевірити / відновити» перед створенням файла.");
            return AccountingPairingArtifactService.BuildLanVpnPayload(config, probe, token);
        }

        /// <summary>
        /// Replaces the token unconditionally. Any previously paired client stops matching once the
        /// host restarts with the new hash. The configuration is forced to Enabled while its stored
        /// Mode is kept.
        /// </summary>
        public AccountingConnectorState RotateToken()
        {
            var config = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            var probe = _source.Probe(config.DatabasePath);
            DemandIdentity(config, probe);
            // There is no enabled-state check before this point, so rotating also re-enables a
            // configuration that Disable left on disk with Enabled false.
            var token = AccountingConnectorConfiguration.NewToken();
            config.TokenSha256 = AccountingConnectorConfiguration.Sha256(token);
            config.Enabled = true;
            _secrets.SaveToken(token);
            config.Save(AppPaths.AccountingConnectorConfigurationPath);
            WriteManifest(config, probe);
            WriteEnabledMeta(true, config.Mode);
            RegisterAutostart();
            RestartBackground(config.SourceInstallationId);
            var state = WaitForLocalHealth(config, token, TimeSpan.FromSeconds(8));
            state.TokenRotated = true;
            return state;
        }

        /// <summary>
        /// Turning the relay off is always allowed. Turning it on requires the build-time feature
        /// flag.
        /// </summary>
        public AccountingConnectorState SetInternetRelayEnabled(bool enabled)
        {
            if (enabled && !AccountingInternetRelayFeature.CompiledEnabled)
                throw new InvalidOperationException("Internet relay ще проходить перевірку й не активований у цій збірці.");
            var config = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            if (!config.Enabled)
                throw new InvalidOperationException("Спочатку увімкніть локальний Accounting Connector.");
            var probe = _source.Probe(config.DatabasePath);
            DemandIdentity(config, probe);
            config.InternetRelayEnabled = enabled;
            // Only the configuration and the supervisor are touched. The manifest and meta flags
            // are not rewritten, and no stop signal is sent, so StartSupervisorBackground does
            // nothing if a supervisor is already running.
            config.Save(AppPaths.AccountingConnectorConfigurationPath);
            RegisterAutostart();
            StartSupervisorBackground(config.SourceInstallationId);
            AccountingConnectorDiagnostics.Write(enabled ? "internet-relay-enabled" : "internet-relay-disabled", null, null);
            return GetState();
        }

        /// <summary>
        /// Read-only comparison used before a rebind. It throws only when the active database is
        /// not ready or the configuration cannot be loaded. With no configuration, the previous id
        /// is Guid.Empty and IdentityChanged is false.
        /// </summary>
        public AccountingConnectorRebindPreview PreviewRebindToCurrentDatabase()
        {
            AccountingConnectorConfiguration previous = null;
            if (File.Exists(AppPaths.AccountingConnectorConfigurationPath))
                previous = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            var current = _source.Probe(Database.EffectiveDatabasePath);
            if (!current.IsReady)
                throw new InvalidOperationException(current.Message);
            return new AccountingConnectorRebindPreview
            {
                PreviousGatewayInstanceId = previous?.GatewayInstanceId,
                PreviousSourceInstallationId = previous?.SourceInstallationId ?? Guid.Empty,
                PreviousStoreGlobalId = previous?.StoreGlobalId,
                CurrentSourceInstallationId = current.SourceInstallationId,
                CurrentStoreGlobalId = current.StoreGlobalId,
                CurrentStoreName = current.StoreName,
                IdentityChanged = previous != null &&
                    (previous.SourceInstallationId != current.SourceInstallationId ||
                     !string.Equals(previous.StoreGlobalId, current.StoreGlobalId, StringComparison.OrdinalIgnoreCase))
            };
        }

        public AccountingConnectorState RebindToCurrentDatabase()
        {
            // Calling the preview first means an unready active database throws before anything is
            // disabled or deleted.
            var preview = PreviewRebindToCurrentDatabase();
            // Revoke the old Gateway credential and stop its Desktop host before
            // publishing the new identity. The next enable operation generates
            // a fresh token and registers the same-PC host.
            AccountingConnectorConfiguration previous = null;
            if (File.Exists(AppPaths.AccountingConnectorConfigurationPath))
                previous = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            if (previous != null)
            {
                // The configuration is saved as disabled before the stop signals. If a later step
                // fails, the old identity is left switched off rather than running.
                previous.Enabled = false;
                previous.Save(AppPaths.AccountingConnectorConfigurationPath);
                AccountingConnectorCommand.SignalStop(previous.SourceInstallationId);
                AccountingConnectorCommand.SignalSupervisorStop(previous.SourceInstallationId);
                // The same 5-second, 100 ms poll as WaitForSupervisorStop, but without the extra
                // settle delay.
                var stopDeadline = DateTime.UtcNow.AddSeconds(5);
                while (AccountingConnectorCommand.IsSupervisorRunning(previous.SourceInstallationId) &&
                       DateTime.UtcNow < stopDeadline)
                    Thread.Sleep(100);
                // System objects are removed when the old mode was LanVpn or when an ownership
                // manifest exists for any other reason, such as a configuration that was lost.
                if (string.Equals(previous.Mode, "LanVpn", StringComparison.Ordinal) ||
                    AccountingLanVpnSystemProvisioner.HasOwnershipManifest)
                    AccountingLanVpnSystemProvisioner.RemoveElevated();
            }
            UnregisterAutostart();
            WriteEnabledMeta(false, "Disabled");
            _secrets.Delete();
            DeleteConnectorFile(AppPaths.AccountingConnectorManifestPath);
            DeleteConnectorFile(AppPaths.AccountingConnectorRuntimeStatusPath);
            DeleteConnectorFile(AppPaths.AccountingConnectorClientsPath);
            DeleteConnectorFile(AppPaths.AccountingInternetRelayPendingPath);
            // Every connector file is deleted, including the configuration, so EnableSamePc below
            // sees no existing configuration. It therefore generates a new token, a new
            // GatewayInstanceId and a new loopback port for the current database.
            DeleteConnectorFile(AppPaths.AccountingConnectorConfigurationPath);
            AccountingConnectorDiagnostics.Write("rebind-approved", "IdentityChanged=" + preview.IdentityChanged, null);
            return EnableSamePc();
        }

        /// <summary>
        /// Switches the gateway off but keeps the configuration file with Enabled false and Mode
        /// "Disabled". Its identity and GatewayInstanceId are therefore reused by a later
        /// EnableSamePc, which has to mint a new token because the secret is deleted here.
        /// </summary>
        public void Disable()
        {
            AccountingConnectorConfiguration config = null;
            if (File.Exists(AppPaths.AccountingConnectorConfigurationPath))
                config = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            if (config != null)
            {
                AccountingConnectorCommand.SignalStop(config.SourceInstallationId);
                // Signal the durable supervisor before clearing the same-PC
                // registration, so a concurrent logon cannot immediately revive
                // it while it is still running.
                AccountingConnectorCommand.SignalSupervisorStop(config.SourceInstallationId);
                WaitForSupervisorStop(config.SourceInstallationId);
            }
            // && binds tighter than ||, so this branch runs when the loaded configuration is
            // LanVpn, or whenever an ownership manifest exists even without a configuration.
            if (config != null && string.Equals(config.Mode, "LanVpn", StringComparison.Ordinal) ||
                AccountingLanVpnSystemProvisioner.HasOwnershipManifest)
            {
                // Remove the LAN/VPN system objects after the host has been
                // stopped and before the local configuration is revoked.
                AccountingLanVpnSystemProvisioner.RemoveElevated();
            }
            if (config != null)
            {
                config.Enabled = false;
                config.Mode = "Disabled";
                config.Save(AppPaths.AccountingConnectorConfigurationPath);
            }
            // Runtime status and the client activity file are kept, unlike in
            // UninstallConnectorArtifacts.
            WriteEnabledMeta(false, "Disabled");
            UnregisterAutostart();
            _secrets.Delete();
            DeleteConnectorFile(AppPaths.AccountingConnectorManifestPath);
            DeleteConnectorFile(AppPaths.AccountingInternetRelayPendingPath);
            AccountingConnectorDiagnostics.Write("disabled", null, null);
        }

        /// <summary>
        /// Best-effort cleanup that continues when the configuration is unreadable. Only the
        /// system-object removal is allowed to throw.
        /// </summary>
        public void UninstallConnectorArtifacts()
        {
            AccountingConnectorConfiguration config = null;
            try
            {
                if (File.Exists(AppPaths.AccountingConnectorConfigurationPath))
                    config = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            }
            catch
            {
                // The configuration may be unreadable; still clear the
                // autostart entry and the connector state.
            }
            // Autostart is removed first, so a logon during cleanup cannot restart a host whose
            // files are about to be deleted.
            UnregisterAutostart();
            if (config != null)
            {
                // Stop the host before removing the system objects, the secret
                // and the configuration.
                AccountingConnectorCommand.SignalStop(config.SourceInstallationId);
                AccountingConnectorCommand.SignalSupervisorStop(config.SourceInstallationId);
                WaitForSupervisorStop(config.SourceInstallationId);
            }
            if (config != null && string.Equals(config.Mode, "LanVpn", StringComparison.Ordinal) ||
                AccountingLanVpnSystemProvisioner.HasOwnershipManifest)
            {
                // Revoke the machine-wide LAN/VPN objects before the local
                // connector files are deleted.
                AccountingLanVpnSystemProvisioner.RemoveElevated();
            }
            _secrets.Delete();
            DeleteConnectorFile(AppPaths.AccountingConnectorManifestPath);
            DeleteConnectorFile(AppPaths.AccountingConnectorRuntimeStatusPath);
            DeleteConnectorFile(AppPaths.AccountingConnectorClientsPath);
            DeleteConnectorFile(AppPaths.AccountingInternetRelayPendingPath);
            DeleteConnectorFile(AppPaths.AccountingConnectorConfigurationPath);
            // The meta flags are written only when the database file exists, and any error is
            // ignored, so uninstalling works without a usable database.
            try
            {
                if (File.Exists(Database.EffectiveDatabasePath))
                    WriteEnabledMeta(false, "Disabled");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Startup hook that never throws. It quietly returns unless the meta flag is on, the
        /// configuration exists and is enabled, and a non-blank token is stored. The token hash is
        /// not compared here. Failures are logged as "autostart-failed".
        /// </summary>
        public void EnsureRunningIfEnabled()
        {
            try
            {
                if (!ReadEnabledMeta() || !File.Exists(AppPaths.AccountingConnectorConfigurationPath))
                    return;
                var config = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
                if (!config.Enabled || string.IsNullOrWhiteSpace(_secrets.LoadToken()))
                    return;
                RegisterAutostart();
                StartSupervisorBackground(config.SourceInstallationId);
            }
            catch (Exception ex)
            {
                AccountingConnectorDiagnostics.Write("autostart-failed", null, ex);
            }
        }

        /// <summary>
        /// Polls the gateway's v1/probe endpoint with the bearer token until it returns this
        /// configuration's gateway id and database identity, or until the timeout passes. The
        /// do-while makes at least one attempt even with a zero timeout. Each attempt may block up
        /// to 1.5 seconds and is followed by a 150 ms pause after a failure, so a 4-second window
        /// allows only a few attempts.
        /// </summary>
        private AccountingConnectorState WaitForLocalHealth(AccountingConnectorConfiguration config, string token, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            Exception last = null;
            do
            {
                try
                {
                    var endpoint = new Uri(ClientEndpoint(config));
                    var request = (HttpWebRequest)WebRequest.Create(new Uri(endpoint, "v1/probe"));
                    request.Method = "GET";
                    // Redirects are not followed, so only the configured endpoint itself can
                    // satisfy the check.
                    request.AllowAutoRedirect = false;
                    request.Timeout = 1500;
                    request.ReadWriteTimeout = 1500;
                    request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                    // The internal-health header is sent with every probe attempt alongside the
                    // bearer token.
                    request.Headers["X-NorvaFen-Accounting-Internal-Health"] = "1";
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        var health = AccountingConnectorJson.Deserialize<AccountingConnectorProbeResponse>(reader.ReadToEnd());
                        // Any mismatch in protocol "1", gateway id, readiness, installation id or
                        // store id is treated like a connection failure, so another process on the
                        // port cannot pass the check.
                        if (response.StatusCode != HttpStatusCode.OK || health == null ||
                            health.ProtocolVersion != "1" ||
                            !string.Equals(health.GatewayInstanceId, config.GatewayInstanceId, StringComparison.OrdinalIgnoreCase) ||
                            health.Probe == null || !health.Probe.IsReady ||
                            health.Probe.SourceInstallationId != config.SourceInstallationId ||
                            !string.Equals(health.Probe.StoreGlobalId, config.StoreGlobalId, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("Локальний health test повернув іншу identity або protocol.");
                        return BuildState(config, health.Probe, true, "Локальний health test пройдено.");
                    }
                }
                catch (Exception ex)
                {
                    last = ex;
                    Thread.Sleep(150);
                }
            } while (DateTime.UtcNow < deadline);
            // On timeout the state is built from a direct database probe. LastError is the base
            // message of the last failure, replacing the runtime's own error.
            var probe = _source.Probe(config.DatabasePath);
            var state = BuildState(config, probe, false, "Gateway налаштовано, але локальний health test не пройдено.");
            state.LastError = last != null ? last.GetBaseException().Message : null;
            return state;
        }

        /// <summary>
        /// Writes the LanVpn configuration, manifest and meta, then restarts and waits 12 seconds
        /// for health. Every step overwrites, which lets UpdateLanVpn call it a second time after a
        /// failure.
        /// </summary>
        private AccountingConnectorState CommitLanVpnConfiguration(
            AccountingConnectorConfiguration config,
            AccountingConnectorProbe probe,
            string token)
        {
            config.Save(AppPaths.AccountingConnectorConfigurationPath);
            WriteManifest(config, probe);
            WriteEnabledMeta(true, "LanVpn");
            RegisterAutostart();
            RestartBackground(config.SourceInstallationId);
            return WaitForLocalHealth(config, token, TimeSpan.FromSeconds(12));
        }

        /// <summary>
        /// Configured is always true because a configuration is passed in. With a null probe, the
        /// identity falls back to the configuration and the outbox counters to 0.
        /// </summary>
        private static AccountingConnectorState BuildState(AccountingConnectorConfiguration config, AccountingConnectorProbe probe, bool health, string message)
        {
            var runtime = AccountingConnectorDiagnostics.LoadStatus();
            return new AccountingConnectorState
            {
                Enabled = config.Enabled,
                Configured = true,
                AutostartConfigured = IsAutostartConfigured(),
                InternetRelayEnabled = config.InternetRelayEnabled,
                LocalHealthPassed = health,
                Mode = config.Mode,
                EndpointUrl = ClientEndpoint(config),
                GatewayInstanceId = config.GatewayInstanceId,
                SourceInstallationId = probe?.SourceInstallationId ?? config.SourceInstallationId,
                StoreGlobalId = probe?.StoreGlobalId ?? config.StoreGlobalId,
                StoreName = probe?.StoreName,
                SchemaVersion = probe?.SchemaVersion,
                OutboxEventCount = probe?.OutboxEventCount ?? 0,
                OutboxMaxId = probe?.OutboxMaxId ?? 0,
                LastSuccessfulRequestAtUtc = runtime?.LastSuccessfulRequestAtUtc,
                LastError = runtime?.LastError,
                Message = message,
                ConnectedClients = AccountingConnectorClientActivityStore.Load()
            };
        }

        /// <summary>
        /// Throws when the probe is missing or not ready, or when the installation Guid or the
        /// case-insensitive store id differs from the configuration.
        /// </summary>
        private static void DemandIdentity(AccountingConnectorConfiguration config, AccountingConnectorProbe probe)
        {
            if (probe == null || !probe.IsReady)
                throw new InvalidOperationException(probe?.Message ?? "База NorvaFen недоступна.");
            if (probe.SourceInstallationId != config.SourceInstallationId ||
                !string.Equals(probe.StoreGlobalId, config.StoreGlobalId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Ідентичність бази змінилася; Repair заблоковано.");
        }

        /// <summary>
        /// Database path, identity, store name and schema come from the probe, not the
        /// configuration. ProtectedTokenPath records where the secret lives, not the token itself.
        /// UpdatedAtUtc uses the round-trip "o" format.
        /// </summary>
        private static void WriteManifest(AccountingConnectorConfiguration config, AccountingConnectorProbe probe)
        {
            var manifest = new AccountingConnectorManifest
            {
                ManifestVersion = 1,
                Product = "NorvaFen",
                ProtocolVersion = "1",
                GatewayInstanceId = config.GatewayInstanceId,
                Mode = config.Mode,
                EndpointUrl = ClientEndpoint(config),
                DatabasePath = probe.DatabasePath,
                SourceInstallationId = probe.SourceInstallationId,
                StoreGlobalId = probe.StoreGlobalId,
                StoreName = probe.StoreName,
                SchemaVersion = probe.SchemaVersion,
                ProtectedTokenPath = AppPaths.AccountingConnectorSecretsPath,
                Enabled = config.Enabled,
                UpdatedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
            manifest.Save();
        }

        /// <summary>
        /// Returns true only for the exact string "1". A missing row gives an empty string from
        /// Convert.ToString(null), and any database error gives false.
        /// </summary>
        private static bool ReadEnabledMeta()
        {
            try
            {
                using (var connection = Database.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT value FROM app_meta WHERE key='accounting_connector_enabled' LIMIT 1;";
                    var value = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    return string.Equals(value, "1", StringComparison.Ordinal);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both rows are written in one committed transaction, so the enabled flag and the mode
        /// change together. A null mode is stored as "Disabled". Unlike ReadEnabledMeta, errors
        /// propagate.
        /// </summary>
        private static void WriteEnabledMeta(bool enabled, string mode)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT OR REPLACE INTO app_meta(key,value) VALUES('accounting_connector_enabled',@enabled);
INSERT OR REPLACE INTO app_meta(key,value) VALUES('accounting_connector_mode',@mode);";
                command.Parameters.AddWithValue("@enabled", enabled ? "1" : "0");
                command.Parameters.AddWithValue("@mode", mode ?? "Disabled");
                command.ExecuteNonQuery();
                tx.Commit();
            }
        }

        /// <summary>
        /// Accepts only absolute http URLs whose host is loopback. An https loopback URL returns
        /// false, and the caller then picks a new port.
        /// </summary>
        private static bool IsLoopbackPrefix(string prefix)
        {
            Uri uri;
            return Uri.TryCreate(prefix, UriKind.Absolute, out uri) && uri.IsLoopback && string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null when there is no configuration. LanVpn uses the client-facing URL; every other
        /// mode, including "Disabled", uses Prefix.
        /// </summary>
        private static string ClientEndpoint(AccountingConnectorConfiguration config)
        {
            if (config == null) return null;
            return string.Equals(config.Mode, "LanVpn", StringComparison.Ordinal)
                ? config.ClientEndpointUrl
                : config.Prefix;
        }

        /// <summary>
        /// Polls every 100 ms for up to 5 seconds and returns without an error if the supervisor is
        /// still running. Callers then continue as though it had stopped.
        /// </summary>
        private static void WaitForSupervisorStop(Guid sourceInstallationId)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (AccountingConnectorCommand.IsSupervisorRunning(sourceInstallationId) &&
                   DateTime.UtcNow < deadline)
                Thread.Sleep(100);
            // Give sockets and file handles a brief moment to be released.
            Thread.Sleep(150);
        }
        /// <summary>
        /// Binds a TcpListener to each candidate port to test it. The finally block stops the
        /// listener on success as well, so the returned port is released for the host to bind.
        /// SocketException moves on to the next port, and any other exception propagates.
        /// </summary>
        private static int FindFreeLoopbackPort()
        {
            for (int port = FirstLoopbackPort; port <= LastLoopbackPort; port++)
            {
                TcpListener listener = null;
                try
                {
                    listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    return port;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    // An already-bound host or another application owns
                    // this loopback port.
                    continue;
                }
                finally
                {
                    try { listener?.Stop(); } catch { }
                }
            }
            throw new InvalidOperationException(
                "Не знайдено вільний loopback-порт для Accounting Connector.");
        }

        /// <summary>
        /// If a supervisor is already running, the start call does nothing and only the host stop
        /// signal takes effect.
        /// </summary>
        private static void RestartBackground(Guid sourceInstallationId)
        {
            // Register the per-source supervisor BEFORE signalling the previous
            // host to stop.
            StartSupervisorBackground(sourceInstallationId);
            AccountingConnectorCommand.SignalStop(sourceInstallationId);
        }

        private static void StartSupervisorBackground(Guid sourceInstallationId)
        {
            // Guid.Empty means there is no usable identity. A supervisor that is already running
            // is not started a second time.
            if (sourceInstallationId == Guid.Empty ||
                AccountingConnectorCommand.IsSupervisorRunning(sourceInstallationId))
                return;
            var exePath = typeof(AccountingConnectorLifecycleService).Assembly.Location;
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                throw new InvalidOperationException("Не знайдено штатний NorvaFen.exe для запуску Accounting Connector.");
            var configPath = AppPaths.AccountingConnectorConfigurationPath;
            // Double quotes in the configuration path are escaped so that it stays a single
            // argument.
            var args = "--accounting-connector supervise \"" + configPath.Replace("\"", "\\\"") + "\"";
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = args,
                WorkingDirectory = Path.GetDirectoryName(exePath),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // The process handle is released at once and the child is not waited for.
            using (Process.Start(psi)) { }
        }

        /// <summary>
        /// The configuration path is quoted but not escaped here. IsAutostartConfigured compares
        /// against this exact string, ignoring case.
        /// </summary>
        private static string ExpectedAutostartCommand()
        {
            var exePath = typeof(AccountingConnectorLifecycleService).Assembly.Location;
            var configPath = AppPaths.AccountingConnectorConfigurationPath;
            return "\"" + exePath + "\" --accounting-connector supervise \"" + configPath + "\"";
        }

        /// <summary>
        /// The key is created if absent, and any existing value with this name is overwritten.
        /// </summary>
        private static void RegisterAutostart()
        {
            // Regression fixtures must never mutate a real operator machine's
            // HKCU Run registration.
            if (AppPaths.IsQaDataDirectoryOverridden)
                return;

            using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AutostartRegistryPath, true))
            {
                if (run == null) throw new InvalidOperationException("Не вдалося відкрити реєстр автозапуску Windows.");
                run.SetValue(AutostartValueName, ExpectedAutostartCommand());
            }
        }

        /// <summary>
        /// Deleting with throwOnMissingValue false, plus the catch, makes repeated calls harmless.
        /// </summary>
        private static void UnregisterAutostart()
        {
            // QA data roots never touch the shared HKCU Run value.
            if (AppPaths.IsQaDataDirectoryOverridden)
                return;

            try
            {
                using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AutostartRegistryPath, true))
                    run?.DeleteValue(AutostartValueName, false);
            }
            catch
            {
                // A missing registration is the desired state.
            }
        }

        /// <summary>
        /// Reports true only when the stored value equals the current expected command. A
        /// registration pointing at an older executable or configuration path reads as not
        /// configured, and RegisterAutostart rewrites it.
        /// </summary>
        private static bool IsAutostartConfigured()
        {
            if (AppPaths.IsQaDataDirectoryOverridden)
                return false;

            try
            {
                using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AutostartRegistryPath, false))
                {
                    var value = Convert.ToString(run?.GetValue(AutostartValueName), CultureInfo.InvariantCulture);
                    return string.Equals(value, ExpectedAutostartCommand(), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Missing files and delete failures are both ignored, so the cleanup sequences continue
        /// past locked or absent files.
        /// </summary>
        private static void DeleteConnectorFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
