/*
 * Calls the Gateway's JSON endpoints with a bearer token, and stores that token, optionally with a
 * certificate thumbprint, in per-user protected form. Every public read method goes through Get,
 * which validates the token and endpoint, optionally pins the server certificate, and passes the
 * size-bounded body from ReadBody to the JSON serializer. Each read method then rejects any
 * protocol version other than NorvafenSourceGatewayProtocol.Version. The pairing link reader uses
 * NormalizeEndpoint and NormalizeCertificateThumbprint too. ProtectToken and ProtectCredentials
 * produce strings that UnprotectCredentials reads back, and AssertCredentialProtectionContract
 * checks that pairing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>The bearer token of a Gateway and, for LAN/VPN, the pinned TLS thumbprint.</summary>
    public sealed class NorvafenRemoteGatewayCredentials
    {
        /// <summary>
        /// ProtectCredentials serializes both fields to JSON; CertificateThumbprint stays null when
        /// only a bare token was protected.
        /// </summary>
        public string ApiToken { get; set; }
        public string CertificateThumbprint { get; set; }
    }

    /// <summary>
    /// Reads the NorvaFen Accounting Connector Gateway (v1/probe, v1/events, v1/counterparties)
    /// over HTTPS, or plain HTTP on loopback, with the bearer token and the client identity headers.
    /// </summary>
    public sealed class NorvafenRemoteGatewayClient
    {
        /// <summary>
        /// Passed on both the protect and the unprotect path; the two must use the same bytes for
        /// stored values to read back.
        /// </summary>
        private static readonly byte[] CredentialEntropy = Encoding.UTF8.GetBytes("NorvaFen.Accounting.RemoteGateway.v1");
        /// <summary>
        /// Applied to both the request timeout and the read/write timeout, so each is 30,000 ms, or
        /// 30 seconds.
        /// </summary>
        private const int TimeoutMilliseconds = 30000;

        /// <summary>
        /// With no thumbprint, Get sets no pin, so the platform's default certificate validation
        /// applies.
        /// </summary>
        public NorvafenSourceGatewayProbeResponse Probe(string endpointUrl, string apiToken)
        {
            return Probe(endpointUrl, apiToken, null);
        }

        public NorvafenSourceGatewayProbeResponse Probe(string endpointUrl, string apiToken, string expectedCertificateThumbprint)
        {
            var response = Get<NorvafenSourceGatewayProbeResponse>(endpointUrl, "v1/probe", apiToken, expectedCertificateThumbprint);
            DemandProtocol(response.ProtocolVersion);
            return response;
        }

        /// <summary>
        /// limit must lie from 1 to MaximumBatchSize. Example: after 120 with limit 50 requests
        /// v1/events?after=120&amp;limit=50 relative to the endpoint.
        /// </summary>
        public NorvafenSourceBatch ReadBatch(string endpointUrl, string apiToken, long afterOutboxId, int limit, string expectedCertificateThumbprint)
        {
            if (afterOutboxId < 0 || limit < 1 || limit > NorvafenSourceGatewayProtocol.MaximumBatchSize)
                throw new InvalidOperationException("Некоректний курсор або розмір пакета шлюзу.");
            var response = Get<NorvafenSourceGatewayBatchResponse>(endpointUrl,
                "v1/events?after=" + afterOutboxId.ToString(CultureInfo.InvariantCulture) + "&limit=" + limit.ToString(CultureInfo.InvariantCulture),
                apiToken, expectedCertificateThumbprint);
            DemandProtocol(response.ProtocolVersion);
            // The protocol version is checked before the wire codec converts the response.
            return NorvafenSourceGatewayWireCodec.FromWire(response);
        }

        public NorvafenSourceGatewayCounterpartiesResponse ListCounterparties(string endpointUrl, string apiToken, string expectedCertificateThumbprint)
        {
            var response = Get<NorvafenSourceGatewayCounterpartiesResponse>(endpointUrl, "v1/counterparties", apiToken, expectedCertificateThumbprint);
            DemandProtocol(response.ProtocolVersion);
            return response;
        }

        /// <summary>
        /// An absolute http(s) URL without query, fragment or user info, ending in '/'. Plain HTTP
        /// is allowed only on loopback, as in the Gateway's own configuration.
        /// </summary>
        public static string NormalizeEndpoint(string endpointUrl)
        {
            Uri uri;
            string text = (endpointUrl ?? string.Empty).Trim();
            // Relative URLs and any query, fragment or user info are refused, because GetLeftPart
            // below would otherwise silently drop them.
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || !string.IsNullOrEmpty(uri.UserInfo))
                throw new InvalidOperationException("Адреса шлюзу NorvaFen має бути повною адресою http(s) без параметрів.");
            bool https = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            if (!https && !(string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && uri.IsLoopback))
                throw new InvalidOperationException("Віддалений шлюз вимагає HTTPS; HTTP дозволено лише на loopback.");
            string normalized = uri.GetLeftPart(UriPartial.Path);
            return normalized.EndsWith("/", StringComparison.Ordinal) ? normalized : normalized + "/";
        }

        /// <summary>Removes whitespace and returns the 40 hex digits of a SHA-1 thumbprint in upper case.</summary>
        public static string NormalizeCertificateThumbprint(string thumbprint)
        {
            // Example: "ab cd …" with spaces becomes "ABCD…"; separators that aren't whitespace,
            // such as colons, make the length or hex check fail.
            string compact = new string((thumbprint ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
            if (compact.Length != 40 || !compact.All(Uri.IsHexDigit))
                throw new InvalidOperationException("Відбиток TLS-сертифіката шлюзу має містити 40 шістнадцяткових символів.");
            return compact;
        }

        public static string ProtectToken(string apiToken)
        {
            return Protect(DemandToken(apiToken));
        }

        /// <summary>
        /// Both values are normalized before protection, so the stored JSON holds the trimmed token
        /// and the upper-case thumbprint.
        /// </summary>
        public static string ProtectCredentials(string apiToken, string certificateThumbprint)
        {
            return Protect(NorvafenGatewayJsonSerializer.Serialize(new NorvafenRemoteGatewayCredentials
            {
                ApiToken = DemandToken(apiToken),
                CertificateThumbprint = NormalizeCertificateThumbprint(certificateThumbprint)
            }));
        }

        /// <summary>Reads either form: a protected bare token or protected token-plus-thumbprint JSON.</summary>
        public static NorvafenRemoteGatewayCredentials UnprotectCredentials(string protectedValue)
        {
            if (string.IsNullOrWhiteSpace(protectedValue))
                throw new InvalidOperationException("Захищений токен шлюзу NorvaFen не збережено.");
            byte[] clear = null;
            try
            {
                // Invalid Base64 raises FormatException, which is reworded below; other exceptions
                // from unprotection pass through unchanged.
                clear = NorvafenAccountingClientIdentityStore.Unprotect(Convert.FromBase64String(protectedValue), CredentialEntropy);
                string text = Encoding.UTF8.GetString(clear);
                // Text not starting with '{' is taken as a bare token from ProtectToken; the
                // serialized JSON object from ProtectCredentials starts with '{'.
                if (!text.StartsWith("{", StringComparison.Ordinal)) return new NorvafenRemoteGatewayCredentials { ApiToken = DemandToken(text) };
                var credentials = NorvafenGatewayJsonSerializer.Deserialize<NorvafenRemoteGatewayCredentials>(text);
                credentials.ApiToken = DemandToken(credentials.ApiToken);
                // The thumbprint is optional here: an empty one is kept as stored rather than
                // rejected.
                if (!string.IsNullOrWhiteSpace(credentials.CertificateThumbprint))
                    credentials.CertificateThumbprint = NormalizeCertificateThumbprint(credentials.CertificateThumbprint);
                return credentials;
            }
            catch (FormatException exception) { throw new InvalidOperationException("Захищений токен шлюзу пошкоджений.", exception); }
            finally { if (clear != null) Array.Clear(clear, 0, clear.Length); }
        }

        /// <summary>
        /// The lower-case thumbprint checks that it comes back upper-cased; the bare-token form
        /// must come back with no thumbprint, and neither protected string may contain the token
        /// text.
        /// </summary>
        internal static void AssertCredentialProtectionContract()
        {
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            string thumbprint = new string('a', 40);
            string protectedPinned = ProtectCredentials(token, thumbprint);
            string protectedPlain = ProtectToken(token);
            NorvafenRemoteGatewayCredentials pinned = UnprotectCredentials(protectedPinned);
            NorvafenRemoteGatewayCredentials plain = UnprotectCredentials(protectedPlain);
            if (protectedPinned.Contains(token) || protectedPlain.Contains(token)
                || pinned.ApiToken != token || pinned.CertificateThumbprint != thumbprint.ToUpperInvariant()
                || plain.ApiToken != token || plain.CertificateThumbprint != null)
                throw new InvalidOperationException("Remote Gateway credential protection contract failed.");
        }

        private static string Protect(string text)
        {
            byte[] clear = Encoding.UTF8.GetBytes(text);
            // CurrentUser scope ties the stored value to the Windows account that protected it.
            try { return Convert.ToBase64String(ProtectedData.Protect(clear, CredentialEntropy, DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(clear, 0, clear.Length); }
        }

        private static string DemandToken(string apiToken)
        {
            string token = (apiToken ?? string.Empty).Trim();
            // The trimmed value must be 32 to 512 characters; that trimmed value is what is sent
            // and stored.
            if (token.Length < 32 || token.Length > 512)
                throw new InvalidOperationException("Токен шлюзу NorvaFen має недопустиму довжину.");
            return token;
        }

        private static void DemandProtocol(string protocolVersion)
        {
            // An exact ordinal match is required, so a null or missing version fails.
            if (!string.Equals(protocolVersion, NorvafenSourceGatewayProtocol.Version, StringComparison.Ordinal))
                throw new InvalidOperationException("Шлюз NorvaFen використовує непідтримувану версію протоколу.");
        }

        private static T Get<T>(string endpointUrl, string relative, string apiToken, string expectedCertificateThumbprint)
        {
            // The token and endpoint are validated on every call, before any network activity.
            string token = DemandToken(apiToken);
            string pin = string.IsNullOrWhiteSpace(expectedCertificateThumbprint) ? null : NormalizeCertificateThumbprint(expectedCertificateThumbprint);
            // Relies on NormalizeEndpoint's trailing slash so the relative path is appended under
            // the endpoint path instead of replacing its last segment.
            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(NormalizeEndpoint(endpointUrl)), relative));
            request.Method = "GET";
            // Redirects aren't followed, so the Authorization header is not resent to another
            // location.
            request.AllowAutoRedirect = false;
            request.Timeout = TimeoutMilliseconds;
            request.ReadWriteTimeout = TimeoutMilliseconds;
            request.Accept = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            NorvafenAccountingClientIdentityStore.ApplyTo(request);
            // With a pin, the chain and host name must still be valid and the leaf must be exactly
            // the certificate named in the protected link.
            if (pin != null)
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    errors == SslPolicyErrors.None && certificate != null
                    && string.Equals(certificate.GetCertHashString(), pin, StringComparison.OrdinalIgnoreCase);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return NorvafenGatewayJsonSerializer.Deserialize<T>(ReadBody(response));
            }
            catch (WebException exception)
            {
                // No response means a connection, TLS or timeout failure, including a certificate
                // that fails the pin.
                var response = exception.Response as HttpWebResponse;
                if (response == null)
                    throw new InvalidOperationException("Шлюз NorvaFen недоступний: " + exception.Message, exception);
                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        throw new InvalidOperationException("Шлюз NorvaFen відхилив доступ (HTTP 401): цей ПК не спарений або токен застарів.", exception);
                    throw new InvalidOperationException("Шлюз NorvaFen повернув HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ".", exception);
                }
            }
        }

        private static string ReadBody(HttpWebResponse response)
        {
            // A declared Content-Length over the limit fails before reading; an unknown length of
            // -1 passes here and is bounded by the loop.
            if (response.ContentLength > NorvafenSourceGatewayProtocol.MaximumResponseBytes)
                throw new InvalidOperationException("Відповідь шлюзу NorvaFen перевищує 32 МіБ.");
            using (Stream stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The check runs before each write, so the buffer never grows past
                    // MaximumResponseBytes, even when the header was absent or understated.
                    if (memory.Length + read > NorvafenSourceGatewayProtocol.MaximumResponseBytes)
                        throw new InvalidOperationException("Відповідь шлюзу NorvaFen перевищує 32 МіБ.");
                    memory.Write(buffer, 0, read);
                }
                // The body is decoded as UTF-8 whatever charset the response declares.
                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }
    }
}
