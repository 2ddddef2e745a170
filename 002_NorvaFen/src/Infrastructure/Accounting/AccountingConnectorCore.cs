/*
 * Runs a local HTTP gateway that answers only GET requests carrying a bearer token, serving a
 * health probe, pages of outbox events and counterparty rows from a local database. It also
 * persists the manifest and the DPAPI-protected token that the gateway depends on. The manifest
 * and the secret store each write a uniquely named temp file and then replace or move it over the
 * target, so the file is swapped whole. AccountingConnectorServer validates its configuration and
 * probes the database before it listens, then handles each request on a thread-pool thread and
 * rechecks source and store identity before handing out data. AccountingConnectorSmokeRunner
 * exercises the whole lifecycle inside a throwaway temp data directory and writes a PASS report
 * only when every check holds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure.Accounting
{
    /// <summary>
    /// Describes a configured gateway: its protocol identity, its endpoint, the database and token
    /// file locations, and the source and store it is bound to. Save refuses to write a manifest
    /// that fails DemandValid, but Load does not validate, so code that reads a manifest must call
    /// DemandValid itself.
    /// </summary>
    internal sealed class AccountingConnectorManifest
    {
        public int ManifestVersion { get; set; }
        public string Product { get; set; }
        public string ProtocolVersion { get; set; }
        public string GatewayInstanceId { get; set; }
        public string Mode { get; set; }
        public string EndpointUrl { get; set; }
        public string DatabasePath { get; set; }
        public Guid SourceInstallationId { get; set; }
        /// <summary>
        /// Kept as text, but DemandValid requires it to parse as a non-empty Guid.
        /// </summary>
        public string StoreGlobalId { get; set; }
        public string StoreName { get; set; }
        public string SchemaVersion { get; set; }
        /// <summary>
        /// The manifest holds only a path here, not the token; DemandValid requires the path to be
        /// non-blank.
        /// </summary>
        public string ProtectedTokenPath { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Stored as text and not checked by DemandValid.
        /// </summary>
        public string UpdatedAtUtc { get; set; }

        /// <summary>
        /// Returns null when the file does not exist, so callers must handle the absence of a
        /// manifest. A blank path falls back to the default manifest location.
        /// </summary>
        public static AccountingConnectorManifest Load(string path = null)
        {
            string full = string.IsNullOrWhiteSpace(path) ? AppPaths.AccountingConnectorManifestPath : Path.GetFullPath(path);
            if (!File.Exists(full)) return null;
            return AccountingConnectorJson.Deserialize<AccountingConnectorManifest>(File.ReadAllText(full, Encoding.UTF8));
        }

        public void Save(string path = null)
        {
            // Validation runs before anything touches the disk, so an invalid manifest never
            // replaces the existing file.
            DemandValid();
            string full = string.IsNullOrWhiteSpace(path) ? AppPaths.AccountingConnectorManifestPath : Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(full)));
            // The random suffix keeps two concurrent saves from writing the same temp file.
            string tmp = full + ".tmp-" + Guid.NewGuid().ToString("N");
            // Writes UTF-8 without a byte order mark.
            File.WriteAllText(tmp, AccountingConnectorJson.Serialize(this), new UTF8Encoding(false));
            try
            {
                // File.Replace swaps an existing target in one step; File.Move handles the first
                // save, because Replace needs the target to exist.
                if (File.Exists(full)) File.Replace(tmp, full, null);
                else File.Move(tmp, full);
            }
            finally
            {
                // The temp file remains only if the replace or move failed. Cleanup errors are
                // swallowed so they do not hide the original exception.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException at the first rule that fails. The checks run in order:
        /// version, then identity, then local connection settings, then the endpoint text.
        /// </summary>
        public void DemandValid()
        {
            // Only manifest version 1 of product "NorvaFen" speaking protocol "1" is accepted.
            if (ManifestVersion != 1 || !string.Equals(Product, "NorvaFen", StringComparison.Ordinal) || !string.Equals(ProtocolVersion, "1", StringComparison.Ordinal))
                throw new InvalidOperationException("Integration manifest має непідтримувану версію.");
            Guid gateway;
            Guid store;
            // The gateway and store ids are strings and must parse to non-empty Guids;
            // SourceInstallationId is already a Guid, so only Guid.Empty is rejected. For example,
            // StoreGlobalId "abc" fails the parse and the whole manifest is rejected.
            if (!Guid.TryParse(GatewayInstanceId, out gateway) || gateway == Guid.Empty || SourceInstallationId == Guid.Empty || !Guid.TryParse(StoreGlobalId, out store) || store == Guid.Empty)
                throw new InvalidOperationException("Integration manifest не має повної identity.");
            if (string.IsNullOrWhiteSpace(EndpointUrl) || string.IsNullOrWhiteSpace(DatabasePath) || string.IsNullOrWhiteSpace(ProtectedTokenPath))
                throw new InvalidOperationException("Integration manifest не має локальних параметрів підключення.");
            if (EndpointUrl.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidOperationException("Integration manifest не може містити токен у URL.");
        }
    }

    /// <summary>
    /// Result of inspecting the source database: its identity, table and row counts, and a State
    /// string. Only a State exactly equal to Ready (ordinal, case-sensitive) makes IsReady true,
    /// and the server refuses to serve data otherwise.
    /// </summary>
    internal sealed class AccountingConnectorProbe
    {
        /// <summary>
        /// The server sets this to null before returning a probe, so the local path is not sent to
        /// clients.
        /// </summary>
        public string DatabasePath { get; set; }
        public string State { get; set; }
        public string Message { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public string SchemaVersion { get; set; }
        public int TableCount { get; set; }
        public long OutboxEventCount { get; set; }
        public long OutboxMaxId { get; set; }
        public int CompanyCount { get; set; }
        public int StoreCount { get; set; }
        public int DeviceCount { get; set; }
        public string CompanyName { get; set; }
        public string StoreName { get; set; }
        public DateTime? SourceLastWriteAtUtc { get; set; }
        public bool IsReady { get { return string.Equals(State, "Ready", StringComparison.Ordinal); } }
    }

    /// <summary>
    /// Envelope returned by /v1/probe. It wraps the probe with the protocol version, the gateway id
    /// and the server clock.
    /// </summary>
    internal sealed class AccountingConnectorProbeResponse
    {
        public string ProtocolVersion { get; set; }
        public string GatewayInstanceId { get; set; }
        public DateTime ServerUtc { get; set; }
        public AccountingConnectorProbe Probe { get; set; }
    }

    /// <summary>
    /// One page of events for /v1/events, produced by the data source's ReadBatch. The server
    /// checks only its SourceInstallationId and StoreGlobalId before passing the page to the client
    /// unchanged.
    /// </summary>
    internal sealed class AccountingConnectorBatch
    {
        public string ProtocolVersion { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public long CursorBefore { get; set; }
        public long CursorAfter { get; set; }
        public long SourceOutboxMaxId { get; set; }
        public int ReadCount { get; set; }
        public int SkippedCount { get; set; }
        public bool ReachedEnd { get; set; }
        /// <summary>
        /// The collections start as empty lists rather than null.
        /// </summary>
        public IList<AccountingConnectorEvent> Events { get; set; } = new List<AccountingConnectorEvent>();
        public IList<AccountingConnectorCounterparty> Counterparties { get; set; } = new List<AccountingConnectorCounterparty>();
        public IList<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// One outbox event. Its payload is kept as a JSON string next to a PayloadSha256 value, and
    /// its timestamps are carried as strings.
    /// </summary>
    internal sealed class AccountingConnectorEvent
    {
        public Guid EventId { get; set; }
        public string EventType { get; set; }
        public int SchemaVersion { get; set; }
        public string SourceSystem { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string SourceEntityType { get; set; }
        public string SourceEntityId { get; set; }
        public int SourceEntityVersion { get; set; }
        public string OrganizationExternalKey { get; set; }
        public string OccurredAtUtc { get; set; }
        public string DocumentLocalTime { get; set; }
        public string PayloadJson { get; set; }
        public string PayloadSha256 { get; set; }
    }

    internal sealed class AccountingConnectorCounterpartiesResponse
    {
        public string ProtocolVersion { get; set; }
        public Guid SourceInstallationId { get; set; }
        public IList<AccountingConnectorCounterparty> Rows { get; set; } = new List<AccountingConnectorCounterparty>();
    }

    /// <summary>
    /// A source record that may be linked to a counterparty. IsMapped is true exactly when
    /// CounterpartyId has a value, whatever CounterpartyName holds.
    /// </summary>
    internal sealed class AccountingConnectorCounterparty
    {
        public string SourceEntityType { get; set; }
        public long SourceEntityId { get; set; }
        public string DisplayName { get; set; }
        public string TaxId { get; set; }
        public bool IsActive { get; set; }
        public long? CounterpartyId { get; set; }
        public string CounterpartyName { get; set; }
        public bool IsMapped { get { return CounterpartyId.HasValue; } }
    }

    /// <summary>
    /// Keeps the bearer token in a file encrypted with Windows DPAPI under the current-user scope,
    /// with a fixed entropy value as an extra input. Only code running as the same Windows user,
    /// and supplying the same entropy, can decrypt it.
    /// </summary>
    internal sealed class AccountingConnectorSecretStore
    {
        /// <summary>
        /// Unprotect must receive the same entropy that Protect used, so changing this value makes
        /// every previously saved token unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorvaFen.AccountingConnector.v1");
        private readonly string _path;

        public AccountingConnectorSecretStore(string path = null)
        {
            // A blank path falls back to the default secrets location.
            _path = string.IsNullOrWhiteSpace(path) ? AppPaths.AccountingConnectorSecretsPath : Path.GetFullPath(path);
        }

        /// <summary>
        /// Returns null on any failure: a missing file, a decryption error (such as a file
        /// protected by another user) or a token shorter than 32 characters after trimming. Callers
        /// cannot tell these cases apart. A valid token comes back trimmed.
        /// </summary>
        public string LoadToken()
        {
            if (!File.Exists(_path)) return null;
            byte[] encrypted = null;
            byte[] plain = null;
            try
            {
                encrypted = File.ReadAllBytes(_path);
                plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                string token = Encoding.UTF8.GetString(plain);
                // Length is checked after trimming, so 31 characters padded with spaces still
                // counts as too short.
                return string.IsNullOrWhiteSpace(token) || token.Trim().Length < 32 ? null : token.Trim();
            }
            catch { return null; }
            finally
            {
                // The ciphertext and plaintext buffers are zeroed whether decryption succeeded or
                // threw; the returned string itself cannot be wiped.
                if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                if (plain != null) Array.Clear(plain, 0, plain.Length);
            }
        }

        public void SaveToken(string token)
        {
            // Enforces the same trimmed 32-character minimum as LoadToken, so a saved token passes
            // LoadToken's length check.
            if (string.IsNullOrWhiteSpace(token) || token.Trim().Length < 32) throw new InvalidOperationException("Токен Accounting Connector закороткий.");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            byte[] plain = Encoding.UTF8.GetBytes(token.Trim());
            byte[] encrypted = null;
            string tmp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(tmp, encrypted);
                // Uses the same temp-then-replace pattern as the manifest, so the secret file is
                // swapped whole rather than rewritten in place.
                if (File.Exists(_path)) File.Replace(tmp, _path, null);
                else File.Move(tmp, _path);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                // Removes the temp file if the replace or move failed; cleanup errors are ignored.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Best effort: any error during deletion is ignored, so callers cannot learn whether the
        /// file is gone.
        /// </summary>
        public void Delete()
        {
            try { if (File.Exists(_path)) File.Delete(_path); } catch { }
        }
    }

    /// <summary>
    /// HttpListener gateway on a single configured prefix. The constructor validates the
    /// configuration and rejects a disabled one. Run blocks the calling thread while it accepts
    /// requests until Stop is called, and Dispose stops and closes the listener.
    /// </summary>
    internal sealed class AccountingConnectorServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly AccountingConnectorConfiguration _configuration;
        private readonly AccountingConnectorDataSource _source;
        /// <summary>
        /// Volatile so that the accept loop on Run's thread sees a Stop call made from another
        /// thread.
        /// </summary>
        private volatile bool _stopping;

        public AccountingConnectorServer(AccountingConnectorConfiguration configuration, AccountingConnectorDataSource source = null)
        {
            _configuration = configuration ?? throw new ArgumentNullException("configuration");
            _configuration.DemandValid();
            if (!_configuration.Enabled) throw new InvalidOperationException("Accounting Connector вимкнений у конфігурації.");
            _source = source ?? new AccountingConnectorDataSource();
            _listener.Prefixes.Add(_configuration.Prefix);
            // Anonymous at the HTTP layer; authentication happens in Handle by checking the bearer
            // token.
            _listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
            // A client that disconnects mid-write does not cause the response stream to throw.
            _listener.IgnoreWriteExceptions = true;
        }

        /// <summary>
        /// Refuses to start listening unless the database probes as Ready and matches the
        /// configured identity, so a misbound gateway fails before it accepts any connection.
        /// </summary>
        public void Run()
        {
            var startup = _source.Probe(_configuration.DatabasePath);
            DemandConfiguredIdentity(startup);
            _listener.Start();
            AccountingConnectorDiagnostics.Write("started", _configuration.Prefix);
            try
            {
                while (!_stopping)
                {
                    HttpListenerContext context;
                    // Stopping the listener makes GetContext throw. These exceptions end Run
                    // quietly only when _stopping is set; otherwise they propagate out of Run,
                    // after the stopped entry is written.
                    try { context = _listener.GetContext(); }
                    catch (HttpListenerException) when (_stopping) { return; }
                    catch (ObjectDisposedException) when (_stopping) { return; }
                    // Each request runs on a thread-pool thread, so the loop can accept the next
                    // connection while a database read is in progress. Handle must therefore catch
                    // everything itself.
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }
            finally { AccountingConnectorDiagnostics.Write("stopped", _configuration.Prefix); }
        }

        public void Stop()
        {
            // The flag is set before the listener stops, so Run treats the resulting GetContext
            // exception as a normal shutdown.
            _stopping = true;
            if (_listener.IsListening) _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }

        /// <summary>
        /// Order: security headers, the GET-only check (405), the bearer check (401), then route
        /// dispatch. Any exception is logged and becomes a 500 with the fixed code
        /// source_unavailable, so exception text is not sent to the client.
        /// </summary>
        private void Handle(HttpListenerContext context)
        {
            try
            {
                SetSecurityHeaders(context.Response);
                // The method is checked before authentication, so a POST without a token gets 405
                // rather than 401.
                if (!string.Equals(context.Request.HttpMethod, "GET", StringComparison.Ordinal))
                {
                    Error(context.Response, 405, "method_not_allowed");
                    return;
                }
                if (!Authorized(context.Request))
                {
                    context.Response.AddHeader("WWW-Authenticate", "Bearer realm=NorvaFenAccountingConnector");
                    Error(context.Response, 401, "unauthorized");
                    return;
                }
                // Activity is recorded only after the token has been accepted.
                AccountingConnectorClientActivityStore.RecordAuthenticated(context.Request);
                // Trailing slashes are removed, so /v1/probe/ matches /v1/probe; route matching
                // ignores letter case.
                string route = context.Request.Url.AbsolutePath.TrimEnd('/');
                if (string.Equals(route, "/v1/probe", StringComparison.OrdinalIgnoreCase))
                {
                    var probe = _source.Probe(_configuration.DatabasePath);
                    DemandConfiguredIdentity(probe);
                    // Cleared after the identity check so the database path is not serialized to
                    // the client.
                    probe.DatabasePath = null;
                    Json(context.Response, new AccountingConnectorProbeResponse { ProtocolVersion = "1", GatewayInstanceId = _configuration.GatewayInstanceId, ServerUtc = DateTime.UtcNow, Probe = probe });
                    AccountingConnectorDiagnostics.Write("request-ok", "probe");
                }
                else if (string.Equals(route, "/v1/events", StringComparison.OrdinalIgnoreCase))
                {
                    long after;
                    int limit;
                    // Both parameters are required and must be plain digits, because
                    // NumberStyles.None rejects signs, spaces and separators. after must be 0 or
                    // more and limit must be 1 to 5000. For example, after=0&limit=5000 passes,
                    // while limit=5001 or after=-1 returns 400.
                    if (!long.TryParse(context.Request.QueryString["after"], NumberStyles.None, CultureInfo.InvariantCulture, out after) || after < 0
                        || !int.TryParse(context.Request.QueryString["limit"], NumberStyles.None, CultureInfo.InvariantCulture, out limit) || limit < 1 || limit > 5000)
                    {
                        Error(context.Response, 400, "invalid_cursor_or_limit");
                        return;
                    }
                    var batch = _source.ReadBatch(_configuration.DatabasePath, after, limit);
                    // The batch's own identity is checked instead of running a fresh probe, so the
                    // returned page is tied to the configured source and store.
                    DemandConfiguredIdentity(batch.SourceInstallationId, batch.StoreGlobalId);
                    Json(context.Response, batch);
                    AccountingConnectorDiagnostics.Write("request-ok", "events read=" + batch.ReadCount.ToString(CultureInfo.InvariantCulture));
                }
                else if (string.Equals(route, "/v1/counterparties", StringComparison.OrdinalIgnoreCase))
                {
                    // Counterparties are not read unless a probe first shows the database is Ready
                    // and matches the configured identity.
                    var probe = _source.Probe(_configuration.DatabasePath);
                    DemandConfiguredIdentity(probe);
                    Json(context.Response, new AccountingConnectorCounterpartiesResponse { ProtocolVersion = "1", SourceInstallationId = probe.SourceInstallationId, Rows = _source.ReadCounterparties(_configuration.DatabasePath) });
                    AccountingConnectorDiagnostics.Write("request-ok", "counterparties");
                }
                else Error(context.Response, 404, "not_found");
            }
            catch (Exception ex)
            {
                AccountingConnectorDiagnostics.Write("request-failed", null, ex);
                // Writing the 500 may fail if Json or Error had already closed the response; that
                // failure is ignored.
                try { if (context.Response.OutputStream.CanWrite) Error(context.Response, 500, "source_unavailable"); } catch { }
            }
        }

        /// <summary>
        /// Requires an Authorization header that starts with "Bearer " (the scheme is matched
        /// case-insensitively). The remainder, trimmed, is passed to the configuration's
        /// TokenMatches.
        /// </summary>
        private bool Authorized(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"];
            return !string.IsNullOrWhiteSpace(authorization)
                && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                && _configuration.TokenMatches(authorization.Substring("Bearer ".Length).Trim());
        }

        private void DemandConfiguredIdentity(AccountingConnectorProbe probe)
        {
            // Throws with the probe's own message when the database is not Ready, and uses a
            // generic message when the probe is null.
            if (probe == null || !probe.IsReady) throw new InvalidOperationException(probe?.Message ?? "База NorvaFen недоступна.");
            DemandConfiguredIdentity(probe.SourceInstallationId, probe.StoreGlobalId);
        }

        private void DemandConfiguredIdentity(Guid sourceId, string storeId)
        {
            // The source id must be non-empty and equal to the configured one. The store id
            // comparison ignores case, so upper- and lower-case GUID text both match.
            if (sourceId == Guid.Empty || sourceId != _configuration.SourceInstallationId || !string.Equals(storeId, _configuration.StoreGlobalId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Ідентичність локальної бази змінилася; Accounting Connector заблокував видачу даних.");
        }

        /// <summary>
        /// Serializes the whole body into memory so Content-Length can be set. A body over 32 MiB
        /// (33,554,432 bytes) throws, and Handle turns that into a 500.
        /// </summary>
        private static void Json(HttpListenerResponse response, object value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(AccountingConnectorJson.Serialize(value));
            if (bytes.Length > 32 * 1024 * 1024) throw new InvalidOperationException("Відповідь Accounting Connector перевищує 32 МіБ.");
            response.StatusCode = 200;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static void Error(HttpListenerResponse response, int status, string code)
        {
            // The code is inserted into the JSON without escaping; every caller in this class
            // passes a fixed lowercase code.
            byte[] bytes = Encoding.UTF8.GetBytes("{\"error\":\"" + code + "\"}");
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static void SetSecurityHeaders(HttpListenerResponse response)
        {
            // These headers are set before any branch, so every response, errors included,
            // disables caching, content sniffing, framing and referrers.
            response.Headers["Cache-Control"] = "no-store";
            response.Headers["Pragma"] = "no-cache";
            response.Headers["X-Content-Type-Options"] = "nosniff";
            response.Headers["X-Frame-Options"] = "DENY";
            response.Headers["Referrer-Policy"] = "no-referrer";
        }
    }

    /// <summary>
    /// End-to-end self-test. It points the application at a fresh temp data directory through
    /// NORVAFEN_QA_DATA_DIRECTORY, enables the same-PC gateway, and checks rebind, the bearer gate,
    /// the endpoints, the client audit, supervisor restart, token redaction and shutdown. Any
    /// failed check throws, so the report is written only when every check passed. The variable and
    /// the temp folder are restored or removed either way.
    /// </summary>
    internal static class AccountingConnectorSmokeRunner
    {
        /// <summary>
        /// Sent with every smoke request so the audit check can find this run's activity.
        /// </summary>
        private const string SmokeClientId = "A4E72067-24DF-4BCE-83EB-550546E17862";
        private sealed class SmokeResponse { public int Status { get; set; } public string Body { get; set; } }

        public static void Run(string reportPath)
        {
            if (string.IsNullOrWhiteSpace(reportPath)) throw new InvalidOperationException("Не вказано шлях звіту Accounting Connector smoke test.");
            string report = Path.GetFullPath(reportPath);
            string root = Path.Combine(Path.GetTempPath(), "NorvaFen-AccountingConnector-Smoke-" + Guid.NewGuid().ToString("N"));
            string allowedRoot = Path.GetFullPath(Path.GetTempPath());
            string fullRoot = Path.GetFullPath(root);
            // Guards the recursive delete in the finally block: the folder must lie under the
            // system temp directory.
            if (!fullRoot.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Smoke test дозволено лише у системному тимчасовому каталозі.");
            // Saved so the finally block can put the variable back for the rest of the process.
            string previousDataDirectory = Environment.GetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY");
            AccountingConnectorLifecycleService lifecycle = null;
            var log = new List<string> { "NorvaFen Accounting Connector smoke test", "StartedUtc=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) };
            try
            {
                Directory.CreateDirectory(fullRoot);
                // Set before the layout and database initialisation calls that follow, and
                // restored in the finally block.
                Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", fullRoot);
                AppPaths.EnsureDataLayoutAndMigrateLegacy();
                Database.InitializeAutomatedQaDataDirectory();
                lifecycle = new AccountingConnectorLifecycleService();
                AccountingConnectorState state = lifecycle.EnableSamePc();
                Require(state.LocalHealthPassed, "Local health test failed: " + state.LastError);
                Require(state.Mode == "SamePc" && state.EndpointUrl.StartsWith("http://127.0.0.1:", StringComparison.Ordinal), "Same-PC mode created an unsafe endpoint.");
                string token = new AccountingConnectorSecretStore().LoadToken();
                Require(!string.IsNullOrWhiteSpace(token) && token.Length >= 32, "DPAPI token was not restored.");
                string originalGatewayId = state.GatewayInstanceId;
                string previousToken = token;
                AccountingConnectorState rebound = lifecycle.RebindToCurrentDatabase();
                token = new AccountingConnectorSecretStore().LoadToken();
                // A rebind must keep the source and store identity but produce a new gateway id
                // and a new token.
                Require(rebound.LocalHealthPassed && rebound.SourceInstallationId == state.SourceInstallationId && string.Equals(rebound.StoreGlobalId, state.StoreGlobalId, StringComparison.OrdinalIgnoreCase) && !string.Equals(rebound.GatewayInstanceId, originalGatewayId, StringComparison.OrdinalIgnoreCase) && !string.Equals(token, previousToken, StringComparison.Ordinal), "Controlled rebind did not preserve source/store identity or rotate Gateway credentials.");
                // After the rebind, the previous token must get 401 and the new one must get 200.
                Require(Request(rebound.EndpointUrl, "v1/probe", previousToken, "GET").Status == 401 && Request(rebound.EndpointUrl, "v1/probe", token, "GET").Status == 200, "Controlled rebind did not revoke the previous token.");
                state = rebound;
                Require(Request(state.EndpointUrl, "v1/probe", null, "GET").Status == 401, "Bearer gate did not return 401.");
                // With a valid token, POST must still get 405, which confirms the method check
                // runs for authenticated callers too.
                Require(Request(state.EndpointUrl, "v1/probe", token, "POST").Status == 405, "Write method was not blocked with 405.");
                var probe = Request(state.EndpointUrl, "v1/probe", token, "GET");
                // The probe body must include protocol version 1 and must not contain the temp
                // root or the database file name.
                Require(probe.Status == 200 && probe.Body.Contains("\"ProtocolVersion\":\"1\"") && !probe.Body.Contains(fullRoot) && probe.Body.IndexOf("retailpos.db", StringComparison.OrdinalIgnoreCase) < 0, "Probe response is invalid or disclosed the database path.");
                // Reads from cursor 0 with the largest limit the server accepts.
                var events = Request(state.EndpointUrl, "v1/events?after=0&limit=5000", token, "GET");
                Require(events.Status == 200 && events.Body.Contains("\"Events\""), "Events endpoint failed.");
                var counterparties = Request(state.EndpointUrl, "v1/counterparties", token, "GET");
                Require(counterparties.Status == 200 && counterparties.Body.Contains("\"Rows\""), "Counterparties endpoint failed.");
                var clientActivities = AccountingConnectorClientActivityStore.Load();
                // The requests that passed the bearer check so far are the post-rebind probe, the
                // probe, events and counterparties, which is four; the 401 and 405 calls are
                // rejected before activity is recorded.
                Require(System.Linq.Enumerable.Any(clientActivities, x => string.Equals(x.ClientId, SmokeClientId, StringComparison.Ordinal) && x.RequestCount >= 3), "Authenticated Accounting client activity was not recorded.");

                // Counts restart entries before the simulated stop. The loop then polls every 200
                // ms, for up to 12 seconds, until a new restart entry appears and the probe
                // answers 200 again.
                int beforeRestarts = CountLogEvents("supervisor-restart");
                AccountingConnectorCommand.SignalStop(state.SourceInstallationId);
                DateTime deadline = DateTime.UtcNow.AddSeconds(12);
                while ((CountLogEvents("supervisor-restart") <= beforeRestarts || Request(state.EndpointUrl, "v1/probe", token, "GET").Status != 200) && DateTime.UtcNow < deadline) Thread.Sleep(200);
                Require(CountLogEvents("supervisor-restart") > beforeRestarts && Request(state.EndpointUrl, "v1/probe", token, "GET").Status == 200, "Supervisor did not restart the Gateway after a simulated process stop.");

                string manifestText = File.ReadAllText(AppPaths.AccountingConnectorManifestPath, Encoding.UTF8);
                Require(!manifestText.Contains(token), "Plaintext token leaked into integration manifest.");
                string bundle = new DiagnosticsService().CreateSupportBundle();
                using (var archive = ZipFile.OpenRead(bundle))
                {
                    var entry = archive.GetEntry("accounting-connector.txt");
                    Require(entry != null, "Accounting Connector diagnostics entry is missing.");
                    using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                    {
                        string diag = reader.ReadToEnd();
                        // AuthenticatedClientCount=1 expects the smoke client to be the only
                        // client recorded.
                        Require(diag.Contains("AuthenticatedClientCount=1") && !diag.Contains(token), "Accounting diagnostics is incomplete or leaked the bearer token.");
                    }
                }
                lifecycle.Disable();
                // Set to null so the finally block does not disable a second time.
                lifecycle = null;
                // The pause gives the gateway time to shut down. Status 0 means no HTTP response
                // arrived, i.e. the connection was refused or timed out.
                Thread.Sleep(700);
                Require(Request(state.EndpointUrl, "v1/probe", token, "GET").Status == 0, "Gateway still accepted connections after Disable.");

                log.Add("Mode=SamePc");
                log.Add("ProtocolVersion=1");
                log.Add("ReadOnlyEndpoints=PASS");
                log.Add("BearerGate=PASS");
                log.Add("PostBlocked=PASS");
                log.Add("ManifestPlaintextSecret=false");
                log.Add("ControlledRebindRevokesOldToken=PASS");
                log.Add("AuthenticatedClientAudit=PASS");
                log.Add("RedactedDiagnosticsBundle=PASS");
                log.Add("RestartAfterFailure=PASS");
                log.Add("DisableStopsGateway=PASS");
                log.Add("Status=PASS");
            }
            finally
            {
                try { if (lifecycle != null) lifecycle.Disable(); } catch { }
                // Pooled SQLite connections are cleared so their database file handles are
                // released before the temp folder is deleted.
                try { SqliteConnection.ClearAllPools(); } catch { }
                Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", previousDataDirectory);
                try { if (Directory.Exists(fullRoot)) Directory.Delete(fullRoot, true); } catch { }
            }
            // Reached only when no check threw, so a failed run leaves no report.
            Directory.CreateDirectory(Path.GetDirectoryName(report));
            File.WriteAllLines(report, log, new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns Status 0 with an empty body when no HTTP response arrives, such as a refused
        /// connection or a timeout. HTTP error statuses are read from the WebException's response.
        /// </summary>
        private static SmokeResponse Request(string endpoint, string relative, string token, string method)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(endpoint), relative));
                request.Method = method;
                // Redirects are not followed, so the status comes from the gateway itself.
                request.AllowAutoRedirect = false;
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                if (!string.IsNullOrWhiteSpace(token)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                request.Headers["X-NorvaFen-Accounting-Client-Id"] = SmokeClientId;
                request.Headers["X-NorvaFen-Accounting-Client-Name"] = "Accounting smoke client";
                // Non-GET requests declare a zero-length body explicitly.
                if (!string.Equals(method, "GET", StringComparison.Ordinal)) request.ContentLength = 0;
                using (var response = (HttpWebResponse)request.GetResponse()) return Read(response);
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response == null) return new SmokeResponse { Status = 0, Body = string.Empty };
                using (response) return Read(response);
            }
        }

        /// <summary>
        /// Counts log lines that contain the event name in square brackets; a missing log counts as
        /// 0.
        /// </summary>
        private static int CountLogEvents(string eventName)
        {
            if (!File.Exists(AppPaths.AccountingConnectorLogPath)) return 0;
            return System.Linq.Enumerable.Count(File.ReadAllLines(AppPaths.AccountingConnectorLogPath), line => line.IndexOf("[" + eventName + "]", StringComparison.Ordinal) >= 0);
        }

        private static SmokeResponse Read(HttpWebResponse response)
        {
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return new SmokeResponse { Status = (int)response.StatusCode, Body = reader.ReadToEnd() };
            }
        }

        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    }
}
