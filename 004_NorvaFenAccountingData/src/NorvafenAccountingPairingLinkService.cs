/*
 * Turns a password-protected pairing link file into a checked link object, and writes such files
 * for a self-test. OpenFile reads the JSON envelope and derives 64 bytes from the password with
 * DeriveKeys. It then checks the tag from Mac against the stored one, and only after that decrypts
 * with the first 32 bytes and hands the inner JSON to ToLink, which validates the store identity
 * and branches on the link kind. SaveFile runs the same steps in reverse with a fresh salt and IV,
 * so both sides must agree on the key split and on the exact bytes Mac covers. AssertContract
 * round-trips one LAN/VPN payload through both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// The content of a password-protected .norvafen-link: a LAN/VPN Gateway (address, token,
    /// TLS thumbprint) or an Internet relay one-time code, with the store identity NorvaFen claims.
    /// </summary>
    public sealed class NorvafenAccountingPairingLink
    {
        /// <summary>
        /// Kind selects the branch in ToLink, where only "LanVpn" and "InternetRelay" are accepted,
        /// compared ordinally and case-sensitively.
        /// </summary>
        public string Kind { get; set; }
        public bool IsLanVpn { get { return string.Equals(Kind, "LanVpn", StringComparison.Ordinal); } }
        public string StoreName { get; set; }
        /// <summary>
        /// ToLink stores the three Claimed identifiers as upper-case, hyphenated GUID text taken
        /// from the file; nothing in this class compares them with a live Gateway.
        /// </summary>
        public string ClaimedSourceInstallationId { get; set; }
        public string ClaimedStoreGlobalId { get; set; }
        public string ClaimedGatewayInstanceId { get; set; }
        public string ProtocolVersion { get; set; }
        public string EndpointUrl { get; set; }
        /// <summary>
        /// ToLink fills EndpointUrl, ApiToken and CertificateThumbprint only for LAN/VPN links, and
        /// ServiceUrl, PairingCode and ExpiresAtUtc only for Internet relay links.
        /// </summary>
        public string ApiToken { get; set; }
        public string CertificateThumbprint { get; set; }
        public string ServiceUrl { get; set; }
        public string PairingCode { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }

        /// <summary>
        /// Drops this object's references to the two secret strings; strings are immutable, so
        /// copies already taken elsewhere are unaffected.
        /// </summary>
        public void ClearSecrets()
        {
            ApiToken = null;
            PairingCode = null;
        }
    }

    /// <summary>
    /// Opens .norvafen-link files: PBKDF2-SHA256 turns the password into an AES-256-CBC key and
    /// an HMAC-SHA256 key; the tag is checked before anything is decrypted.
    /// </summary>
    public static class NorvafenAccountingPairingLinkService
    {
        /// <summary>
        /// Written into the envelope and also mixed into the MAC input, so changing it makes every
        /// existing file fail the tag check.
        /// </summary>
        internal const string Format = "NorvaFen.AccountingLink";
        /// <summary>
        /// Only SaveFile uses this count; OpenFile uses the count stored in the file, accepting
        /// 10,000 to 1,000,000.
        /// </summary>
        private const int Iterations = 100000;

        /// <summary>
        /// Outer envelope; salt, iv, ciphertext and mac are Base64 text, and the iteration count is
        /// covered by the MAC along with the constant version 1.
        /// </summary>
        private sealed class FileWire
        {
            public string format { get; set; }
            public int version { get; set; }
            public int iterations { get; set; }
            public string salt { get; set; }
            public string iv { get; set; }
            public string ciphertext { get; set; }
            public string mac { get; set; }
        }

        /// <summary>
        /// Decrypted inner JSON; ToLink validates it and copies it into a
        /// NorvafenAccountingPairingLink, so these wire objects stay inside the class.
        /// </summary>
        private sealed class PayloadWire
        {
            public string kind { get; set; }
            public int version { get; set; }
            public string storeName { get; set; }
            public string sourceInstallationId { get; set; }
            public string storeGlobalId { get; set; }
            public string gatewayInstanceId { get; set; }
            public string protocolVersion { get; set; }
            public string endpointUrl { get; set; }
            public string apiToken { get; set; }
            public string certificateThumbprint { get; set; }
            public string serviceUrl { get; set; }
            public string pairingCode { get; set; }
            public string expiresAtUtc { get; set; }
        }

        public static NorvafenAccountingPairingLink OpenFile(string path, string password)
        {
            // An empty or null password is refused before the file is touched.
            if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("Введіть пароль файла підключення.");
            var info = new FileInfo(path);
            // The 64 KiB cap (65,536 bytes) limits what is read and parsed before the tag is
            // checked; an empty file is refused too.
            if (!info.Exists || info.Length <= 0 || info.Length > 64 * 1024)
                throw new InvalidOperationException("Файл підключення не знайдено або він має аномальний розмір.");
            FileWire file = NorvafenGatewayJsonSerializer.Deserialize<FileWire>(File.ReadAllText(info.FullName, Encoding.UTF8));
            // Bounding the iteration count keeps derivation from being near-free or extremely long
            // for a file claiming an odd count.
            if (file.format != Format || file.version != 1 || file.iterations < 10000 || file.iterations > 1000000)
                throw new InvalidOperationException("Це не файл підключення NorvaFen Бухгалтерії або його версія не підтримується.");
            // A missing field becomes an empty array; invalid Base64 throws FormatException, which
            // this method does not reword.
            byte[] salt = Convert.FromBase64String(file.salt ?? string.Empty);
            byte[] iv = Convert.FromBase64String(file.iv ?? string.Empty);
            byte[] ciphertext = Convert.FromBase64String(file.ciphertext ?? string.Empty);
            // DeriveKeys rejects a salt under 16 bytes; it runs before the try, so keys is always
            // assigned when the finally clears it.
            byte[] keys = DeriveKeys(password, salt, file.iterations);
            byte[] plain = null;
            try
            {
                byte[] expected = Mac(keys, file.iterations, salt, iv, ciphertext);
                byte[] actual = Convert.FromBase64String(file.mac ?? string.Empty);
                // Comparison without early exit: the length XOR is nonzero on any length mismatch,
                // and every compared byte is ORed in, so the time taken doesn't reveal where the
                // first difference is. Example: a 32-byte tag against a 31-byte one starts at 32 ^
                // 31 = 63, already nonzero.
                int difference = expected.Length ^ actual.Length;
                for (int index = 0; index < Math.Min(expected.Length, actual.Length); index++) difference |= expected[index] ^ actual[index];
                // A wrong password and an altered file fail identically here, since either changes
                // the expected tag; nothing is decrypted before a match.
                if (difference != 0) throw new InvalidOperationException("Неправильний пароль або файл підключення пошкоджено.");
                // Relies on the Aes defaults (CBC, PKCS7 padding), the same ones SaveFile uses;
                // the first 32 bytes of keys form the AES-256 key.
                using (Aes aes = Aes.Create())
                using (ICryptoTransform decryptor = aes.CreateDecryptor(keys.Take(32).ToArray(), iv))
                    plain = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
                // plain is cleared in the finally after ToLink runs, but the decoded string and
                // the token copied into the link stay in memory.
                return ToLink(NorvafenGatewayJsonSerializer.Deserialize<PayloadWire>(Encoding.UTF8.GetString(plain)));
            }
            finally
            {
                // Runs on every path, including a tag mismatch or a payload ToLink rejects.
                Array.Clear(keys, 0, keys.Length);
                if (plain != null) Array.Clear(plain, 0, plain.Length);
            }
        }

        /// <summary>Writes a link the way NorvaFen does; used by the self-test.</summary>
        internal static void SaveFile(string path, string payloadJson, string password)
        {
            // A 16-byte salt meets DeriveKeys' minimum, and a 16-byte IV matches the AES block
            // size.
            byte[] salt = new byte[16];
            byte[] iv = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(salt); random.GetBytes(iv); }
            byte[] keys = DeriveKeys(password, salt, Iterations);
            byte[] plain = Encoding.UTF8.GetBytes(payloadJson);
            try
            {
                byte[] ciphertext;
                using (Aes aes = Aes.Create())
                using (ICryptoTransform encryptor = aes.CreateEncryptor(keys.Take(32).ToArray(), iv))
                    ciphertext = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                // The tag covers the ciphertext rather than the plaintext, which is what lets
                // OpenFile verify before decrypting; the file is written as UTF-8 without a BOM.
                File.WriteAllText(path, NorvafenGatewayJsonSerializer.Serialize(new FileWire
                {
                    format = Format, version = 1, iterations = Iterations, salt = Convert.ToBase64String(salt), iv = Convert.ToBase64String(iv),
                    ciphertext = Convert.ToBase64String(ciphertext), mac = Convert.ToBase64String(Mac(keys, Iterations, salt, iv, ciphertext))
                }), new UTF8Encoding(false));
            }
            finally
            {
                Array.Clear(keys, 0, keys.Length);
                Array.Clear(plain, 0, plain.Length);
            }
        }

        /// <summary>Saves a LAN/VPN link, opens it with the right password and checks a wrong one is refused.</summary>
        internal static void AssertContract()
        {
            // A GUID in the temp file name keeps concurrent runs apart; the finally deletes the
            // file and ignores any delete error.
            string path = Path.Combine(Path.GetTempPath(), "NorvaFen-link-self-test-" + Guid.NewGuid().ToString("N") + ".norvafen-link");
            // Two 32-hex GUIDs give a 64-character token, above the 32-character minimum ToLink
            // enforces.
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            try
            {
                SaveFile(path, NorvafenGatewayJsonSerializer.Serialize(new PayloadWire
                {
                    kind = "LanVpn", version = 1, storeName = "Self-test store", sourceInstallationId = Guid.NewGuid().ToString("D"),
                    storeGlobalId = Guid.NewGuid().ToString("D"), gatewayInstanceId = Guid.NewGuid().ToString("D"), protocolVersion = "1",
                    endpointUrl = "https://shop-pc.example:9443/", apiToken = token, certificateThumbprint = new string('B', 40)
                }), "Correct-Password-1");
                NorvafenAccountingPairingLink link = OpenFile(path, "Correct-Password-1");
                // Checks that the kind survived, the token round-tripped, and the token text is
                // absent from the file on disk.
                if (!link.IsLanVpn || link.ApiToken != token || File.ReadAllText(path).Contains(token))
                    throw new InvalidOperationException("Protected .norvafen-link round-trip failed.");
                bool refused = false;
                // Any InvalidOperationException counts as a refusal; with a wrong password it
                // comes from the tag mismatch.
                try { OpenFile(path, "Wrong-Password-1"); }
                catch (InvalidOperationException) { refused = true; }
                if (!refused) throw new InvalidOperationException("Protected .norvafen-link opened with a wrong password.");
            }
            finally { try { File.Delete(path); } catch { } }
        }

        private static NorvafenAccountingPairingLink ToLink(PayloadWire payload)
        {
            Guid source, store, gateway;
            // For either kind, all three identity GUIDs must parse and be non-empty, both version
            // fields must match, and a store name must be present.
            if (payload == null || payload.version != 1 || payload.protocolVersion != NorvafenSourceGatewayProtocol.Version
                || !Guid.TryParse(payload.sourceInstallationId, out source) || source == Guid.Empty
                || !Guid.TryParse(payload.storeGlobalId, out store) || store == Guid.Empty
                || !Guid.TryParse(payload.gatewayInstanceId, out gateway) || gateway == Guid.Empty
                || string.IsNullOrWhiteSpace(payload.storeName))
                throw new InvalidOperationException("Файл підключення не містить повної identity магазину.");
            // Any form Guid.TryParse accepts, such as braces, no hyphens or lower case, comes out
            // as 36 upper-case characters with hyphens.
            var link = new NorvafenAccountingPairingLink
            {
                Kind = payload.kind, StoreName = payload.storeName.Trim(), ProtocolVersion = payload.protocolVersion,
                ClaimedSourceInstallationId = source.ToString("D").ToUpperInvariant(),
                ClaimedStoreGlobalId = store.ToString("D").ToUpperInvariant(),
                ClaimedGatewayInstanceId = gateway.ToString("D").ToUpperInvariant()
            };
            if (link.IsLanVpn)
            {
                // NormalizeEndpoint still allows plain HTTP on loopback, so a LAN/VPN link
                // additionally demands the https scheme.
                link.EndpointUrl = NorvafenRemoteGatewayClient.NormalizeEndpoint(payload.endpointUrl);
                if (!link.EndpointUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("LAN/VPN-підключення вимагає HTTPS.");
                // Must be 40 hex digits; stored upper-case for pinning in the Gateway client.
                link.CertificateThumbprint = NorvafenRemoteGatewayClient.NormalizeCertificateThumbprint(payload.certificateThumbprint);
                link.ApiToken = payload.apiToken;
                // The length is measured after trimming, but the untrimmed token is what gets
                // stored.
                if (string.IsNullOrWhiteSpace(link.ApiToken) || link.ApiToken.Trim().Length < 32)
                    throw new InvalidOperationException("Файл LAN/VPN-підключення не містить токена.");
                return link;
            }
            // Any kind other than the two known values ends here.
            if (!string.Equals(payload.kind, "InternetRelay", StringComparison.Ordinal))
                throw new InvalidOperationException("Тип файла підключення не підтримується.");
            DateTime expires;
            // RoundtripKind keeps a Z or offset suffix; a value without one parses as unspecified,
            // and ToUniversalTime then treats it as local time. An expiry equal to the current
            // time already counts as expired.
            if (!DateTime.TryParse(payload.expiresAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires) || expires.ToUniversalTime() <= DateTime.UtcNow)
                throw new InvalidOperationException("Строк дії коду у файлі підключення минув. Створіть новий код у NorvaFen.");
            link.ExpiresAtUtc = expires.ToUniversalTime();
            link.ServiceUrl = NorvafenAccountingInternetPairingClient.NormalizeServiceUrl(payload.serviceUrl);
            link.PairingCode = NorvafenAccountingInternetPairingClient.NormalizePairingCode(payload.pairingCode);
            return link;
        }

        /// <summary>
        /// Returns 64 bytes: bytes 0–31 are the AES key and bytes 32–63 the HMAC key, a split that
        /// OpenFile, SaveFile and Mac all depend on.
        /// </summary>
        private static byte[] DeriveKeys(string password, byte[] salt, int iterations)
        {
            if (salt.Length < 16) throw new InvalidOperationException("Файл підключення пошкоджено.");
            using (var kdf = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256)) return kdf.GetBytes(64);
        }

        /// <summary>
        /// The HMAC input is the UTF-8 text of Format, "|1|" and the iteration count, followed by
        /// the salt, IV and ciphertext. Changing the count or swapping the salt or IV in the file
        /// therefore breaks the tag. Example: 100000 iterations gives the prefix
        /// NorvaFen.AccountingLink|1|100000.
        /// </summary>
        private static byte[] Mac(byte[] keys, int iterations, byte[] salt, byte[] iv, byte[] ciphertext)
        {
            using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(Format + "|1|" + iterations.ToString(CultureInfo.InvariantCulture))
                    .Concat(salt).Concat(iv).Concat(ciphertext).ToArray());
        }
    }
}
