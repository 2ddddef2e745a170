/*
 * Turns a one-time code into a relay access grant for this PC. Preview posts the normalized code
 * and validates what comes back; RedeemVerified posts the code again with this PC's public key and
 * the ids of the confirmed preview, refuses a grant for any other store, and saves it with
 * activation unconfirmed. Activate, RevokePending and Verify each load the saved grant and call
 * the relay's grant endpoint with its access token through GrantCall, which checks that the reply
 * names the same grant. All traffic goes through NorvafenAccountingRelayHttp, so every call also
 * carries the identity headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>What the relay shows for a one-time code before it is used.</summary>
    public sealed class NorvafenAccountingInternetPairingPreview
    {
        /// <summary>
        /// Must be 1; DemandValidPreview refuses anything else.
        /// </summary>
        public int ApiVersion { get; set; }
        public string StoreName { get; set; }
        public string SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public string GatewayInstanceId { get; set; }
        public string ProtocolVersion { get; set; }
        /// <summary>
        /// Accepted only from 1 to 3600 seconds.
        /// </summary>
        public int ExpiresInSeconds { get; set; }
        public bool RelayReady { get; set; }
    }

    /// <summary>
    /// Pairs this accounting PC with a NorvaFen store through the relay's one-time code:
    /// preview (code not used), redeem (grant pending, saved under DPAPI), activate or revoke.
    /// </summary>
    public sealed class NorvafenAccountingInternetPairingClient
    {
        /// <summary>
        /// 32 symbols, without I, O, 0 and 1.
        /// </summary>
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// Only apiVersion and the three ids are checked before the rest is stored.
        /// </summary>
        private sealed class RedeemWire
        {
            public int apiVersion { get; set; }
            public string grantId { get; set; }
            public string accessToken { get; set; }
            public string sourceInstallationId { get; set; }
            public string storeGlobalId { get; set; }
            public string gatewayInstanceId { get; set; }
            public string storeName { get; set; }
            public string protocolVersion { get; set; }
            public bool relayReady { get; set; }
        }

        private sealed class GrantStateWire
        {
            public int apiVersion { get; set; }
            public string grantId { get; set; }
            public bool active { get; set; }
            public bool relayReady { get; set; }
        }

        public NorvafenAccountingInternetPairingPreview Preview(string serviceUrl, string code)
        {
            // No bearer token is sent; the body carries only the code.
            string body = NorvafenGatewayJsonSerializer.Serialize(new Dictionary<string, object> { ["code"] = NormalizePairingCode(code) });
            // 64 * 1024 = 65,536 bytes is the most this reply may hold.
            NorvafenAccountingRelayHttp.Response response = NorvafenAccountingRelayHttp.Send("POST", serviceUrl, "api/v1/accounting/pairing/preview", body, null, 64 * 1024);
            DemandCodeAccepted(response);
            // DemandValidPreview also rewrites SourceInstallationId into upper-case hyphenated
            // form.
            return DemandValidPreview(NorvafenGatewayJsonSerializer.Deserialize<NorvafenAccountingInternetPairingPreview>(response.Body));
        }

        /// <summary>
        /// Uses the code once. The relay must name the same store as the preview the user
        /// confirmed; the grant is saved pending until Activate.
        /// </summary>
        public NorvafenAccountingInternetGrantInfo RedeemVerified(string serviceUrl, string code, NorvafenAccountingInternetPairingPreview preview)
        {
            // The caller's preview is checked again because its ids are sent to the relay and
            // compared below.
            DemandValidPreview(preview);
            string service = NormalizeServiceUrl(serviceUrl);
            // Creates the identity and key pair on first pairing; the public key and thumbprint go
            // to the relay so batch keys can be wrapped for this PC.
            NorvafenAccountingPairingIdentityInfo identity = NorvafenAccountingClientKeyStore.LoadOrCreateIdentity();
            string body = NorvafenGatewayJsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["code"] = NormalizePairingCode(code), ["clientId"] = identity.ClientId, ["clientName"] = identity.ClientName,
                ["clientPublicKey"] = identity.ClientPublicKey, ["clientKeyThumbprint"] = identity.ClientKeyThumbprint,
                ["sourceInstallationId"] = preview.SourceInstallationId, ["storeGlobalId"] = preview.StoreGlobalId, ["gatewayInstanceId"] = preview.GatewayInstanceId
            });
            NorvafenAccountingRelayHttp.Response response = NorvafenAccountingRelayHttp.Send("POST", service, "api/v1/accounting/pairing/redeem", body, null, 64 * 1024);
            DemandCodeAccepted(response);
            RedeemWire grant = NorvafenGatewayJsonSerializer.Deserialize<RedeemWire>(response.Body);
            // Each id must be a non-empty GUID equal to the previewed one; letter case and
            // formatting of the GUID text do not matter.
            if (grant.apiVersion != 1
                || !NorvafenAccountingInternetRelayClient.SameGuid(grant.sourceInstallationId, preview.SourceInstallationId)
                || !NorvafenAccountingInternetRelayClient.SameGuid(grant.storeGlobalId, preview.StoreGlobalId)
                || !NorvafenAccountingInternetRelayClient.SameGuid(grant.gatewayInstanceId, preview.GatewayInstanceId))
                throw new InvalidOperationException("Сервер видав доступ до іншого магазину, ніж було показано. Доступ не збережено.");
            // Saved with ActivationConfirmed false, so the relay client refuses to read batches
            // until Activate or Verify confirms it.
            return NorvafenAccountingInternetGrantStore.Save(new NorvafenAccountingInternetGrantSecret
            {
                GrantId = grant.grantId, AccessToken = grant.accessToken,
                ClientId = identity.ClientId, ClientKeyThumbprint = identity.ClientKeyThumbprint,
                SourceInstallationId = grant.sourceInstallationId, StoreGlobalId = grant.storeGlobalId, GatewayInstanceId = grant.gatewayInstanceId,
                StoreName = grant.storeName, ProtocolVersion = grant.protocolVersion, ServiceUrl = service,
                RelayReady = grant.relayReady, ActivationConfirmed = false, PairedAtUtc = DateTime.UtcNow.ToString("O")
            });
        }

        public NorvafenAccountingInternetGrantInfo Activate(string grantId)
        {
            NorvafenAccountingInternetGrantSecret grant = NorvafenAccountingInternetGrantStore.Load(grantId);
            GrantStateWire state = GrantCall("POST", grant, "/activate");
            // A reply with active false throws before anything is saved, leaving the stored grant
            // as it was.
            if (!state.active) throw new InvalidOperationException("Сервер не активував доступ Internet relay.");
            grant.ActivationConfirmed = true;
            grant.RelayReady = state.relayReady;
            return NorvafenAccountingInternetGrantStore.Save(grant);
        }

        /// <summary>Revokes a grant that was redeemed but never activated, then forgets it locally.</summary>
        public void RevokePending(string grantId)
        {
            NorvafenAccountingInternetGrantSecret grant = NorvafenAccountingInternetGrantStore.Load(grantId);
            // The local grant is deleted only after the relay accepts the revoke; a failing call
            // throws first and keeps it.
            GrantCall("POST", grant, "/revoke-pending");
            NorvafenAccountingInternetGrantStore.Delete(grantId);
        }

        /// <summary>
        /// Asks the relay for the grant's state. A grant whose activation was never confirmed is
        /// activated here, which makes the «Перевірити» action the safe retry.
        /// </summary>
        public NorvafenAccountingInternetGrantInfo Verify(string grantId)
        {
            NorvafenAccountingInternetGrantSecret grant = NorvafenAccountingInternetGrantStore.Load(grantId);
            // An unconfirmed grant goes through Activate instead of a state query.
            if (!grant.ActivationConfirmed) return Activate(grantId);
            GrantStateWire state = GrantCall("GET", grant, string.Empty);
            // An inactive grant is stored as not relay-ready, while ActivationConfirmed stays
            // true.
            grant.RelayReady = state.active && state.relayReady;
            return NorvafenAccountingInternetGrantStore.Save(grant);
        }

        public NorvafenAccountingInternetGrantInfo LoadLocal(string grantId)
        {
            // Callers get Public's result rather than the stored secret.
            return NorvafenAccountingInternetGrantStore.Public(NorvafenAccountingInternetGrantStore.Load(grantId));
        }

        /// <summary>HTTPS only; plain HTTP is accepted on loopback alone, as for the Gateway.</summary>
        public static string NormalizeServiceUrl(string serviceUrl)
        {
            Uri uri;
            // Query, fragment and user info are refused, so only a bare base address is kept.
            if (!Uri.TryCreate((serviceUrl ?? string.Empty).Trim(), UriKind.Absolute, out uri) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || !string.IsNullOrEmpty(uri.UserInfo))
                throw new InvalidOperationException("Адреса захищеного сервісу має бути повною адресою https.");
            // Plain HTTP passes only when the host is loopback.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && !(string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && uri.IsLoopback))
                throw new InvalidOperationException("Internet relay вимагає HTTPS.");
            string normalized = uri.GetLeftPart(UriPartial.Path);
            // The trailing slash matters: resolving "api/v1/..." against a base without one
            // replaces the last path segment, while with it the segment is kept.
            return normalized.EndsWith("/", StringComparison.Ordinal) ? normalized : normalized + "/";
        }

        /// <summary>Drops spaces and hyphens: "ABCD-EFGH-JKLM-NPQR" becomes "ABCDEFGHJKLMNPQR".</summary>
        public static string NormalizePairingCode(string code)
        {
            // Spaces and hyphens are dropped and letters upper-cased: "abcd efgh-jklm-npqr"
            // becomes "ABCDEFGHJKLMNPQR".
            string compact = new string((code ?? string.Empty).Where(ch => ch != '-' && !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
            // Exactly 16 characters, each from CodeAlphabet; a code containing "0" or "O" is
            // refused.
            if (compact.Length != 16 || compact.Any(ch => CodeAlphabet.IndexOf(ch) < 0))
                throw new InvalidOperationException("Одноразовий код має містити 16 символів.");
            return compact;
        }

        /// <summary>
        /// Builds a valid preview and expects it to pass, then expects an all-zero gateway id to be
        /// refused.
        /// </summary>
        internal static void AssertPreviewContract()
        {
            var preview = new NorvafenAccountingInternetPairingPreview
            {
                ApiVersion = 1, StoreName = "Self-test", SourceInstallationId = Guid.NewGuid().ToString("D"), StoreGlobalId = Guid.NewGuid().ToString("D"),
                GatewayInstanceId = Guid.NewGuid().ToString("D"), ProtocolVersion = "1", ExpiresInSeconds = 600, RelayReady = true
            };
            DemandValidPreview(preview);
            preview.GatewayInstanceId = Guid.Empty.ToString("D");
            bool refused = false;
            try { DemandValidPreview(preview); }
            catch (InvalidOperationException) { refused = true; }
            if (!refused) throw new InvalidOperationException("Internet pairing preview accepted an empty gateway identity.");
        }

        private static NorvafenAccountingInternetPairingPreview DemandValidPreview(NorvafenAccountingInternetPairingPreview preview)
        {
            Guid source;
            // ProtocolVersion must equal NorvafenSourceGatewayProtocol.Version exactly.
            if (preview == null || preview.ApiVersion != 1 || preview.ProtocolVersion != NorvafenSourceGatewayProtocol.Version
                || !Guid.TryParse(preview.SourceInstallationId, out source) || source == Guid.Empty
                || !NorvafenAccountingInternetRelayClient.SameGuid(preview.StoreGlobalId, preview.StoreGlobalId)
                || !NorvafenAccountingInternetRelayClient.SameGuid(preview.GatewayInstanceId, preview.GatewayInstanceId)
                || string.IsNullOrWhiteSpace(preview.StoreName) || preview.StoreName.Length > 160
                || preview.ExpiresInSeconds <= 0 || preview.ExpiresInSeconds > 3600)
                throw new InvalidOperationException("Сервер повернув неповні або некоректні дані магазину для коду.");
            // source holds the value parsed by TryParse above, which must have succeeded to reach
            // here.
            preview.SourceInstallationId = source.ToString("D").ToUpperInvariant();
            return preview;
        }

        private static void DemandCodeAccepted(NorvafenAccountingRelayHttp.Response response)
        {
            // 404 and 410 both mean an unknown, used or expired code; other failures fall through
            // to the generic status check.
            if (response.Status == 404 || response.Status == 410)
                throw new InvalidOperationException("Код не знайдено, він уже використаний або строк його дії минув.");
            response.DemandSuccess("Сервер не прийняв одноразовий код");
        }

        private static GrantStateWire GrantCall(string method, NorvafenAccountingInternetGrantSecret grant, string action)
        {
            NorvafenAccountingRelayHttp.Response response = NorvafenAccountingRelayHttp.Send(method, grant.ServiceUrl,
                "api/v1/accounting/grants/" + Uri.EscapeDataString(grant.GrantId) + action, method == "GET" ? null : "{}", grant.AccessToken, 64 * 1024);
            // 401 and 403 are reported as a revoked or unrecognised grant.
            if (response.Status == 401 || response.Status == 403)
                throw new InvalidOperationException("Сервер відкликав або не визнає доступ цього бухгалтерського ПК (HTTP " + response.Status.ToString(CultureInfo.InvariantCulture) + ").");
            response.DemandSuccess("Сервер Internet relay відхилив запит");
            GrantStateWire state = NorvafenGatewayJsonSerializer.Deserialize<GrantStateWire>(response.Body);
            // The reply must be version 1 and name this grant.
            if (state.apiVersion != 1 || !NorvafenAccountingInternetRelayClient.SameGuid(state.grantId, grant.GrantId))
                throw new InvalidOperationException("Сервер повернув стан іншого доступу.");
            return state;
        }
    }
}
