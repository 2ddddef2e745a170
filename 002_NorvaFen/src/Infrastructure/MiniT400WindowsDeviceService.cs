/*
 * Finds the USB serial devices whose instance IDs contain either of two hardware ID fragments,
 * works out each one's COM port and driver state, and can ask Windows to reinstall its built-in
 * usbser.inf driver. Inspect reads the Windows version, signed-driver rows, serial ports and PnP
 * entities through WMI. It then merges in records read straight from the registry Enum and Class
 * keys, and sorts the result. Every loader catches its own failures and appends a one-line message
 * to a shared error list. That list is cleared when any device ends up driver-ready.
 * LogWizardState appends a JSON snapshot of one inspection and device to a log file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Holds no instance state; each call re-queries WMI and the registry, so Inspect can be called
    /// repeatedly and returns a fresh snapshot each time.
    /// </summary>
    public sealed class MiniT400WindowsDeviceService
    {
        /// <summary>
        /// Matched as case-insensitive substrings anywhere in a device ID, so a full instance path
        /// such as the fragment followed by a backslash and a serial still qualifies.
        /// </summary>
        internal const string HardwareId4101_9 = @"USB\VID_FFFF&PID_0033";
        internal const string HardwareIdLegacy = @"USB\VID_FFFF&PID_0005";

        public MiniT400WindowsInspection Inspect()
        {
            // InboxUsbserInfPath is computed even when the file is missing; InboxUsbserInfExists
            // records the check separately.
            var result = new MiniT400WindowsInspection
            {
                InspectedAt = DateTime.Now,
                InboxUsbserInfPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", "usbser.inf")
            };
            result.InboxUsbserInfExists = File.Exists(result.InboxUsbserInfPath);
            var errors = new List<string>();
            // Loaders run before the PnP query so the signed-driver map and port list are ready
            // for lookups inside the loop; each one records its failure and returns empty data
            // instead of throwing.
            LoadWindowsVersion(result, errors);
            var signedDrivers = LoadSignedDrivers(errors);
            var ports = LoadSerialPorts(errors);
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT DeviceID,Name,Status,Service,Manufacturer,ConfigManagerErrorCode,Present FROM Win32_PnPEntity"))
                using (var rows = searcher.Get())
                {
                    foreach (ManagementObject row in rows)
                    {
                        var deviceId = Text(row, "DeviceID");
                        // The WMI query has no WHERE clause, so filtering to the two supported
                        // hardware IDs happens here, row by row.
                        if (!IsSupportedHardwareId(deviceId)) { continue; }
                        SignedDriverInfo signed;
                        // TryGetValue leaves signed null when no Win32_PnPSignedDriver row
                        // matched, which makes DriverMetadataAvailable false and every driver
                        // string null below.
                        signedDrivers.TryGetValue(deviceId, out signed);
                        var friendlyName = Text(row, "Name");
                        // FindPort prefers a COMn in the friendly name and only then falls back to
                        // the Win32_SerialPort rows.
                        var selectedPort = FindPort(deviceId, friendlyName, ports);
                        result.Devices.Add(new MiniT400WindowsDeviceInfo
                        {
                            DeviceId = deviceId,
                            FriendlyName = friendlyName,
                            PnpStatus = Text(row, "Status"),
                            ServiceName = Text(row, "Service"),
                            Manufacturer = Text(row, "Manufacturer"),
                            ConfigManagerErrorCode = UInt(row, "ConfigManagerErrorCode"),
                            Present = Bool(row, "Present", true),
                            ComPort = selectedPort,
                            DriverMetadataAvailable = signed != null,
                            IsDriverSigned = signed != null && signed.IsSigned,
                            DriverProvider = signed == null ? null : signed.Provider,
                            DriverSigner = signed == null ? null : signed.Signer,
                            DriverInfName = signed == null ? null : signed.InfName,
                            DriverVersion = signed == null ? null : signed.Version
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // A WMI failure here does not stop Inspect; the registry pass below can still
                // supply devices on its own.
                errors.Add("Не вдалося прочитати список USB-пристроїв: " + OneLine(ex.Message));
            }
            var registryDevices = new List<MiniT400WindowsDeviceInfo>();
            LoadDevicesFromRegistry(registryDevices, errors);
            foreach (var registryDevice in registryDevices)
            {
                // Registry device IDs are built in the same backslash-joined form as WMI DeviceID,
                // so a case-insensitive equality pairs them; unmatched registry entries become new
                // devices.
                var existing = result.Devices.FirstOrDefault(x =>
                    string.Equals(x.DeviceId, registryDevice.DeviceId, StringComparison.OrdinalIgnoreCase));
                if (existing == null) { result.Devices.Add(registryDevice); continue; }
                // Present is OR-ed, so either source reporting the device as present is enough.
                existing.Present = existing.Present || registryDevice.Present;
                if (string.IsNullOrWhiteSpace(existing.ComPort)) { existing.ComPort = registryDevice.ComPort; }
                if (registryDevice.DriverMetadataAvailable)
                {
                    // Signing stays true if WMI already reported a signed driver; otherwise the
                    // registry's trusted-inbox test decides. Provider, INF and version are then
                    // overwritten by the registry values, while DriverSigner keeps the WMI value
                    // because the registry pass has none.
                    var trusted = existing.DriverMetadataAvailable && existing.IsDriverSigned;
                    existing.DriverMetadataAvailable = true;
                    existing.IsDriverSigned = trusted || registryDevice.IsDriverSigned;
                    existing.DriverProvider = registryDevice.DriverProvider;
                    existing.DriverInfName = registryDevice.DriverInfName;
                    existing.DriverVersion = registryDevice.DriverVersion;
                }
                if (string.IsNullOrWhiteSpace(existing.ServiceName))
                { existing.ServiceName = registryDevice.ServiceName; }
                // Hardware and compatible IDs come only from the registry pass, so WMI-only
                // devices keep empty or null arrays unless a registry match fills them here.
                if (existing.HardwareIds == null || existing.HardwareIds.Length == 0)
                { existing.HardwareIds = registryDevice.HardwareIds ?? new string[0]; }
                if (existing.CompatibleIds == null || existing.CompatibleIds.Length == 0)
                { existing.CompatibleIds = registryDevice.CompatibleIds ?? new string[0]; }
            }
            // Driver-ready devices come first, then present ones, then by COM port with ordinal
            // comparison. For example, an empty port sorts before COM10, and COM10 sorts before
            // COM3.
            result.Devices = result.Devices
                .OrderByDescending(x => x.DriverReady)
                .ThenByDescending(x => x.Present)
                .ThenBy(x => x.ComPort, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Once any device is driver-ready, all collected loader errors are dropped and Error
            // becomes an empty string.
            if (result.Devices.Any(x => x.DriverReady)) { errors.Clear(); }
            // Distinct removes repeated messages before they are joined with single spaces.
            result.Error = string.Join(" ", errors.Distinct());
            return result;
        }

        public MiniT400DriverRepairResult RepairWithWindowsInboxDriver()
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var inf = Path.Combine(windows, "INF", "usbser.inf");
            // Resolved before the existence checks, so a 32-bit process on 64-bit Windows tests
            // and launches the native System32 copy through Sysnative.
            var pnputil = ResolveNativeSystemTool(windows, "pnputil.exe");
            if (!File.Exists(inf))
            {
                return Failure("Windows не містить системний usbser.inf. Запустіть Windows Update або відновлення системних файлів.");
            }
            if (!File.Exists(pnputil))
            {
                return Failure("У Windows не знайдено системний PnPUtil.");
            }
            try
            {
                // UseShellExecute must be true for the runas verb to raise the elevation prompt;
                // as a result, output cannot be redirected and only the exit code is available.
                var startInfo = new ProcessStartInfo
                {
                    FileName = pnputil,
                    Arguments = "/add-driver \"" + inf + "\" /install",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = windows
                };
                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        return Failure("Windows не запустив відновлення драйвера.");
                    }
                    // Waits at most 60000 ms; on timeout the process is killed (any kill failure
                    // is ignored) and the result reports Started true but Completed false.
                    var exited = process.WaitForExit(60000);
                    if (!exited)
                    {
                        try { process.Kill(); } catch { }
                        return new MiniT400DriverRepairResult
                        {
                            Started = true,
                            Completed = false,
                            Message = "Windows не завершив перевірку драйвера за 60 секунд. Перезавантажте ПК і повторіть пошук."
                        };
                    }
                    // After pnputil exits, the method pauses a further 1.2 seconds before
                    // returning.
                    System.Threading.Thread.Sleep(1200);
                    // Completed here only means the process ended within the time limit; the exit
                    // code is passed back unchecked for the caller to interpret.
                    return new MiniT400DriverRepairResult
                    {
                        Started = true,
                        Completed = true,
                        ExitCode = process.ExitCode,
                        Message = "Windows завершив повторне підключення системного usbser.inf. Майстер зараз перевірить USB-пристрій і COM-порт."
                    };
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return new MiniT400DriverRepairResult
                {
                    Started = false,
                    CanceledByUser = true,
                    Completed = false,
                    Message = "Запит прав адміністратора скасовано. Жодних змін не внесено."
                };
            }
            catch (Exception ex)
            {
                return Failure("Не вдалося запустити системне відновлення драйвера: " + OneLine(ex.Message));
            }
        }

        /// <summary>
        /// Null, empty or whitespace IDs are rejected; otherwise a case-insensitive substring
        /// search accepts an ID containing either constant, whatever its case or suffix.
        /// </summary>
        internal static bool IsSupportedHardwareId(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return false;
            }
            return deviceId.IndexOf(HardwareId4101_9, StringComparison.OrdinalIgnoreCase) >= 0
                || deviceId.IndexOf(HardwareIdLegacy, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static string ExtractComPort(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { return string.Empty; }
            // The port must stand alone or sit right after an opening parenthesis, and be followed
            // by a closing parenthesis or the end. For example, "USB Serial Device (com7)" gives
            // COM7, a bare "COM3" gives COM3, and "Port COM3" or "COM7x" give an empty string.
            var match = Regex.Match(text, @"(?:^|\()(?<port>COM\d+)(?:\)|$)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups["port"].Value.ToUpperInvariant() : string.Empty;
        }

        /// <summary>
        /// Both the service name and the INF name must equal the inbox usbser values, ignoring
        /// case; either one null or different yields false.
        /// </summary>
        internal static bool IsTrustedInboxDriver(string service, string infName)
        {
            return string.Equals(service, "usbser", StringComparison.OrdinalIgnoreCase)
                && string.Equals(infName, "usbser.inf", StringComparison.OrdinalIgnoreCase);
        }

        private static Dictionary<string, SignedDriverInfo> LoadSignedDrivers(ICollection<string> errors)
        {
            // Keys compare case-insensitively so lookups with WMI PnP device IDs match regardless
            // of casing; if two rows share an ID, the later row replaces the earlier.
            var result = new Dictionary<string, SignedDriverInfo>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT DeviceID,IsSigned,DriverProviderName,InfName,DriverVersion,Signer FROM Win32_PnPSignedDriver"))
                using (var rows = searcher.Get())
                {
                    foreach (ManagementObject row in rows)
                    {
                        var id = Text(row, "DeviceID");
                        if (!IsSupportedHardwareId(id)) { continue; }
                        result[id] = new SignedDriverInfo
                        {
                            IsSigned = Bool(row, "IsSigned", false),
                            Provider = Text(row, "DriverProviderName"),
                            Signer = Text(row, "Signer"),
                            InfName = Text(row, "InfName"),
                            Version = Text(row, "DriverVersion")
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add("Не вдалося перевірити цифровий підпис драйвера: " + OneLine(ex.Message));
            }
            return result;
        }

        private static void LoadDevicesFromRegistry(
            ICollection<MiniT400WindowsDeviceInfo> devices,
            ICollection<string> errors)
        {
            try
            {
                // The current port names from MiniT400ProtocolClient.GetPortNames form the
                // case-insensitive set used below to decide presence.
                var knownPort = new HashSet<string>(MiniT400ProtocolClient.GetPortNames(), StringComparer.OrdinalIgnoreCase);
                foreach (var vidPid in new[] { HardwareId4101_9, HardwareIdLegacy })
                {
                    var enumPath = @"SYSTEM\CurrentControlSet\Enum\" + vidPid;
                    using (var vidPidKey = Registry.LocalMachine.OpenSubKey(enumPath, false))
                    {
                        // A hardware ID that never appeared on this machine has no Enum key and is
                        // simply skipped.
                        if (vidPidKey == null) { continue; }
                        foreach (var instanceName in vidPidKey.GetSubKeyNames())
                        {
                            using (var instance = vidPidKey.OpenSubKey(instanceName, false))
                            {
                                if (instance == null) { continue; }
                                string portName;
                                using (var parameters = instance.OpenSubKey("Device Parameters", false))
                                {
                                    // The port name is read from the instance's Device Parameters
                                    // subkey first; a missing subkey or value yields an empty
                                    // string.
                                    portName = Convert.ToString(
                                        parameters == null ? null : parameters.GetValue("PortName"),
                                        CultureInfo.InvariantCulture) ?? string.Empty;
                                }
                                if (string.IsNullOrWhiteSpace(portName))
                                {
                                    // The friendly name is used as a fallback, through
                                    // ExtractComPort's pattern.
                                    portName = ExtractComPort(Convert.ToString(
                                        instance.GetValue("FriendlyName"),
                                        CultureInfo.InvariantCulture));
                                }

                                // The Driver value names a subkey under the Class key, which is
                                // where the provider, INF path and driver version are read from.
                                var classKey = Convert.ToString(instance.GetValue("Driver"), CultureInfo.InvariantCulture) ?? string.Empty;
                                var provider = string.Empty;
                                var infName = string.Empty;
                                var version = string.Empty;
                                if (!string.IsNullOrWhiteSpace(classKey))
                                {
                                    using (var driver = Registry.LocalMachine.OpenSubKey(
                                        @"SYSTEM\CurrentControlSet\Control\Class\" + classKey,
                                        false))
                                    {
                                        provider = Convert.ToString(driver == null ? null : driver.GetValue("ProviderName"), CultureInfo.InvariantCulture) ?? string.Empty;
                                        infName = Convert.ToString(driver == null ? null : driver.GetValue("InfPath"), CultureInfo.InvariantCulture) ?? string.Empty;
                                        version = Convert.ToString(driver == null ? null : driver.GetValue("DriverVersion"), CultureInfo.InvariantCulture) ?? string.Empty;
                                    }
                                }

                                // A missing Problem value reads as 0; any non-zero value also
                                // marks the device present below.
                                var problem = RegistryUInt(instance.GetValue("Problem"));
                                var service = Convert.ToString(instance.GetValue("Service"), CultureInfo.InvariantCulture) ?? string.Empty;
                                var trusted = IsTrustedInboxDriver(service, infName);
                                // For example, PortName COM5 with COM5 in the current port list
                                // gives present; a port absent from the list with Problem 0 gives
                                // Disconnected.
                                var present = (!string.IsNullOrWhiteSpace(portName) && knownPort.Contains(portName)) || problem != 0;
                                // DriverMetadataAvailable only checks that the Driver value
                                // exists, so it can be true while provider, INF and version are
                                // empty because the Class subkey was missing.
                                devices.Add(new MiniT400WindowsDeviceInfo
                                {
                                    DeviceId = vidPid + @"\" + instanceName,
                                    HardwareIds = RegistryStrings(instance.GetValue("HardwareID")),
                                    CompatibleIds = RegistryStrings(instance.GetValue("CompatibleIDs")),
                                    FriendlyName = Convert.ToString(instance.GetValue("FriendlyName"), CultureInfo.InvariantCulture)
                                        ?? Convert.ToString(instance.GetValue("DeviceDesc"), CultureInfo.InvariantCulture)
                                        ?? "MINI-T400ME",
                                    PnpStatus = present ? "Present" : "Disconnected",
                                    ServiceName = service,
                                    Manufacturer = Convert.ToString(instance.GetValue("Mfg"), CultureInfo.InvariantCulture) ?? provider,
                                    ConfigManagerErrorCode = problem,
                                    Present = present,
                                    ComPort = portName,
                                    DriverMetadataAvailable = !string.IsNullOrWhiteSpace(classKey),
                                    IsDriverSigned = trusted,
                                    DriverProvider = provider,
                                    DriverInfName = infName,
                                    DriverVersion = version
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any registry failure drops the rest of the scan, but devices already added stay
                // in the list.
                errors.Add("Не вдалося прочитати резервні дані Plug-and-Play: " + OneLine(ex.Message));
            }
        }
        private static List<SerialPortInfo> LoadSerialPorts(ICollection<string> errors)
        {
            var result = new List<SerialPortInfo>();
            try
            {
                // Rows keep DeviceID as the port name, plus Name and PNPDeviceID for FindPort's
                // matching.
                using (var searcher = new ManagementObjectSearcher("SELECT DeviceID,Name,PNPDeviceID FROM Win32_SerialPort"))
                using (var rows = searcher.Get())
                {
                    foreach (ManagementObject row in rows)
                    {
                        result.Add(new SerialPortInfo
                        {
                            Port = Text(row, "DeviceID"),
                            Name = Text(row, "Name"),
                            PnpDeviceId = Text(row, "PNPDeviceID")
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add("Не вдалося прочитати властивості COM-портів: " + OneLine(ex.Message));
            }
            return result;
        }

        private static void LoadWindowsVersion(MiniT400WindowsInspection result, ICollection<string> errors)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Caption,Version FROM Win32_OperatingSystem"))
                using (var rows = searcher.Get())
                {
                    // Only the first operating-system row is read; with no rows, the name becomes
                    // "Windows" and the version comes from Environment.OSVersion.
                    var first = rows.Cast<ManagementObject>().FirstOrDefault();
                    result.WindowsName = first == null ? "Windows" : Text(first, "Caption");
                    result.WindowsVersion = first == null ? Environment.OSVersion.Version.ToString() : Text(first, "Version");
                }
            }
            catch (Exception ex)
            {
                result.WindowsName = "Windows";
                result.WindowsVersion = Environment.OSVersion.Version.ToString();
                errors.Add("Не вдалося точно визначити версію Windows: " + OneLine(ex.Message));
            }
            Version parsed;
            // Supported means a parseable version with major 10 or higher. For example,
            // "10.0.19045" passes, while "6.3.9600" or an empty version fails.
            result.IsSupportedWindows = Version.TryParse(result.WindowsVersion, out parsed) && parsed.Major >= 10;
        }

        private static string FindPort(string deviceId, string friendlyName, IEnumerable<SerialPortInfo> ports)
        {
            var fromName = ExtractComPort(friendlyName);
            if (!string.IsNullOrWhiteSpace(fromName)) { return fromName; }
            // A port matches on equal PnP IDs, or when its supported PnP ID and the device ID are
            // prefixes of one another in either direction. The first such row wins.
            var match = ports.FirstOrDefault(x => string.Equals(x.PnpDeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(x.PnpDeviceId) && IsSupportedHardwareId(x.PnpDeviceId) && (x.PnpDeviceId.StartsWith(deviceId, StringComparison.OrdinalIgnoreCase) || deviceId.StartsWith(x.PnpDeviceId, StringComparison.OrdinalIgnoreCase))));
            if (match == null) { return string.Empty; }
            // A blank Port field falls back to extracting COMn from the row's Name.
            return string.IsNullOrWhiteSpace(match.Port) ? ExtractComPort(match.Name) : match.Port;
        }

        private static string ResolveNativeSystemTool(string windows, string fileName)
        {
            // A 32-bit process on 64-bit Windows has System32 redirected, and Sysnative reaches
            // the native folder; every other case uses System32 directly.
            var sysnative = Path.Combine(windows, "Sysnative", fileName);
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess && File.Exists(sysnative))
            {
                return sysnative;
            }
            return Path.Combine(windows, "System32", fileName);
        }

        private static string Text(ManagementBaseObject row, string name)
        {
            // Any failure while reading the property, including an unknown property name, yields
            // an empty string instead of an exception.
            try { return Convert.ToString(row.Properties[name] == null ? null : row.Properties[name].Value, CultureInfo.InvariantCulture) ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static uint UInt(ManagementBaseObject row, string name)
        {
            // A null value converts to 0, and a conversion failure also returns 0.
            try { return Convert.ToUInt32(row.Properties[name] == null ? 0u : row.Properties[name].Value, CultureInfo.InvariantCulture); }
            catch { return 0u; }
        }

        private static uint RegistryUInt(object value)
        {
            // Registry DWORDs arrive as Int32, so a negative value overflows in ToUInt32 and is
            // returned as 0 by the catch.
            try { return Convert.ToUInt32(value ?? 0u, CultureInfo.InvariantCulture); }
            catch { return 0u; }
        }

        /// <summary>
        /// Multi-string values lose their blank entries, a single string becomes a one-element
        /// array, and null or blank input becomes an empty array.
        /// </summary>
        private static string[] RegistryStrings(object value)
        {
            var many = value as string[];
            if (many != null) { return many.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray(); }
            var one = Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(one) ? new string[0] : new[] { one };
        }

        /// <summary>
        /// Both inspection and device may be null; every field then takes an empty, false or zero
        /// default, with driver_state "Missing" and repair_visible true.
        /// </summary>
        internal static void LogWizardState(
            MiniT400WindowsInspection inspection,
            MiniT400WindowsDeviceInfo device,
            string renderingBranch)
        {
            try
            {
                var assembly = typeof(MiniT400WindowsDeviceService).Assembly;
                var assemblyPath = assembly.Location;
                // Location can be empty for assemblies not loaded from disk, so the file version
                // is skipped in that case.
                var fileVersion = string.IsNullOrWhiteSpace(assemblyPath)
                    ? string.Empty
                    : System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyPath).FileVersion;
                var message = new
                {
                    logged_at = DateTime.Now.ToString("O", CultureInfo.InvariantCulture),
                    window = "MiniT400ConnectionWizardWindow.RenderInspection",
                    rendering_branch = renderingBranch,
                    assembly_version = assembly.GetName().Version == null ? string.Empty : assembly.GetName().Version.ToString(),
                    assembly_file_version = fileVersion ?? string.Empty,
                    assembly_path = assemblyPath ?? string.Empty,
                    inspected_at = inspection == null ? string.Empty : inspection.InspectedAt.ToString("O", CultureInfo.InvariantCulture),
                    system_usbser_exists = inspection != null && inspection.InboxUsbserInfExists,
                    device_pnp_id = device == null ? string.Empty : device.DeviceId ?? string.Empty,
                    hardware_ids = device == null ? new string[0] : device.HardwareIds ?? new string[0],
                    compatible_ids = device == null ? new string[0] : device.CompatibleIds ?? new string[0],
                    friendly_name = device == null ? string.Empty : device.FriendlyName ?? string.Empty,
                    present = device != null && device.Present,
                    config_manager_error = device == null ? 0u : device.ConfigManagerErrorCode,
                    pnp_status = device == null ? string.Empty : device.PnpStatus ?? string.Empty,
                    com_port = device == null ? string.Empty : device.ComPort ?? string.Empty,
                    driver_inf = device == null ? string.Empty : device.DriverInfName ?? string.Empty,
                    driver_provider = device == null ? string.Empty : device.DriverProvider ?? string.Empty,
                    driver_version = device == null ? string.Empty : device.DriverVersion ?? string.Empty,
                    driver_signer = device == null ? string.Empty : device.DriverSigner ?? string.Empty,
                    driver_signed = device != null && device.IsDriverSigned,
                    driver_metadata_available = device != null && device.DriverMetadataAvailable,
                    driver_service = device == null ? string.Empty : device.ServiceName ?? string.Empty,
                    uses_inbox_usbser = device != null && device.UsesInboxUsbser,
                    driver_ready = device != null && device.DriverReady,
                    driver_state = device == null ? "Missing" : device.DriverState.ToString(),
                    problem_text = device == null || device.DriverReady ? null : device.DriverState.ToString(),
                    repair_visible = device == null || !device.DriverReady
                };
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Each call appends exactly one timestamped line with the JSON payload, so the log
                // can be read line by line.
                File.AppendAllText(
                    AppPaths.MiniT400LogPath,
                    DateTime.Now.ToString("O", CultureInfo.InvariantCulture)
                    + " [driver-wizard-state] "
                    + serializer.Serialize(message)
                    + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The fallback is returned both when the property value is null and when reading or
        /// converting it throws.
        /// </summary>
        private static bool Bool(ManagementBaseObject row, string name, bool fallback)
        {
            try
            {
                var value = row.Properties[name] == null ? null : row.Properties[name].Value;
                return value == null ? fallback : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch { return fallback; }
        }

        private static string OneLine(string text)
        {
            // CR and LF become spaces and the ends are trimmed, so exception messages fit the
            // space-joined Error string; null becomes empty.
            return (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static MiniT400DriverRepairResult Failure(string message)
        {
            // Used for failures before any process starts, so Started and Completed are both
            // false.
            return new MiniT400DriverRepairResult { Started = false, Completed = false, Message = message };
        }

        /// <summary>
        /// Holds one Win32_PnPSignedDriver row for a supported device, keyed by device ID in
        /// LoadSignedDrivers.
        /// </summary>
        private sealed class SignedDriverInfo
        {
            public bool IsSigned { get; set; }
            public string Provider { get; set; }
            public string Signer { get; set; }
            public string InfName { get; set; }
            public string Version { get; set; }
        }

        /// <summary>
        /// Holds one Win32_SerialPort row; FindPort matches PnpDeviceId against device IDs and
        /// falls back from Port to Name.
        /// </summary>
        private sealed class SerialPortInfo
        {
            public string Port { get; set; }
            public string Name { get; set; }
            public string PnpDeviceId { get; set; }
        }
    }
}
