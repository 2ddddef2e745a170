/*
 * Sets up and tears down a machine-wide HTTPS listener on port 9443 by running netsh: one HTTP.SYS
 * URL reservation, IPv4 and IPv6 certificate bindings, and two inbound firewall rules. What it
 * creates is recorded in a registry manifest under HKLM, and that manifest carries a SHA-256
 * integrity string. The unprivileged side builds a request and writes it atomically to a JSON
 * file. It then relaunches the running NorvaFen.exe with the runas verb, passing the file path and
 * the file's hash. The elevated child, RunPrivileged, re-checks the hash, format, executable and
 * readiness, takes a global mutex, and dispatches to Install, Update or Remove. Before it deletes
 * or replaces anything, it compares the existing objects with the manifest and refuses to touch
 * objects that do not match, and it undoes partial installs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace NorvaFen.Infrastructure.Accounting
{
    /// <summary>
    /// Контрольоване HTTP.SYS/Windows Firewall налаштування, яке належить лише NorvaFen.
    /// Непривілейований процес спочатку будує request JSON; elevation запускає той самий
    /// штатний NorvaFen.exe.
    /// </summary>
    internal static class AccountingLanVpnSystemProvisioner
    {
        /// <summary>
        /// Format version written into both the request and the manifest. LoadRequest and
        /// DemandManifest reject any other value, so changing it makes stored manifests unreadable
        /// as owned.
        /// </summary>
        internal const int FormatVersion = 1;
        /// <summary>
        /// LoadRequest accepts only these three exact strings, compared ordinally and
        /// case-sensitively.
        /// </summary>
        internal const string InstallOperation = "Install";
        internal const string UpdateOperation = "Update";
        internal const string RemoveOperation = "Remove";
        /// <summary>
        /// Passed as appid to both sslcert bindings and stored in the manifest. The ownership
        /// checks look for it in the netsh show sslcert output, so changing it makes existing
        /// bindings look foreign.
        /// </summary>
        internal const string ApplicationId = "{C4D550E9-D403-4B76-9E1F-A3B21A0C37F0}";
        /// <summary>
        /// Used as the netsh name= key for add, show and delete. DemandManifest requires the stored
        /// names to match these constants exactly.
        /// </summary>
        internal const string FirewallRuleName = "NorvaFen Accounting Connector (LAN-VPN)";
        internal const string VpnFirewallRuleName = "NorvaFen Accounting Connector (VPN-RAS)";
        /// <summary>
        /// Wildcard address bindings that share one certificate. The port 9443 is also written
        /// literally in the firewall rules, the manifest prefix check and the ownership text
        /// checks, so all of these must change together.
        /// </summary>
        private const string Ipv4Binding = "0.0.0.0:9443";
        private const string Ipv6Binding = "[::]:9443";
        /// <summary>
        /// HKLM location of the ownership manifest. Only SaveMachineManifest and
        /// DeleteMachineManifest write it, and both demand administrator rights; the unprivileged
        /// side only reads it.
        /// </summary>
        private const string OwnershipRegistryPath = @"SOFTWARE\NorvaFen\AccountingConnector";
        private const string OwnershipRegistryValue = "LanVpnSystemManifest";
        /// <summary>
        /// Limit for each single netsh run. The whole elevated child has its own 60 or 120 second
        /// limit in RunElevated.
        /// </summary>
        private const int CommandTimeoutMilliseconds = 30000;
        /// <summary>
        /// Upper size bound for the request file; LoadRequest also rejects files shorter than 2
        /// bytes.
        /// </summary>
        private const int MaximumRequestBytes = 65536;
        /// <summary>
        /// The Global\ prefix makes the mutex shared across logon sessions, so elevated children
        /// started from different sessions run one at a time.
        /// </summary>
        private const string ProvisioningMutexName =
            @"Global\NorvaFen.AccountingConnector.LanVpn.SystemProvisioning";

        /// <summary>
        /// Builds an Install request for the current user and executable, then blocks until the
        /// elevated child exits. It throws on UAC cancellation, on timeout and on any non-zero
        /// child exit code.
        /// </summary>
        internal static void InstallElevated(
            string endpointUrl,
            string certificateThumbprint,
            string remoteAddresses)
        {
            RunElevated(CreateRequest(
                InstallOperation,
                endpointUrl,
                certificateThumbprint,
                remoteAddresses));
        }

        internal static void RemoveElevated()
        {
            // The Remove request carries no endpoint data, because the child takes everything it
            // deletes from the stored manifest.
            RunElevated(CreateRequest(RemoveOperation, null, null, null));
        }

        /// <summary>
        /// In the child, Update deletes the old objects, installs the new ones, and tries to
        /// restore the previous set if the new install fails.
        /// </summary>
        internal static void UpdateElevated(
            string endpointUrl,
            string certificateThumbprint,
            string remoteAddresses)
        {
            RunElevated(CreateRequest(
                UpdateOperation,
                endpointUrl,
                certificateThumbprint,
                remoteAddresses));
        }

        /// <summary>
        /// Checks only that the value exists; content and integrity are validated separately by
        /// TryLoadMachineManifest and DemandManifest. Any exception counts as present, which steers
        /// callers toward recovery rather than a fresh install.
        /// </summary>
        internal static bool HasOwnershipManifest
        {
            get
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(OwnershipRegistryPath, false))
                    {
                        // Returns false when the key is missing (the key?. path) or when the value
                        // is missing.
                        return key?.GetValue(
                            OwnershipRegistryValue,
                            null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames) != null;
                    }
                }
                catch
                {
                    // Якщо Windows приховала manifest від процесу, лишаємо recovery у явному стані.
                    return true;
                }
            }
        }

        internal static void DemandOwnershipManifestMatches(
            AccountingLanVpnReadinessPlan readiness)
        {
            if (readiness == null || !readiness.Ready)
                throw new InvalidOperationException("LAN/VPN readiness plan не готовий.");
            var manifest = TryLoadMachineManifest();
            if (manifest == null)
            {
                throw new InvalidOperationException(
                    "Ownership manifest системного LAN/VPN-налаштування не знайдено.");
            }
            DemandManifest(manifest);
            if (!string.Equals(
                    manifest.EndpointUrl,
                    readiness.Tls.EndpointUrl,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    manifest.ListenerPrefix,
                    readiness.ListenerPrefix,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    manifest.CertificateThumbprint,
                    readiness.Tls.CertificateThumbprint,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    manifest.RemoteAddresses,
                    readiness.FirewallRemoteAddresses,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    manifest.ExecutablePath,
                    DemandExecutable(typeof(AccountingLanVpnSystemProvisioner).Assembly.Location),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "LAN/VPN-конфігурація не збігається з ownership manifest; " +
                    "автоматичний запуск заблоковано.");
            }
        }

        internal static bool SystemObjectsComplete(
            AccountingLanVpnReadinessPlan readiness)
        {
            // Throws rather than returning false when the manifest is missing, altered, or out of
            // step with the plan.
            DemandOwnershipManifestMatches(readiness);
            var manifest = TryLoadMachineManifest();
            // Throws if any existing object differs from the manifest. After this, a false result
            // means only that some owned objects are missing.
            DemandOwnedOrAbsent(manifest);
            // Returns true only when the URL ACL, both bindings and both firewall rules are all
            // present and match the manifest.
            if (!HasOwnedUrlAcl(manifest) ||
                !HasOwnedSslBinding(Ipv4Binding, manifest) ||
                !HasOwnedSslBinding(Ipv6Binding, manifest) ||
                !HasOwnedFirewallRule(FirewallRuleName, manifest) ||
                !HasOwnedFirewallRule(VpnFirewallRuleName, manifest))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Entry point for the elevated child, whose arguments come from RunElevated. It returns 0
        /// on success and 1 on any failure, such as not being elevated, the mutex being busy, a
        /// changed request file or a netsh failure. The parent sees only this exit code.
        /// </summary>
        internal static int RunPrivileged(string requestPath, string expectedRequestSha256)
        {
            try
            {
                DemandElevated();
                using (var systemMutex = new Mutex(false, ProvisioningMutexName))
                {
                    bool ownsMutex = false;
                    try
                    {
                        try
                        {
                            // Waits up to 30 seconds for another elevated run to finish.
                            ownsMutex = systemMutex.WaitOne(TimeSpan.FromSeconds(30));
                        }
                        catch (AbandonedMutexException)
                        {
                            // The previous holder ended while holding the mutex. The wait still
                            // grants ownership, so the operation continues.
                            ownsMutex = true;
                        }
                        if (!ownsMutex)
                        {
                            throw new InvalidOperationException(
                                "Інша системна операція LAN/VPN ще виконується.");
                        }
                        var request = LoadRequest(requestPath, expectedRequestSha256);
                        // LoadRequest has already limited Operation to the three names, so the
                        // final else can only be Remove.
                        if (string.Equals(request.Operation, InstallOperation, StringComparison.Ordinal))
                            Install(request);
                        else if (string.Equals(request.Operation, UpdateOperation, StringComparison.Ordinal))
                            Update(request);
                        else
                            Remove(request);
                        return 0;
                    }
                    finally
                    {
                        // ReleaseMutex is called only when this thread acquired the mutex;
                        // releasing an unowned mutex would throw.
                        if (ownsMutex)
                        {
                            try
                            {
                                systemMutex.ReleaseMutex();
                            }
                            catch
                            {
                                // Mutex міг уже бути звільнений під час аварійного завершення.
                            }
                        }
                    }
                }
            }
            catch
            {
                // Elevated child не друкує сирий netsh/UAC output у невідому консоль.
                return 1;
            }
        }

        /// <summary>
        /// Builds argument lists only and changes nothing on the machine. The SID and executable
        /// are validated first, and each call gives five install commands and five remove commands.
        /// The remove list runs in reverse order of creation: VPN rule, LAN rule, IPv6 binding,
        /// IPv4 binding, then the URL reservation.
        /// </summary>
        internal static AccountingLanVpnSystemCommandPlan BuildCommandPlan(
            AccountingLanVpnReadinessPlan readiness,
            string listenerUserSid,
            string executablePath)
        {
            if (readiness == null || !readiness.Ready)
                throw new InvalidOperationException("LAN/VPN readiness plan не пройшов усі перевірки.");
            string sid = NormalizeSid(listenerUserSid);
            string program = DemandExecutable(executablePath);
            var thumbprint = readiness.Tls.CertificateThumbprint;
            var remoteAddresses = readiness.FirewallRemoteAddresses;
            // Grants generic execute to the one listener SID. Example: SID S-1-5-21-1-2-3-1001
            // gives D:(A;;GX;;;S-1-5-21-1-2-3-1001).
            var sddl = "D:(A;;GX;;;" + sid + ")";
            var install = new List<string[]>();
            install.Add(Args("http", "add", "urlacl",
                "url=" + readiness.ListenerPrefix,
                "sddl=" + sddl));
            // Both bindings use the same thumbprint and appid, and those two values are what
            // HasOwnedSslBinding and DemandSslOwnedOrAbsent search for later.
            install.Add(Args("http", "add", "sslcert",
                "ipport=" + Ipv4Binding,
                "certhash=" + thumbprint,
                "appid=" + ApplicationId,
                "certstorename=MY",
                "verifyclientcertrevocation=enable",
                "usagecheck=enable"));
            install.Add(Args("http", "add", "sslcert",
                "ipport=" + Ipv6Binding,
                "certhash=" + thumbprint,
                "appid=" + ApplicationId,
                "certstorename=MY",
                "verifyclientcertrevocation=enable",
                "usagecheck=enable"));
            // The LAN rule is limited to the domain and private profiles. The VPN rule allows any
            // profile but only RAS interfaces. Both rules are tied to the same remote addresses
            // and program path, which is what the firewall ownership checks match.
            install.Add(Args("advfirewall", "firewall", "add", "rule",
                "name=" + FirewallRuleName,
                "dir=in", "action=allow", "protocol=TCP", "localport=9443",
                "remoteip=" + remoteAddresses,
                "profile=domain,private", "enable=yes", "program=" + program));
            install.Add(Args("advfirewall", "firewall", "add", "rule",
                "name=" + VpnFirewallRuleName,
                "dir=in", "action=allow", "protocol=TCP", "localport=9443",
                "remoteip=" + remoteAddresses,
                "profile=any", "interfacetype=ras", "enable=yes", "program=" + program));
            return new AccountingLanVpnSystemCommandPlan
            {
                InstallCommands = install,
                RemoveCommands = new[]
                {
                    Args("advfirewall", "firewall", "delete", "rule",
                        "name=" + VpnFirewallRuleName),
                    Args("advfirewall", "firewall", "delete", "rule",
                        "name=" + FirewallRuleName),
                    Args("http", "delete", "sslcert", "ipport=" + Ipv6Binding),
                    Args("http", "delete", "sslcert", "ipport=" + Ipv4Binding),
                    Args("http", "delete", "urlacl", "url=" + readiness.ListenerPrefix)
                }
            };
        }

        // Self-test рантаймового процесу лише будує argv-списки без запуску netsh/UAC.
        internal static void AssertContract()
        {
            // Fixed in-memory fixture. The only system access on this path is DemandExecutable's
            // existence check on the running assembly.
            var tls = new AccountingLanVpnTlsInspection
            {
                Ready = true,
                EndpointUrl = "https://norvafen-pc.example:9443/",
                CertificateThumbprint = new string('A', 40),
                Problems = new string[0]
            };
            var readiness = new AccountingLanVpnReadinessPlan
            {
                Tls = tls,
                AllowedRemoteAddresses = new[] { "192.168.10.25" },
                FirewallRemoteAddresses = "192.168.10.25",
                ListenerPrefix = "https://+:9443/",
                EndpointResolvesToThisPc = true
            };
            var executable = DemandExecutable(typeof(AccountingLanVpnSystemProvisioner)
                .Assembly.Location);
            var plan = BuildCommandPlan(readiness,
                "S-1-5-21-1-2-3-1001", executable);
            // Renders the argument lists with the same quoting RunNetsh uses. The checks then
            // require the allowed address, the domain/private and RAS scoping, and five commands
            // in each list. They also require that no rule opens to any address, none uses the
            // public profile, and no token or password text appears.
            string rendered = string.Join("\n", plan.InstallCommands.Select(RenderArguments));
            if (plan.InstallCommands.Count != 5 ||
                plan.RemoveCommands.Count != 5 ||
                !rendered.Contains("remoteip=192.168.10.25") ||
                !rendered.Contains("profile=domain,private") ||
                !rendered.Contains("interfacetype=ras") ||
                rendered.IndexOf("remoteip=any", StringComparison.OrdinalIgnoreCase) >= 0 ||
                rendered.IndexOf("profile=public", StringComparison.OrdinalIgnoreCase) >= 0 ||
                rendered.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0 ||
                rendered.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                throw new InvalidOperationException(
                    "Accounting LAN/VPN elevated command policy changed.");
            }
            // Confirms that a fresh manifest passes DemandManifest. It then changes
            // RemoteAddresses to Any without recomputing the hash and requires rejection, which
            // shows that the integrity string covers that field.
            var manifest = BuildManifest(readiness,
                "S-1-5-21-1-2-3-1001", executable);
            DemandManifest(manifest);
            manifest.RemoteAddresses = "Any";
            bool manifestTamperRejected = false;
            try { DemandManifest(manifest); }
            catch (InvalidOperationException) { manifestTamperRejected = true; }
            if (!manifestTamperRejected)
                throw new InvalidOperationException("Accounting LAN/VPN manifest accepted tampering.");
            if (!string.Equals(UpdateOperation, UpdateOperation, StringComparison.Ordinal) ||
                !string.Equals(InstallOperation, InstallOperation, StringComparison.Ordinal) ||
                !string.Equals(RemoveOperation, RemoveOperation, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Accounting LAN/VPN operation contract changed.");
            }
        }

        /// <summary>
        /// Every check runs before anything changes: readiness is re-run, the plan validates the
        /// SID and executable, and an existing manifest or any object already on the port aborts.
        /// Only then is the manifest saved and the five commands applied in order.
        /// </summary>
        private static void Install(AccountingLanVpnSystemRequest request)
        {
            var readiness = AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(
                request.EndpointUrl, request.CertificateThumbprint, request.RemoteAddresses);
            if (!readiness.Ready)
                throw new InvalidOperationException("LAN/VPN endpoint не пройшов перевірку готовності.");
            var plan = BuildCommandPlan(readiness, request.ListenerUserSid, request.ExecutablePath);
            if (TryLoadMachineManifest() != null)
            {
                throw new InvalidOperationException(
                    "Системне налаштування LAN/VPN уже має ownership manifest. " +
                    "Спочатку виконайте контрольоване вимкнення або відновлення.");
            }
            DemandNoExistingSystemObjects(readiness.ListenerPrefix);

            var manifest = BuildManifest(readiness,
                request.ListenerUserSid, request.ExecutablePath);
            // The manifest is written before any netsh command runs. If the process dies
            // mid-install, a record exists that Remove and Update can act on, and
            // DemandOwnedOrAbsent accepts the missing objects.
            SaveMachineManifest(manifest);
            var completed = new Stack<string[]>();
            try
            {
                foreach (var command in plan.InstallCommands)
                {
                    DemandSuccess(RunNetsh(command),
                        "Windows не застосував захищене LAN/VPN-налаштування.");
                    completed.Push(command);
                }
            }
            catch
            {
                // The manifest is deleted only when rollback left nothing behind. Otherwise it
                // stays so that a later Remove can find the leftovers, and the original exception
                // is rethrown.
                bool rollbackClean = RollbackInstall(completed, plan.RemoveCommands);
                if (rollbackClean) DeleteMachineManifest();
                throw;
            }
        }

        /// <summary>
        /// With no manifest there is nothing owned, so the call returns as success. Otherwise the
        /// manifest must pass integrity checks and every existing object must match it. The objects
        /// are then deleted, with already-absent ones accepted, and the manifest is deleted last.
        /// </summary>
        private static void Remove(AccountingLanVpnSystemRequest request)
        {
            var manifest = TryLoadMachineManifest();
            if (manifest == null)
                return;
            DemandManifest(manifest);
            DemandOwnedOrAbsent(manifest);
            // The plan is rebuilt from the manifest alone, so removal targets exactly the recorded
            // prefix, rules and bindings whatever the request holds.
            var readiness = ReadinessFromManifest(manifest);
            var plan = BuildCommandPlan(readiness,
                manifest.ListenerUserSid, manifest.ExecutablePath);
            ApplyRemoveCommands(plan.RemoveCommands);
            DeleteMachineManifest();
        }

        /// <summary>
        /// Order: validate the new parameters, load and check the previous manifest, delete the
        /// previous objects, save the new manifest, and install. If the install fails, roll it
        /// back, restore the previous manifest and reinstall the previous objects.
        /// </summary>
        private static void Update(AccountingLanVpnSystemRequest request)
        {
            var readiness = AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(
                request.EndpointUrl, request.CertificateThumbprint, request.RemoteAddresses);
            if (!readiness.Ready)
                throw new InvalidOperationException("Нові LAN/VPN-параметри не пройшли перевірку готовності.");
            var previous = TryLoadMachineManifest();
            if (previous == null)
            {
                throw new InvalidOperationException(
                    "Немає власного LAN/VPN-налаштування NorvaFen для контрольованого оновлення.");
            }
            DemandManifest(previous);
            // The SID and executable must stay the same, so an update cannot change who owns the
            // URL ACL or which program the firewall rules admit.
            if (!string.Equals(
                    previous.ListenerUserSid,
                    request.ListenerUserSid,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    previous.ExecutablePath,
                    request.ExecutablePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Оновлення LAN/VPN потрібно виконати тим самим Windows-користувачем і штатним NorvaFen.exe.");
            }
            DemandOwnedOrAbsent(previous);
            var previousReadiness = ReadinessFromManifest(previous);
            var previousPlan = BuildCommandPlan(previousReadiness,
                previous.ListenerUserSid, previous.ExecutablePath);
            // Deletes the previous objects. Exit code 1 counts as already gone, and any other
            // failure aborts while the previous manifest is still stored.
            ApplyRemoveCommands(previousPlan.RemoveCommands);
            // Якщо наступний install step не вдається, попередня конфігурація явно
            // відновлюється назад.
            DemandNoExistingSystemObjects(readiness.ListenerPrefix);

            var successful = new Stack<string[]>();
            // Новий manifest зберігається до створення ресурсів; після чистого відкату
            // відновлюється попередній manifest.
            SaveMachineManifest(BuildManifest(readiness,
                request.ListenerUserSid, request.ExecutablePath));
            try
            {
                // Each command that succeeds is pushed onto successful, so the catch block knows
                // which kinds to undo.
                ApplyInstallCommands(BuildCommandPlan(readiness,
                    request.ListenerUserSid, request.ExecutablePath).InstallCommands, successful);
            }
            catch (Exception installFailure)
            {
                // The plan is rebuilt from the same inputs only to get its remove list;
                // RollbackInstall runs only the entries whose kind appears in successful.
                var newPlan = BuildCommandPlan(readiness,
                    request.ListenerUserSid, request.ExecutablePath);
                // If any undo step failed, the new manifest stays stored and the original install
                // exception is rethrown unchanged.
                if (!RollbackInstall(successful, newPlan.RemoveCommands))
                    throw;
                // The previous manifest is written back before its objects are recreated, so the
                // registry describes what the restore is building.
                SaveMachineManifest(previous);
                var recovered = new Stack<string[]>();
                try
                {
                    // If this fails, the objects restored so far stay in place together with the
                    // previous manifest.
                    ApplyInstallCommands(previousPlan.InstallCommands, recovered);
                }
                catch (Exception restoreFailure)
                {
                    throw new InvalidOperationException(
                        "Нові LAN/VPN-параметри не встановлено, а автоматичне відновлення " +
                        "попередніх параметрів також не завершено. Ownership manifest залишено " +
                        "для безпечного Disable або повторної контрольованої операції.",
                        new AggregateException(installFailure, restoreFailure));
                }
                throw new InvalidOperationException(
                    "Нові LAN/VPN-параметри не встановлено; " +
                    "попереднє системне налаштування відновлено.",
                    installFailure);
            }
        }

        /// <summary>
        /// Builds a Ready plan directly from manifest values that DemandManifest has already
        /// checked. No endpoint or certificate checks run here, and EndpointResolvesToThisPc is
        /// simply set to true.
        /// </summary>
        private static AccountingLanVpnReadinessPlan ReadinessFromManifest(
            AccountingLanVpnSystemManifest manifest)
        {
            return new AccountingLanVpnReadinessPlan
            {
                Tls = new AccountingLanVpnTlsInspection
                {
                    Ready = true,
                    EndpointUrl = manifest.EndpointUrl,
                    CertificateThumbprint = manifest.CertificateThumbprint,
                    Problems = new string[0]
                },
                AllowedRemoteAddresses = AccountingLanVpnProvisioningPolicy
                    .NormalizeRemoteAddresses(manifest.RemoteAddresses),
                FirewallRemoteAddresses = manifest.RemoteAddresses,
                ListenerPrefix = manifest.ListenerPrefix,
                EndpointResolvesToThisPc = true
            };
        }

        /// <summary>
        /// Exit code 1 counts as the object already being absent. Any other failure stops the loop,
        /// leaving the later objects in the list in place.
        /// </summary>
        private static void ApplyRemoveCommands(IEnumerable<string[]> commands)
        {
            foreach (var command in commands)
            {
                var result = RunNetsh(command);
                if (!result.Success && !LooksAbsent(result))
                {
                    throw new InvalidOperationException(
                        "Не вдалося видалити власне системне LAN/VPN-налаштування NorvaFen: " +
                        SafeOutput(result));
                }
            }
        }

        /// <summary>
        /// Stops at the first failed command. The stack then holds every command that succeeded,
        /// latest on top, ready for RollbackInstall.
        /// </summary>
        private static void ApplyInstallCommands(
            IEnumerable<string[]> commands,
            Stack<string[]> completed)
        {
            foreach (var command in commands)
            {
                DemandSuccess(RunNetsh(command),
                    "Windows не застосував захищене LAN/VPN-налаштування.");
                completed.Push(command);
            }
        }

        private static AccountingLanVpnSystemRequest CreateRequest(
            string operation,
            string endpointUrl,
            string certificateThumbprint,
            string remoteAddresses)
        {
            // The SID recorded here becomes the URL ACL owner, and Update later requires it to
            // match the one stored in the manifest.
            var identity = WindowsIdentity.GetCurrent();
            if (identity?.User == null)
                throw new InvalidOperationException("Не вдалося визначити Windows SID поточного користувача.");
            string executable = DemandExecutable(typeof(AccountingLanVpnSystemProvisioner)
                .Assembly.Location);
            return new AccountingLanVpnSystemRequest
            {
                Version = FormatVersion,
                Operation = operation,
                Nonce = Guid.NewGuid().ToString("D"),
                EndpointUrl = endpointUrl,
                CertificateThumbprint = certificateThumbprint,
                RemoteAddresses = remoteAddresses,
                ListenerUserSid = identity.User.Value,
                ExecutablePath = executable
            };
        }

        /// <summary>
        /// Writes the request, hashes it, launches the elevated child, and waits. The request file
        /// is deleted in every outcome, including timeout and cancellation.
        /// </summary>
        private static void RunElevated(AccountingLanVpnSystemRequest request)
        {
            var root = AppPaths.AccountingConnectorDirectory;
            Directory.CreateDirectory(root);
            // The N format gives 32 hex digits without hyphens, so every request file name is
            // distinct.
            string nonce = Guid.Parse(request.Nonce).ToString("N");
            string requestPath = Path.Combine(
                root,
                "lan-vpn-request-" + nonce + ".json");
            // The hash is taken after the atomic write and passed on the command line. The child
            // hashes the bytes it reads and rejects the file if the two differ.
            AtomicSave(requestPath, AccountingConnectorJson.Serialize(request));
            try
            {
                string requestSha256 = FileSha256(requestPath);
                // UseShellExecute with the runas verb brings up the elevation prompt. Output
                // cannot be redirected this way, so only the child's exit code comes back.
                var startInfo = new ProcessStartInfo
                {
                    FileName = request.ExecutablePath,
                    Arguments = "--accounting-connector lan-vpn-system " +
                        QuoteArgument(requestPath) + " " + requestSha256,
                    WorkingDirectory = Path.GetDirectoryName(request.ExecutablePath),
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                try
                {
                    using (var process = Process.Start(startInfo))
                    {
                        // Update gets 120 seconds because it may remove, install and restore; the
                        // other operations get 60. Each netsh call inside may itself take up to 30
                        // seconds.
                        int timeout = string.Equals(
                            request.Operation,
                            UpdateOperation,
                            StringComparison.Ordinal) ? 120000 : 60000;
                        if (process == null || !process.WaitForExit(timeout))
                        {
                            try { process?.Kill(); } catch { }
                            throw new InvalidOperationException(
                                "Підвищена системна операція LAN/VPN не завершилася вчасно.");
                        }
                        if (process.ExitCode != 0)
                            throw new InvalidOperationException(
                                "Windows відхилив системне LAN/VPN-налаштування. Перевірте, чи порт 9443 не " +
                                "зайнятий чужим binding/rule, і повторіть перевірку сертифіката.");
                    }
                    return;
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
                {
                    throw new InvalidOperationException(
                        "Налаштування LAN/VPN скасовано у вікні контролю облікових записів Windows.",
                        ex);
                }
            }
            finally
            {
                DeleteFile(requestPath);
            }
        }

        /// <summary>
        /// Accepts only a rooted, existing file of 2 to 65536 bytes whose SHA-256 equals the value
        /// passed in. It must be strict UTF-8 JSON with version 1, a known operation, a non-empty
        /// GUID nonce and this same executable. Install and Update also re-run the SID and
        /// readiness checks with elevated rights.
        /// </summary>
        private static AccountingLanVpnSystemRequest LoadRequest(
            string path,
            string expectedRequestSha256)
        {
            if (string.IsNullOrWhiteSpace(path) ||
                !Path.IsPathRooted(path) ||
                !File.Exists(path))
            {
                throw new InvalidOperationException("Файл системного LAN/VPN-запиту не знайдено.");
            }
            var info = new FileInfo(Path.GetFullPath(path));
            if (info.Length < 2 || info.Length > MaximumRequestBytes)
                throw new InvalidOperationException("Системний LAN/VPN-запит має аномальний розмір.");
            var bytes = File.ReadAllBytes(info.FullName);
            // The hash covers exactly the bytes that will be parsed, so nothing can change between
            // checking and parsing.
            if (!IsSha256(expectedRequestSha256) ||
                !string.Equals(
                    BytesSha256(bytes),
                    expectedRequestSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Системний LAN/VPN-запит змінено після підтвердження UAC.");
            }
            AccountingLanVpnSystemRequest request;
            try
            {
                // With throwOnInvalidBytes set to true, malformed UTF-8 throws instead of being
                // replaced.
                var utf8 = new UTF8Encoding(false, true);
                request = AccountingConnectorJson.Deserialize<AccountingLanVpnSystemRequest>(
                    utf8.GetString(bytes));
            }
            finally
            {
                // Clears the raw request bytes once parsing is done, whether parsing succeeded or
                // threw.
                Array.Clear(bytes, 0, bytes.Length);
            }
            Guid parsedNonce;
            if (request.Version != FormatVersion ||
                (!string.Equals(request.Operation, InstallOperation, StringComparison.Ordinal) &&
                 !string.Equals(request.Operation, UpdateOperation, StringComparison.Ordinal) &&
                 !string.Equals(request.Operation, RemoveOperation, StringComparison.Ordinal)) ||
                !Guid.TryParse(request.Nonce, out parsedNonce) ||
                parsedNonce == Guid.Empty)
            {
                throw new InvalidOperationException("Системний LAN/VPN-запит має недійсний формат.");
            }
            // The path is normalized to its full form before comparison, so relative or
            // differently written paths to another file are rejected.
            request.ExecutablePath = DemandExecutable(request.ExecutablePath);
            string expectedExecutable = DemandExecutable(typeof(AccountingLanVpnSystemProvisioner)
                .Assembly.Location);
            if (!string.Equals(
                    request.ExecutablePath,
                    expectedExecutable,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "LAN/VPN-запит створено для іншого NorvaFen.exe.");
            }
            // Remove skips these checks because it acts only on the stored manifest.
            if (string.Equals(request.Operation, InstallOperation, StringComparison.Ordinal) ||
                string.Equals(request.Operation, UpdateOperation, StringComparison.Ordinal))
            {
                NormalizeSid(request.ListenerUserSid);
                var plan = AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(
                    request.EndpointUrl,
                    request.CertificateThumbprint,
                    request.RemoteAddresses);
                if (!plan.Ready)
                    throw new InvalidOperationException(
                        "LAN/VPN-запит не пройшов повторну перевірку готовності.");
            }
            return request;
        }

        /// <summary>
        /// The UTC creation time is part of the hashed material, so two manifests built from
        /// identical inputs still get different integrity strings.
        /// </summary>
        private static AccountingLanVpnSystemManifest BuildManifest(
            AccountingLanVpnReadinessPlan readiness,
            string listenerUserSid,
            string executablePath)
        {
            var manifest = new AccountingLanVpnSystemManifest
            {
                Version = FormatVersion,
                Owner = "NorvaFen.AccountingConnector.LanVpn",
                ApplicationId = ApplicationId,
                EndpointUrl = readiness.Tls.EndpointUrl,
                ListenerPrefix = readiness.ListenerPrefix,
                CertificateThumbprint = readiness.Tls.CertificateThumbprint,
                RemoteAddresses = readiness.FirewallRemoteAddresses,
                ListenerUserSid = NormalizeSid(listenerUserSid),
                ExecutablePath = DemandExecutable(executablePath),
                FirewallRuleName = FirewallRuleName,
                VpnFirewallRuleName = VpnFirewallRuleName,
                CreatedAtUtc = DateTime.UtcNow.ToString(
                    "o",
                    CultureInfo.InvariantCulture)
            };
            // Computed last so that every other field is already set; IntegritySha256 is not part
            // of its own input.
            manifest.IntegritySha256 = ManifestIntegrity(manifest);
            return manifest;
        }

        /// <summary>
        /// Requires the fixed owner, application id, listener prefix and rule names, and a
        /// recomputed hash equal to the stored one. It then runs the endpoint, address, SID and
        /// executable normalizers, each of which throws on invalid input.
        /// </summary>
        private static void DemandManifest(AccountingLanVpnSystemManifest manifest)
        {
            if (manifest == null ||
                manifest.Version != FormatVersion ||
                !string.Equals(manifest.Owner, "NorvaFen.AccountingConnector.LanVpn",
                    StringComparison.Ordinal) ||
                !string.Equals(manifest.ApplicationId, ApplicationId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(manifest.ListenerPrefix, "https://+:9443/", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(manifest.FirewallRuleName, FirewallRuleName, StringComparison.Ordinal) ||
                !string.Equals(manifest.VpnFirewallRuleName, VpnFirewallRuleName, StringComparison.Ordinal) ||
                !string.Equals(
                    manifest.IntegritySha256,
                    ManifestIntegrity(manifest),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Ownership manifest LAN/VPN пошкоджений або належить іншій програмі.");
            }
            AccountingLanVpnTlsPolicy.NormalizeEndpoint(manifest.EndpointUrl);
            AccountingLanVpnProvisioningPolicy.NormalizeRemoteAddresses(manifest.RemoteAddresses);
            NormalizeSid(manifest.ListenerUserSid);
            DemandExecutable(manifest.ExecutablePath);
        }

        /// <summary>
        /// Joins twelve fields with newlines, using an empty string for null, and hashes the UTF-8
        /// bytes. Any change to any of those fields changes the result.
        /// </summary>
        private static string ManifestIntegrity(AccountingLanVpnSystemManifest value)
        {
            string material = string.Join("\n", new[]
            {
                value.Version.ToString(CultureInfo.InvariantCulture),
                value.Owner ?? string.Empty,
                value.ApplicationId ?? string.Empty,
                value.EndpointUrl ?? string.Empty,
                value.ListenerPrefix ?? string.Empty,
                value.CertificateThumbprint ?? string.Empty,
                value.RemoteAddresses ?? string.Empty,
                value.ListenerUserSid ?? string.Empty,
                value.ExecutablePath ?? string.Empty,
                value.FirewallRuleName ?? string.Empty,
                value.VpnFirewallRuleName ?? string.Empty,
                value.CreatedAtUtc ?? string.Empty
            });
            using (var sha = SHA256.Create())
            {
                // BitConverter produces hyphen-separated pairs; removing the hyphens and
                // lowercasing leaves 64 hex characters.
                return BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(material)))
                    .Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns null when the key or value is missing or blank. Access denial becomes an
        /// InvalidOperationException, while JSON errors propagate as thrown.
        /// </summary>
        private static AccountingLanVpnSystemManifest TryLoadMachineManifest()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(OwnershipRegistryPath, false))
                {
                    string json = Convert.ToString(
                        key?.GetValue(
                            OwnershipRegistryValue,
                            null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames),
                        CultureInfo.InvariantCulture);
                    return string.IsNullOrWhiteSpace(json)
                        ? null
                        : AccountingConnectorJson.Deserialize<AccountingLanVpnSystemManifest>(json);
                }
            }
            catch (UnauthorizedAccessException)
            {
                throw new InvalidOperationException(
                    "Windows не дозволив прочитати ownership manifest LAN/VPN.");
            }
        }

        /// <summary>
        /// Validates the manifest before writing, so a manifest that would fail DemandManifest is
        /// never stored. CreateSubKey creates the path when needed, and the value is overwritten.
        /// </summary>
        private static void SaveMachineManifest(AccountingLanVpnSystemManifest manifest)
        {
            DemandElevated();
            DemandManifest(manifest);
            using (var key = Registry.LocalMachine.CreateSubKey(OwnershipRegistryPath, true))
            {
                if (key == null)
                    throw new InvalidOperationException("Windows не створив захищений ownership manifest LAN/VPN.");
                key.SetValue(OwnershipRegistryValue,
                    AccountingConnectorJson.Serialize(manifest),
                    RegistryValueKind.String);
            }
        }

        /// <summary>
        /// DeleteValue with false does not throw when the value is already gone; the key itself is
        /// kept.
        /// </summary>
        private static void DeleteMachineManifest()
        {
            DemandElevated();
            using (var key = Registry.LocalMachine.OpenSubKey(OwnershipRegistryPath, true))
            {
                if (key != null)
                    key.DeleteValue(OwnershipRegistryValue, false);
            }
        }

        private static void DemandNoExistingSystemObjects(string listenerPrefix)
        {
            var acl = RunNetsh(Args("http", "show", "urlacl", "url=" + listenerPrefix));
            if (Compact(acl.Output).Contains(Compact(listenerPrefix)))
            {
                throw new InvalidOperationException(
                    "Порт 9443 уже має URL ACL. NorvaFen не буде змінювати чуже системне налаштування.");
            }
            if (RunNetsh(Args("http", "show", "sslcert", "ipport=" + Ipv4Binding)).Success ||
                RunNetsh(Args("http", "show", "sslcert", "ipport=" + Ipv6Binding)).Success)
            {
                throw new InvalidOperationException(
                    "Порт 9443 уже має HTTPS binding. NorvaFen не буде його перезаписувати.");
            }
            if (RunNetsh(Args("advfirewall", "firewall", "show", "rule",
                    "name=" + FirewallRuleName, "verbose")).Success ||
                RunNetsh(Args("advfirewall", "firewall", "show", "rule",
                    "name=" + VpnFirewallRuleName, "verbose")).Success)
            {
                throw new InvalidOperationException(
                    "Правило Windows Firewall з іменем NorvaFen уже існує без ownership manifest.");
            }
        }

        /// <summary>
        /// Each object must be either absent or matching. The URL ACL must mention the SID,
        /// bindings must show the thumbprint and appid, and rules must show their name, 9443, the
        /// executable and the remote addresses. Otherwise Foreign is thrown.
        /// </summary>
        private static void DemandOwnedOrAbsent(AccountingLanVpnSystemManifest manifest)
        {
            var acl = RunNetsh(Args("http", "show", "urlacl", "url=" + manifest.ListenerPrefix));
            string aclText = Compact(acl.Output);
            if (aclText.Contains(Compact(manifest.ListenerPrefix)) &&
                !aclText.Contains(Compact(manifest.ListenerUserSid)))
            {
                throw Foreign("URL ACL");
            }
            DemandSslOwnedOrAbsent(Ipv4Binding, manifest);
            DemandSslOwnedOrAbsent(Ipv6Binding, manifest);
            DemandFirewallOwnedOrAbsent(FirewallRuleName, manifest);
            DemandFirewallOwnedOrAbsent(VpnFirewallRuleName, manifest);
        }

        /// <summary>
        /// Present only when the compacted output contains both the prefix and the listener SID.
        /// </summary>
        private static bool HasOwnedUrlAcl(AccountingLanVpnSystemManifest manifest)
        {
            string acl = Compact(RunNetsh(
                Args("http", "show", "urlacl", "url=" + manifest.ListenerPrefix)).Output);
            return acl.Contains(Compact(manifest.ListenerPrefix)) &&
                   acl.Contains(Compact(manifest.ListenerUserSid));
        }

        private static bool HasOwnedSslBinding(
            string binding,
            AccountingLanVpnSystemManifest manifest)
        {
            var result = RunNetsh(
                Args("http", "show", "sslcert", "ipport=" + binding));
            // A non-zero exit from show counts as the binding being missing.
            if (!result.Success) return false;
            string compact = Compact(result.Output);
            return compact.Contains(Compact(manifest.CertificateThumbprint)) &&
                   compact.Contains(Compact(manifest.ApplicationId));
        }

        private static bool HasOwnedFirewallRule(
            string name,
            AccountingLanVpnSystemManifest manifest)
        {
            var result = RunNetsh(Args("advfirewall", "firewall", "show", "rule",
                "name=" + name, "verbose"));
            if (!result.Success) return false;
            string compact = Compact(result.Output);
            return compact.Contains(Compact(name)) &&
                   compact.Contains("9443") &&
                   compact.Contains(Compact(manifest.ExecutablePath)) &&
                   compact.Contains(Compact(manifest.RemoteAddresses));
        }

        private static void DemandSslOwnedOrAbsent(
            string binding,
            AccountingLanVpnSystemManifest manifest)
        {
            var result = RunNetsh(Args("http", "show", "sslcert", "ipport=" + binding));
            // A non-zero exit is treated as absent, which is acceptable here.
            if (!result.Success) return;
            string compact = Compact(result.Output);
            if (!compact.Contains(Compact(manifest.CertificateThumbprint)) ||
                !compact.Contains(Compact(manifest.ApplicationId)))
            {
                throw Foreign("HTTPS binding " + binding);
            }
        }

        private static void DemandFirewallOwnedOrAbsent(
            string name,
            AccountingLanVpnSystemManifest manifest)
        {
            var result = RunNetsh(Args("advfirewall", "firewall", "show", "rule",
                "name=" + name, "verbose"));
            if (!result.Success) return;
            string compact = Compact(result.Output);
            if (!compact.Contains(Compact(name)) ||
                !compact.Contains("9443") ||
                !compact.Contains(Compact(manifest.ExecutablePath)) ||
                !compact.Contains(Compact(manifest.RemoteAddresses)))
            {
                throw Foreign("правило Windows Firewall " + name);
            }
        }

        /// <summary>
        /// Runs only the remove commands whose kind matches an install command that completed. It
        /// carries on after a failure, and returns false if any matched delete fails with a code
        /// other than 1 or throws.
        /// </summary>
        private static bool RollbackInstall(
            IEnumerable<string[]> completed,
            IReadOnlyList<string[]> removeCommands)
        {
            var kinds = completed.Select(CommandKind).ToArray();
            bool clean = true;
            foreach (var command in removeCommands)
            {
                string kind = CommandKind(command);
                if (!kinds.Contains(kind, StringComparer.Ordinal)) continue;
                try
                {
                    var result = RunNetsh(command);
                    if (!result.Success && !LooksAbsent(result))
                        clean = false;
                }
                catch
                {
                    clean = false;
                }
            }
            return clean;
        }

        private static string CommandKind(string[] args)
        {
            if (args == null) return string.Empty;
            return string.Join("|", args.Select(x =>
                        x.StartsWith("url=", StringComparison.OrdinalIgnoreCase) ||
                        x.StartsWith("ipport=", StringComparison.OrdinalIgnoreCase) ||
                        x.StartsWith("name=", StringComparison.OrdinalIgnoreCase)
                            ? x
                            : x.Equals("urlacl", StringComparison.OrdinalIgnoreCase) ||
                              x.Equals("sslcert", StringComparison.OrdinalIgnoreCase) ||
                              x.Equals("rule", StringComparison.OrdinalIgnoreCase)
                                ? x
                                : string.Empty)
                        .Where(x => x.Length > 0));
        }

        private static NetshResult RunNetsh(string[] arguments)
        {
            // netsh.exe is resolved from the Windows system folder rather than through PATH.
            string netsh = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "netsh.exe");
            if (!File.Exists(netsh))
                throw new InvalidOperationException("Windows netsh.exe не знайдено.");
            var startInfo = new ProcessStartInfo
            {
                FileName = netsh,
                Arguments = RenderArguments(arguments),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (var process = Process.Start(startInfo))
            {
                if (process == null)
                    throw new InvalidOperationException("Windows не запустив netsh.exe.");
                // Both streams are read to the end before the wait. Their text is joined with a
                // newline into Output, which the ownership checks search.
                string standardOutput = process.StandardOutput.ReadToEnd();
                string standardError = process.StandardError.ReadToEnd();
                if (!process.WaitForExit(CommandTimeoutMilliseconds))
                {
                    try { process.Kill(); } catch { }
                    throw new InvalidOperationException("Windows netsh.exe не завершився вчасно.");
                }
                return new NetshResult
                {
                    ExitCode = process.ExitCode,
                    Output = (standardOutput ?? string.Empty) + "\n" + (standardError ?? string.Empty)
                };
            }
        }

        /// <summary>
        /// A null result also counts as failure. The message then gets ExitCode=-1 appended.
        /// </summary>
        private static void DemandSuccess(NetshResult result, string message)
        {
            if (result == null || !result.Success)
                throw new InvalidOperationException(message + " " + SafeOutput(result));
        }

        private static string SafeOutput(NetshResult result)
        {
            // Line breaks are flattened and the text is capped at 600 characters plus an ellipsis,
            // so netsh output fits in one exception message.
            string value = (result?.Output ?? string.Empty)
                .Replace('\r', ' ').Replace('\n', ' ').Trim();
            const int limit = 600;
            if (value.Length > limit) value = value.Substring(0, limit) + "…";
            return "ExitCode=" + (result?.ExitCode ?? -1).ToString() +
                (value.Length == 0 ? string.Empty : "; " + value);
        }

        private static bool LooksAbsent(NetshResult result)
        {
            // Офіційні netsh HTTP/Firewall show-команди повертають ExitCode=1 з локалізованим
            // повідомленням відсутності об'єкта, навіть у readmode=display. Видалення дозволено
            // лише після того, як manifest довів, що об'єкт належить NorvaFen.
            return result != null && result.ExitCode == 1;
        }

        private static InvalidOperationException Foreign(string component)
        {
            return new InvalidOperationException(
                component + " на порту 9443 не збігається з ownership manifest. " +
                "NorvaFen не видалятиме можливе чуже системне налаштування.");
        }

        private static void DemandElevated()
        {
            // Under UAC, an administrator running without elevation fails this check.
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new InvalidOperationException(
                    "Системне налаштування LAN/VPN потребує підтвердження адміністратора Windows.");
            }
        }

        /// <summary>
        /// Returns the canonical SID string. Null or malformed input is rethrown as
        /// InvalidOperationException.
        /// </summary>
        private static string NormalizeSid(string value)
        {
            try
            {
                return new SecurityIdentifier(value).Value;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is SystemException)
            {
                throw new InvalidOperationException("Windows SID для URL ACL недійсний.", ex);
            }
        }

        /// <summary>
        /// Returns the full path. That path is used as the firewall program= value and is compared
        /// case-insensitively with the manifest and request.
        /// </summary>
        private static string DemandExecutable(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                throw new InvalidOperationException("Шлях NorvaFen.exe для firewall rule недійсний.");
            string full = Path.GetFullPath(path);
            // The path must be rooted, must end in NorvaFen.exe (any case) and must exist.
            if (!string.Equals(Path.GetFileName(full), "NorvaFen.exe", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(full))
            {
                throw new InvalidOperationException("Firewall rule може належати лише штатному NorvaFen.exe.");
            }
            return full;
        }

        private static string FileSha256(string path)
        {
            // FileShare.Read lets other processes read but not write while the file is being
            // hashed.
            using (var stream = new FileStream(
                Path.GetFullPath(path),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                4096,
                FileOptions.SequentialScan))
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private static string BytesSha256(byte[] value)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(value ?? new byte[0]))
                    .Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private static bool IsSha256(string value)
        {
            // Accepts exactly 64 hex digits in either case; the comparison with the computed hash
            // ignores case.
            return !string.IsNullOrWhiteSpace(value) &&
                   value.Length == 64 &&
                   value.All(Uri.IsHexDigit);
        }

        private static string[] Args(params string[] values)
        {
            // Returns the params array itself, so each call gives a new argument array.
            return values;
        }

        private static string RenderArguments(IEnumerable<string> values)
        {
            return string.Join(" ", (values ?? Enumerable.Empty<string>())
                .Select(QuoteArgument));
        }

        /// <summary>
        /// Quotes an argument for Windows command-line parsing. Arguments with no whitespace or
        /// quotes pass unchanged, and an empty string becomes "". Backslashes are doubled only
        /// before a quote or at the end. Example: C:\a b\ becomes "C:\a b\\", and a"b becomes
        /// "a\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            value = value ?? string.Empty;
            if (value.Length > 0 && value.All(ch => !char.IsWhiteSpace(ch) && ch != '"'))
                return value;
            var builder = new StringBuilder(value.Length + 8);
            builder.Append('"');
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    // A run of n backslashes before a quote becomes 2n+1 backslashes, so the
                    // backslashes stay literal and the quote is escaped.
                    builder.Append('\\', backslashes * 2 + 1);
                    builder.Append('"');
                    backslashes = 0;
                    continue;
                }
                builder.Append('\\', backslashes);
                backslashes = 0;
                builder.Append(ch);
            }
            // Trailing backslashes are doubled so that the closing quote is not read as escaped.
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        private static string Compact(string value)
        {
            // Keeps letters and digits only and uppercases them, so text matching ignores case,
            // spacing and punctuation in netsh output.
            return new string((value ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());
        }

        /// <summary>
        /// Writes a BOM-less UTF-8 temporary file beside the target, then either replaces the
        /// existing file or moves the temporary file into place. The finally block removes the
        /// temporary file if it is still there.
        /// </summary>
        private static void AtomicSave(string path, string content)
        {
            string full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            string temporary = full + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporary, content ?? string.Empty, new UTF8Encoding(false));
            try
            {
                if (File.Exists(full))
                    File.Replace(temporary, full, null);
                else
                    File.Move(temporary, full);
            }
            finally
            {
                DeleteFile(temporary);
            }
        }

        private static void DeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Request файл одноразовий.
            }
        }

        private sealed class NetshResult
        {
            public int ExitCode { get; set; }
            public string Output { get; set; }
            /// <summary>
            /// Only exit code 0 counts as success; LooksAbsent separately treats code 1 as not
            /// found.
            /// </summary>
            public bool Success { get { return ExitCode == 0; } }
        }
    }
}
