/*
 * Loads, validates and saves the accounting connector's settings as a UTF-8 JSON file, and
 * supplies the helpers that create a gateway token and check a presented token against its stored
 * SHA-256 hash. Load and Save both run DemandValid, so a configuration that fails validation is
 * neither returned nor written. Validation also rewrites ClientEndpointUrl according to Mode. The
 * JSON helper caps text at 32 MiB and turns every parse failure into InvalidOperationException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace NorvaFen.Infrastructure.Accounting
{
    internal sealed class AccountingConnectorConfiguration
    {
        public string GatewayInstanceId { get; set; }
        public string DatabasePath { get; set; }
        public string Prefix { get; set; }
        /// <summary>
        /// Holds only the hex digest of the token. TokenMatches hashes the presented token and
        /// compares it with this value.
        /// </summary>
        public string TokenSha256 { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public bool Enabled { get; set; }
        public string Mode { get; set; }
        /// <summary>
        /// Overwritten by DemandValid: set to Prefix in SamePc mode and replaced by its normalized
        /// form in LanVpn mode.
        /// </summary>
        public string ClientEndpointUrl { get; set; }
        public string TlsCertificateThumbprint { get; set; }
        public string FirewallRemoteAddresses { get; set; }
        public bool InternetRelayEnabled { get; set; }

        public static AccountingConnectorConfiguration Load(string path)
        {
            if (!File.Exists(path))
                throw new InvalidOperationException("Конфігурацію Accounting Connector не знайдено: " + path);
            // Any parse failure arrives here already wrapped in InvalidOperationException by
            // AccountingConnectorJson.
            AccountingConnectorConfiguration result = AccountingConnectorJson.Deserialize<AccountingConnectorConfiguration>(File.ReadAllText(path, Encoding.UTF8));
            result.DemandValid();
            return result;
        }

        public void Save(string path)
        {
            DemandValid();
            string normalized = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(normalized));
            // The temporary file sits in the target directory, and its random suffix keeps two
            // concurrent saves from writing the same file.
            string temporary = normalized + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporary, AccountingConnectorJson.Serialize(this), new UTF8Encoding(false));
            try
            {
                // Replace passes no backup path. Move is used on first save because Replace needs
                // an existing destination.
                if (File.Exists(normalized)) File.Replace(temporary, normalized, null);
                else File.Move(temporary, normalized);
            }
            finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
        }

        public void DemandValid()
        {
            Guid parsed;
            // Both identifiers must parse as GUIDs and be non-empty, so an all-zero GUID is
            // rejected just like text that does not parse.
            if (!Guid.TryParse(GatewayInstanceId, out parsed) || parsed == Guid.Empty) throw new InvalidOperationException("GatewayInstanceId у конфігурації недійсний.");
            if (string.IsNullOrWhiteSpace(DatabasePath) || !Path.IsPathRooted(DatabasePath)) throw new InvalidOperationException("DatabasePath має бути абсолютним локальним шляхом.");
            // Expanding first means a rooted path such as \\server\share\db.sqlite is caught here
            // even though IsPathRooted accepted it.
            if (Path.GetFullPath(DatabasePath).StartsWith("\\\\", StringComparison.Ordinal)) throw new InvalidOperationException("Accounting Connector не відкриває SQLite через UNC/SMB.");
            if (string.IsNullOrWhiteSpace(Prefix) || !Prefix.EndsWith("/", StringComparison.Ordinal)) throw new InvalidOperationException("HTTP-префікс шлюзу має завершуватися символом '/'.");
            string normalized = Prefix.ToLowerInvariant();
            if (!normalized.StartsWith("https://", StringComparison.Ordinal) && !normalized.StartsWith("http://localhost:", StringComparison.Ordinal) && !normalized.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                throw new InvalidOperationException("Віддалений шлюз вимагає HTTPS; HTTP дозволено лише на loopback.");
            if (!IsSha256(TokenSha256)) throw new InvalidOperationException("Хеш токена шлюзу недійсний.");
            if (SourceInstallationId == Guid.Empty) throw new InvalidOperationException("SourceInstallationId не зафіксовано.");
            Guid storeGlobalIdValue;
            if (!Guid.TryParse(StoreGlobalId, out storeGlobalIdValue) || storeGlobalIdValue == Guid.Empty) throw new InvalidOperationException("StoreGlobalId не зафіксовано.");
            if (string.IsNullOrWhiteSpace(Mode)) throw new InvalidOperationException("Режим Accounting Connector не вказано.");
            if (string.Equals(Mode, "SamePc", StringComparison.Ordinal))
            {
                Uri endpoint;
                // This is stricter than the general prefix check: https on loopback passes there
                // but is rejected here, since SamePc accepts only plain HTTP.
                if (!Uri.TryCreate(Prefix, UriKind.Absolute, out endpoint) || !endpoint.IsLoopback || !string.Equals(endpoint.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Same-PC Accounting Connector може слухати лише loopback HTTP.");
                ClientEndpointUrl = Prefix;
                // The early return skips the LanVpn-only checks. Disabled mode likewise ends
                // without any further checks.
                return;
            }
            if (string.Equals(Mode, "LanVpn", StringComparison.Ordinal))
            {
                // The listener is pinned to this exact prefix, compared case-insensitively, so any
                // other port or host form fails even when it is HTTPS.
                if (!string.Equals(Prefix, "https://+:9443/", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("LAN/VPN Accounting Connector має використовувати закріплений HTTPS listener 9443.");
                ClientEndpointUrl = AccountingLanVpnTlsPolicy.NormalizeEndpoint(ClientEndpointUrl);
                // The stored value must already be in canonical form, because the comma-joined
                // normalized list has to equal it. Validation never rewrites this field.
                if (!string.Equals(string.Join(",", AccountingLanVpnProvisioningPolicy.NormalizeRemoteAddresses(FirewallRemoteAddresses)), FirewallRemoteAddresses, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Адреси Windows Firewall у LAN/VPN-конфігурації не канонічні.");
                if (!IsCertificateThumbprint(TlsCertificateThumbprint)) throw new InvalidOperationException("Thumbprint LAN/VPN-сертифіката у конфігурації недійсний.");
            }
            else if (!string.Equals(Mode, "Disabled", StringComparison.Ordinal))
                throw new InvalidOperationException("Режим Accounting Connector не підтримується: " + Mode);
        }

        public bool TokenMatches(string token) { return FixedEquals(TokenSha256, Sha256(token)); }
        /// <summary>
        /// The 32 random bytes encode to a 44-character Base64 string ending in one '=' pad.
        /// </summary>
        public static string NewToken()
        {
            byte[] bytes = new byte[32];
            using (System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }
        public static string Sha256(string value)
        {
            // A null value hashes as the empty string. The result is always 64 lowercase hex
            // characters.
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty))).Replace("-", string.Empty).ToLowerInvariant();
        }
        /// <summary>
        /// Surrounding whitespace is trimmed, and hex digits of either case are accepted.
        /// </summary>
        private static bool IsSha256(string value) { if (string.IsNullOrWhiteSpace(value) || value.Trim().Length != 64) return false; string normalized = value.Trim(); for (int index = 0; index < normalized.Length; index++) if (!Uri.IsHexDigit(normalized[index])) return false; return true; }
        /// <summary>
        /// All whitespace, including spaces inside the value, is removed before counting. A
        /// thumbprint copied with spaces between byte pairs therefore still checks as 40 hex
        /// digits.
        /// </summary>
        private static bool IsCertificateThumbprint(string value) { string compact = new string((value ?? string.Empty).Where(character => !char.IsWhiteSpace(character)).ToArray()); return compact.Length == 40 && compact.All(Uri.IsHexDigit); }
        /// <summary>
        /// After the length check, the loop ORs the XOR of every byte pair and never exits early.
        /// The result is true only if all bytes match. Blank input on either side never matches.
        /// </summary>
        private static bool FixedEquals(string left, string right) { if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false; byte[] first = Encoding.ASCII.GetBytes(left.Trim().ToLowerInvariant()); byte[] second = Encoding.ASCII.GetBytes(right.Trim().ToLowerInvariant()); if (first.Length != second.Length) return false; int accumulator = 0; for (int index = 0; index < first.Length; index++) accumulator |= first[index] ^ second[index]; return accumulator == 0; }
    }

    internal static class AccountingConnectorJson
    {
        public static string Serialize(object value)
        {
            if (value == null) throw new ArgumentNullException("value");
            string result = NewSerializer().Serialize(value);
            // The limit is counted in UTF-8 bytes (33,554,432), so multi-byte Cyrillic text
            // reaches it with fewer characters.
            if (string.IsNullOrWhiteSpace(result) || Encoding.UTF8.GetByteCount(result) > 32 * 1024 * 1024) throw new InvalidOperationException("JSON Accounting Connector порожній або перевищує 32 МіБ.");
            return result;
        }
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > 32 * 1024 * 1024) throw new InvalidOperationException("JSON Accounting Connector порожній або перевищує 32 МіБ.");
            // The null-result exception is thrown inside the try, so it too comes out wrapped in
            // the generic parse error.
            try { T value = NewSerializer().Deserialize<T>(json); if ((object)value == null) throw new InvalidOperationException("Accounting Connector повернув null."); return value; }
            catch (Exception exception) { throw new InvalidOperationException("Не вдалося розібрати JSON Accounting Connector.", exception); }
        }
        /// <summary>
        /// A new serializer is built for each call, with the same 32 MiB length cap and a nesting
        /// limit of 96.
        /// </summary>
        private static System.Web.Script.Serialization.JavaScriptSerializer NewSerializer() { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 96 }; }
    }
}
