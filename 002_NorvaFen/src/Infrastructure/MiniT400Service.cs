/*
 * Drives a serial fiscal register for the sales workflow: it probes ports, compares and pushes
 * product cards, prints sale and return receipts, reports and receipt copies, and resolves
 * documents whose outcome is uncertain. Every physical session goes through one process-wide
 * semaphore taken by EnterDeviceOperation. A static shutdown flag makes new sessions refuse to
 * start while exit is pending. Sale and return fiscalization run per attempt inside
 * RunFiscalAttempts, which repeats only results marked SafeAutoRetry and audits each repeat. The
 * last closed receipt counter, read before and after an attempt, decides whether a failure is
 * confirmed done, returned to pending or sent to review.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Safety-focused adapter between the local sale workflow and the physical MINI-T400ME device.
    /// </summary>
    public sealed class MiniT400Service
    {
        /// <summary>
        /// Hard shutdown quiescence flag.
        /// New device operations refuse to start while application exit is waiting.
        /// </summary>
        private static int _shutdownQuiescing;

        /// <summary>
        /// One physical device operation at a time per process.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim DeviceGate = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// With this constructor the test fields stay null, so fiscal attempts and product jobs
        /// load settings and secrets from the settings service on every call. The default client
        /// factory and Thread.Sleep delay apply.
        /// </summary>
        public MiniT400Service() { }

        /// <summary>
        /// Injects fixed settings, an empty secrets object, a client factory and a retry delay, so
        /// that fiscal flows can run against a substitute client. It throws unless the database
        /// path has been overridden, so queue and audit writes then go to a separate database.
        /// </summary>
        internal MiniT400Service(
            MiniT400Settings settings,
            Func<MiniT400Settings, IMiniT400FiscalClient> clientFactory,
            Action<int> delay)
        {
            if (!Database.IsDatabasePathOverridden)
            {
                throw new InvalidOperationException("Fake MINI requires an isolated database.");
            }
            _testFiscalSettings = settings;
            _testFiscalSecrets = new MiniT400Secrets();
            _fiscalClientFactory = clientFactory;
            _retryDelay = delay;
        }

        /// <summary>
        /// When set, this replaces settings loaded from storage in the fiscal attempts and in
        /// ProcessProductJob. Every other operation loads settings from the settings service
        /// itself.
        /// </summary>
        private readonly MiniT400Settings _testFiscalSettings;
        /// <summary>
        /// An empty secrets object paired with the injected settings, so cashier registration gets
        /// whatever default password the object holds.
        /// </summary>
        private readonly MiniT400Secrets _testFiscalSecrets;
        private readonly MiniT400SettingsService _settingsService = new MiniT400SettingsService();
        private readonly ProductRepository _products = new ProductRepository();
        private readonly PurchaseRepository _purchases = new PurchaseRepository();
        private readonly SaleRepository _sales = new SaleRepository();
        private readonly ReturnRepository _returns = new ReturnRepository();
        private readonly MiniT400Repository _repository = new MiniT400Repository();
        /// <summary>
        /// Used only by the sale and return attempts. Probing, product sync, reports and
        /// reconciliation construct the protocol client directly.
        /// </summary>
        private readonly Func<MiniT400Settings, IMiniT400FiscalClient> _fiscalClientFactory =
            settings => new MiniT400ProtocolClient(settings);
        /// <summary>
        /// Pause between fiscal retries, in milliseconds. It can be replaced so that tests do not
        /// sleep.
        /// </summary>
        private readonly Action<int> _retryDelay = System.Threading.Thread.Sleep;

        /// <summary>
        /// Runs a fiscal attempt under one device lease and repeats it, up to three attempts, while
        /// the result asks for an automatic retry. It returns at once on success, on NeedsReview,
        /// on a result without SafeAutoRetry, on the third attempt, or when shutdown is pending. A
        /// refused lease becomes a Blocked result that keeps the document queued. Any other
        /// exception from execute propagates, and the using block still releases the lease.
        /// </summary>
        private MiniT400FiscalizationResult RunFiscalAttempts(
            Func<MiniT400FiscalizationResult> execute,
            bool isReturn,
            long localId)
        {
            try
            {
            // The lease is held across all attempts and the pauses between them, so no other
            // device operation can run between retries of the same document.
            using (EnterDeviceOperation())
            {
            for (int attempt = 1; ; attempt++)
            {
                var result = execute();
                // Each result records the attempt number that produced it, so the caller sees how
                // many tries the final outcome took.
                result.AttemptCount = attempt;
                // Example: attempt 1 fails with only SafeAutoRetry set, so it is not returned. An
                // audit row is written, the loop pauses 350 ms and runs attempt 2. If attempt 3
                // still asks for a retry, the attempt >= 3 term stops the loop here.
                if (result.Success || result.NeedsReview || !result.SafeAutoRetry || attempt >= 3
                    || IsShutdownQuiescing)
                {
                    // The prefix is added only when the third attempt still wanted a retry. A stop
                    // caused by shutdown on an earlier attempt returns the message unchanged.
                    if (!result.Success && result.SafeAutoRetry && attempt == 3)
                    {
                        result.Message = "MINI-T400ME: виконано 3 безпечні спроби. Документ залишається в черзі «Очікує».\n\n"
                            + result.Message;
                    }
                    return result;
                }

                // Each retry is recorded before the pause on its own connection. The row has no
                // user, entity type Sale or SaleReturn, the local id, and details such as
                // "attempt=1; next=2; before=41; after=41" followed by the attempt's message.
                using (var connection = Database.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) " +
                        "VALUES(NULL,'MINI_T400_SAFE_AUTO_RETRY',@type,@id,@details,@now)";
                    command.Parameters.AddWithValue("@type", isReturn ? "SaleReturn" : "Sale");
                    command.Parameters.AddWithValue("@id", localId);
                    command.Parameters.AddWithValue("@details",
                        "attempt=" + attempt + "; next=" + (attempt + 1) +
                        "; before=" + result.ReceiptNumberBefore +
                        "; after=" + result.ReceiptNumberAfter + "; " +
                        result.Message);
                    // UTC in round-trip format, unlike the file log, which uses local time.
                    command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    command.ExecuteNonQuery();
                }

                // The first pause is 350 ms and every later one is 750 ms. With a limit of three
                // attempts there are at most two pauses.
                _retryDelay(attempt == 1 ? 350 : 750);
                // Checked again because shutdown may have been requested during the pause. The
                // previous attempt's result is then returned instead of starting another device
                // session.
                if (IsShutdownQuiescing)
                {
                    return result;
                }
            }
            }
            }
            catch (MiniT400QuiescingException)
            {
                // MiniT400QuiescingException is private and thrown only by EnterDeviceOperation,
                // so this path means no attempt ran. The id goes into SaleId or ReturnId according
                // to isReturn, and the other stays 0.
                return new MiniT400FiscalizationResult
                {
                    SaleId = isReturn ? 0 : localId,
                    ReturnId = isReturn ? localId : 0,
                    Blocked = true,
                    Message = "NorvaFen завершує роботу. Документ залишено в черзі MINI."
                };
            }
        }

        /// <summary>
        /// Requests application shutdown quiescence and waits for the current device operation,
        /// if any, to leave the serial port.  Physical retry loops observe the flag between
        /// operations and stop before beginning another device session.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> BeginShutdownQuiesceAsync(TimeSpan timeout)
        {
            // The flag goes up before the wait. Any operation that obtains the gate after the
            // current holder leaves then sees the flag in its second check and backs out.
            System.Threading.Interlocked.Exchange(ref _shutdownQuiescing, 1);
            // Obtaining the gate proves that the device session running at call time, if there was
            // one, has ended.
            if (!await DeviceGate.WaitAsync(timeout).ConfigureAwait(false))
            {
                // On timeout the flag is lowered again, so the application carries on normally,
                // and the caller gets false.
                System.Threading.Interlocked.Exchange(ref _shutdownQuiescing, 0);
                return false;
            }
            // The gate is released at once. From here on the raised flag, not a held gate, keeps
            // new sessions out.
            DeviceGate.Release();
            return true;
        }

        /// <summary>
        /// Lowers the flag so that EnterDeviceOperation accepts new sessions again. It does not
        /// touch the semaphore.
        /// </summary>
        public static void CancelShutdownQuiesce()
        {
            System.Threading.Interlocked.Exchange(ref _shutdownQuiescing, 0);
        }

        /// <summary>
        /// CompareExchange with equal comparand and value is a fenced read that never changes the
        /// flag.
        /// </summary>
        private static bool IsShutdownQuiescing =>
            System.Threading.Interlocked.CompareExchange(ref _shutdownQuiescing, 0, 0) != 0;

        /// <summary>
        /// Private to this class and thrown only from EnterDeviceOperation. Callers catch it to
        /// turn a refused start into a result that leaves the document queued.
        /// </summary>
        private sealed class MiniT400QuiescingException : InvalidOperationException
        {
            public MiniT400QuiescingException()
                : base("NorvaFen завершує роботу; нові операції MINI-T400ME тимчасово не запускаються.")
            {
            }
        }

        /// <summary>
        /// Returned by EnterDeviceOperation and released in Dispose. The Interlocked guard turns a
        /// second Dispose into a no-op, so one acquisition never releases the semaphore twice.
        /// </summary>
        private sealed class DeviceLease : IDisposable
        {
            private int _disposed;

            public void Dispose()
            {
                if (System.Threading.Interlocked.Exchange(ref _disposed, 1) == 0)
                {
                    DeviceGate.Release();
                }
            }
        }

        /// <summary>
        /// Checks the flag before blocking, so a new operation is not queued behind a long one
        /// during shutdown. It then waits for the gate without a timeout and checks again, because
        /// the flag may have been raised during the wait; in that case the gate is handed back
        /// before throwing.
        /// </summary>
        private static IDisposable EnterDeviceOperation()
        {
            if (IsShutdownQuiescing)
            {
                throw new MiniT400QuiescingException();
            }
            DeviceGate.Wait();
            if (IsShutdownQuiescing)
            {
                DeviceGate.Release();
                throw new MiniT400QuiescingException();
            }
            return new DeviceLease();
        }

        /// <summary>
        /// Reads status, signature and the monitor error mask in one session and times those three
        /// reads together. It throws when the integration is disabled. Device exceptions propagate
        /// after the client and lease are disposed.
        /// </summary>
        public MiniT400Status TestConnection()
        {
            var settings = _settingsService.Load();
            if (!settings.Enabled)
            {
                throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено в налаштуваннях.");
            }

            using (EnterDeviceOperation())
            {
            using (var client = new MiniT400ProtocolClient(settings))
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                var status = client.GetStatus();
                status.Signature = client.GetSignature();
                status.MonitorErrorMask = client.GetMonitorErrorMask();
                stopwatch.Stop();
                status.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
                // A zero mask produces the no-errors text; otherwise the message lists each
                // flagged hardware problem.
                status.Message = DescribeMonitor(status.MonitorErrorMask);
                return status;
            }
            }
        }

        /// <summary>
        /// Searches serial ports for a responding register. For each port it tries baud-rate and
        /// framing candidates until one returns both a signature and a status. requestedPorts
        /// narrows the search to names the system lists, trimmed, case-insensitive, with blanks
        /// ignored; null or empty means every port. Each port yields one row: either the first
        /// success, or the last failure with its kind and the count of candidates tried.
        /// </summary>
        public List<MiniT400PortProbeResult> ProbePorts(bool exhaustive = false,
            IEnumerable<string> requestedPorts = null)
        {
            var baseSettings = _settingsService.Load();
            var allPorts = MiniT400ProtocolClient.GetPortNames();
            var requested = (requestedPorts ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Only names returned by the system pass this filter, so requested names that are not
            // listed are dropped without a row. The saved port sorts first and the rest follow
            // alphabetically.
            var ports = allPorts
                .Where(x => requested.Length == 0 || requested.Contains(x, StringComparer.OrdinalIgnoreCase))
                .OrderBy(x => string.Equals(x, baseSettings.PortName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var results = new List<MiniT400PortProbeResult>();
            // With no ports there are no results, and the device lease is never taken.
            if (ports.Length == 0)
            {
                return results;
            }

            // The saved rate comes first, then the supported rates, with duplicates removed in
            // first-seen order.
            var baudRates = new[] { baseSettings.BaudRate }
                .Concat(MiniT400SettingsService.GetSupportedBaudRates())
                .Distinct()
                .ToArray();
            // The saved parity, normalised, and the saved stop bits come first; any stop-bits
            // value other than 2 is treated as 1. Three common one-stop-bit framings follow.
            var serialProfiles = new List<ProbeSerialProfile>
            {
                new ProbeSerialProfile(
                    MiniT400SettingsService.NormalizeParity(baseSettings.Parity),
                    baseSettings.StopBits == 2 ? 2 : 1),
                new ProbeSerialProfile("None", 1),
                new ProbeSerialProfile("Even", 1),
                new ProbeSerialProfile("Odd", 1),
            };
            // Exhaustive mode adds all ten combinations of five parities and one or two stop bits.
            // Repeats of earlier entries are removed below.
            if (exhaustive)
            {
                foreach (var parity in new[] { "None", "Even", "Odd", "Mark", "Space" })
                {
                    foreach (var stopBits in new[] { 1, 2 })
                    {
                        serialProfiles.Add(new ProbeSerialProfile(parity, stopBits));
                    }
                }
            }
            // Keeps the first profile for each case-insensitive parity/stop-bits key, so the saved
            // framing keeps first place. Example: a saved Even/1 appears once, although both the
            // defaults and the exhaustive list repeat it.
            serialProfiles = serialProfiles
                .GroupBy(x => x.Parity + "/" + x.StopBits, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            var candidates = BuildProbeCandidates(baseSettings, baudRates, serialProfiles);

            // One lease covers the whole scan, so fiscal operations wait until every port has been
            // tried.
            using (EnterDeviceOperation())
            {
                foreach (var port in ports)
                {
                    var success = false;
                    Exception lastError = null;
                    var lastFailureKind = "Timeout";
                    var attempts = 0;
                    // These initial values only satisfy definite assignment. The candidate list is
                    // never empty, because BuildProbeCandidates always adds the saved combination,
                    // so the finally block below overwrites them at least once per port.
                    int lastBaud = candidates[candidates.Count - 1].BaudRate;
                    string lastParity = candidates[candidates.Count - 1].Parity;
                    int lastStopBits = candidates[candidates.Count - 1].StopBits;
                    long lastElapsed = 0;

                    foreach (var candidate in candidates)
                    {
                        attempts++;
                        // Each candidate gets a fresh copy, so the loaded settings are never
                        // changed. The copy forces Enabled and uses the baud-dependent probe
                        // timeout for both reading and writing.
                        var probeSettings = CloneSettings(baseSettings);
                        probeSettings.Enabled = true;
                        probeSettings.PortName = port;
                        probeSettings.BaudRate = candidate.BaudRate;
                        probeSettings.Parity = candidate.Parity;
                        probeSettings.StopBits = candidate.StopBits;
                        probeSettings.ReadTimeoutMs = ProbeTimeoutMs(candidate.BaudRate);
                        probeSettings.WriteTimeoutMs = probeSettings.ReadTimeoutMs;

                        var caseWatch = System.Diagnostics.Stopwatch.StartNew();
                        var opened = false;
                        try
                        {
                            using (var client = new MiniT400ProtocolClient(probeSettings))
                            {
                                client.Open();
                                // Marks that Open succeeded, so the IOException filter below
                                // separates a failure to open from a failure during the exchange.
                                opened = true;
                                var signature = client.GetSignature();
                                var status = client.GetStatus();
                                caseWatch.Stop();
                                results.Add(new MiniT400PortProbeResult
                                {
                                    PortName = port,
                                    BaudRate = candidate.BaudRate,
                                    Parity = candidate.Parity,
                                    StopBits = candidate.StopBits,
                                    Success = true,
                                    Signature = signature,
                                    LastReceiptNumber = status.LastClosedReceiptNumber,
                                    ElapsedMs = caseWatch.ElapsedMilliseconds,
                                    AttemptCount = attempts
                                });
                                success = true;
                            }
                            // Leaves the candidate loop after the client is disposed. The finally
                            // block still runs and records this candidate's timing.
                            break;
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            // Access denied on open is classed as Busy. The check after the try
                            // ends the scan of this port.
                            lastError = ex;
                            lastFailureKind = "Busy";
                        }
                        catch (System.IO.IOException ex) when (!opened)
                        {
                            // An IOException before the port is opened is treated as the port
                            // being owned by another application; failures after Open() are
                            // classified below as Timeout or Protocol.
                            lastError = ex;
                            lastFailureKind = "Busy";
                        }
                        catch (TimeoutException ex)
                        {
                            lastError = ex;
                            // A timeout does not end the port: the remaining speeds and framings
                            // are still tried.
                            lastFailureKind = "Timeout";
                        }
                        catch (MiniT400ProtocolException ex)
                        {
                            // The port opened and bytes were exchanged, but the frame was not a
                            // valid MINI-T400ME response; the remaining serial profiles are still tried.
                            lastError = ex;
                            lastFailureKind = "Protocol";
                        }
                        catch (InvalidDataException ex)
                        {
                            // Malformed data is classed as Protocol, the same as a protocol
                            // exception.
                            lastError = ex;
                            lastFailureKind = "Protocol";
                        }
                        catch (Exception ex)
                        {
                            // Any other exception is classed as Error, and the loop still moves to
                            // the next candidate.
                            lastError = ex;
                            lastFailureKind = "Error";
                        }
                        finally
                        {
                            // Runs on success and failure alike. A failure row therefore reports
                            // the last candidate tried and only that candidate's duration, not the
                            // time for the whole port.
                            caseWatch.Stop();
                            lastBaud = candidate.BaudRate;
                            lastParity = candidate.Parity;
                            lastStopBits = candidate.StopBits;
                            lastElapsed = caseWatch.ElapsedMilliseconds;
                        }

                        if (success)
                        {
                            break;
                        }
                        if (lastFailureKind == "Busy")
                        {
                            // If a port is owned by another process, changing the serial profile
                            // only piles additional lock failures.  Release the port and try another device.
                            break;
                        }
                    }

                    // One failure row per port. It uses the last error message, or a generic
                    // no-response text when no exception was kept.
                    if (!success)
                    {
                        results.Add(new MiniT400PortProbeResult
                        {
                            PortName = port,
                            BaudRate = lastBaud,
                            Parity = lastParity,
                            StopBits = lastStopBits,
                            Success = false,
                            Error = lastError?.Message ?? "Пристрій не відповів.",
                            ElapsedMs = lastElapsed,
                            AttemptCount = attempts,
                            FailureKind = lastFailureKind
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Orders candidates so the saved settings dominate: first the saved baud with the saved
        /// framing, then every baud with the saved framing, then every framing at the saved baud,
        /// then every framing with every baud. A case-insensitive baud/parity/stop key drops
        /// repeats. Example: saved 9600 Even/1, bauds 9600 and 19200, framings Even/1 and None/1
        /// gives 9600 Even/1, 19200 Even/1, 9600 None/1, 19200 None/1.
        /// </summary>
        private static List<ProbeCandidate> BuildProbeCandidates(
            MiniT400Settings baseSettings,
            IEnumerable<int> baudRates,
            IEnumerable<ProbeSerialProfile> serialProfiles)
        {
            var result = new List<ProbeCandidate>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<int, ProbeSerialProfile> add = delegate(int baud, ProbeSerialProfile serial)
            {
                var key = baud + "/" + serial.Parity + "/" + serial.StopBits;
                if (seen.Add(key))
                {
                    result.Add(new ProbeCandidate(baud, serial.Parity, serial.StopBits));
                }
            };

            // Built the same way as the first profile in ProbePorts, so it produces the same key
            // and is not duplicated later.
            var fullPriority = new ProbeSerialProfile(
                MiniT400SettingsService.NormalizeParity(baseSettings.Parity),
                baseSettings.StopBits == 2 ? 2 : 1);
            add(baseSettings.BaudRate, fullPriority);
            foreach (var baudRate in baudRates)
            {
                add(baudRate, fullPriority);
            }
            foreach (var serial in serialProfiles)
            {
                add(baseSettings.BaudRate, serial);
            }
            foreach (var serial in serialProfiles)
            {
                foreach (var baudRate in baudRates)
                {
                    add(baudRate, serial);
                }
            }
            return result;
        }

        /// <summary>
        /// The timeout shrinks as speed rises, treating anything under 600 baud as 600. It adds 250
        /// ms and clamps the result to 400..1800. Examples: 1200 baud gives ceil(541.7)+250 = 792
        /// ms; 600 baud gives 1084+250 = 1334 ms; 9600 baud gives 68+250 = 318, which is raised to
        /// 400.
        /// </summary>
        private static int ProbeTimeoutMs(int baudRate)
        {
            var estimated = (int)Math.Ceiling(650000.0 / Math.Max(600, baudRate)) + 250;
            return Math.Max(400, Math.Min(1800, estimated));
        }

        /// <summary>
        /// Immutable parity/stop-bits pair. ProbePorts deduplicates these by key before they are
        /// combined with baud rates.
        /// </summary>
        private sealed class ProbeSerialProfile
        {
            public ProbeSerialProfile(string parity, int stopBits)
            {
                Parity = parity;
                StopBits = stopBits;
            }

            public string Parity { get; }
            public int StopBits { get; }
        }

        /// <summary>
        /// Immutable baud/parity/stop-bits combination for one probe attempt, in the order
        /// BuildProbeCandidates produced.
        /// </summary>
        private sealed class ProbeCandidate
        {
            public ProbeCandidate(int baudRate, string parity, int stopBits)
            {
                BaudRate = baudRate;
                Parity = parity;
                StopBits = stopBits;
            }

            public int BaudRate { get; }
            public string Parity { get; }
            public int StopBits { get; }
        }

        /// <summary>
        /// Reads every card in codes 1..999999 in one session. It then pairs each active local
        /// product (at most 20000) with at most one card and labels the pair with a status. Pairing
        /// tries a saved mapping first, then the numeric internal code, then a barcode that is
        /// unique on both sides. A code mapped to another product is never taken by code or
        /// barcode. Unpaired cards become OnlyRro rows, and statuses that a push can correct are
        /// preselected.
        /// </summary>
        public List<MiniT400SyncRow> BuildProductComparison()
        {
            var settings = _settingsService.Load();
            if (!settings.Enabled)
            {
                throw new InvalidOperationException("Спочатку увімкніть MINI-T400ME в налаштуваннях.");
            }

            List<MiniT400Product> rroProducts;
            // The lease covers only the read; all matching below runs without the device.
            using (EnterDeviceOperation())
            {
            using (var client = new MiniT400ProtocolClient(settings))
            {
                rroProducts = client.ReadProducts(1u, 999999u);
            }
            }

            // When the register returns several cards with one code, the first is used.
            var rroByCode = rroProducts
                .GroupBy(x => x.Code)
                .ToDictionary(g => g.Key, g => g.First());
            // Barcode 0 counts as no barcode. A barcode shared by several cards keeps all of them,
            // so ambiguity can be detected.
            var rroByBarcode = rroProducts
                .Where(x => x.Barcode != 0)
                .GroupBy(x => x.Barcode)
                .ToDictionary(g => g.Key, g => g.ToList());

            var mappings = _repository.GetProductMap();
            // Inverts the saved product→code map into code→product. When several products map to
            // one code, the first listed owner wins.
            var norvafenCodeOwners = mappings
                .GroupBy(x => x.Value)
                .ToDictionary(g => g.Key, g => g.First().Key);
            var localProducts = _products
                .SearchAdvanced(new ProductSearchCriteria(), 20000, false)
                .Where(x => x.IsActive)
                .ToList();
            // Only barcodes that parse as positive numbers count. A product that lists the same
            // barcode twice is counted as one owner.
            var norvafenBarcodeOwners = localProducts
                .SelectMany(product => (product.Barcodes ?? new List<string>())
                    .Select(raw => new { ProductId = product.Id, Barcode = ParseBarcode(raw) })
                    .Where(x => x.Barcode.HasValue)
                    .Select(x => new { x.ProductId, Barcode = x.Barcode.Value }))
                .GroupBy(x => x.Barcode)
                .ToDictionary(g => g.Key, g => g.Select(x => x.ProductId).Distinct().ToList());
            var result = new List<MiniT400SyncRow>();
            var matchedRroCodes = new HashSet<uint>();

            foreach (var product in localProducts)
            {
                MiniT400Product rro = null;
                var link = string.Empty;
                uint rroCode;
                // A saved mapping takes precedence even when its card is gone. MapMissing leaves
                // rro null, so the row becomes MissingInRro but keeps the mapped code.
                var hasSavedMapping = mappings.TryGetValue(product.Id, out rroCode);
                if (hasSavedMapping)
                {
                    if (rroByCode.TryGetValue(rroCode, out rro))
                    {
                        link = "Map";
                    }
                    else
                    {
                        link = "MapMissing";
                    }
                }
                else
                {
                    uint parsedCode;
                    long codeOwner;
                    // A Code link needs three things: the internal code parses as uint, no other
                    // product has a saved mapping to that code, and the card exists. Example:
                    // internal code 150, card 150 and no foreign mapping give link Code.
                    if (uint.TryParse(product.InternalCode, out parsedCode)
                        && (!norvafenCodeOwners.TryGetValue(parsedCode, out codeOwner) || codeOwner == product.Id)
                        && rroByCode.TryGetValue(parsedCode, out rro))
                    {
                        rroCode = parsedCode;
                        link = "Code";
                    }
                    else
                    {
                        var barcodeCandidates = new List<MiniT400Product>();
                        foreach (var rawBarcode in product.Barcodes ?? new List<string>())
                        {
                            var barcode = ParseBarcode(rawBarcode);
                            List<long> owners;
                            List<MiniT400Product> candidates;
                            // A barcode counts only when this product alone owns it locally and
                            // exactly one card carries it.
                            if (barcode.HasValue &&
                                norvafenBarcodeOwners.TryGetValue(barcode.Value, out owners) &&
                                owners.Count == 1 &&
                                owners[0] == product.Id &&
                                rroByBarcode.TryGetValue(barcode.Value, out candidates) &&
                                candidates.Count == 1)
                            {
                                var candidate = candidates[0];
                                long candidateCodeOwner;
                                // Skips a card whose code is mapped to another product. Each card
                                // is collected once, so two barcodes that lead to the same card
                                // still give one candidate.
                                if ((!norvafenCodeOwners.TryGetValue(candidate.Code, out candidateCodeOwner)
                                        || candidateCodeOwner == product.Id)
                                    && barcodeCandidates.All(x => x.Code != candidate.Code))
                                {
                                    barcodeCandidates.Add(candidate);
                                }
                            }
                        }
                        // Two different candidate cards make the match ambiguous, and the product
                        // stays unmatched.
                        if (barcodeCandidates.Count == 1)
                        {
                            rro = barcodeCandidates[0];
                            rroCode = rro.Code;
                            link = "Barcode";
                        }
                    }
                }

                // Unmatched products are preselected for creation. RroCode is filled only when it
                // came from a saved mapping.
                if (rro == null)
                {
                    result.Add(new MiniT400SyncRow
                    {
                        ProductId = product.Id,
                        InternalCode = product.InternalCode,
                        RroCode = hasSavedMapping ? (uint?)rroCode : null,
                        ProductName = product.Name,
                        NorvafenPrice = product.RetailPrice,
                        NorvafenTaxNumber = product.MiniT400TaxNumber,
                        Barcode = product.PrimaryBarcode,
                        Status = "MissingInRro",
                        IsSelected = true
                    });
                    continue;
                }

                // Marks the card as used, so it is not listed again as OnlyRro.
                matchedRroCodes.Add(rro.Code);
                // Prices within half a cent count as equal. The local tax number is converted to
                // the protocol group before comparing.
                var samePrice = Math.Abs(product.RetailPrice - rro.PriceUah) < 0.005m;
                var sameWeighted = product.IsWeighted == rro.IsWeighted;
                var sameTaxGroup = MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber) == rro.TaxGroup;
                var sameName = NormalizeName(product.Name) == NormalizeName(rro.Name);
                uint norvafenParsedCode;
                var externalCodeMatches = uint.TryParse(product.InternalCode, out norvafenParsedCode)
                    && norvafenParsedCode == rro.Code;
                // The first rule that matches wins. A barcode link to a card whose code differs
                // from the internal code is CodeDiff whatever else differs. A saved mapping to
                // another code with nothing different is Mapped. Otherwise the mix of price,
                // weight and tax differences picks the label, and only when all three agree does
                // the name choose Match or DataDiff. Example: price and tax differ, weight equal
                // gives PriceTaxDiff.
                var status = !externalCodeMatches && link == "Barcode" ? "CodeDiff"
                    : !externalCodeMatches && link == "Map" && samePrice && sameWeighted && sameTaxGroup && sameName ? "Mapped"
                    : !samePrice && !sameWeighted && !sameTaxGroup ? "PriceWeightTaxDiff"
                    : !samePrice && !sameWeighted ? "PriceWeightDiff"
                    : !samePrice && !sameTaxGroup ? "PriceTaxDiff"
                    : !sameWeighted && !sameTaxGroup ? "WeightTaxDiff"
                    : !samePrice ? "PriceDiff"
                    : !sameWeighted ? "WeightDiff"
                    : !sameTaxGroup ? "TaxDiff"
                    : sameName ? "Match" : "DataDiff";
                // Carries the card's flags, department, barcode, name and Quantity1000, so
                // PushProducts can rewrite the existing card with those kept. A tax number is
                // shown only for groups up to 4. Match, Mapped and DataDiff rows are not
                // preselected.
                result.Add(new MiniT400SyncRow
                {
                    ProductId = product.Id,
                    InternalCode = product.InternalCode,
                    RroCode = rro.Code,
                    ProductName = product.Name,
                    NorvafenPrice = product.RetailPrice,
                    RroPrice = rro.PriceUah,
                    NorvafenTaxNumber = product.MiniT400TaxNumber,
                    RroTaxNumber = rro.TaxGroup <= 4 ? (int?)MiniT400TaxGroups.ToTaxNumber(rro.TaxGroup) : null,
                    RroName = rro.Name,
                    Barcode = product.PrimaryBarcode,
                    RroAdditionalFlags = rro.AdditionalFlags,
                    RroDepartment = rro.Department,
                    RroBarcode = rro.Barcode,
                    RroQuantity1000 = rro.Quantity1000,
                    Status = status,
                    IsSelected = status == "MissingInRro" || status == "PriceDiff"
                        || status == "WeightDiff" || status == "PriceWeightDiff"
                        || status == "TaxDiff" || status == "PriceTaxDiff"
                        || status == "WeightTaxDiff" || status == "PriceWeightTaxDiff"
                        || status == "CodeDiff"
                });
            }

            // Cards no active product matched are listed in code order. They have no product id,
            // so push and mapping skip them even if someone selects them.
            foreach (var rro in rroProducts.Where(x => !matchedRroCodes.Contains(x.Code)).OrderBy(x => x.Code))
            {
                result.Add(new MiniT400SyncRow
                {
                    RroCode = rro.Code,
                    InternalCode = string.Empty,
                    ProductName = "—",
                    RroPrice = rro.PriceUah,
                    RroTaxNumber = rro.TaxGroup <= 4 ? (int?)MiniT400TaxGroups.ToTaxNumber(rro.TaxGroup) : null,
                    RroName = rro.Name,
                    Status = "OnlyRro",
                    IsSelected = false
                });
            }

            // Rows without a register code sort by their numeric internal code; unparsable codes
            // use int.MaxValue and so come last. Ties sort by product name.
            return result.OrderBy(x => x.RroCode ?? (uint)ParseCode(x.InternalCode))
                .ThenBy(x => x.ProductName)
                .ToList();
        }

        /// <summary>
        /// Writes each selected row that has a product id to the register in one session and
        /// returns how many were written. The code comes from the row's register code or else from
        /// the internal code in 1..999999. A code mapped to a different product stops the whole
        /// push before that write. The first failure is logged and rethrown, so products already
        /// written stay written and mapped.
        /// </summary>
        public int PushProducts(IEnumerable<MiniT400SyncRow> rows, long userId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            var settings = _settingsService.Load();
            // Rows without a product id, such as OnlyRro rows, are dropped. Nothing selected means
            // no device session.
            var selected = (rows ?? Enumerable.Empty<MiniT400SyncRow>()).Where(x => x.IsSelected && x.ProductId.HasValue).ToList();
            if (selected.Count == 0)
            {
                return 0;
            }

            var count = 0;
            // The owner map is updated after each success, so two selected products that resolve
            // to one code fail on the second.
            var norvafenCodeOwners = _repository.GetProductMap()
                .GroupBy(x => x.Value)
                .ToDictionary(g => g.Key, g => g.First().Key);
            using (EnterDeviceOperation())
            {
            using (var client = new MiniT400ProtocolClient(settings))
            {
                // Refuses to program cards while a receipt is open or the shift has run over 24
                // hours.
                EnsureProductProgrammingState(client);
                foreach (var row in selected)
                {
                    var product = _products.GetById(row.ProductId.Value);
                    // Deleted or deactivated products are skipped without an error and are not
                    // counted.
                    if (product == null || !product.IsActive)
                    {
                        continue;
                    }
                    uint code;
                    if (row.RroCode.HasValue)
                    {
                        code = row.RroCode.Value;
                    }
                    else if (!uint.TryParse(product.InternalCode, out code) || code < 1 || code > 999999)
                    {
                        throw new InvalidOperationException(
                            "Код товару «" + product.Name + "» не підтримується MINI-T400ME: " + product.InternalCode + ".");
                    }
                    long codeOwner;
                    if (norvafenCodeOwners.TryGetValue(code, out codeOwner) && codeOwner != product.Id)
                    {
                        throw new InvalidOperationException(
                            "Код MINI-T400ME " + code + " уже збережено за іншим товаром NorvaFen. " +
                            "Спочатку виправте зіставлення кодів; запис у РРО не виконувався.");
                    }
                    var barcode = ToRroBarcode(product.PrimaryBarcode, code);
                    try
                    {
                        // The preserving path needs flags, department and Quantity1000 from the
                        // comparison. A row with a mapped code but no card data, such as
                        // MissingInRro, falls through to UpsertProduct.
                        if (row.RroCode.HasValue && row.RroAdditionalFlags.HasValue
                            && row.RroDepartment.HasValue && row.RroQuantity1000.HasValue)
                        {
                            // Existing RRO card: price, weight flag and tax group are updated,
                            // while department, additional flags, name, barcode and Quantity1000
                            // are written back exactly as loaded from the device.
                            client.UpdateExistingProductForNorvafen(
                                new MiniT400Product
                                {
                                    Code = code,
                                    AdditionalFlags = row.RroAdditionalFlags.Value,
                                    Department = row.RroDepartment.Value,
                                    Barcode = row.RroBarcode ?? 0,
                                    Name = row.RroName,
                                    Quantity1000 = row.RroQuantity1000.Value
                                },
                                product.RetailPrice,
                                product.IsWeighted,
                                product.MiniT400TaxNumber);
                            // Optional read-back. A mismatch throws InvalidDataException, which
                            // the catch below logs and rethrows.
                            if (settings.VerifyProductWrites)
                            {
                                VerifyProductForSale(client, code, product.RetailPrice, product.IsWeighted,
                                    MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber));
                            }
                            _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "NorvaFenToRro", row.RroPrice, product.RetailPrice, "Done",
                                "Оновлено ціну, ознаку вагового товару та податкову групу №" +
                                product.MiniT400TaxNumber +
                                "; відділ/інші прапорці/назва/штрихкод/кількість РРО збережені; " +
                                (settings.VerifyProductWrites ? "запис повторно зчитано й перевірено; " : string.Empty) +
                                "зіставлення коду збережено", userId);
                        }
                        else
                        {
                            // A new card gets the local name and barcode, or the code itself when
                            // the barcode does not parse, plus the configured department and
                            // quantity-accounting setting.
                            client.UpsertProduct(code, product.Name, product.RetailPrice, barcode,
                                product.IsWeighted, product.MiniT400TaxNumber,
                                settings.Department, settings.DisableRroQuantityAccounting);
                            if (settings.VerifyProductWrites)
                            {
                                VerifyProductForSale(client, code, product.RetailPrice, product.IsWeighted,
                                    MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber));
                            }
                            _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "NorvaFenToRro", row.RroPrice, product.RetailPrice, "Done",
                                "Новий товар записано в MINI-T400ME з податковою групою №" +
                                product.MiniT400TaxNumber + "; " +
                                (settings.VerifyProductWrites ? "запис повторно зчитано й перевірено; " : string.Empty) +
                                "зіставлення коду збережено", userId);
                        }
                        // Tagged RroCodePreserved when the row's register code differs from the
                        // internal code. ParseCodeUInt returns 0 for an unparsable internal code
                        // and valid codes start at 1, so such products are tagged preserved too.
                        // Example: internal code A-15 with register code 15 gives
                        // RroCodePreserved.
                        _repository.UpsertProductMap(product.Id, code,
                            row.RroCode.HasValue && code != ParseCodeUInt(product.InternalCode)
                                ? "RroCodePreserved" : "NorvaFenCode");
                        norvafenCodeOwners[code] = product.Id;
                        count++;
                    }
                    catch (Exception ex)
                    {
                        // The error entry is keyed by the internal code, while success entries use
                        // the register code.
                        _repository.LogSync(product.Id, product.InternalCode, "NorvaFenToRro", row.RroPrice, product.RetailPrice, "Error", ex.Message, userId);
                        throw;
                    }
                }
            }
            }
            return count;
        }

        /// <summary>
        /// This is a read-only preview. It applies the same code rules as the push and counts
        /// missing, changed and unchanged cards without writing. Any invalid product throws and
        /// ends the preview.
        /// </summary>
        /// <summary>Writes one product to the register the way the bulk push does.</summary>
        public int PushSingleProduct(long productId, long userId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            var rows = BuildProductComparison().Where(x => x.ProductId == productId).ToList();
            rows.ForEach(x => x.IsSelected = true);
            return PushProducts(rows, userId);
        }

        /// <summary>
        /// Counts what a session push would do without writing cards: missing codes, and for
        /// existing cards which of price, weight and tax differ. It applies the same checks as
        /// PushPostedPurchaseSession and throws on the first product that would stop that push. It
        /// still takes the device lease and refuses to run while a receipt is open or the shift is
        /// over 24 hours.
        /// </summary>
        public MiniT400PurchaseSessionPreviewResult PreviewPostedPurchaseSession(long sessionId)
        {
            var session = _purchases.GetSessionById(sessionId);
            // Throws unless the session exists, is posted and has at least one product.
            var productIds = GetPostedSessionProductIds(session);
            var settings = _settingsService.Load();
            if (!settings.Enabled)
            {
                throw new InvalidOperationException("Спочатку увімкніть MINI-T400ME в налаштуваннях.");
            }

            var result = new MiniT400PurchaseSessionPreviewResult
            {
                SessionNumber = session.Number,
                Total = productIds.Count
            };
            var mappings = _repository.GetProductMap();
            // Maps each code to every product with a saved mapping to it, so any foreign owner is
            // detected, not only the first.
            var codeOwners = mappings
                .GroupBy(x => x.Value)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Key).Distinct().ToList());
            // Codes claimed earlier in this session. Two session products that resolve to one code
            // are an error even when neither is mapped yet.
            var plannedCodeOwners = new Dictionary<uint, long>();
            using (EnterDeviceOperation())
            {
            using (var client = new MiniT400ProtocolClient(settings))
            {
                EnsureProductProgrammingState(client);
                foreach (var productId in productIds)
                {
                    var product = _products.GetById(productId);
                    if (product == null || !product.IsActive)
                    {
                        throw new InvalidOperationException(
                            "Товар NorvaFen з ID " + productId + " не знайдено або він неактивний.");
                    }
                    if (product.RetailPrice <= 0m)
                    {
                        throw new InvalidOperationException(
                            "Товар «" + product.Name + "» має нульову роздрібну ціну. " +
                            "Перед передаванням у MINI-T400ME вкажіть ціну більше нуля.");
                    }
                    uint code;
                    if (!mappings.TryGetValue(product.Id, out code))
                    {
                        if (!uint.TryParse(product.InternalCode, out code) || code < 1 || code > 999999)
                        {
                            throw new InvalidOperationException(
                                "Код товару «" + product.Name + "» не підтримується MINI-T400ME: " + product.InternalCode + ".");
                        }
                    }
                    List<long> existingOwners;
                    if (codeOwners.TryGetValue(code, out existingOwners) && existingOwners.Any(x => x != product.Id))
                    {
                        throw new InvalidOperationException(
                            "Код MINI-T400ME " + code + " уже збережено за іншим товаром NorvaFen.");
                    }
                    long plannedOwner;
                    if (plannedCodeOwners.TryGetValue(code, out plannedOwner) && plannedOwner != product.Id)
                    {
                        throw new InvalidOperationException(
                            "Код MINI-T400ME " + code + " відповідає кільком товарам цієї сесії.");
                    }
                    plannedCodeOwners[code] = product.Id;

                    // A single-code read. Zero cards means the push would create one.
                    var products = client.ReadProducts(code, code);
                    if (products.Count == 0)
                    {
                        result.MissingInRro++;
                        continue;
                    }
                    // More than one card, or a card with another code, is treated as an unexpected
                    // reply and ends the preview.
                    if (products.Count != 1 || products[0].Code != code)
                    {
                        throw new InvalidDataException(
                            "MINI-T400ME повернув неочікувану відповідь для товару з кодом " + code + ".");
                    }

                    var priceDiff = Math.Abs(products[0].PriceUah - product.RetailPrice) >= 0.005m;
                    var weightDiff = products[0].IsWeighted != product.IsWeighted;
                    var taxDiff = products[0].TaxGroup != MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber);
                    if (priceDiff) result.PriceDifferences++;
                    if (weightDiff) result.WeightDifferences++;
                    if (taxDiff) result.TaxDifferences++;
                    // A product with several differences raises several difference counters but
                    // Changed only once. Example: price and tax differ gives PriceDifferences+1,
                    // TaxDifferences+1 and Changed+1.
                    if (priceDiff || weightDiff || taxDiff) result.Changed++; else result.Unchanged++;
                }
            }
            }
            return result;
        }

        /// <summary>
        /// Writes each distinct product of a posted purchase session to the register. It creates
        /// missing cards, updates cards whose price, weight or tax differ while keeping their other
        /// fields, and leaves matching cards untouched. Each outcome is logged and the code mapping
        /// saved. The first problem stops the run with an exception stating how many products were
        /// processed; earlier writes stay.
        /// </summary>
        public MiniT400PurchaseSessionSyncResult PushPostedPurchaseSession(long sessionId, long userId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            var session = _purchases.GetSessionById(sessionId);
            var productIds = GetPostedSessionProductIds(session);
            var settings = _settingsService.Load();
            if (!settings.Enabled)
            {
                throw new InvalidOperationException("Спочатку увімкніть MINI-T400ME в налаштуваннях.");
            }

            var result = new MiniT400PurchaseSessionSyncResult
            {
                SessionNumber = session.Number,
                Total = productIds.Count
            };
            var mappings = _repository.GetProductMap();
            var codeOwners = mappings
                .GroupBy(x => x.Value)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Key).Distinct().ToList());
            var plannedCodeOwners = new Dictionary<uint, long>();
            using (EnterDeviceOperation())
            {
            using (var client = new MiniT400ProtocolClient(settings))
            {
                EnsureProductProgrammingState(client);
                foreach (var productId in productIds)
                {
                    var product = _products.GetById(productId);
                    if (product == null || !product.IsActive)
                    {
                        throw new InvalidOperationException(
                            "Передачу сесії " + session.Number +
                            " зупинено: товар NorvaFen з ID " + productId +
                            " не знайдено або він неактивний. Уже оброблено " + result.Processed +
                            " з " + result.Total + ".");
                    }
                    if (product.RetailPrice <= 0m)
                    {
                        throw new InvalidOperationException(
                            "Передачу сесії " + session.Number +
                            " зупинено: товар «" + product.Name +
                            "» має нульову роздрібну ціну. Уже оброблено " + result.Processed +
                            " з " + result.Total + ".");
                    }

                    uint code;
                    // explicitCode records whether the code came from a saved mapping. It decides
                    // the mapping tag further down.
                    var explicitCode = mappings.TryGetValue(product.Id, out code);
                    if (!explicitCode)
                    {
                        if (!uint.TryParse(product.InternalCode, out code) || code < 1 || code > 999999)
                        {
                            throw new InvalidOperationException(
                                "Передачу сесії " + session.Number +
                                " зупинено: код товару «" + product.Name +
                                "» не підтримується MINI-T400ME: " + product.InternalCode +
                                ". Уже оброблено " + result.Processed + " з " + result.Total + ".");
                        }
                    }

                    List<long> existingOwners;
                    if (codeOwners.TryGetValue(code, out existingOwners) && existingOwners.Any(x => x != product.Id))
                    {
                        throw new InvalidOperationException(
                            "Передачу сесії " + session.Number +
                            " зупинено: код MINI-T400ME " + code +
                            " уже збережено за іншим товаром NorvaFen. Уже оброблено " +
                            result.Processed + " з " + result.Total + ".");
                    }
                    long plannedOwner;
                    if (plannedCodeOwners.TryGetValue(code, out plannedOwner) && plannedOwner != product.Id)
                    {
                        throw new InvalidOperationException(
                            "Передачу сесії " + session.Number +
                            " зупинено: код MINI-T400ME " + code +
                            " відповідає кільком товарам цієї сесії. Уже оброблено " +
                            result.Processed + " з " + result.Total + ".");
                    }
                    plannedCodeOwners[code] = product.Id;
                    // Stays null for newly created cards, so an error logged during creation has
                    // no old price.
                    decimal? oldPrice = null;

                    try
                    {
                        var products = client.ReadProducts(code, code);
                        // Unexpected replies are rejected before the zero-card case is considered.
                        if (products.Count > 1 || (products.Count == 1 && products[0].Code != code))
                        {
                            throw new InvalidDataException(
                                "MINI-T400ME повернув неочікувану відповідь для товару з кодом " + code + ".");
                        }
                        if (products.Count == 0)
                        {
                            client.UpsertProduct(code, product.Name, product.RetailPrice,
                                ToRroBarcode(product.PrimaryBarcode, code), product.IsWeighted,
                                product.MiniT400TaxNumber, settings.Department,
                                settings.DisableRroQuantityAccounting);
                            if (settings.VerifyProductWrites)
                            {
                                VerifyProductForSale(client, code, product.RetailPrice, product.IsWeighted,
                                    MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber));
                            }
                            result.Created++;
                            _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "PurchaseSessionToRro",
                                null, product.RetailPrice, "Done",
                                "Сесія " + session.Number +
                                ": новий товар записано в MINI-T400ME з податковою групою №" +
                                product.MiniT400TaxNumber +
                                "; ціна та ознака вагового товару взяті з актуального товару NorvaFen; " +
                                (settings.VerifyProductWrites ? "запис повторно зчитано й перевірено" : "контрольне читання вимкнено в налаштуваннях"), userId);
                        }
                        else
                        {
                            var old = products[0];
                            oldPrice = old.PriceUah;
                            var priceChanged = Math.Abs(old.PriceUah - product.RetailPrice) >= 0.005m;
                            var weightChanged = old.IsWeighted != product.IsWeighted;
                            var taxChanged = old.TaxGroup != MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber);
                            // Nothing is written when all three already agree, even if the card's
                            // name or other fields differ from the local product.
                            if (priceChanged || weightChanged || taxChanged)
                            {
                                client.UpdateExistingProductForNorvafen(
                                    old, product.RetailPrice, product.IsWeighted,
                                    product.MiniT400TaxNumber);
                                if (settings.VerifyProductWrites)
                                {
                                    VerifyProductForSale(client, code, product.RetailPrice, product.IsWeighted,
                                        MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber));
                                }
                                result.Updated++;
                                _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "PurchaseSessionToRro",
                                    oldPrice, product.RetailPrice, "Done",
                                    "Сесія " + session.Number +
                                    ": оновлено ціну, ознаку вагового товару та/або податкову групу №" +
                                    product.MiniT400TaxNumber +
                                    "; відділ, інші прапорці, назва, штрихкод і кількість картки РРО збережені; " +
                                    (settings.VerifyProductWrites ? "запис повторно зчитано й перевірено" : "контрольне читання вимкнено в налаштуваннях"), userId);
                            }
                            else
                            {
                                result.Unchanged++;
                                _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "PurchaseSessionToRro",
                                    oldPrice, product.RetailPrice, "Done",
                                    "Сесія " + session.Number +
                                    ": ціна, ознака вагового товару та податкова група вже відповідають NorvaFen; запис у картку РРО не виконувався", userId);
                            }
                        }

                        // The mapping is saved for created, updated and unchanged products alike.
                        _repository.UpsertProductMap(product.Id, code, explicitCode && code != ParseCodeUInt(product.InternalCode)
                            ? "RroCodePreserved" : "NorvaFenCode");
                        // Replaces the owner list, so later products in the session see this
                        // product as the code's only owner.
                        codeOwners[code] = new List<long> { product.Id };
                    }
                    catch (Exception ex)
                    {
                        // Logs the error, then throws an InvalidOperationException that carries
                        // the processed count and keeps the original as the inner exception.
                        _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "PurchaseSessionToRro",
                            oldPrice, product.RetailPrice, "Error",
                            "Сесія " + session.Number + ": передачу зупинено після " + result.Processed + " з " + result.Total + " товарів: " + ex.Message, userId);
                        throw new InvalidOperationException(
                            "Передачу сесії " + session.Number +
                            " зупинено на товарі «" + product.Name + "». Уже оброблено " +
                            result.Processed + " з " + result.Total + ".\n\n" + ex.Message, ex);
                    }
                }
            }
            }
            return result;
        }

        /// <summary>
        /// Checks that the session exists and is posted, compared case-insensitively. It returns
        /// the distinct positive product ids in item order; null items and ids of 0 or below are
        /// skipped, and an empty result throws.
        /// </summary>
        internal static IReadOnlyList<long> GetPostedSessionProductIds(PurchaseSession session)
        {
            if (session == null)
            {
                throw new InvalidOperationException("Закупівельну сесію не знайдено.");
            }
            if (!string.Equals(session.Status, "Posted", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Передавати товари в MINI-T400ME можна лише з проведеної сесії. Чернетку спочатку потрібно провести.");
            }
            var ids = (session.Items ?? new List<PurchaseItem>())
                .Where(x => x != null && x.ProductId > 0)
                .Select(x => x.ProductId)
                .Distinct()
                .ToList();
            if (ids.Count == 0)
            {
                throw new InvalidOperationException("У проведеній сесії немає товарів для передачі в MINI-T400ME.");
            }
            return ids;
        }

        /// <summary>
        /// Stores a manual mapping after checking the code range 1..999999 and that the product is
        /// active. The register is not contacted.
        /// </summary>
        public void SaveManualMapping(long productId, uint rroCode, long userId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            if (rroCode < 1 || rroCode > 999999) throw new ArgumentOutOfRangeException("rroCode");
            var product = _products.GetById(productId);
            if (product == null || !product.IsActive)
            {
                throw new InvalidOperationException("Вибраний товар NorvaFen не знайдено або він неактивний.");
            }
            _repository.UpsertProductMap(productId, rroCode, "ManualPicker");
            _repository.LogSync(productId, rroCode.ToString(CultureInfo.InvariantCulture), "CodeMap", product.RetailPrice, null, "Done",
                "Ручне зіставлення коду MINI-T400ME з товаром NorvaFen; внутрішній код NorvaFen не змінювався", userId);
        }

        /// <summary>
        /// Saves a mapping for each selected row that has both a product id and a register code,
        /// logs each one, and returns the count. The register is not contacted.
        /// </summary>
        public int SaveMappings(IEnumerable<MiniT400SyncRow> rows, long userId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            var selected = (rows ?? Enumerable.Empty<MiniT400SyncRow>())
                .Where(x => x.IsSelected && x.ProductId.HasValue && x.RroCode.HasValue)
                .ToList();
            var count = 0;
            foreach (var row in selected)
            {
                _repository.UpsertProductMap(row.ProductId.Value, row.RroCode.Value, "ManualSync");
                _repository.LogSync(row.ProductId.Value, row.RroCode.Value.ToString(CultureInfo.InvariantCulture), "CodeMap", row.NorvafenPrice, row.RroPrice, "Done",
                    "Збережено зіставлення внутрішнього коду NorvaFen з існуючим кодом MINI-T400ME; сам код товару NorvaFen не змінювався", userId);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Walks every active local product, reads its card and updates only price, weight and tax
        /// where they differ, optionally verifying by read-back. A product with no usable code, or
        /// whose code is mapped to another product, counts as MissingInRro without a device read.
        /// The mapping is saved for every card found, changed or not. The first error is logged and
        /// rethrown, and earlier updates stay.
        /// </summary>
        public MiniT400PriceReconcileResult ReconcilePricesFromNorvafen(long userId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            var settings = _settingsService.Load();
            if (!settings.Enabled)
            {
                throw new InvalidOperationException("Спочатку увімкніть MINI-T400ME в налаштуваннях.");
            }

            var mappings = _repository.GetProductMap();
            var norvafenCodeOwners = mappings
                .GroupBy(x => x.Value)
                .ToDictionary(g => g.Key, g => g.First().Key);
            var plannedCodeOwners = new Dictionary<uint, long>();
            var products = _products
                .SearchAdvanced(new ProductSearchCriteria(), 20000, false)
                .Where(x => x.IsActive)
                .ToList();
            var result = new MiniT400PriceReconcileResult();

            using (EnterDeviceOperation())
            {
            using (var client = new MiniT400ProtocolClient(settings))
            {
                EnsureProductProgrammingState(client);
                foreach (var product in products)
                {
                    uint code;
                    var explicitCode = mappings.TryGetValue(product.Id, out code);
                    if (!explicitCode)
                    {
                        // Only unmapped products fall back to the internal code. Two mapped
                        // products sharing a code are caught by the planned-owner check below.
                        if (!uint.TryParse(product.InternalCode, out code) || code < 1 || code > 999999
                            || (norvafenCodeOwners.ContainsKey(code) && norvafenCodeOwners[code] != product.Id))
                        {
                            result.MissingInRro++;
                            continue;
                        }
                    }

                    long plannedOwner;
                    // Two products that resolve to one code abort the whole run before the second
                    // card is read.
                    if (plannedCodeOwners.TryGetValue(code, out plannedOwner) && plannedOwner != product.Id)
                    {
                        throw new InvalidOperationException(
                            "Код MINI-T400ME " + code + " відповідає кільком товарам NorvaFen. " +
                            "Виправте внутрішні коди або збережені зіставлення перед звіренням цін.");
                    }
                    plannedCodeOwners[code] = product.Id;

                    try
                    {
                        var rroProducts = client.ReadProducts(code, code);
                        if (rroProducts.Count == 0)
                        {
                            result.MissingInRro++;
                            continue;
                        }
                        if (rroProducts.Count != 1 || rroProducts[0].Code != code)
                        {
                            throw new InvalidDataException(
                                "MINI-T400ME повернув неочікувану відповідь для товару з кодом " + code + ".");
                        }

                        var old = rroProducts[0];
                        result.Checked++;
                        var priceDifferent = Math.Abs(old.PriceUah - product.RetailPrice) >= 0.005m;
                        var weightDifferent = old.IsWeighted != product.IsWeighted;
                        var taxDifferent = old.TaxGroup != MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber);
                        if (priceDifferent) result.PriceDifferences++;
                        if (weightDifferent) result.WeightDifferences++;
                        if (taxDifferent) result.TaxDifferences++;

                        if (priceDifferent || weightDifferent || taxDifferent)
                        {
                            // A zero or negative price is rejected only when a write is needed; a
                            // card that already matches passes.
                            if (product.RetailPrice <= 0m)
                            {
                                throw new InvalidOperationException(
                                    "Товар «" + product.Name + "» має нульову роздрібну ціну. " +
                                    "Перед записом у MINI-T400ME вкажіть ціну більше нуля.");
                            }
                            client.UpdateExistingProductForNorvafen(
                                old, product.RetailPrice, product.IsWeighted,
                                product.MiniT400TaxNumber);
                            if (settings.VerifyProductWrites)
                            {
                                VerifyProductForSale(client, code, product.RetailPrice, product.IsWeighted,
                                    MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber));
                            }
                            _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "NorvaFenToRro",
                                old.PriceUah, product.RetailPrice, "Done",
                                "Поштучна автоматична звірка: оновлено ціну, ознаку вагового товару та/або податкову групу №" +
                                product.MiniT400TaxNumber +
                                "; інші атрибути картки РРО збережені; " +
                                (settings.VerifyProductWrites ? "запис повторно зчитано й перевірено" : "контрольне читання вимкнено в налаштуваннях"), userId);
                            result.Updated++;
                        }
                        _repository.UpsertProductMap(product.Id, code, explicitCode && code != ParseCodeUInt(product.InternalCode)
                            ? "RroCodePreserved" : "NorvaFenCode");
                        norvafenCodeOwners[code] = product.Id;
                    }
                    catch (Exception ex)
                    {
                        _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "NorvaFenToRro", null, product.RetailPrice, "Error",
                            "Поштучна автоматична звірка перервана: " + ex.Message, userId);
                        throw;
                    }
                }
            }
            }
            return result;
        }

        /// <summary>
        /// force bypasses only the FiscalizeSales setting; the integration must still be enabled.
        /// </summary>
        public MiniT400FiscalizationResult FiscalizeSale(long saleId, bool force = false)
        {
            return RunFiscalAttempts(
                () => FiscalizeSaleAttempt(saleId, force),
                false,
                saleId);
        }

        /// <summary>
        /// One attempt to print a fiscal receipt for a local sale, called by RunFiscalAttempts
        /// while it holds the lease. Stored states are checked first, so a done, uncertain,
        /// dismissed or in-progress document is never sent again. It then checks settings, debt and
        /// payment types, device readiness and every product card. Only after that does it register
        /// the cashier, mark the sale begun and open the receipt. Failures before that mark keep
        /// the sale pending; later ones are resolved from the receipt counter or sent to review.
        /// </summary>
        private MiniT400FiscalizationResult FiscalizeSaleAttempt(long saleId, bool force)
        {
            var existing = _repository.GetForSale(saleId);
            // Done returns success with the stored receipt number and no device call.
            if (existing != null && string.Equals(existing.Status, "Done", StringComparison.OrdinalIgnoreCase))
            {
                return new MiniT400FiscalizationResult
                {
                    Success = true,
                    SaleId = saleId,
                    ReceiptNumberAfter = existing.ReceiptAfter == null ? (uint?)null : (uint)existing.ReceiptAfter.Value,
                    Message = "Чек MINI-T400ME вже був успішно закритий."
                };
            }
            if (existing != null && string.Equals(existing.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
            {
                return new MiniT400FiscalizationResult
                {
                    NeedsReview = true,
                    SaleId = saleId,
                    Message = "Попередня спроба MINI-T400ME має невизначений результат. Автоматичний повтор заблоковано, щоб не створити дубль."
                };
            }
            if (existing != null && string.Equals(existing.Status, "Dismissed", StringComparison.OrdinalIgnoreCase))
            {
                return new MiniT400FiscalizationResult
                {
                    Blocked = true,
                    SaleId = saleId,
                    Message = "Цей продаж було виключено адміністратором з черги MINI-T400ME. "
                        + "Автоматичне або ручне повторення заблоковано."
                };
            }
            // Sending is compared case-sensitively, unlike the other states. A record left in
            // Sending is treated as uncertain.
            if (existing != null && existing.Status == "Sending")
            {
                return new MiniT400FiscalizationResult { SaleId = saleId, NeedsReview = true, Message = "Попередня передача MINI не завершена. Потрібна звірка." };
            }

            var settings = _testFiscalSettings ?? _settingsService.Load();
            var secrets = _testFiscalSecrets ?? _settingsService.LoadSecrets();
            // Returns a result with no flags set, so RunFiscalAttempts does not retry and the
            // queue does not stop on it.
            if (!settings.Enabled || (!settings.FiscalizeSales && !force))
            {
                return new MiniT400FiscalizationResult { SaleId = saleId, Message = "Автофіскалізацію MINI-T400ME вимкнено." };
            }

            var sale = _sales.GetById(saleId) ?? throw new InvalidOperationException("Локальний продаж не знайдено.");
            // Debt payments are replaced by the payments resolved by the debt repository. If
            // resolution throws InvalidOperationException, the sale is blocked at document scope
            // without a device call, and no queue record is created on this path.
            if (sale.Payments.Any(x => x.PaymentType == "Debt" && x.Amount > 0m))
            {
                try
                {
                    sale.Payments = new MiniT400DebtRepository().GetResolvedPayments(saleId);
                }
                catch (InvalidOperationException ex)
                {
                    return new MiniT400FiscalizationResult
                    {
                        SaleId = saleId,
                        Blocked = true,
                        FailureScope = MiniT400FailureScope.Document,
                        Message = ex.Message
                    };
                }
            }
            // Creates the pending record for a sale that has none yet, then reloads it.
            if (existing == null)
            {
                _repository.EnsureSalePending(saleId);
                existing = _repository.GetForSale(saleId);
            }
            // Unsupported payment types send the sale to review at document scope, so the queue
            // carries on with other documents.
            if (MiniT400FiscalizationPolicy.HasUnsupportedPayment(sale.Payments))
            {
                _repository.MarkNeedsReview(saleId,
                    "MINI-T400ME не має перевіреного автоматичного зіставлення для одного з типів оплати цього продажу.");
                return new MiniT400FiscalizationResult
                {
                    SaleId = saleId,
                    NeedsReview = true,
                    FailureScope = MiniT400FailureScope.Document,
                    Message = "Локальний продаж збережено, але вибраний тип оплати не можна безпечно передати в MINI-T400ME."
                };
            }

            // State shared with the catch. before is the counter read first; started turns true
            // once BeginSale records the attempt; receiptOpened once the open call succeeded;
            // paymentMatchesSaleTotal tells whether the payment being sent when execution stopped
            // brings the paid sum exactly to the total.
            uint? before = null;
            var started = false;
            var receiptOpened = false;
            var paymentMatchesSaleTotal = false;
            try
            {
                // The injectable client is disposed on every path, including the early returns.
                using (var client = _fiscalClientFactory(settings))
                {
                    try
                    {
                        // Retries one particular status protocol error up to three times before
                        // giving up.
                        var initialStatus = GetPreflightStatus(client);
                        before = initialStatus.LastClosedReceiptNumber;
                        var status = initialStatus;
                        status.MonitorErrorMask = client.GetMonitorErrorMask();
                        // Device-wide readiness problems return a Blocked result with no record
                        // change, so the sale remains pending.
                        if (status.MonitorErrorMask != 0)
                        {
                            return new MiniT400FiscalizationResult
                            {
                                SaleId = saleId,
                                Blocked = true,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = before,
                                Message = "MINI-T400ME тимчасово не готовий до чека: " + DescribeMonitor(status.MonitorErrorMask) + " Документ лишився у стані «Очікує»."
                            };
                        }
                        if (status.ShiftOver24Hours)
                        {
                            return new MiniT400FiscalizationResult
                            {
                                SaleId = saleId,
                                Blocked = true,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = before,
                                Message = "Зміна MINI-T400ME перевищила 24 години. Спочатку виконайте Z-звіт. Документ лишився у стані «Очікує»."
                            };
                        }
                        if (status.ReceiptOpen)
                        {
                            return new MiniT400FiscalizationResult
                            {
                                SaleId = saleId,
                                Blocked = true,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = before,
                                Message = "На РРО вже відкритий чек. NorvaFen не втручається в нього; поточний документ лишився у стані «Очікує»."
                            };
                        }

                        // Every card is read and checked before any fiscal command, so a card
                        // mismatch throws the document validation exception while started is still
                        // false. The returned card prices are the prices the items are registered
                        // at.
                        var cardPricesByCode = ReadAndValidateRegisteredProductCards(
                            client,
                            sale.Items.Select(item => new KeyValuePair<uint, long>(
                                _repository.ResolveRroCode(item.ProductId, item.InternalCode),
                                item.ProductId)));
                        client.RegisterCashier(settings.CashierNumber, secrets.CashierPassword);
                        // Recorded before the receipt opens, so an interrupted attempt leaves a
                        // record holding the prior counter. From here on a failure no longer
                        // counts as not started.
                        _repository.BeginSale(saleId, before);
                        started = true;
                        client.OpenSaleReceipt(false);
                        receiptOpened = true;
                        foreach (var item in sale.Items)
                        {
                            // Resolved again for each item with the same call that was validated
                            // above.
                            uint code = _repository.ResolveRroCode(item.ProductId, item.InternalCode);
                            var rroProduct = _products.GetById(item.ProductId)
                                ?? throw new InvalidOperationException(
                                    "Товар NorvaFen для коду MINI-T400ME " + code + " не знайдено.");
                            client.AddSaleItem(code, item.Quantity, rroProduct.IsWeighted);
                            // Adds the line at the card's price, then corrects it by the
                            // difference from the local line total.
                            ApplyLineDelta(client, item.Quantity, cardPricesByCode[code], item.LineTotal);
                        }

                        decimal paidSoFar = 0m;
                        // Payments of 0.004 or less are skipped. Example: total 100.00 paid as
                        // 60.00 cash then 40.00 card. The flag is false while 60.00 is sent and
                        // true while 40.00 is sent, so only a failure on the final payment allows
                        // counter-based recovery.
                        foreach (var payment in sale.Payments.Where(x => x.Amount > 0.004m))
                        {
                            paymentMatchesSaleTotal = paidSoFar + payment.Amount == sale.TotalAmount;
                            client.Pay(MiniT400FiscalizationPolicy.ToProtocolPaymentType(payment.PaymentType, settings), payment.Amount);
                            paidSoFar += payment.Amount;
                        }

                        // After the last payment the register is expected to have closed the
                        // receipt by itself.
                        var after = client.GetStatus();
                        if (after.ReceiptOpen)
                        {
                            throw new InvalidOperationException("MINI-T400ME не закрив чек після оплати.");
                        }
                        uint confirmed;
                        // The new counter is passed as both after and current, so success needs
                        // exactly before+1. Example: before 41 and after 42 succeeds. After 43, or
                        // an unknown before, throws into the catch as a failure after start.
                        if (!TryResolveConfirmedReceipt(before == null ? (long?)null : before.Value, after.LastClosedReceiptNumber,
                            after.LastClosedReceiptNumber, false, out confirmed))
                        {
                            throw new InvalidOperationException("Лічильник MINI не підтверджує рівно один завершений чек.");
                        }
                        _repository.MarkDone(saleId, after.LastClosedReceiptNumber);
                        Log("sale-done", sale.Number + "; before=" + before + "; after=" + after.LastClosedReceiptNumber);
                        return new MiniT400FiscalizationResult
                        {
                            Success = true,
                            SaleId = saleId,
                            ReceiptNumberBefore = before,
                            ReceiptNumberAfter = after.LastClosedReceiptNumber,
                            Message = "MINI-T400ME: чек №" + after.LastClosedReceiptNumber + " надруковано."
                        };
                    }
                    catch (Exception ex)
                    {
                        // Nothing fiscal has started, so the sale can stay pending.
                        if (!started)
                        {
                            // A card mismatch goes to review at document scope, so later documents
                            // in the queue still run.
                            if (ex is MiniT400DocumentValidationException)
                            {
                                _repository.MarkNeedsReview(saleId, ex.Message);
                                Log("sale-document-blocked", "saleId=" + saleId + "; " + ex.Message);
                                return new MiniT400FiscalizationResult
                                {
                                    SaleId = saleId,
                                    NeedsReview = true,
                                    FailureScope = MiniT400FailureScope.Document,
                                    ReceiptNumberBefore = before,
                                    Message = "Цей продаж не передано до MINI-T400ME через невідповідність товарної картки. "
                                        + "Інші документи черги можна обробляти.\n\n" + ex.Message
                                };
                            }
                            var preflightMessage = "Апаратний чек не починався. Операція лишилася у стані «Очікує». " +
                                "Причина: " + ex.Message;
                            // Other preflight errors keep the sale pending. SafeAutoRetry is set
                            // only for timeouts and IO errors.
                            _repository.KeepSalePendingAfterPreflightFailure(saleId, preflightMessage);
                            Log("sale-preflight-pending", "saleId=" + saleId + "; " + ex);
                            return new MiniT400FiscalizationResult
                            {
                                SaleId = saleId,
                                Blocked = true,
                                SafeAutoRetry = ex is TimeoutException || ex is System.IO.IOException,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = before,
                                Message = "Локальний продаж збережено. Апаратний чек MINI-T400ME не починався, тому документ безпечно лишився у стані «Очікує»." +
                                    "\n\n" + ex.Message
                            };
                        }

                        // A partially built hardware receipt must be cancelled before status is
                        // re-read, otherwise the next sale can inherit an open-receipt state.
                        if (receiptOpened)
                        {
                            // Errors from the cancel are ignored; the status read below decides
                            // the outcome.
                            try { client.CancelReceipt(); } catch { /* status will decide review state */ }
                        }
                        MiniT400Status ambiguousStatus = null;
                        // If status cannot be read, it stays null, which rules out recovery and
                        // leads to review.
                        try { ambiguousStatus = client.GetStatus(); } catch { }
                        uint? failedReceiptNumber = ambiguousStatus == null ? (uint?)null : ambiguousStatus.LastClosedReceiptNumber;
                        // Recovery is tried only when the failure came during the payment that
                        // completes the total, since only then could the register have closed the
                        // receipt. The re-read counter is passed as both after and current, so
                        // exactly before+1 with no open receipt confirms it.
                        if (paymentMatchesSaleTotal && ambiguousStatus != null)
                        {
                            uint ambiguousConfirmed;
                            if (TryResolveConfirmedReceipt(
                                before == null ? (long?)null : before.Value,
                                failedReceiptNumber == null ? (long?)null : failedReceiptNumber.Value,
                                ambiguousStatus.LastClosedReceiptNumber,
                                ambiguousStatus.ReceiptOpen,
                                out ambiguousConfirmed))
                            {
                                _repository.MarkDone(saleId, ambiguousConfirmed);
                                Log("sale-done-after-status-recovery",
                                    "saleId=" + saleId + "; before=" + before +
                                    "; after=" + ambiguousConfirmed +
                                    "; originalError=" + ex.Message);
                                return new MiniT400FiscalizationResult
                                {
                                    Success = true,
                                    SaleId = saleId,
                                    ReceiptNumberBefore = before,
                                    ReceiptNumberAfter = ambiguousConfirmed,
                                    Message = "MINI-T400ME: чек №" + ambiguousConfirmed +
                                        " успішно закрито. Перший контрольний запит не отримав відповідь, " +
                                        "але повторне безпечне читання РРО підтвердило завершення чека."
                                };
                            }
                        }
                        var timeout = ex as MiniT400ResponseTimeoutException;
                        // Returns the sale to pending only when the failure came from the open
                        // call itself: started is true but receiptOpened is still false. The
                        // timeout must also be for the command labelled OB with zero bytes
                        // received, and the counter must still equal before with no receipt open.
                        if (before != null && ambiguousStatus != null && !ambiguousStatus.ReceiptOpen &&
                            ambiguousStatus.LastClosedReceiptNumber == before.Value &&
                            timeout != null && timeout.Command == "OB" && timeout.ReceivedBytes == 0 && !receiptOpened)
                        {
                            var preflightMessage = "Апаратний чек не був закритий; лічильник чеків не змінився. Операцію безпечно повернуто в «Очікує». " +
                                "Причина: " + ex.Message;
                            _repository.ReturnSaleToPendingAfterSafeFailure(saleId, preflightMessage);
                            Log("sale-safe-pending", "saleId=" + saleId + "; before=" + before + "; " + ex);
                            // Scope is Uncertain, which stops the pending queue. SafeAutoRetry is
                            // true here, because the branch condition already requires the same
                            // terms, so RunFiscalAttempts may run the sale again.
                            return new MiniT400FiscalizationResult
                            {
                                SaleId = saleId,
                                Blocked = true,
                                SafeAutoRetry = timeout != null && timeout.Command == "OB" && timeout.ReceivedBytes == 0 && !receiptOpened,
                                FailureScope = MiniT400FailureScope.Uncertain,
                                ReceiptNumberBefore = before,
                                ReceiptNumberAfter = failedReceiptNumber,
                                Message = "Локальний продаж збережено. MINI-T400ME не підтвердив закриття чека, але лічильник чеків не змінився — документ безпечно лишився у стані «Очікує»."
                                    + "\n\n" + ex.Message
                            };
                        }
                        // Any other failure after start goes to review with whatever counter was
                        // read, which blocks later automatic attempts.
                        _repository.MarkNeedsReview(saleId, ex.Message, failedReceiptNumber);
                        Log("sale-needs-review", "saleId=" + saleId + "; before=" + before + "; after=" + failedReceiptNumber + "; " + ex);
                        return new MiniT400FiscalizationResult
                        {
                            SaleId = saleId,
                            NeedsReview = true,
                            FailureScope = MiniT400FailureScope.Uncertain,
                            ReceiptNumberBefore = before,
                            ReceiptNumberAfter = failedReceiptNumber,
                            Message = "Локальний продаж збережено, але результат MINI-T400ME треба перевірити вручну: " + ex.Message
                        };
                    }
                }
            }
            catch (MiniT400QuiescingException)
            {
                // No flags are set, so RunFiscalAttempts returns this result without retrying and
                // the sale stays pending.
                return new MiniT400FiscalizationResult
                {
                    SaleId = saleId,
                    Message = "Локальний продаж збережено. NorvaFen уже завершує роботу, тому чек MINI-T400ME не запускався і залишився у безпечному стані «Очікує»."
                };
            }
        }

        /// <summary>
        /// Uses the same retry wrapper as sales; returns have no force option.
        /// </summary>
        public MiniT400FiscalizationResult FiscalizeReturn(long returnId)
        {
            return RunFiscalAttempts(
                () => FiscalizeReturnAttempt(returnId),
                true,
                returnId);
        }

        /// <summary>
        /// Mirrors FiscalizeSaleAttempt for a refund receipt, with three differences. A queue
        /// record must already exist. The original sale must be Done on the register. Each returned
        /// line must match its original sale line by product and sale item id. The receipt opens
        /// with true instead of false, and payments are paid out the same way as sale payments.
        /// </summary>
        private MiniT400FiscalizationResult FiscalizeReturnAttempt(long returnId)
        {
            var existing = _repository.GetForReturn(returnId);
            if (existing == null)
            {
                // A missing record throws instead of returning a result, so the exception passes
                // through RunFiscalAttempts to the caller.
                throw new InvalidOperationException(
                    "Для цього повернення немає durable-запису MINI-T400ME. " +
                    "NorvaFen не запускає апаратне повернення заднім числом без підтвердженого локального enqueue.");
            }
            if (string.Equals(existing.Status, "Done", StringComparison.OrdinalIgnoreCase))
            {
                return new MiniT400FiscalizationResult
                {
                    Success = true,
                    ReturnId = returnId,
                    SaleId = existing.SaleId,
                    ReceiptNumberAfter = existing.ReceiptAfter == null ? (uint?)null : (uint)existing.ReceiptAfter.Value,
                    Message = "Чек повернення MINI-T400ME вже був успішно закритий."
                };
            }
            if (string.Equals(existing.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
            {
                return new MiniT400FiscalizationResult
                {
                    NeedsReview = true,
                    ReturnId = returnId,
                    SaleId = existing.SaleId,
                    Message = "Попередня спроба повернення MINI-T400ME має невизначений результат. "
                        + "Автоматичний повтор заблоковано, щоб не створити подвійне повернення."
                };
            }
            if (string.Equals(existing.Status, "Dismissed", StringComparison.OrdinalIgnoreCase))
            {
                return new MiniT400FiscalizationResult
                {
                    Blocked = true,
                    ReturnId = returnId,
                    SaleId = existing.SaleId,
                    Message = "Це повернення виключено з черги MINI-T400ME."
                };
            }
            if (existing.Status == "Sending")
            {
                return new MiniT400FiscalizationResult
                {
                    ReturnId = returnId,
                    SaleId = existing.SaleId,
                    NeedsReview = true,
                    Message = "Попередня передача повернення MINI не завершена. Потрібна звірка."
                };
            }

            var settings = _testFiscalSettings ?? _settingsService.Load();
            var secrets = _testFiscalSecrets ?? _settingsService.LoadSecrets();
            // Only Enabled is checked; the FiscalizeSales setting does not apply to returns.
            if (!settings.Enabled)
            {
                return new MiniT400FiscalizationResult
                {
                    ReturnId = returnId,
                    SaleId = existing.SaleId,
                    Message = "Інтеграцію MINI-T400ME вимкнено. Локальне повернення збережено, апаратний чек залишився в стані «Очікує»."
                };
            }

            var saleReturn = _returns.GetById(returnId)
                ?? throw new InvalidOperationException("Локальне повернення не знайдено.");
            var originalSale = _sales.GetById(saleReturn.SaleId)
                ?? throw new InvalidOperationException("Початковий локальний продаж не знайдено.");
            var sourceRecord = _repository.GetForSale(saleReturn.SaleId);
            // A return is sent only after its sale was confirmed Done; otherwise it goes to review
            // at document scope.
            if (sourceRecord == null || !string.Equals(sourceRecord.Status, "Done", StringComparison.OrdinalIgnoreCase))
            {
                _repository.MarkReturnNeedsReview(returnId,
                    "Початковий продаж MINI-T400ME не має підтвердженого стану Done.");
                return new MiniT400FiscalizationResult
                {
                    ReturnId = returnId,
                    SaleId = saleReturn.SaleId,
                    NeedsReview = true,
                    FailureScope = MiniT400FailureScope.Document,
                    Message = "Початковий чек MINI-T400ME не підтверджений. Повернення потребує ручної перевірки."
                };
            }
            if (MiniT400FiscalizationPolicy.HasUnsupportedPayment(saleReturn.Payments))
            {
                _repository.MarkReturnNeedsReview(returnId,
                    "Тип виплати повернення не може бути автоматично переданий у MINI-T400ME як готівка або картка.");
                return new MiniT400FiscalizationResult
                {
                    ReturnId = returnId,
                    SaleId = saleReturn.SaleId,
                    NeedsReview = true,
                    FailureScope = MiniT400FailureScope.Document,
                    Message = "Повернення проведено локально, але вибраний тип виплати не має безпечного автоматичного еквівалента в MINI-T400ME."
                };
            }

            uint? before = null;
            var started = false;
            var receiptOpened = false;
            var paymentMatchesReturnTotal = false;
            try
            {
                using (var client = _fiscalClientFactory(settings))
                {
                    try
                    {
                        var initialStatus = GetPreflightStatus(client);
                        before = initialStatus.LastClosedReceiptNumber;
                        var status = initialStatus;
                        status.MonitorErrorMask = client.GetMonitorErrorMask();
                        if (status.MonitorErrorMask != 0)
                        {
                            return new MiniT400FiscalizationResult
                            {
                                ReturnId = returnId,
                                SaleId = saleReturn.SaleId,
                                Blocked = true,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = before,
                                Message = "MINI-T400ME тимчасово не готовий до повернення: " +
                                    DescribeMonitor(status.MonitorErrorMask) + " Документ лишився у стані «Очікує»."
                            };
                        }
                        if (status.ShiftOver24Hours)
                        {
                            return new MiniT400FiscalizationResult
                            {
                                ReturnId = returnId,
                                SaleId = saleReturn.SaleId,
                                Blocked = true,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = before,
                                Message = "Зміна MINI-T400ME перевищила 24 години. Спочатку виконайте Z-звіт. Повернення лишилося у стані «Очікує»."
                            };
                        }
                        if (status.ReceiptOpen)
                        {
                            return new MiniT400FiscalizationResult
                            {
                                ReturnId = returnId,
                                SaleId = saleReturn.SaleId,
                                Blocked = true,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = before,
                                Message = "На РРО вже відкритий чек. NorvaFen не втручається в нього; повернення лишилося у стані «Очікує»."
                            };
                        }

                        // Mapped before any fiscal command. A missing original line throws
                        // InvalidOperationException, which is not a document validation exception,
                        // so the catch keeps the return pending as a preflight failure.
                        var mappings = saleReturn.Items.Select(item =>
                        {
                            var soldItem = originalSale.Items.FirstOrDefault(x => x.ProductId == item.ProductId &&
                                x.Id == item.SaleItemId);
                            if (soldItem == null)
                            {
                                throw new InvalidOperationException(
                                    "Не знайдено початковий рядок продажу для товару «" + item.ProductName +
                                    "». Апаратне повернення зупинено до ручної перевірки.");
                            }
                            return new KeyValuePair<uint, long>(
                                _repository.ResolveRroCode(item.ProductId, soldItem.InternalCode),
                                item.ProductId);
                        }).ToList();
                        var cardPricesByCode = ReadAndValidateRegisteredProductCards(client, mappings);
                        client.RegisterCashier(settings.CashierNumber, secrets.CashierPassword);
                        _repository.BeginReturn(returnId, before);
                        started = true;
                        // The same open call as for sales, with true instead of false.
                        client.OpenSaleReceipt(true);
                        receiptOpened = true;

                        foreach (var item in saleReturn.Items)
                        {
                            var soldItem = originalSale.Items.FirstOrDefault(x => x.ProductId == item.ProductId &&
                                x.Id == item.SaleItemId);
                            if (soldItem == null)
                            {
                                throw new InvalidOperationException(
                                    "Не знайдено початковий рядок продажу для товару «" + item.ProductName + "». " +
                                    "Апаратне повернення зупинено до ручної перевірки.");
                            }
                            var code = _repository.ResolveRroCode(item.ProductId, soldItem.InternalCode);
                            var rroProduct = _products.GetById(item.ProductId)
                                ?? throw new InvalidOperationException(
                                    "Товар NorvaFen для коду MINI-T400ME " + code + " не знайдено.");
                            client.AddSaleItem(code, item.Quantity, rroProduct.IsWeighted);
                            // Same correction as for sales: card price first, then the difference
                            // from the local return line total.
                            ApplyLineDelta(client, item.Quantity, cardPricesByCode[code], item.LineTotal);
                        }

                        decimal paidBack = 0m;
                        foreach (var payment in saleReturn.Payments.Where(x => x.Amount > 0.004m))
                        {
                            // Same final-payment flag as for sales, measured against the return
                            // total.
                            paymentMatchesReturnTotal = paidBack + payment.Amount == saleReturn.TotalAmount;
                            client.Pay(MiniT400FiscalizationPolicy.ToProtocolPaymentType(payment.PaymentType, settings), payment.Amount);
                            paidBack += payment.Amount;
                        }

                        var after = client.GetStatus();
                        if (after.ReceiptOpen)
                        {
                            throw new InvalidOperationException("MINI-T400ME не закрив чек повернення після виплати.");
                        }
                        uint confirmed;
                        // Requires exactly before+1, as for sales.
                        if (!TryResolveConfirmedReceipt(before == null ? (long?)null : before.Value,
                            after.LastClosedReceiptNumber, after.LastClosedReceiptNumber, false, out confirmed))
                        {
                            throw new InvalidOperationException(
                                "Лічильник MINI не підтверджує рівно одне завершене повернення.");
                        }
                        _repository.MarkReturnDone(returnId, after.LastClosedReceiptNumber);
                        Log("return-done", saleReturn.Number + "; returnId=" + returnId + "; before=" + before + "; after=" + after.LastClosedReceiptNumber);
                        return new MiniT400FiscalizationResult
                        {
                            Success = true,
                            ReturnId = returnId,
                            SaleId = saleReturn.SaleId,
                            ReceiptNumberBefore = before,
                            ReceiptNumberAfter = after.LastClosedReceiptNumber,
                            Message = "MINI-T400ME: видатковий фіскальний чек повернення №" + after.LastClosedReceiptNumber +
                                " надруковано. Початковий чек збережено в історії."
                        };
                    }
                    catch (Exception ex)
                    {
                        // Nothing fiscal has started, so the return can stay pending.
                        if (!started)
                        {
                            if (ex is MiniT400DocumentValidationException)
                            {
                                _repository.MarkReturnNeedsReview(returnId, ex.Message);
                                Log("return-document-blocked",
                                    "returnId=" + returnId + "; saleId=" + saleReturn.SaleId + "; " + ex.Message);
                                return new MiniT400FiscalizationResult
                                {
                                    ReturnId = returnId,
                                    SaleId = saleReturn.SaleId,
                                    NeedsReview = true,
                                    FailureScope = MiniT400FailureScope.Document,
                                    ReceiptNumberBefore = before,
                                    Message = "Це повернення не передано до MINI-T400ME через невідповідність товарної картки. "
                                        + "Інші документи черги можна обробляти.\n\n" + ex.Message
                                };
                            }
                            var preflightMessage = "Апаратний чек повернення не починався. Операція лишилася у стані «Очікує». " +
                                "Причина: " + ex.Message;
                            // Other preflight errors keep the return pending. SafeAutoRetry is set
                            // only for timeouts and IO errors.
                            _repository.KeepReturnPendingAfterPreflightFailure(returnId, preflightMessage);
                            Log("return-preflight-pending", "returnId=" + returnId + "; saleId=" + saleReturn.SaleId + "; " + ex);
                            return new MiniT400FiscalizationResult
                            {
                                ReturnId = returnId,
                                SaleId = saleReturn.SaleId,
                                Blocked = true,
                                SafeAutoRetry = ex is TimeoutException || ex is System.IO.IOException,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = before,
                                Message = "Повернення збережено локально. Апаратний чек MINI-T400ME не починався, тому документ безпечно лишився у стані «Очікує»." +
                                    "\n\n" + ex.Message
                            };
                        }

                        if (receiptOpened)
                        {
                            // Errors from the cancel are ignored; the status read below decides
                            // the outcome.
                            try { client.CancelReceipt(); } catch { }
                        }
                        MiniT400Status ambiguousStatus = null;
                        try { ambiguousStatus = client.GetStatus(); } catch { }
                        uint? failedReceiptNumber = ambiguousStatus == null ? (uint?)null : ambiguousStatus.LastClosedReceiptNumber;
                        // As for sales, counter-based recovery only when the failure came during
                        // the payment that completes the return total.
                        if (paymentMatchesReturnTotal && ambiguousStatus != null)
                        {
                            uint ambiguousConfirmed;
                            if (TryResolveConfirmedReceipt(
                                before == null ? (long?)null : before.Value,
                                failedReceiptNumber == null ? (long?)null : failedReceiptNumber.Value,
                                ambiguousStatus.LastClosedReceiptNumber,
                                ambiguousStatus.ReceiptOpen,
                                out ambiguousConfirmed))
                            {
                                _repository.MarkReturnDone(returnId, ambiguousConfirmed);
                                Log("return-done-after-status-recovery",
                                    "returnId=" + returnId + "; saleId=" + saleReturn.SaleId +
                                    "; before=" + before + "; after=" + ambiguousConfirmed +
                                    "; originalError=" + ex.Message);
                                return new MiniT400FiscalizationResult
                                {
                                    Success = true,
                                    ReturnId = returnId,
                                    SaleId = saleReturn.SaleId,
                                    ReceiptNumberBefore = before,
                                    ReceiptNumberAfter = ambiguousConfirmed,
                                    Message = "MINI-T400ME: чек повернення №" + ambiguousConfirmed +
                                        " успішно закрито. Повторне безпечне читання РРО підтвердило завершення документа."
                                };
                            }
                        }
                        var timeout = ex as MiniT400ResponseTimeoutException;
                        // Same conditions as for sales: the open call itself timed out for the
                        // command labelled OB with no bytes received, and the counter is unchanged
                        // with no receipt open.
                        if (before != null && ambiguousStatus != null && !ambiguousStatus.ReceiptOpen &&
                            ambiguousStatus.LastClosedReceiptNumber == before.Value &&
                            timeout != null && timeout.Command == "OB" && timeout.ReceivedBytes == 0 && !receiptOpened)
                        {
                            var preflightMessage = "Апаратний чек повернення не був закритий; лічильник чеків не змінився. Операцію безпечно повернуто в «Очікує». " +
                                "Причина: " + ex.Message;
                            _repository.ReturnReturnToPendingAfterSafeFailure(returnId, preflightMessage);
                            Log("return-safe-pending", "returnId=" + returnId + "; saleId=" + saleReturn.SaleId +
                                "; before=" + before + "; " + ex);
                            return new MiniT400FiscalizationResult
                            {
                                ReturnId = returnId,
                                SaleId = saleReturn.SaleId,
                                Blocked = true,
                                SafeAutoRetry = timeout != null && timeout.Command == "OB" && timeout.ReceivedBytes == 0 && !receiptOpened,
                                FailureScope = MiniT400FailureScope.Uncertain,
                                ReceiptNumberBefore = before,
                                ReceiptNumberAfter = failedReceiptNumber,
                                Message = "Повернення збережено локально. MINI-T400ME не підтвердив закриття чека, але лічильник чеків не змінився — документ безпечно лишився у стані «Очікує»." +
                                    "\n\n" + ex.Message
                            };
                        }
                        // Any other failure after start goes to review with the counter that was
                        // read.
                        _repository.MarkReturnNeedsReview(returnId, ex.Message, failedReceiptNumber);
                        Log("return-needs-review", "returnId=" + returnId + "; saleId=" + saleReturn.SaleId + "; before=" + before + "; after=" + failedReceiptNumber + "; " + ex);
                        return new MiniT400FiscalizationResult
                        {
                            ReturnId = returnId,
                            SaleId = saleReturn.SaleId,
                            NeedsReview = true,
                            FailureScope = MiniT400FailureScope.Uncertain,
                            ReceiptNumberBefore = before,
                            ReceiptNumberAfter = failedReceiptNumber,
                            Message = "Повернення збережено локально, але результат MINI-T400ME треба перевірити вручну: " + ex.Message
                        };
                    }
                }
            }
            catch (MiniT400QuiescingException)
            {
                // No flags are set, so the return stays pending and is not retried.
                return new MiniT400FiscalizationResult
                {
                    ReturnId = returnId,
                    SaleId = saleReturn.SaleId,
                    Message = "Повернення збережено локально. NorvaFen уже завершує роботу, тому апаратний чек не запускався і залишився у безпечному стані «Очікує»."
                };
            }
        }

        /// <summary>
        /// Read-only check of a NeedsReview document against the register's current counter. It
        /// throws when the record is missing, not in review, or the integration is disabled. An
        /// open receipt or an unknown prior counter gives only a message. Otherwise it reports
        /// ConfirmedDone when the counter shows exactly one receipt after the recorded one,
        /// SafeToRetry when the counter has not moved, and a manual-check message otherwise.
        /// </summary>
        public MiniT400ReconcileResult InspectNeedsReview(string documentType, long localId)
        {
            // Only RETURN, case-insensitive, selects the return record; any other value is read as
            // a sale.
            bool isReturn = string.Equals(documentType, "RETURN", StringComparison.OrdinalIgnoreCase);
            long? before;
            long? after;
            string status;
            if (isReturn)
            {
                var record = _repository.GetForReturn(localId);
                if (record == null) throw new InvalidOperationException("Локальний запис MINI-T400ME для повернення не знайдено.");
                before = record.ReceiptBefore;
                after = record.ReceiptAfter;
                status = record.Status;
            }
            else
            {
                var record = _repository.GetForSale(localId);
                if (record == null) throw new InvalidOperationException("Локальний запис MINI-T400ME для продажу не знайдено.");
                before = record.ReceiptBefore;
                after = record.ReceiptAfter;
                status = record.Status;
            }
            if (!string.Equals(status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Документ не перебуває у стані NeedsReview.");
            }

            var settings = _settingsService.Load();
            if (!settings.Enabled)
            {
                throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено. Для звірки спочатку увімкніть підключення до РРО.");
            }
            using (EnterDeviceOperation())
            {
            using (var client = new MiniT400ProtocolClient(settings))
            {
                var current = client.GetStatus();
                var result = new MiniT400ReconcileResult
                {
                    DocumentType = isReturn ? "RETURN" : "SALE",
                    LocalId = localId,
                    ReceiptBefore = before,
                    ReceiptAfter = after,
                    CurrentReceiptNumber = current.LastClosedReceiptNumber,
                    ReceiptOpen = current.ReceiptOpen
                };
                if (current.ReceiptOpen)
                {
                    result.Message = "На MINI-T400ME зараз відкритий чек. Спочатку завершіть або скасуйте його на апараті, після чого повторіть звірку.";
                    return result;
                }
                if (before == null)
                {
                    result.Message = "NorvaFen не встиг зафіксувати номер останнього чека до проблемної операції. Автоматично визначити результат небезпечно — потрібна ручна звірка паперового/КСЕФ чека.";
                    return result;
                }
                uint confirmedReceiptNumber;
                // Example: before 41, after null, current 42 gives ConfirmedDone with 42. Current
                // 41 gives SafeToRetry. Current 43 falls through to the manual-check message.
                if (TryResolveConfirmedReceipt(before, after, current.LastClosedReceiptNumber,
                    current.ReceiptOpen, out confirmedReceiptNumber))
                {
                    result.ConfirmedDone = true;
                    result.ConfirmedReceiptNumber = confirmedReceiptNumber;
                    result.Message = "NorvaFen зафіксував послідовне закриття чека MINI-T400ME: №" +
                        before.Value + " → №" + confirmedReceiptNumber +
                        ". Чек на РРО закритий, тому документ можна без повторного друку завершити як успішний.";
                }
                else if ((long)current.LastClosedReceiptNumber == before.Value)
                {
                    result.SafeToRetry = true;
                    result.Message = "Лічильник закритих чеків MINI-T400ME не змінився (" + before.Value +
                        "). Закритого фіскального чека для цієї спроби не видно; документ можна безпечно повернути в «Очікує» і надрукувати повторно.";
                }
                else
                {
                    result.Message = "До спроби NorvaFen бачив чек №" + before.Value +
                        ", зараз РРО показує №" + current.LastClosedReceiptNumber +
                        (after == null ? string.Empty : ", а локально після збою було зафіксовано №" + after.Value) +
                        ". Лічильник змінився, тому автоматичний повтор заблокований. Звірте фактичний чек на РРО/КСЕФ вручну.";
                }
                return result;
            }
            }
        }

        /// <summary>
        /// Moves a document back to pending with a fixed note. For sales, the debt repository must
        /// allow the reset first. Any document type other than RETURN, case-insensitive, is treated
        /// as a sale.
        /// </summary>
        public void ResetNeedsReviewToPending(string documentType, long localId)
        {
            if (!string.Equals(documentType, "RETURN", StringComparison.OrdinalIgnoreCase))
            {
                MiniT400DebtRepository.DemandCanResetToPending(localId);
            }
            if (string.Equals(documentType, "RETURN", StringComparison.OrdinalIgnoreCase))
            {
                _repository.ResetReturnToPending(localId,
                    "Ручна звірка v0.15.2: лічильник MINI-T400ME не змінився; документ повернуто в Pending для безпечного повтору.");
            }
            else
            {
                _repository.ResetSaleToPending(localId,
                    "Ручна звірка v0.15.2: лічильник MINI-T400ME не змінився; документ повернуто в Pending для безпечного повтору.");
            }
            Log("manual-reconcile-safe-retry", documentType + "; localId=" + localId);
        }

        /// <summary>
        /// Inspects again under the device lease and records Done only with the receipt number that
        /// inspection confirmed. The repository write happens after the lease is released.
        /// </summary>
        public void ConfirmNeedsReviewAsDone(string documentType, long localId, long userId)
        {
            var inspection = InspectNeedsReview(documentType, localId);
            if (!inspection.ConfirmedDone || inspection.ConfirmedReceiptNumber == null)
            {
                throw new InvalidOperationException(
                    "РРО не надав достатніх безпечних ознак успішного закриття саме цього чека. Стан NeedsReview залишено без змін.");
            }
            _repository.ConfirmNeedsReviewDone(documentType, localId,
                inspection.ConfirmedReceiptNumber.Value, userId,
                "Ручна звірка адміністратора з поточним лічильником закритих чеків РРО.");
            Log("manual-reconcile-done", documentType + "; localId=" + localId +
                "; receipt=" + inspection.ConfirmedReceiptNumber.Value + "; userId=" + userId);
        }

        /// <summary>
        /// Dismisses only a sale that is in NeedsReview. The log keeps the before and after
        /// counters the record held.
        /// </summary>
        public void DismissSaleNeedsReview(long saleId, long userId, string reason)
        {
            var record = _repository.GetForSale(saleId);
            if (record == null || !string.Equals(record.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Продаж не перебуває у стані NeedsReview MINI-T400ME.");
            }
            _repository.DismissSaleNeedsReview(saleId, userId, reason);
            Log("queue-dismiss", "saleId=" + saleId + "; userId=" + userId + "; previousBefore=" + record.ReceiptBefore +
                "; previousAfter=" + record.ReceiptAfter);
        }

        public MiniT400RecoverySummary GetRecoverySummary()
        {
            return _repository.GetRecoverySummary();
        }

        /// <summary>
        /// Demands the user's permission, then dismisses the return in the repository.
        /// </summary>
        public void DismissReturnNeedsReview(long returnId, long userId, string reason)
        {
            PermissionService.Demand(new NorvaFen.Data.UserRepository().GetById(userId), "rro.minit400.manage",
                "виключення повернення з черги MINI-T400ME");
            _repository.DismissReturnNeedsReview(returnId, userId, reason);
            Log("return-queue-dismiss", "returnId=" + returnId + "; userId=" + userId);
        }

        /// <summary>
        /// Processes pending sales first, then pending returns, under one shared limit. Sales run
        /// with force, so the FiscalizeSales setting does not hold them back. Every result is
        /// collected. A result that ShouldStopPendingQueue flags ends the run, and a stop during
        /// sales also skips returns. Example: maxDocuments 10 with 3 sales processed leaves a limit
        /// of 7 for returns.
        /// </summary>
        public List<MiniT400FiscalizationResult> ProcessPendingDocuments(int maxDocuments = 10)
        {
            var results = new List<MiniT400FiscalizationResult>();
            // Clamped to 1..50. Example: 0 becomes 1 and 100 becomes 50.
            var limit = Math.Max(1, Math.Min(50, maxDocuments));
            foreach (var saleId in _repository.GetPendingSaleIds(limit))
            {
                var result = FiscalizeSale(saleId, true);
                results.Add(result);
                limit--;
                if (limit <= 0 || ShouldStopPendingQueue(result))
                {
                    return results;
                }
            }
            foreach (var returnId in _repository.GetPendingReturnIds(limit))
            {
                var result = FiscalizeReturn(returnId);
                results.Add(result);
                limit--;
                if (limit <= 0)
                {
                    break;
                }
                if (ShouldStopPendingQueue(result))
                {
                    break;
                }
            }
            return results;
        }

        /// <summary>
        /// Decides whether one result halts queue processing. Document-scope failures let the queue
        /// continue, device-wide and uncertain ones stop it, and any other result stops it only
        /// when it needs review or is blocked. A null result stops.
        /// </summary>
        internal static bool ShouldStopPendingQueue(MiniT400FiscalizationResult result)
        {
            if (result == null)
            {
                return true;
            }
            // A single malformed TaxGroup/RROCode mapping must not trap unrelated documents.
            if (result.FailureScope == MiniT400FailureScope.Document)
            {
                return false;
            }
            if (result.FailureScope == MiniT400FailureScope.DeviceGlobal ||
                result.FailureScope == MiniT400FailureScope.Uncertain)
            {
                return true;
            }
            return result.NeedsReview || result.Blocked;
        }

        /// <summary>
        /// Differences of 0.004 or less are ignored. A positive adjustment is applied with true,
        /// and a negative one as its absolute value with false.
        /// </summary>
        private static void ApplyLineDelta(IMiniT400FiscalClient client, decimal quantity, decimal unitPrice, decimal lineTotal)
        {
            var adjustment = CalculateLineAdjustment(quantity, unitPrice, lineTotal);
            if (adjustment > 0.004m)
            {
                client.ApplyPositionAdjustment(adjustment, true);
            }
            else if (adjustment < -0.004m)
            {
                client.ApplyPositionAdjustment(-adjustment, false);
            }
        }

        /// <summary>
        /// Returns the card-price amount, rounded to two places, minus the local line total.
        /// Example: 3 × 10.00 against a line total of 27.00 gives 3.00. 0.355 × 12.99 = 4.61145,
        /// rounded to 4.61, against 4.70 gives -0.09. Midpoints round away from zero, so 1.005
        /// becomes 1.01.
        /// </summary>
        internal static decimal CalculateLineAdjustment(decimal quantity, decimal unitPrice, decimal lineTotal)
        {
            var expectedCents = decimal.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero);
            return expectedCents - lineTotal;
        }

        /// <summary>
        /// Confirms a receipt only as exactly one more than the counter recorded before the
        /// attempt. With a known after value, it must equal before+1 and the current counter may
        /// have moved on; without one, the current counter must equal before+1. An open receipt, an
        /// unknown or negative before, or a before at uint.MaxValue or above gives false, which
        /// keeps before+1 within uint. Example: before 41, after 42, current 44 gives 42; after 43
        /// gives false.
        /// </summary>
        internal static bool TryResolveConfirmedReceipt(long? receiptBefore, long? receiptAfter, uint currentReceiptNumber,
            bool receiptOpen, out uint confirmedReceiptNumber)
        {
            confirmedReceiptNumber = 0;
            if (receiptOpen || receiptBefore == null || receiptBefore.Value < 0 || receiptBefore.Value >= uint.MaxValue)
            {
                return false;
            }
            var expected = (uint)(receiptBefore.Value + 1);
            var confirmed = (receiptAfter != null && receiptAfter.Value == expected && currentReceiptNumber >= expected) ||
                (receiptAfter == null && currentReceiptNumber == expected);
            if (!confirmed)
            {
                return false;
            }
            confirmedReceiptNumber = expected;
            return true;
        }

        /// <summary>
        /// Reads status and retries only protocol errors whose message contains the text checked
        /// below, compared case-insensitively. It makes at most three attempts, pausing 250 ms and
        /// then 500 ms on the calling thread rather than through the injected delay. Other errors,
        /// and the third failure, propagate.
        /// </summary>
        private static MiniT400Status GetPreflightStatus(IMiniT400FiscalClient client)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return client.GetStatus();
                }
                catch (MiniT400ProtocolException ex)
                {
                    if (ex.Message.IndexOf("GS, код 43", StringComparison.OrdinalIgnoreCase) < 0 || attempt >= 3)
                    {
                        throw;
                    }
                    System.Threading.Thread.Sleep(250 * attempt);
                }
            }
        }

        /// <summary>
        /// Groups the document's code→product pairs by code. For each code it requires one product,
        /// a positive local price, exactly one card with that code, and matching weight flag and
        /// tax group; any violation throws the document validation exception. A price difference is
        /// only logged. Repeated codes are read once. Read timeouts are not validation exceptions,
        /// so the caller treats them as preflight failures.
        /// </summary>
        private Dictionary<uint, decimal> ReadAndValidateRegisteredProductCards(
            IMiniT400FiscalClient client,
            IEnumerable<KeyValuePair<uint, long>> codeProductMappings)
        {
            var pricesByCode = new Dictionary<uint, decimal>();
            foreach (var group in (codeProductMappings ?? Enumerable.Empty<KeyValuePair<uint, long>>())
                .GroupBy(x => x.Key))
            {
                var productIds = group.Select(x => x.Value).Distinct().ToList();
                if (productIds.Count != 1)
                {
                    throw new MiniT400DocumentValidationException(
                        "Код MINI-T400ME " + group.Key + " зіставлено з кількома товарами NorvaFen. " +
                        "Виправте зіставлення перед друком чека.");
                }
                var product = _products.GetById(productIds[0]);
                if (product == null)
                {
                    throw new MiniT400DocumentValidationException(
                        "Товар NorvaFen для коду MINI-T400ME " + group.Key + " не знайдено.");
                }
                if (product.RetailPrice <= 0m)
                {
                    throw new MiniT400DocumentValidationException(
                        "Товар «" + product.Name + "» має нульову роздрібну ціну. " +
                        "Перед друком чека вкажіть ціну більше нуля.");
                }

                var cardProducts = client.ReadProducts(group.Key, group.Key);
                if (cardProducts.Count != 1 || cardProducts[0].Code != group.Key)
                {
                    throw new MiniT400DocumentValidationException(
                        "У базі MINI-T400ME не знайдено товар із кодом " + group.Key +
                        ". Виконайте синхронізацію товарів перед друком чека.");
                }

                var card = cardProducts[0];
                var expectedTaxGroup = MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber);
                if (card.IsWeighted != product.IsWeighted)
                {
                    throw new MiniT400DocumentValidationException(
                        "Товар «" + product.Name + "» має іншу ознаку вагового товару в MINI-T400ME. " +
                        "Чек не розпочато. Виконайте явну синхронізацію картки товару.");
                }
                if (card.TaxGroup != expectedTaxGroup)
                {
                    throw new MiniT400DocumentValidationException(
                        "Товар «" + product.Name + "» має податкову групу №" +
                        MiniT400TaxGroups.ToTaxNumber(card.TaxGroup) +
                        " у MINI-T400ME, але №" + product.MiniT400TaxNumber +
                        " в NorvaFen. Чек не розпочато. Виправте картку або податкову групу вручну.");
                }
                if (Math.Abs(card.PriceUah - product.RetailPrice) >= 0.005m)
                {
                    Log("receipt-readonly-price-diff", "code=" + group.Key + "; productId=" + product.Id +
                        "; rro=" + card.PriceUah.ToString("0.00", CultureInfo.InvariantCulture) +
                        "; norvafen=" + product.RetailPrice.ToString("0.00", CultureInfo.InvariantCulture));
                }
                // The card price, not the local price, is returned. Example: card 10.00, local
                // 9.50, quantity 2 and line total 19.00: the line is added at 20.00 and then
                // adjusted by 1.00.
                pricesByCode[group.Key] = card.PriceUah;
            }
            return pricesByCode;
        }

        /// <summary>
        /// Reads the register's command error state and, when it reports a nonzero error number,
        /// reads it again with true. It refuses while any document needs review or a receipt is
        /// open. After a 150 ms pause, a second session reads status and the monitor mask into the
        /// returned state. Both sessions run inside one lease.
        /// </summary>
        public MiniT400CommandErrorState RecoverCommandErrorManually()
        {
            var settings = _settingsService.Load();
            if (!settings.Enabled)
            {
                throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено.");
            }
            if (_repository.GetRecoverySummary().NeedsReviewTotal > 0)
            {
                throw new InvalidOperationException(
                    "OA не виконано: є документи MINI-T400ME зі станом «Потрібна увага». " +
                    "Спочатку звірте або виключіть їх із черги, щоб не приховати невизначений результат фіскальної операції.");
            }
            using (EnterDeviceOperation())
            {
            MiniT400CommandErrorState state;
            using (var client = new MiniT400ProtocolClient(settings))
            {
                if (client.GetStatus().ReceiptOpen)
                {
                    throw new InvalidOperationException("OA не виконано: на MINI-T400ME відкритий чек.");
                }
                state = client.GetCommandErrorState(false);
                if (state.ErrorNumber != 0)
                {
                    state = client.GetCommandErrorState(true);
                }
            }
            System.Threading.Thread.Sleep(150);
            using (var client = new MiniT400ProtocolClient(settings))
            {
                client.GetStatus();
                state.MonitorErrorMask = client.GetMonitorErrorMask();
            }
            Log("manual-oa-recovery", "error=" + state.ErrorNumber + "; message=" + state.Message +
                "; monitor=" + state.MonitorErrorMask);
            return state;
            }
        }

        /// <summary>
        /// Prints a copy only when the expected number equals the register's last closed receipt,
        /// no receipt is open and the monitor mask is clear.
        /// </summary>
        public void PrintLastReceiptCopy(uint expectedReceiptNumber)
        {
            var settings = _settingsService.Load();
            if (!settings.Enabled)
            {
                throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено.");
            }
            using (EnterDeviceOperation())
            {
            using (var client = new MiniT400ProtocolClient(settings))
            {
                var status = client.GetStatus();
                if (status.ReceiptOpen)
                {
                    throw new InvalidOperationException("На MINI-T400ME відкритий чек. Копію можна друкувати лише після його завершення або скасування.");
                }
                if (status.LastClosedReceiptNumber != expectedReceiptNumber)
                {
                    throw new InvalidOperationException(
                        "Команда MINI-T400ME OF друкує лише останній закритий чек №" +
                        status.LastClosedReceiptNumber + ". Для вибраного старішого чека №" +
                        expectedReceiptNumber + " скористайтеся копією з КСЕФ (команда 777 на РРО).");
                }
                var monitor = client.GetMonitorErrorMask();
                if (monitor != 0)
                {
                    throw new InvalidOperationException(
                        "MINI-T400ME має системну помилку: " + DescribeMonitor(monitor));
                }
                client.PrintReceiptCopy();
                Log("receipt-copy", "receipt=" + expectedReceiptNumber);
            }
            }
        }

        /// <summary>
        /// Prints an X report, or a Z report when zReport is true. A Z report is refused while any
        /// document is pending or in review. Afterwards the status is read again, and an exception
        /// is raised if the shift still shows as open.
        /// </summary>
        public void PrintReport(bool zReport)
        {
            var settings = _settingsService.Load();
            var secrets = _settingsService.LoadSecrets();
            if (!settings.Enabled)
            {
                throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено.");
            }
            if (zReport)
            {
                var recovery = _repository.GetRecoverySummary();
                if (recovery.PendingTotal > 0 || recovery.NeedsReviewTotal > 0)
                {
                    throw new InvalidOperationException(
                        "Z-звіт заблоковано: є незавершені документи MINI-T400ME (очікує " +
                        recovery.PendingTotal + ", потрібна увага " + recovery.NeedsReviewTotal +
                        "). Спочатку завершіть або звірте їх.");
                }
            }
            using (EnterDeviceOperation())
            {
            using (var client = new MiniT400ProtocolClient(settings))
            {
                if (client.GetStatus().ReceiptOpen)
                {
                    throw new InvalidOperationException("На MINI-T400ME відкритий чек. X/Z-звіт не запускається до його завершення або скасування.");
                }
                var monitor = client.GetMonitorErrorMask();
                if (monitor != 0)
                {
                    throw new InvalidOperationException("MINI-T400ME має системну помилку: " + DescribeMonitor(monitor));
                }
                client.PrintDailyReport(zReport, secrets.ReportPassword);
                if (zReport && client.GetStatus().ShiftOpen)
                {
                    throw new InvalidOperationException(
                        "MINI-T400ME прийняв команду Z-звіту, але зміна все ще позначена відкритою. " +
                        "Перевірте надрукований звіт і стан РРО вручну.");
                }
            }
            }
        }

        /// <summary>
        /// Adds a label for each set bit among bits 9 down to 0, in that fixed order; higher bits
        /// add nothing. Example: 0x0009 gives two labels, one for no paper and one for voltage.
        /// </summary>
        public static string DescribeMonitor(uint mask)
        {
            if (mask == 0) return "Системних помилок РРО не виявлено.";
            var parts = new List<string>();
            if ((mask & 0x0200) != 0) parts.Add("SAM");
            if ((mask & 0x0100) != 0) parts.Add("SD-карта");
            if ((mask & 0x0080) != 0) parts.Add("фіскальна частина");
            if ((mask & 0x0040) != 0) parts.Add("годинник");
            if ((mask & 0x0020) != 0) parts.Add("немає індикатора клієнта");
            if ((mask & 0x0010) != 0) parts.Add("немає живлення 3,3 В");
            if ((mask & 0x0008) != 0) parts.Add("немає паперу");
            if ((mask & 0x0004) != 0) parts.Add("вал термоголовки");
            if ((mask & 0x0002) != 0) parts.Add("температура термоголовки");
            if ((mask & 0x0001) != 0) parts.Add("напруга");
            return "Помилки РРО: " + string.Join(", ", parts) + ".";
        }

        /// <summary>
        /// Marks card mismatches found before a receipt starts, so the fiscal catch can send just
        /// that document to review without stopping the queue.
        /// </summary>
        private sealed class MiniT400DocumentValidationException : InvalidOperationException
        {
            public MiniT400DocumentValidationException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Reads the card back after a write. It throws InvalidDataException if the card is
        /// missing, the price differs by half a cent or more, the weight flag differs, or, when
        /// given, the tax group differs.
        /// </summary>
        private static void VerifyProductForSale(
            MiniT400ProtocolClient client, uint code, decimal expectedPrice, bool expectedWeighted,
            int? expectedTaxGroup = null)
        {
            var products = client.ReadProducts(code, code);
            if (products.Count != 1 || products[0].Code != code)
            {
                throw new InvalidDataException(
                    "MINI-T400ME не повернув щойно записану картку товару з кодом " + code +
                    ". Запис не вважається підтвердженим.");
            }
            if (Math.Abs(products[0].PriceUah - expectedPrice) >= 0.005m)
            {
                throw new InvalidDataException(
                    "MINI-T400ME після запису повернув іншу ціну для коду " + code +
                    ": очікувалось " + expectedPrice.ToString("0.00") + ", у РРО " +
                    products[0].PriceUah.ToString("0.00") + ".");
            }
            if (products[0].IsWeighted != expectedWeighted)
            {
                throw new InvalidDataException(
                    "MINI-T400ME після запису повернув неправильну ознаку вагового товару для коду " + code + ".");
            }
            if (expectedTaxGroup.HasValue && products[0].TaxGroup != expectedTaxGroup.Value)
            {
                throw new InvalidDataException(
                    "MINI-T400ME після запису товару повернув неправильну податкову групу для коду " +
                    code + ": очікувалась група №" +
                    MiniT400TaxGroups.ToTaxNumber(expectedTaxGroup.Value) + " (TaxGroup=" + expectedTaxGroup.Value +
                    "), у РРО " + products[0].TaxGroup + ".");
            }
        }

        /// <summary>
        /// Writes one queued product of a posted purchase to the register and confirms it only
        /// when the card read back matches. A card already matching is confirmed without a write,
        /// so a lost write acknowledgement never writes twice. A changed register or a code owned
        /// by another product parks the job for review; other failures leave it due again later.
        /// </summary>
        internal bool ProcessProductJob(MiniT400ProductJob job, DateTime localNow, DateTime utcNow)
        {
            var queue = new MiniT400ProductQueueRepository();
            // A null or no longer current job returns false without touching the queue.
            if (job == null || !queue.IsCurrent(job)) return false;
            var settings = _testFiscalSettings ?? _settingsService.Load();
            // The device key derived from the current settings must equal the one stored with the
            // job, compared ordinally.
            if (!string.Equals(job.DeviceKey, MiniT400ProductQueueRepository.DeviceKey(settings), StringComparison.Ordinal))
            {
                queue.Fail(job, utcNow, "Налаштування підключення MINI-T400ME змінилися після постановки товару в чергу.", true);
                return false;
            }
            try
            {
                // The stamp is read before the product and handed to Confirm at the end.
                string stamp = queue.ProductStamp(job.ProductId);
                var product = _products.GetById(job.ProductId) ?? throw new InvalidOperationException("Товар NorvaFen #" + job.ProductId + " не знайдено.");
                uint code;
                // A saved mapping wins. Otherwise the internal code must be a number in 1..999999.
                uint? mapped = queue.Mapping(job.ProductId);
                if (mapped.HasValue) code = mapped.Value;
                else if (!uint.TryParse(product.InternalCode, out code) || code < 1 || code > 999999)
                {
                    queue.Fail(job, utcNow, "Код товару «" + product.Name + "» не підтримується MINI-T400ME: " + product.InternalCode + ".", true);
                    return false;
                }
                // A code owned by another product fails the job with the final flag set.
                long? owner = queue.CodeOwner(code);
                if (owner.HasValue && owner.Value != job.ProductId)
                {
                    queue.Fail(job, utcNow, "Код MINI-T400ME " + code + " уже збережено за іншим товаром NorvaFen.", true);
                    return false;
                }
                int taxGroup = MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber);
                // A refused lease throws MiniT400QuiescingException, which the catch filter
                // excludes, so it reaches the caller and the job is left as it was.
                using (EnterDeviceOperation())
                using (var client = new MiniT400ProtocolClient(settings))
                {
                    EnsureProductProgrammingState(client);
                    var card = client.ReadProducts(code, code).FirstOrDefault(x => x.Code == code);
                    // A card matching in price (within half a cent), weight and tax group needs no
                    // write. The read-back after a write runs whatever VerifyProductWrites says.
                    bool matches = card != null && Math.Abs(card.PriceUah - product.RetailPrice) < 0.005m
                        && card.IsWeighted == product.IsWeighted && card.TaxGroup == taxGroup;
                    if (!matches)
                    {
                        if (card != null) client.UpdateExistingProductForNorvafen(card, product.RetailPrice, product.IsWeighted, product.MiniT400TaxNumber);
                        else client.UpsertProduct(code, product.Name, product.RetailPrice, ToRroBarcode(product.PrimaryBarcode, code),
                            product.IsWeighted, product.MiniT400TaxNumber, settings.Department, settings.DisableRroQuantityAccounting);
                        VerifyProductForSale(client, code, product.RetailPrice, product.IsWeighted, taxGroup);
                    }
                }
                // Confirm can still refuse; then false is returned and no done entry is logged.
                if (!queue.Confirm(job, stamp, code, utcNow)) return false;
                Log("product-job-done", "job=" + job.Id + "; product=" + job.ProductId + "; code=" + code);
                return true;
            }
            catch (Exception ex) when (!(ex is MiniT400QuiescingException))
            {
                // Every other error fails the job with the final flag cleared.
                queue.Fail(job, utcNow, ex.Message, false);
                Log("product-job-retry", "job=" + job.Id + "; " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads status and refuses to program cards while a receipt is open or the shift has run
        /// over 24 hours.
        /// </summary>
        private static void EnsureProductProgrammingState(MiniT400ProtocolClient client)
        {
            var status = client.GetStatus();
            if (status.ReceiptOpen)
            {
                throw new InvalidOperationException(
                    "MINI-T400ME має відкритий чек. Закрийте або скасуйте чек перед оновленням товарів.");
            }
            if (status.ShiftOver24Hours)
            {
                throw new InvalidOperationException(
                    "Зміна MINI-T400ME триває понад 24 години. Спочатку виконайте Z-звіт, а потім оновлюйте товари.");
            }
        }
        /// <summary>
        /// Copies the listed fields into a new object, so probing can change port, framing and
        /// timeouts without altering the loaded settings.
        /// </summary>
        private static MiniT400Settings CloneSettings(MiniT400Settings source)
        {
            return new MiniT400Settings
            {
                Enabled = source.Enabled,
                FiscalizeSales = source.FiscalizeSales,
                ShowSalesFiscalStatus = source.ShowSalesFiscalStatus,
                PortName = source.PortName,
                BaudRate = source.BaudRate,
                Parity = source.Parity,
                StopBits = source.StopBits,
                ReadTimeoutMs = source.ReadTimeoutMs,
                WriteTimeoutMs = source.WriteTimeoutMs,
                CashierNumber = source.CashierNumber,
                TaxGroup = source.TaxGroup,
                Department = source.Department,
                DisableRroQuantityAccounting = source.DisableRroQuantityAccounting,
                VerifyProductWrites = source.VerifyProductWrites
            };
        }

        /// <summary>
        /// Accepts a trimmed decimal from 1 up to nineteen nines; anything else gives null.
        /// Example: " 123 " gives 123, while "0", "12A" and blank give null.
        /// </summary>
        private static ulong? ParseBarcode(string value)
        {
            ulong result;
            return string.IsNullOrWhiteSpace(value) || !ulong.TryParse(value.Trim(), out result) || result <= 0 || result > 9999999999999999999UL
                ? (ulong?)null : result;
        }

        /// <summary>
        /// Falls back to the product code, so a new card always gets a barcode value.
        /// </summary>
        private static ulong ToRroBarcode(string value, uint fallback)
        {
            var parsed = ParseBarcode(value);
            return parsed ?? fallback;
        }

        /// <summary>
        /// Sort key only: unparsable codes become int.MaxValue and sort last.
        /// </summary>
        private static int ParseCode(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : int.MaxValue;
        }

        /// <summary>
        /// Unparsable codes become 0, which no valid register code equals.
        /// </summary>
        private static uint ParseCodeUInt(string value)
        {
            uint result;
            return uint.TryParse(value, out result) ? result : 0;
        }

        /// <summary>
        /// Compares names ignoring surrounding whitespace, trailing NUL padding and case. Example:
        /// "tea\0\0" and "TEA" compare equal.
        /// </summary>
        private static string NormalizeName(string value)
        {
            return (value ?? string.Empty).Trim().TrimEnd('\0').ToUpperInvariant();
        }

        /// <summary>
        /// Appends one local-time line tagged with the event name to the integration log. Any file
        /// error is swallowed, so logging never interrupts a device operation.
        /// </summary>
        private static void Log(string eventName, string message)
        {
            try
            {
                System.IO.File.AppendAllText(AppPaths.MiniT400LogPath,
                    DateTime.Now.ToString("O") + " [" + eventName + "] " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
