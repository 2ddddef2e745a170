/*
 * Talks to the relay on behalf of this shop PC. CreateCodeAsync asks for a one-time pairing code
 * for the store identity that the lifecycle service returns, and accepts the code only when the
 * relay echoes that identity back. ListGrantsAsync fetches the accounting PCs paired to the
 * configured source installation and gateway, and RevokeGrantAsync switches one of them off. Every
 * request goes through SendAsync, which loads the device token and device id, builds the absolute
 * URL from ServiceUrl and turns any non-success status into an InvalidOperationException carrying
 * the HTTP code. Replies are parsed with JavaScriptSerializer into private wire classes before
 * they are mapped to the public types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NorvaFen.Infrastructure.Accounting
{
    /// <summary>One accounting PC's access to this store as the relay lists it.</summary>
    internal sealed class AccountingInternetGrantSummary
    {
        public string? GrantId { get; set; }
        public string? ClientId { get; set; }
        public string? ClientName { get; set; }
        /// <summary>
        /// Expected to be the lowercase hex SHA-256 of ClientPublicKey;
        /// AccountingInternetRelayCrypto.Encrypt refuses to wrap a batch key for a grant where the
        /// two disagree.
        /// </summary>
        public string? ClientKeyThumbprint { get; set; }
        public string? ClientPublicKey { get; set; }
        public string? SourceInstallationId { get; set; }
        public string? GatewayInstanceId { get; set; }
        public bool Active { get; set; }
        public string? PairedAtUtc { get; set; }
    }

    /// <summary>A one-time code the relay issued for this store; shown grouped, e.g. ABCD-EFGH-JKLM-NPQR.</summary>
    internal sealed class AccountingInternetPairingCode
    {
        public string? Code { get; set; }
        public string? ServiceUrl { get; set; }
        public bool RelayReady { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        /// <summary>
        /// Rounds the time left up to whole minutes and never reports less than 1: 90 seconds left
        /// gives 2, and an already expired code still gives 1.
        /// </summary>
        public int ExpiresInMinutes { get { return Math.Max(1, (int)Math.Ceiling((ExpiresAtUtc - DateTime.UtcNow).TotalMinutes)); } }
        public string? StoreName { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string? StoreGlobalId { get; set; }
        public string? GatewayInstanceId { get; set; }
    }

    /// <summary>
    /// The shop's side of Internet pairing: creates one-time codes for the verified local
    /// Gateway identity, lists and revokes accounting PCs. Calls carry this PC's device token.
    /// </summary>
    internal sealed class AccountingInternetPairingClient
    {
        /// <summary>
        /// Shared by every instance for the whole process. Redirects are not followed, so a 3xx
        /// reply is not a success status and SendAsync throws on it. Each request is cut off after
        /// 20 seconds.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }, true) { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Limits relay replies to 4 * 1024 * 1024 characters and 32 levels of nesting while
        /// deserializing.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 32 };

        /// <summary>
        /// The relay is an API of the NorvaFen Cloud service this PC is enrolled with, so its
        /// address is the cloud setting NORVAFEN_CLOUD_SYNC_URL.
        /// </summary>
        internal static string ServiceUrl { get { return Cloud.CloudApiClient.RequireServiceUrl() + "/"; } }

        /// <summary>
        /// Reply shape of the code endpoint; the property names match the JSON field names exactly,
        /// which is why they are lowercase.
        /// </summary>
        private sealed class CodeWire
        {
            public int apiVersion { get; set; }
            public string? code { get; set; }
            public int expiresInSeconds { get; set; }
            public bool relayReady { get; set; }
            public string? sourceInstallationId { get; set; }
            public string? storeGlobalId { get; set; }
            public string? gatewayInstanceId { get; set; }
            public string? storeName { get; set; }
        }

        /// <summary>
        /// Reply shape of the grants endpoint, with the same exact-name mapping as CodeWire.
        /// </summary>
        private sealed class GrantListWire
        {
            public int apiVersion { get; set; }
            public List<AccountingInternetGrantSummary>? grants { get; set; }
        }

        public async Task<AccountingInternetPairingCode> CreateCodeAsync(CancellationToken cancellationToken)
        {
            // Fetched before the request, so the identity that is sent and the identity the reply
            // is checked against come from the same snapshot.
            AccountingConnectorState state = new AccountingConnectorLifecycleService().VerifyInternetPairingSource();
            string body = _json.Serialize(new Dictionary<string, object?>
            {
                ["sourceInstallationId"] = state.SourceInstallationId.ToString("D"),
                ["storeGlobalId"] = state.StoreGlobalId,
                ["gatewayInstanceId"] = state.GatewayInstanceId,
                ["storeName"] = state.StoreName,
                ["protocolVersion"] = "1"
            });
            // The reply must carry apiVersion 1, a non-blank code, a positive lifetime, and the
            // same source installation, store and gateway ids. SameGuid compares parsed values, so
            // letter case and formatting of the ids do not matter, but an empty or unparsable id
            // on either side fails the check.
            CodeWire code = _json.Deserialize<CodeWire>(await SendAsync(HttpMethod.Post, "api/v1/accounting/pairing/codes", body, cancellationToken).ConfigureAwait(false));
            // The relay must echo the identity the code was requested for.
            if (code == null || code.apiVersion != 1 || string.IsNullOrWhiteSpace(code.code)
                || !Guid.TryParse(code.sourceInstallationId, out Guid source) || source != state.SourceInstallationId
                || !SameGuid(code.storeGlobalId, state.StoreGlobalId) || !SameGuid(code.gatewayInstanceId, state.GatewayInstanceId)
                || code.expiresInSeconds <= 0)
                throw new InvalidOperationException("Сервіс повернув код для іншого магазину або некоректну відповідь.");
            // The expiry is taken from this PC's clock when the reply arrives, plus the relay's
            // lifetime in seconds. A blank store name from the relay falls back to the local one.
            return new AccountingInternetPairingCode
            {
                Code = code.code,
                ServiceUrl = ServiceUrl,
                RelayReady = code.relayReady,
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(code.expiresInSeconds),
                StoreName = string.IsNullOrWhiteSpace(code.storeName) ? state.StoreName : code.storeName,
                SourceInstallationId = source,
                StoreGlobalId = state.StoreGlobalId,
                GatewayInstanceId = state.GatewayInstanceId
            };
        }

        public async Task<List<AccountingInternetGrantSummary>> ListGrantsAsync(CancellationToken cancellationToken)
        {
            // Reads the stored connector configuration rather than the verified pairing state, so
            // the list covers whatever installation and gateway that file names.
            AccountingConnectorConfiguration configuration = AccountingConnectorConfiguration.Load(AppPaths.AccountingConnectorConfigurationPath);
            string path = "api/v1/accounting/pairing/grants?sourceInstallationId=" + Uri.EscapeDataString(configuration.SourceInstallationId.ToString("D"))
                + "&gatewayInstanceId=" + Uri.EscapeDataString(configuration.GatewayInstanceId);
            // The grants are returned as the relay sent them; only the envelope version and the
            // presence of the list are checked here.
            GrantListWire list = _json.Deserialize<GrantListWire>(await SendAsync(HttpMethod.Get, path, null, cancellationToken).ConfigureAwait(false));
            if (list == null || list.apiVersion != 1 || list.grants == null)
                throw new InvalidOperationException("Сервіс повернув некоректний список бухгалтерських ПК.");
            return list.grants;
        }

        public async Task RevokeGrantAsync(string grantId, CancellationToken cancellationToken)
        {
            // Parsing the id and printing it again puts only a canonical GUID into the URL path,
            // never the caller's raw text; Guid.Empty is refused.
            if (!Guid.TryParse(grantId, out Guid id) || id == Guid.Empty) throw new InvalidOperationException("Grant ID має неправильний формат.");
            // Sends an empty JSON object as the body and discards the reply text.
            await SendAsync(HttpMethod.Post, "api/v1/accounting/pairing/grants/" + id.ToString("D") + "/revoke", "{}", cancellationToken).ConfigureAwait(false);
        }

        private static async Task<string> SendAsync(HttpMethod method, string relative, string? json, CancellationToken cancellationToken)
        {
            // A missing token becomes empty and fails the length check, so a PC without a token
            // never sends a request.
            string token = (new CloudSyncSettingsService().LoadSecrets().DeviceToken ?? string.Empty).Trim();
            if (token.Length < 32 || token.Length > 256)
                throw new InvalidOperationException("Цей ПК ще не підключено до Кабінету директора одноразовим кодом.");
            // The device id travels in its own header next to the bearer token; Guid.Empty counts
            // as invalid.
            if (!Guid.TryParse(new NetworkIdentityService().GetSnapshot().DeviceId, out Guid deviceId) || deviceId == Guid.Empty)
                throw new InvalidOperationException("DeviceId цього ПК недійсний.");
            // ServiceUrl ends with a slash, so Uri combination appends the relative path to the
            // configured base path. Without the slash, the last segment of the base path would be
            // replaced instead.
            using (var request = new HttpRequestMessage(method, new Uri(new Uri(ServiceUrl), relative)))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.TryAddWithoutValidation("X-NorvaFen-Device-Id", deviceId.ToString("D"));
                if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // Adds TLS 1.2 to the process-wide protocol set and keeps the protocols already
                // enabled; the change affects every connection in the process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (HttpResponseMessage response = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // The body is read before the status is checked, but on failure only the
                    // status code goes into the exception.
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException("Сервіс Internet relay відхилив запит (HTTP " + ((int)response.StatusCode) + ").");
                    return body;
                }
            }
        }

        private static bool SameGuid(string? left, string? right)
        {
            // True only when both strings parse, the left one is not Guid.Empty, and the two
            // values are equal.
            return Guid.TryParse(left, out Guid a) && Guid.TryParse(right, out Guid b) && a != Guid.Empty && a == b;
        }
    }
}
