/*
 * Seals one connector batch for the relay so that only paired accounting PCs can open it. Encrypt
 * serializes and gzips the batch and encrypts it with AES-256 under a fresh random key and IV. It
 * then wraps the 64 bytes of key material once per recipient with RSA-OAEP-SHA256, and derives the
 * batch id and the HMAC tag from BatchIdentity. ValidateEncryptedBatch checks an envelope's shape,
 * cursors, hashes and recipient keys, and Encrypt runs it on its own result before returning. The
 * first 32 bytes of the material are the AES key and the last 32 the HMAC key, and the material is
 * cleared once Encrypt finishes, whether it succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;

namespace NorvaFen.Infrastructure.Accounting
{
    internal sealed class AccountingInternetRelayPublishResult
    {
        public bool Enabled { get; set; }
        public bool Published { get; set; }
        public bool RecoveredAcceptedBatch { get; set; }
        public string? BatchId { get; set; }
        public long CursorBefore { get; set; }
        public long CursorAfter { get; set; }
        public int EventCount { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// One recipient's copy of the batch key material, base64url-encoded, tied to the grant and the
    /// thumbprint it was wrapped for.
    /// </summary>
    internal sealed class AccountingRelayWrappedKey
    {
        public string? GrantId { get; set; }
        public string? ClientKeyThumbprint { get; set; }
        public string? WrappedKey { get; set; }
    }

    /// <summary>
    /// One accounting batch as the relay stores it: gzip JSON under AES-256-CBC, an HMAC-SHA256
    /// tag, and the 64-byte batch key wrapped for each recipient with RSA-OAEP-SHA256.
    /// </summary>
    internal sealed class AccountingRelayEncryptedBatch
    {
        public int ApiVersion { get; set; }
        public int EnvelopeVersion { get; set; }
        public string? BatchId { get; set; }
        public string? SourceInstallationId { get; set; }
        public string? StoreGlobalId { get; set; }
        public string? GatewayInstanceId { get; set; }
        public string? ProtocolVersion { get; set; }
        public long CursorBefore { get; set; }
        public long CursorAfter { get; set; }
        public long SourceOutboxMaxId { get; set; }
        public int EventCount { get; set; }
        /// <summary>
        /// The four algorithm labels default to the only values ValidateEncryptedBatch accepts.
        /// </summary>
        public string Compression { get; set; } = "gzip";
        public string Encryption { get; set; } = "A256CBC";
        public string Authentication { get; set; } = "HS256";
        public string KeyWrap { get; set; } = "RSA-OAEP-256";
        public string? Iv { get; set; }
        public string? Ciphertext { get; set; }
        public string? Mac { get; set; }
        public string? CipherSha256 { get; set; }
        public List<AccountingRelayWrappedKey> Keys { get; set; } = new List<AccountingRelayWrappedKey>();
    }

    internal static class AccountingInternetRelayCrypto
    {
        public static AccountingRelayEncryptedBatch Encrypt(AccountingConnectorBatch batch, string gatewayInstanceId, List<AccountingInternetGrantSummary> recipients)
        {
            if (batch == null) throw new ArgumentNullException("batch");
            // A batch with no recipients is refused before any key material is generated.
            if (recipients == null || recipients.Count == 0) throw new InvalidOperationException("Немає бухгалтерського ПК, для якого можна зашифрувати пакет.");
            // 64 random bytes: the first 32 become the AES-256 key and the last 32 the HMAC-SHA256
            // key.
            byte[] material = new byte[64];
            byte[] iv = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(material); random.GetBytes(iv); }
            try
            {
                byte[] compressed;
                using (var memory = new MemoryStream())
                {
                    // leaveOpen is true so the MemoryStream survives disposing the GZipStream. The
                    // gzip trailer is written only on dispose, which is why ToArray runs after
                    // this block.
                    using (var gzip = new GZipStream(memory, CompressionMode.Compress, true))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(AccountingConnectorJson.Serialize(batch));
                        gzip.Write(plain, 0, plain.Length);
                        // Clears the uncompressed UTF-8 copy as soon as it has been written to the
                        // compressor.
                        Array.Clear(plain, 0, plain.Length);
                    }
                    compressed = memory.ToArray();
                }
                byte[] ciphertext;
                // Aes.Create defaults to CBC mode with PKCS7 padding, matching the A256CBC label.
                // The key is a new array copied from the first 32 bytes of the material.
                using (Aes aes = Aes.Create())
                using (ICryptoTransform encryptor = aes.CreateEncryptor(material.Take(32).ToArray(), iv))
                    ciphertext = encryptor.TransformFinalBlock(compressed, 0, compressed.Length);
                var result = new AccountingRelayEncryptedBatch
                {
                    ApiVersion = 1,
                    EnvelopeVersion = 1,
                    SourceInstallationId = batch.SourceInstallationId.ToString("D").ToUpperInvariant(),
                    StoreGlobalId = batch.StoreGlobalId,
                    GatewayInstanceId = gatewayInstanceId,
                    ProtocolVersion = "1",
                    CursorBefore = batch.CursorBefore,
                    CursorAfter = batch.CursorAfter,
                    SourceOutboxMaxId = batch.SourceOutboxMaxId,
                    EventCount = batch.Events.Count,
                    Iv = Base64Url(iv),
                    Ciphertext = Base64Url(ciphertext),
                    CipherSha256 = Sha256Hex(ciphertext)
                };
                // Every recipient must pass the thumbprint check; one mismatch aborts the whole
                // batch rather than skipping that PC. The comparison is ordinal, so a stored
                // thumbprint in uppercase hex also fails.
                foreach (AccountingInternetGrantSummary recipient in recipients)
                {
                    // The thumbprint the grant was paired with must still describe the public key,
                    // so a key swapped on the relay is never used.
                    if (!string.Equals(Sha256Hex(Encoding.UTF8.GetBytes(recipient.ClientPublicKey ?? string.Empty)), recipient.ClientKeyThumbprint, StringComparison.Ordinal))
                        throw new InvalidOperationException("Ключ бухгалтерського ПК не збігається з його відбитком.");
                    result.Keys.Add(new AccountingRelayWrappedKey { GrantId = recipient.GrantId, ClientKeyThumbprint = recipient.ClientKeyThumbprint, WrappedKey = Base64Url(Wrap(recipient.ClientPublicKey!, material)) });
                }
                // The id covers the identity fields and the ciphertext hash but not the recipient
                // list, so adding or removing keys does not change it.
                result.BatchId = Sha256Hex(Encoding.UTF8.GetBytes(BatchIdentity(result)));
                // The tag covers BatchIdentity, the IV and the ciphertext, so a changed cursor, id
                // or ciphertext fails verification on the receiving side. The recipient keys are
                // outside the tag.
                result.Mac = Base64Url(Mac(material, result, iv, ciphertext));
                // Applies the same checks any envelope must pass, so a malformed envelope never
                // leaves this method.
                ValidateEncryptedBatch(result);
                return result;
            }
            finally { Array.Clear(material, 0, material.Length); }
        }

        /// <summary>The fields the batch id hashes and the HMAC covers, in a fixed order.</summary>
        public static string BatchIdentity(AccountingRelayEncryptedBatch batch)
        {
            // Each id is parsed and printed again in lowercase "D" form, so a null or malformed id
            // makes the Guid constructor throw. The fields are joined with "|", for example
            // 1|1|source|store|gateway|1|10|15|20|5|hash.
            return string.Join("|", new[]
            {
                batch.ApiVersion.ToString(CultureInfo.InvariantCulture), batch.EnvelopeVersion.ToString(CultureInfo.InvariantCulture),
                new Guid(batch.SourceInstallationId).ToString("D"), new Guid(batch.StoreGlobalId).ToString("D"), new Guid(batch.GatewayInstanceId).ToString("D"),
                batch.ProtocolVersion, batch.CursorBefore.ToString(CultureInfo.InvariantCulture), batch.CursorAfter.ToString(CultureInfo.InvariantCulture),
                batch.SourceOutboxMaxId.ToString(CultureInfo.InvariantCulture), batch.EventCount.ToString(CultureInfo.InvariantCulture), batch.CipherSha256
            });
        }

        /// <summary>Checks the shape, the hashes and the recipient keys; the tag needs the batch key and is checked by the receiver.</summary>
        public static void ValidateEncryptedBatch(AccountingRelayEncryptedBatch batch)
        {
            Guid source, store, gateway;
            // Traced with CursorBefore 10 and CursorAfter 15: SourceOutboxMaxId must be at least
            // 15, and EventCount must be between 0 and 5, because the batch spans at most five
            // outbox ids.
            if (batch == null || batch.ApiVersion != 1 || batch.EnvelopeVersion != 1 || batch.ProtocolVersion != "1"
                || !Guid.TryParse(batch.SourceInstallationId, out source) || source == Guid.Empty
                || !Guid.TryParse(batch.StoreGlobalId, out store) || store == Guid.Empty
                || !Guid.TryParse(batch.GatewayInstanceId, out gateway) || gateway == Guid.Empty
                || batch.CursorBefore < 0 || batch.CursorAfter <= batch.CursorBefore || batch.CursorAfter > batch.SourceOutboxMaxId
                || batch.EventCount < 0 || batch.EventCount > batch.CursorAfter - batch.CursorBefore
                || batch.Compression != "gzip" || batch.Encryption != "A256CBC" || batch.Authentication != "HS256" || batch.KeyWrap != "RSA-OAEP-256")
                throw new InvalidOperationException("Зашифрований relay пакет має некоректну identity або курсор.");
            // The IV must decode to 16 bytes and the tag to 32, the length of an HMAC-SHA256
            // output. Both hashes are recomputed here, so an envelope with edited identity fields
            // or an edited ciphertext is rejected.
            if (FromBase64Url(batch.Iv).Length != 16 || FromBase64Url(batch.Mac).Length != 32
                || Sha256Hex(FromBase64Url(batch.Ciphertext)) != batch.CipherSha256
                || Sha256Hex(Encoding.UTF8.GetBytes(BatchIdentity(batch))) != batch.BatchId)
                throw new InvalidOperationException("Хеш або ідентифікатор зашифрованого relay пакета не збігається.");
            // Requires between 1 and 20 recipients. Each needs a parsable grant id, a 64-character
            // lowercase hex thumbprint and a wrapped key of at least 384 bytes, the output size of
            // a 3072-bit RSA key. Grant ids are compared as GUIDs, so the same id written in two
            // letter cases counts as a duplicate.
            if (batch.Keys == null || batch.Keys.Count == 0 || batch.Keys.Count > 20
                || batch.Keys.Any(key => key == null || !Guid.TryParse(key.GrantId, out _) || key.ClientKeyThumbprint == null || key.ClientKeyThumbprint.Length != 64
                    || key.ClientKeyThumbprint.Any(ch => !((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) || FromBase64Url(key.WrappedKey).Length < 384)
                || batch.Keys.Select(key => new Guid(key.GrantId)).Distinct().Count() != batch.Keys.Count)
                throw new InvalidOperationException("Ключі одержувачів relay пакета некоректні.");
        }

        private static byte[] Wrap(string publicKeyXml, byte[] material)
        {
            // The XML public key is loaded into the .NET provider only to read its size and
            // parameters; the OAEP encryption itself runs through BouncyCastle.
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                // Keys under 3072 bits are refused, which also keeps every wrapped key at least
                // 384 bytes long, as ValidateEncryptedBatch requires.
                if (rsa.KeySize < 3072) throw new InvalidOperationException("Ключ бухгалтерського ПК закороткий.");
                // Uses SHA-256 for both the OAEP hash and MGF1, with no label. With a 3072-bit key
                // this accepts up to 384 - 64 - 2 = 318 bytes of input, well above the 64 being
                // wrapped.
                var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
                oaep.Init(true, DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false)));
                return oaep.ProcessBlock(material, 0, material.Length);
            }
        }

        private static byte[] Mac(byte[] material, AccountingRelayEncryptedBatch batch, byte[] iv, byte[] ciphertext)
        {
            // Keyed with the last 32 bytes of the material, separate from the AES key. The message
            // is BatchIdentity as UTF-8, then the IV, then the ciphertext, so a verifier must join
            // them in the same order.
            using (var hmac = new HMACSHA256(material.Skip(32).ToArray()))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(BatchIdentity(batch)).Concat(iv).Concat(ciphertext).ToArray());
        }

        private static string Base64Url(byte[] value)
        {
            // Standard base64 made URL-safe: "+" becomes "-", "/" becomes "_", and the padding is
            // dropped, so 16 bytes become 22 characters.
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string? value)
        {
            string text = (value ?? string.Empty).Replace('-', '+').Replace('_', '/');
            // Restores the padding from the length: 22 characters get two "=", and a multiple of 4
            // gets none. A null value decodes to an empty array, and text that is still invalid
            // becomes an InvalidOperationException.
            try { return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4)); }
            catch (FormatException exception) { throw new InvalidOperationException("Relay пакет має некоректне кодування.", exception); }
        }

        private static string Sha256Hex(byte[] value)
        {
            // Lowercase hex with no separators, 64 characters long, the form that thumbprints,
            // CipherSha256 and BatchId are compared in.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
