/*
 * Reads encrypted batches from the relay for one active grant and turns them back into
 * NorvafenSourceBatch objects. ReadNext asks for the batch after a cursor; Open checks the
 * envelope's ids, cursors and algorithm labels against the grant, recomputes the ciphertext hash
 * and batch id, unwraps the 64-byte key for this grant, checks the HMAC, and only then decrypts
 * and decompresses the JSON. Seal does the reverse and is used with Open by the self-test.
 * Acknowledge posts the batch id and new cursor back. NorvafenAccountingRelayHttp makes every HTTP
 * call here and in the pairing client, with a size cap per reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    public static class NorvafenAccountingInternetRelayFeature
    {
        public static readonly bool CompiledEnabled = true;
    }

    /// <summary>A grant as the rest of Accounting sees it: everything except the access token.</summary>
    public sealed class NorvafenAccountingInternetGrantInfo
    {
        public string GrantId { get; set; }
        public string ClientId { get; set; }
        public string ClientKeyThumbprint { get; set; }
        public string SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public string GatewayInstanceId { get; set; }
        public string StoreName { get; set; }
        public string ProtocolVersion { get; set; }
        public string ServiceUrl { get; set; }
        public bool RelayReady { get; set; }
        public bool ActivationConfirmed { get; set; }
        public string PairedAtUtc { get; set; }
    }

    /// <summary>The grant kept only in the DPAPI-protected grant file.</summary>
    public sealed class NorvafenAccountingInternetGrantSecret
    {
        public int FormatVersion { get; set; }
        public string GrantId { get; set; }
        public string AccessToken { get; set; }
        public string ClientId { get; set; }
        public string ClientKeyThumbprint { get; set; }
        public string SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public string GatewayInstanceId { get; set; }
        public string StoreName { get; set; }
        public string ProtocolVersion { get; set; }
        public string ServiceUrl { get; set; }
        public bool RelayReady { get; set; }
        public bool ActivationConfirmed { get; set; }
        public string PairedAtUtc { get; set; }
    }

    public sealed class NorvafenAccountingRelayReadResult
    {
        public string BatchId { get; set; }
        public NorvafenSourceBatch Batch { get; set; }
    }

    /// <summary>
    /// Receives the encrypted batches NorvaFen publishes to the Internet relay for this PC's
    /// grant. The relay sees only ciphertext: the batch key is wrapped with this PC's RSA key
    /// (RSA-OAEP-SHA256), the batch is gzip JSON under AES-256-CBC with an HMAC-SHA256 tag.
    /// </summary>
    public sealed class NorvafenAccountingInternetRelayClient
    {
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes, the cap on one batch reply in ReadNext.
        /// </summary>
        internal const int MaximumEnvelopeBytes = 2 * 1024 * 1024;

        internal sealed class RelayKeyWire
        {
            public string grantId { get; set; }
            public string clientKeyThumbprint { get; set; }
            public string wrappedKey { get; set; }
        }

        internal sealed class RelayBatchWire
        {
            public int apiVersion { get; set; }
            public int envelopeVersion { get; set; }
            public string batchId { get; set; }
            public string sourceInstallationId { get; set; }
            public string storeGlobalId { get; set; }
            public string gatewayInstanceId { get; set; }
            public string protocolVersion { get; set; }
            /// <summary>
            /// cursorBefore must equal the requested cursor; cursorAfter must be greater and must
            /// not exceed sourceOutboxMaxId.
            /// </summary>
            public long cursorBefore { get; set; }
            public long cursorAfter { get; set; }
            public long sourceOutboxMaxId { get; set; }
            public int eventCount { get; set; }
            public string compression { get; set; }
            public string encryption { get; set; }
            public string authentication { get; set; }
            public string keyWrap { get; set; }
            public string iv { get; set; }
            public string ciphertext { get; set; }
            public string mac { get; set; }
            public string cipherSha256 { get; set; }
            /// <summary>
            /// One entry per grant the batch is wrapped for; Open uses the first whose grantId
            /// matches.
            /// </summary>
            public List<RelayKeyWire> keys { get; set; }
        }

        /// <summary>Returns the batch that starts at the cursor, or null when the relay has none yet.</summary>
        public NorvafenAccountingRelayReadResult ReadNext(string grantId, long cursor)
        {
            // Only grants whose activation was confirmed may read.
            NorvafenAccountingInternetGrantSecret grant = DemandActiveGrant(grantId);
            // The cursor is written with the invariant culture, so it is plain digits with a
            // leading minus only when negative.
            string path = "api/v1/accounting/gateways/" + Uri.EscapeDataString(grant.GatewayInstanceId) + "/batches/next?grantId="
                + Uri.EscapeDataString(grant.GrantId) + "&after=" + cursor.ToString(CultureInfo.InvariantCulture);
            NorvafenAccountingRelayHttp.Response response = NorvafenAccountingRelayHttp.Send("GET", grant.ServiceUrl, path, null, grant.AccessToken, MaximumEnvelopeBytes);
            // 204 No Content means the relay has no batch after this cursor yet.
            if (response.Status == 204) return null;
            response.DemandSuccess("Internet relay не видав пакет");
            RelayBatchWire envelope = NorvafenGatewayJsonSerializer.Deserialize<RelayBatchWire>(response.Body);
            // The same cursor is passed to Open, which refuses a batch that does not start there.
            return Open(envelope, grant, cursor);
        }

        public void Acknowledge(string grantId, string batchId, long cursorAfter)
        {
            // Same active-grant check as ReadNext.
            NorvafenAccountingInternetGrantSecret grant = DemandActiveGrant(grantId);
            string body = NorvafenGatewayJsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["grantId"] = grant.GrantId, ["batchId"] = batchId, ["cursorAfter"] = cursorAfter
            });
            // Only the status is used; any non-2xx status throws.
            NorvafenAccountingRelayHttp.Send("POST", grant.ServiceUrl, "api/v1/accounting/gateways/" + Uri.EscapeDataString(grant.GatewayInstanceId) + "/acks", body, grant.AccessToken, 64 * 1024)
                .DemandSuccess("Internet relay не прийняв підтвердження пакета");
        }

        /// <summary>
        /// Checks the envelope against the grant, unwraps this PC's key, verifies the tag before
        /// decrypting and rebuilds the batch through the Gateway wire codec.
        /// </summary>
        internal static NorvafenAccountingRelayReadResult Open(RelayBatchWire envelope, NorvafenAccountingInternetGrantSecret grant, long cursor)
        {
            // Checks that need no key run first: versions, ids against the grant, cursor order and
            // fixed algorithm labels. Example: cursor 7 with cursorBefore 7, cursorAfter 9 and
            // sourceOutboxMaxId 9 passes; cursorAfter 10 would not.
            if (envelope == null || envelope.apiVersion != 1 || envelope.envelopeVersion != 1
                || !SameGuid(envelope.sourceInstallationId, grant.SourceInstallationId)
                || !SameGuid(envelope.storeGlobalId, grant.StoreGlobalId)
                || !SameGuid(envelope.gatewayInstanceId, grant.GatewayInstanceId)
                || envelope.protocolVersion != "1" || envelope.cursorBefore != cursor
                || envelope.cursorAfter <= envelope.cursorBefore || envelope.cursorAfter > envelope.sourceOutboxMaxId
                || envelope.compression != "gzip" || envelope.encryption != "A256CBC" || envelope.authentication != "HS256" || envelope.keyWrap != "RSA-OAEP-256")
                throw new InvalidOperationException("Internet relay повернув пакет іншої identity або з некоректним курсором.");
            // FromBase64Url throws InvalidOperationException on bad text, like the other checks
            // here.
            byte[] ciphertext = FromBase64Url(envelope.ciphertext);
            // Both hashes are compared as lowercase hex text, so upper-case hex fails. The batch
            // id covers cipherSha256, which ties the metadata to this exact ciphertext.
            if (Sha256Hex(ciphertext) != envelope.cipherSha256 || Sha256Hex(Encoding.UTF8.GetBytes(BatchIdentity(envelope))) != envelope.batchId)
                throw new InvalidOperationException("Ідентифікатор або хеш пакета Internet relay не збігається.");
            // A missing keys list counts as empty.
            RelayKeyWire key = (envelope.keys ?? new List<RelayKeyWire>()).FirstOrDefault(item => item != null && SameGuid(item.grantId, grant.GrantId));
            // The thumbprint must match the key recorded when the grant was paired.
            if (key == null || !string.Equals(key.clientKeyThumbprint, grant.ClientKeyThumbprint, StringComparison.Ordinal))
                throw new InvalidOperationException("Пакет Internet relay не містить ключа для цього бухгалтерського ПК.");
            // Unwrapping throws InvalidOperationException when the key was wrapped for another PC.
            byte[] material = NorvafenAccountingClientKeyStore.UnwrapKey(FromBase64Url(key.wrappedKey));
            try
            {
                // The first 32 bytes are the AES-256 key, the last 32 the HMAC-SHA256 key.
                if (material.Length != 64) throw new InvalidOperationException("Ключ пакета Internet relay має неправильний розмір.");
                byte[] iv = FromBase64Url(envelope.iv);
                byte[] expected = Mac(material, envelope, iv, ciphertext);
                byte[] actual = FromBase64Url(envelope.mac);
                // A length mismatch already makes difference nonzero; the loop then ORs in every
                // byte difference without stopping at the first.
                int difference = expected.Length ^ actual.Length;
                for (int index = 0; index < Math.Min(expected.Length, actual.Length); index++) difference |= expected[index] ^ actual[index];
                // The tag is checked before decryption, so a changed ciphertext never reaches the
                // AES or gzip code.
                if (difference != 0) throw new InvalidOperationException("Пакет Internet relay змінено або пошкоджено: перевірка HMAC не пройдена.");
                string json;
                // Aes.Create defaults to CBC with PKCS7 padding, the same mode Seal encrypts with.
                using (Aes aes = Aes.Create())
                using (ICryptoTransform decryptor = aes.CreateDecryptor(material.Take(32).ToArray(), iv))
                using (var gzip = new GZipStream(new CryptoStream(new MemoryStream(ciphertext), decryptor, CryptoStreamMode.Read), CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip, Encoding.UTF8))
                    json = reader.ReadToEnd();
                // The decrypted JSON goes through the same wire codec as a batch read straight
                // from a Gateway.
                NorvafenSourceBatch batch = NorvafenSourceGatewayWireCodec.FromWire(NorvafenGatewayJsonSerializer.Deserialize<NorvafenSourceGatewayBatchResponse>(json));
                // The decrypted batch must agree with the authenticated envelope on cursors, event
                // count and ids.
                if (batch.CursorBefore != envelope.cursorBefore || batch.CursorAfter != envelope.cursorAfter || batch.Events.Count != envelope.eventCount
                    || batch.SourceInstallationId.ToString("D") != new Guid(envelope.sourceInstallationId).ToString("D") || !SameGuid(batch.StoreGlobalId, envelope.storeGlobalId))
                    throw new InvalidOperationException("Вміст пакета Internet relay не збігається з його конвертом.");
                return new NorvafenAccountingRelayReadResult { BatchId = envelope.batchId, Batch = batch };
            }
            finally { Array.Clear(material, 0, material.Length); }
        }

        /// <summary>Encrypts a batch for one grant the way NorvaFen does; the self-test uses it.</summary>
        internal static RelayBatchWire Seal(NorvafenSourceGatewayBatchResponse batch, string gatewayInstanceId, string grantId, string clientPublicKey)
        {
            // 64 random bytes split as in Open: AES key first, HMAC key second.
            byte[] material = new byte[64];
            byte[] iv = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(material); random.GetBytes(iv); }
            byte[] compressed;
            using (var memory = new MemoryStream())
            {
                // leaveOpen true lets the gzip stream be disposed, which writes its final block,
                // while memory stays readable for ToArray.
                using (var gzip = new GZipStream(memory, CompressionMode.Compress, true))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(NorvafenGatewayJsonSerializer.Serialize(batch));
                    gzip.Write(plain, 0, plain.Length);
                }
                compressed = memory.ToArray();
            }
            byte[] ciphertext;
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(material.Take(32).ToArray(), iv))
                ciphertext = encryptor.TransformFinalBlock(compressed, 0, compressed.Length);
            // The source id is written upper-case here; BatchIdentity and SameGuid both ignore
            // case.
            var envelope = new RelayBatchWire
            {
                apiVersion = 1, envelopeVersion = 1,
                sourceInstallationId = batch.SourceInstallationId.ToString("D").ToUpperInvariant(),
                storeGlobalId = batch.StoreGlobalId, gatewayInstanceId = gatewayInstanceId, protocolVersion = "1",
                cursorBefore = batch.CursorBefore, cursorAfter = batch.CursorAfter, sourceOutboxMaxId = batch.SourceOutboxMaxId,
                eventCount = batch.Events.Count, compression = "gzip", encryption = "A256CBC", authentication = "HS256", keyWrap = "RSA-OAEP-256",
                iv = ToBase64Url(iv), ciphertext = ToBase64Url(ciphertext), cipherSha256 = Sha256Hex(ciphertext),
                keys = new List<RelayKeyWire> { new RelayKeyWire { grantId = grantId, clientKeyThumbprint = NorvafenAccountingClientKeyStore.Thumbprint(clientPublicKey), wrappedKey = ToBase64Url(NorvafenAccountingClientKeyStore.WrapKey(clientPublicKey, material)) } }
            };
            // The batch id is computed only after cipherSha256 is set, since BatchIdentity
            // includes it.
            envelope.batchId = Sha256Hex(Encoding.UTF8.GetBytes(BatchIdentity(envelope)));
            // Only the wrapped material is sent; the HMAC key itself never appears in the
            // envelope.
            envelope.mac = ToBase64Url(Mac(material, envelope, iv, ciphertext));
            return envelope;
        }

        /// <summary>
        /// Seals a batch for this PC, opens it again, and checks that a changed ciphertext and a
        /// batch for another gateway are both refused.
        /// </summary>
        internal static void AssertEnvelopeContract()
        {
            // Uses this PC's real key pair, creating the identity and key files if missing.
            NorvafenAccountingPairingIdentityInfo identity = NorvafenAccountingClientKeyStore.LoadOrCreateIdentity();
            var grant = new NorvafenAccountingInternetGrantSecret
            {
                GrantId = Guid.NewGuid().ToString("D"), ClientKeyThumbprint = identity.ClientKeyThumbprint,
                SourceInstallationId = Guid.NewGuid().ToString("D"), StoreGlobalId = Guid.NewGuid().ToString("D"), GatewayInstanceId = Guid.NewGuid().ToString("D")
            };
            var batch = new NorvafenSourceGatewayBatchResponse
            {
                ProtocolVersion = "1", SourceInstallationId = Guid.Parse(grant.SourceInstallationId), StoreGlobalId = grant.StoreGlobalId,
                CursorBefore = 7, CursorAfter = 9, SourceOutboxMaxId = 9, ReadCount = 2, SkippedCount = 2, ReachedEnd = true
            };
            RelayBatchWire sealedBatch = Seal(batch, grant.GatewayInstanceId, grant.GrantId, identity.ClientPublicKey);
            NorvafenAccountingRelayReadResult opened = Open(sealedBatch, grant, 7);
            if (opened.BatchId != sealedBatch.batchId || opened.Batch.CursorAfter != 9 || opened.Batch.SkippedCount != 2)
                throw new InvalidOperationException("Internet relay envelope round-trip failed.");
            byte[] changed = FromBase64Url(sealedBatch.ciphertext);
            // Flips the lowest bit of the first ciphertext byte.
            changed[0] ^= 1;
            sealedBatch.ciphertext = ToBase64Url(changed);
            // The hash and batch id are recomputed so that only the HMAC can catch the change.
            sealedBatch.cipherSha256 = Sha256Hex(changed);
            sealedBatch.batchId = Sha256Hex(Encoding.UTF8.GetBytes(BatchIdentity(sealedBatch)));
            if (Refuses(() => Open(sealedBatch, grant, 7)) == false)
                throw new InvalidOperationException("Internet relay accepted a changed ciphertext.");
            // The grant now names a new gateway while the second sealed batch still carries the
            // old one, so Open's gateway check must refuse it.
            grant.GatewayInstanceId = Guid.NewGuid().ToString("D");
            if (Refuses(() => Open(Seal(batch, sealedBatch.gatewayInstanceId, grant.GrantId, identity.ClientPublicKey), grant, 7)) == false)
                throw new InvalidOperationException("Internet relay accepted a batch of another gateway.");
        }

        /// <summary>
        /// Only InvalidOperationException counts as a refusal; other exceptions propagate.
        /// </summary>
        private static bool Refuses(Action action)
        {
            try { action(); return false; }
            catch (InvalidOperationException) { return true; }
        }

        /// <summary>The fields the batch id hashes and the HMAC covers, in a fixed order.</summary>
        internal static string BatchIdentity(RelayBatchWire envelope)
        {
            // Fields joined with "|" in a fixed order; each GUID is reparsed and written
            // lower-case hyphenated, so differently cased id text yields the same string. new Guid
            // throws on a malformed id, which is why Open runs SameGuid on all three ids first.
            // batchId and mac are not part of it.
            return string.Join("|", new[]
            {
                envelope.apiVersion.ToString(CultureInfo.InvariantCulture), envelope.envelopeVersion.ToString(CultureInfo.InvariantCulture),
                new Guid(envelope.sourceInstallationId).ToString("D"), new Guid(envelope.storeGlobalId).ToString("D"), new Guid(envelope.gatewayInstanceId).ToString("D"),
                envelope.protocolVersion, envelope.cursorBefore.ToString(CultureInfo.InvariantCulture), envelope.cursorAfter.ToString(CultureInfo.InvariantCulture),
                envelope.sourceOutboxMaxId.ToString(CultureInfo.InvariantCulture), envelope.eventCount.ToString(CultureInfo.InvariantCulture), envelope.cipherSha256
            });
        }

        private static byte[] Mac(byte[] material, RelayBatchWire envelope, byte[] iv, byte[] ciphertext)
        {
            // The HMAC key is bytes 32 to 63 of the material.
            using (var hmac = new HMACSHA256(material.Skip(32).ToArray()))
            {
                byte[] identity = Encoding.UTF8.GetBytes(BatchIdentity(envelope));
                // The tag covers the identity string, then the IV, then the ciphertext, so
                // changing a cursor, the IV or any ciphertext byte changes it.
                return hmac.ComputeHash(identity.Concat(iv).Concat(ciphertext).ToArray());
            }
        }

        private static NorvafenAccountingInternetGrantSecret DemandActiveGrant(string grantId)
        {
            NorvafenAccountingInternetGrantSecret grant = NorvafenAccountingInternetGrantStore.Load(grantId);
            // The message points the user to «Перевірити», which calls Verify and so activates an
            // unconfirmed grant.
            if (!grant.ActivationConfirmed)
                throw new InvalidOperationException("Сервер ще не підтвердив активацію цього Internet relay доступу. Натисніть «Перевірити».");
            return grant;
        }

        internal static string ToBase64Url(byte[] value)
        {
            // Standard base64 moved to the URL-safe alphabet with padding removed.
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static byte[] FromBase64Url(string value)
        {
            string text = (value ?? string.Empty).Replace('-', '+').Replace('_', '/');
            // Padding is restored: a 22-character value gets (4 − 2) % 4 = 2 '=' and a
            // 24-character value none. Null decodes to an empty array; a length leaving remainder
            // 1 is invalid and raises the wrapped error.
            try { return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4)); }
            catch (FormatException exception) { throw new InvalidOperationException("Пакет Internet relay має некоректне кодування.", exception); }
        }

        internal static string Sha256Hex(byte[] value)
        {
            // 64 lowercase hex characters.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", string.Empty).ToLowerInvariant();
        }

        internal static bool SameGuid(string left, string right)
        {
            Guid a, b;
            // Both must parse and be equal, and left must not be the empty GUID; since they are
            // equal, right is not empty either. Formatting differences such as letter case do not
            // matter.
            return Guid.TryParse(left, out a) && Guid.TryParse(right, out b) && a != Guid.Empty && a == b;
        }
    }

    /// <summary>Small JSON-over-HTTPS calls to the relay service, with redirects off and a size cap.</summary>
    internal static class NorvafenAccountingRelayHttp
    {
        internal sealed class Response
        {
            public int Status { get; set; }
            public string Body { get; set; }

            public void DemandSuccess(string what)
            {
                if (Status < 200 || Status > 299)
                    throw new InvalidOperationException(what + " (HTTP " + Status.ToString(CultureInfo.InvariantCulture) + ").");
            }
        }

        internal static Response Send(string method, string serviceUrl, string relative, string json, string bearer, int maximumBytes)
        {
            // Every call re-checks the address through NormalizeServiceUrl, so the
            // HTTPS-or-loopback rule also applies to addresses stored in grants.
            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(NorvafenAccountingInternetPairingClient.NormalizeServiceUrl(serviceUrl)), relative));
            request.Method = method;
            // Redirects are not followed; a 3xx reply reaches callers as a non-2xx status.
            request.AllowAutoRedirect = false;
            // 20 seconds for the whole request and for each read or write.
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            request.Accept = "application/json";
            if (!string.IsNullOrWhiteSpace(bearer)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
            // Adds the client identity headers, creating the identity on first use.
            NorvafenAccountingClientIdentityStore.ApplyTo(request);
            if (json != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            else if (method != "GET") request.ContentLength = 0;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse()) return Read(response, maximumBytes);
            }
            catch (WebException exception)
            {
                // Error statuses arrive as WebException; those replies are read like any other so
                // callers can act on Status values such as 404 or 401.
                var response = exception.Response as HttpWebResponse;
                // No response at all, as with a DNS, connection or timeout failure, becomes this
                // error.
                if (response == null) throw new InvalidOperationException("Internet relay недоступний: " + exception.Message, exception);
                using (response) return Read(response, maximumBytes);
            }
        }

        private static Response Read(HttpWebResponse response, int maximumBytes)
        {
            using (Stream stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                byte[] buffer = new byte[16384];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked before writing: with a 65,536-byte cap and 49,152 bytes held, a
                    // 16,384-byte read still fits, and any further byte throws.
                    if (memory.Length + read > maximumBytes) throw new InvalidOperationException("Відповідь Internet relay завелика.");
                    memory.Write(buffer, 0, read);
                }
                // The body is decoded as UTF-8 whatever charset the reply declares.
                return new Response { Status = (int)response.StatusCode, Body = Encoding.UTF8.GetString(memory.ToArray()) };
            }
        }
    }
}
