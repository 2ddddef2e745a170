/*
 * Finds a manifest under one per-user data directory and checks its fixed version, mode, identity
 * GUIDs, loopback endpoint and file paths. It then decrypts a connector token with Windows DPAPI
 * for the current user and probes the gateway with that token. Discover runs these steps in order:
 * LoadAndValidateManifest rewrites the manifest's endpoint, paths and GUID strings into normalized
 * form, LoadToken accepts only the expected token path, and DemandMatchingProbe compares the
 * gateway's answer with the manifest before a result carrying the token is built. Every path comes
 * from the data directory fixed at construction, so the manifest cannot point reads at other
 * files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Reads the exact integration manifest published by the local NorvaFen process and validates it through the local loopback Gateway before Accounting uses any token-bearing connection.
    /// </summary>
    public sealed class NorvafenSamePcDiscoveryService
    {
        /// <summary>
        /// Checked against FileInfo.Length before reading, so a manifest over 65,536 bytes or a
        /// token file over 8,192 bytes is rejected without being loaded.
        /// </summary>
        private const int MaximumManifestBytes = 64 * 1024;
        private const int MaximumProtectedTokenBytes = 8 * 1024;
        /// <summary>
        /// Passed as optional entropy to ProtectedData.Unprotect, so the token file decrypts only
        /// if it was protected with these same bytes.
        /// </summary>
        private static readonly byte[] ConnectorEntropy = Encoding.UTF8.GetBytes("NorvaFen.AccountingConnector.v1");

        private readonly string _dataDirectory;
        private readonly string _manifestPath;
        private readonly string _databasePath;
        private readonly string _protectedTokenPath;
        private readonly NorvafenRemoteGatewayClient _gateway;

        public NorvafenSamePcDiscoveryService() : this(DefaultDataDirectory(), null) { }

        /// <summary>
        /// A null gateway gets a default client. The directory is made absolute once, and the three
        /// expected paths are built from it; DemandExactPath later treats them as the only accepted
        /// values.
        /// </summary>
        internal NorvafenSamePcDiscoveryService(string dataDirectory, NorvafenRemoteGatewayClient gateway)
        {
            if (string.IsNullOrWhiteSpace(dataDirectory)) throw new ArgumentException("Data directory is required.", nameof(dataDirectory));
            _dataDirectory = Path.GetFullPath(dataDirectory);
            _manifestPath = Path.Combine(_dataDirectory, "AccountingConnector", "integration-manifest.json");
            _databasePath = Path.Combine(_dataDirectory, "Database", "retailpos.db");
            _protectedTokenPath = Path.Combine(_dataDirectory, "Secrets", "accounting-connector-token.dat");
            _gateway = gateway ?? new NorvafenRemoteGatewayClient();
        }

        /// <summary>Exact manifest path written by local NorvaFen. Callers must treat this as data only.</summary>
        public string ManifestPath { get { return _manifestPath; } }

        /// <summary>
        /// Only tests that the file exists; its contents may still fail validation in Discover.
        /// </summary>
        public bool IsAvailable { get { return File.Exists(_manifestPath); } }

        /// <summary>
        /// The token is loaded only after the manifest passes, and the probe response is checked
        /// before any of its data reaches the result. StoreName falls back to the manifest's value
        /// when the probe's is blank.
        /// </summary>
        public NorvafenSamePcDiscoveryResult Discover()
        {
            NorvafenSamePcIntegrationManifest manifest = LoadAndValidateManifest();
            string token = LoadToken(manifest.ProtectedTokenPath);
            NorvafenSourceGatewayProbeResponse response = _gateway.Probe(manifest.EndpointUrl, token);
            DemandMatchingProbe(manifest, response);
            NorvafenDatabaseProbeResult probe = response.Probe;
            return new NorvafenSamePcDiscoveryResult
            {
                ManifestPath = _manifestPath,
                EndpointUrl = NorvafenRemoteGatewayClient.NormalizeEndpoint(manifest.EndpointUrl),
                GatewayInstanceId = response.GatewayInstanceId,
                SourceInstallationId = probe.SourceInstallationId,
                StoreGlobalId = probe.StoreGlobalId,
                CompanyName = probe.CompanyName,
                StoreName = string.IsNullOrWhiteSpace(probe.StoreName) ? manifest.StoreName : probe.StoreName,
                SchemaVersion = probe.SchemaVersion,
                TableCount = probe.TableCount,
                OutboxEventCount = probe.OutboxEventCount,
                OutboxMaxId = probe.OutboxMaxId,
                ApiToken = token
            };
        }

        internal NorvafenSamePcIntegrationManifest LoadAndValidateManifest()
        {
            if (!File.Exists(_manifestPath))
                throw new InvalidOperationException("NorvaFen на цьому ПК ще не надав доступ Бухгалтерії. У NorvaFen відкрийте «Налаштування → Бухгалтерія» та натисніть «Увімкнути для цього ПК».");
            FileInfo info = new FileInfo(_manifestPath);
            // Zero-length files and files over the cap are refused; a 70,000-byte file exceeds
            // 65,536.
            if (info.Length <= 0 || info.Length > MaximumManifestBytes) throw new InvalidOperationException("Локальний integration manifest порожній або має аномальний розмір.");
            NorvafenSamePcIntegrationManifest manifest;
            // Any deserialization error is wrapped, and the original exception is kept as the
            // inner exception.
            try { manifest = NorvafenGatewayJsonSerializer.Deserialize<NorvafenSamePcIntegrationManifest>(File.ReadAllText(_manifestPath, Encoding.UTF8)); }
            catch (Exception exception) { throw new InvalidOperationException("Не вдалося прочитати локальний integration manifest NorvaFen.", exception); }
            // All five conditions must hold, and the string checks are ordinal, so "samepc" or
            // "norvafen" in another case fails.
            if (manifest.ManifestVersion != 1 ||
                !string.Equals(manifest.Product, "NorvaFen", StringComparison.Ordinal) ||
                !string.Equals(manifest.ProtocolVersion, "1", StringComparison.Ordinal) ||
                !string.Equals(manifest.Mode, "SamePc", StringComparison.Ordinal) ||
                !manifest.Enabled)
            {
                throw new InvalidOperationException("Локальний integration manifest має непідтримуваний або вимкнений режим.");
            }
            Guid gateway, store;
            // GatewayInstanceId and StoreGlobalId are strings that must parse to non-empty GUIDs;
            // SourceInstallationId is already a Guid, so it is only compared with Guid.Empty.
            if (!Guid.TryParse(manifest.GatewayInstanceId, out gateway) || gateway == Guid.Empty ||
                manifest.SourceInstallationId == Guid.Empty ||
                !Guid.TryParse(manifest.StoreGlobalId, out store) || store == Guid.Empty)
            {
                throw new InvalidOperationException("Локальний integration manifest не має повної ідентичності джерела.");
            }
            string endpoint = NorvafenRemoteGatewayClient.NormalizeEndpoint(manifest.EndpointUrl);
            Uri uri;
            // The endpoint is normalized before parsing; a relative URI or a host other than a
            // loopback one is refused.
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out uri) || !IsLoopback(uri)) throw new InvalidOperationException("Same-PC manifest може посилатися лише на loopback endpoint цього комп’ютера.");
            // The manifest's paths must resolve to the exact expected ones; they are checked here
            // and then replaced, never used as given.
            DemandExactPath(manifest.DatabasePath, _databasePath, "робочої бази");
            DemandExactPath(manifest.ProtectedTokenPath, _protectedTokenPath, "захищеного токена");
            // The caller receives the normalized endpoint, this service's own paths, and GUIDs in
            // uppercase hyphenated form, so "3f2504e0-4f89-11d3-9a0c-0305e82c3301" becomes
            // "3F2504E0-4F89-11D3-9A0C-0305E82C3301".
            manifest.EndpointUrl = endpoint;
            manifest.DatabasePath = _databasePath;
            manifest.ProtectedTokenPath = _protectedTokenPath;
            manifest.StoreGlobalId = store.ToString("D").ToUpperInvariant();
            manifest.GatewayInstanceId = gateway.ToString("D").ToUpperInvariant();
            return manifest;
        }

        internal string LoadToken(string protectedTokenPath)
        {
            // Checked again because this internal method can be called with any path, not only one
            // taken from a validated manifest.
            DemandExactPath(protectedTokenPath, _protectedTokenPath, "захищеного токена");
            if (!File.Exists(_protectedTokenPath)) throw new InvalidOperationException("Захищений токен локального Accounting Connector не знайдено. Виконайте «Перевірити / відновити» в налаштуваннях NorvaFen.");
            FileInfo info = new FileInfo(_protectedTokenPath);
            if (info.Length <= 0 || info.Length > MaximumProtectedTokenBytes) throw new InvalidOperationException("Файл захищеного токена має аномальний розмір.");
            byte[] protectedBytes = null;
            byte[] clear = null;
            try
            {
                protectedBytes = File.ReadAllBytes(_protectedTokenPath);
                // With CurrentUser scope, decryption fails under another Windows account; that
                // failure is caught below and rethrown with a message about running both programs
                // as one user.
                clear = ProtectedData.Unprotect(protectedBytes, ConnectorEntropy, DataProtectionScope.CurrentUser);
                // Trimmed before the length check, so surrounding whitespace does not count toward
                // the 32 to 512 character range.
                string token = Encoding.UTF8.GetString(clear).Trim();
                // This exception is rethrown unchanged by the first catch, so it is not reported
                // as a decryption failure.
                if (token.Length < 32 || token.Length > 512) throw new InvalidOperationException("Розшифрований токен Accounting Connector має недопустиму довжину.");
                return token;
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception exception) { throw new InvalidOperationException("Не вдалося розшифрувати локальний токен. NorvaFen і Бухгалтерія мають працювати під тим самим користувачем Windows.", exception); }
            finally
            {
                // Both buffers are zeroed on every exit path; the returned string itself is not
                // cleared.
                if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length);
                if (clear != null) Array.Clear(clear, 0, clear.Length);
            }
        }

        private static void DemandMatchingProbe(NorvafenSamePcIntegrationManifest manifest, NorvafenSourceGatewayProbeResponse response)
        {
            // A null response, a missing probe or a probe that is not ready is rejected, using the
            // probe's own message when it has one and a default text otherwise.
            if (response == null || response.Probe == null || !response.Probe.IsReady)
                throw new InvalidOperationException(response != null && response.Probe != null ? response.Probe.Message ?? "Локальний Gateway не готовий." : "Локальний Gateway не повернув результат перевірки NorvaFen.");
            Guid responseGateway, manifestGateway;
            // Gateway and store IDs are compared as parsed GUIDs, so case or brace differences do
            // not matter; an ID that does not parse counts as a mismatch.
            if (!Guid.TryParse(response.GatewayInstanceId, out responseGateway) || !Guid.TryParse(manifest.GatewayInstanceId, out manifestGateway) || responseGateway != manifestGateway ||
                response.Probe.SourceInstallationId != manifest.SourceInstallationId || !SameGuid(response.Probe.StoreGlobalId, manifest.StoreGlobalId))
            {
                throw new InvalidOperationException("Ідентичність локального Gateway не збігається з integration manifest. Автоматичне підключення заблоковано.");
            }
            // The schema version is compared only when the manifest names one, and the comparison
            // is ordinal.
            if (!string.IsNullOrWhiteSpace(manifest.SchemaVersion) && !string.Equals(response.Probe.SchemaVersion, manifest.SchemaVersion, StringComparison.Ordinal))
                throw new InvalidOperationException("Версія схеми локального NorvaFen змінилася під час перевірки. Виконайте Repair у налаштуваннях NorvaFen.");
        }

        private static void DemandExactPath(string actual, string expected, string label)
        {
            string fullActual;
            // A null path becomes an empty string, which GetFullPath rejects; that error is
            // rethrown as an invalid-path message.
            try { fullActual = Path.GetFullPath(actual ?? string.Empty); } catch (Exception exception) { throw new InvalidOperationException("Manifest містить недопустимий шлях " + label + ".", exception); }
            // UNC paths are refused even when they would match. Otherwise the comparison ignores
            // case, and both sides are resolved first, so "..\\x" counts as a match only if it
            // resolves to the expected file from the current directory.
            if (fullActual.StartsWith(@"\\", StringComparison.Ordinal) || !string.Equals(fullActual, Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Manifest містить неочікуваний шлях " + label + ". Автоматичне відкриття довільних або мережевих файлів заборонено.");
        }

        private static bool SameGuid(string left, string right)
        {
            // Returns false if either side fails to parse.
            Guid parsedLeft, parsedRight; return Guid.TryParse(left, out parsedLeft) && Guid.TryParse(right, out parsedRight) && parsedLeft == parsedRight;
        }

        /// <summary>
        /// Accepts anything Uri.IsLoopback reports, plus the listed host names compared without
        /// case.
        /// </summary>
        private static bool IsLoopback(Uri uri) { return uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) || string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) || string.Equals(uri.Host, "::1", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// The default root is a folder directly under the current user's profile directory.
        /// </summary>
        private static string DefaultDataDirectory() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "RetailPOS_Data"); }
    }
}
