/*
 * Turns pairing data into what an accounting PC imports. BuildLanVpnPayload and BuildQrPayload
 * each flatten their inputs into a JSON object through Serialize. CreateQrImage draws a payload as
 * a frozen WPF image, and SaveProtectedLink writes a payload to disk encrypted. The saved file
 * carries the salt, IV, iteration count, ciphertext and MAC as JSON fields, so everything except
 * the password that is needed to re-derive the keys travels with the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using QRCoder;

namespace NorvaFen.Infrastructure.Accounting
{
    /// <summary>
    /// Builds what the accounting PC imports: the LAN/VPN or one-time-code payload, its QR code,
    /// and the password-protected .norvafen-link file (PBKDF2-SHA256, AES-256-CBC, HMAC-SHA256).
    /// </summary>
    internal static class AccountingPairingArtifactService
    {
        /// <summary>
        /// Written as the file's format field and also used as the start of the MAC input, so
        /// changing it changes every MAC.
        /// </summary>
        private const string Format = "NorvaFen.AccountingLink";
        /// <summary>
        /// Stored in the file and included in the MAC input, so the count used for derivation is
        /// bound to the ciphertext.
        /// </summary>
        private const int Iterations = 100000;

        public static string BuildLanVpnPayload(AccountingConnectorConfiguration config, AccountingConnectorProbe probe, string token)
        {
            // A whitespace-only token counts as missing, so no payload is built without a
            // credential.
            if (config == null || probe == null || string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Немає даних для файла LAN/VPN-підключення.");
            // The installation GUID is written in uppercase D form, e.g.
            // 3F2504E0-4F89-11D3-9A0C-0305E82C3301; version is a JSON number while protocolVersion
            // is the string "1".
            return Serialize(new Dictionary<string, object?>
            {
                ["kind"] = "LanVpn", ["version"] = 1, ["storeName"] = probe.StoreName,
                ["sourceInstallationId"] = config.SourceInstallationId.ToString("D").ToUpperInvariant(),
                ["storeGlobalId"] = config.StoreGlobalId, ["gatewayInstanceId"] = config.GatewayInstanceId, ["protocolVersion"] = "1",
                ["endpointUrl"] = config.ClientEndpointUrl, ["apiToken"] = token, ["certificateThumbprint"] = config.TlsCertificateThumbprint
            });
        }

        /// <summary>The short-lived code with its service and store identity; no long-term secret.</summary>
        public static string BuildQrPayload(AccountingInternetPairingCode code)
        {
            if (code == null || string.IsNullOrWhiteSpace(code.Code)) throw new InvalidOperationException("Спочатку створіть одноразовий код.");
            // The expiry passes through ToUniversalTime, which treats an Unspecified value as
            // local time, and is then written in the round-trip O format.
            return Serialize(new Dictionary<string, object?>
            {
                ["kind"] = "InternetRelay", ["version"] = 1, ["storeName"] = code.StoreName,
                ["sourceInstallationId"] = code.SourceInstallationId.ToString("D").ToUpperInvariant(),
                ["storeGlobalId"] = code.StoreGlobalId, ["gatewayInstanceId"] = code.GatewayInstanceId, ["protocolVersion"] = "1",
                ["serviceUrl"] = code.ServiceUrl, ["pairingCode"] = code.Code,
                ["expiresAtUtc"] = code.ExpiresAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            });
        }

        public static void SaveProtectedLink(string path, string payload, string password)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(payload)) throw new InvalidOperationException("Не вказано файл або дані підключення.");
            // The length is counted in UTF-16 chars, so at least ten are required.
            if (string.IsNullOrEmpty(password) || password.Length < 10) throw new InvalidOperationException("Пароль файла підключення закороткий.");
            byte[] salt = new byte[16];
            byte[] iv = new byte[16];
            // A fresh random salt and IV are drawn on every save, so saving the same payload twice
            // gives different files.
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(salt); random.GetBytes(iv); }
            byte[] keys;
            // One PBKDF2-SHA256 run yields 64 bytes: the first 32 become the AES-256 key and the
            // last 32 the HMAC key.
            using (var kdf = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256)) keys = kdf.GetBytes(64);
            byte[] plain = Encoding.UTF8.GetBytes(payload);
            // The outer finally clears the derived keys and the plaintext bytes even when
            // encryption or writing throws.
            try
            {
                byte[] ciphertext;
                // Aes.Create defaults to CBC with PKCS7 padding, so the ciphertext is padded up to
                // whole 16-byte blocks: a 100-byte payload gives 112 bytes, and a 96-byte one also
                // gives 112 because a full padding block is added.
                using (Aes aes = Aes.Create())
                using (ICryptoTransform encryptor = aes.CreateEncryptor(keys.Take(32).ToArray(), iv))
                    ciphertext = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                byte[] mac;
                // The MAC covers the text NorvaFen.AccountingLink|1|100000 followed by the salt,
                // IV and ciphertext, so altering any of them or the stated parameters yields a
                // different MAC.
                using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
                    mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(Format + "|1|" + Iterations.ToString(CultureInfo.InvariantCulture)).Concat(salt).Concat(iv).Concat(ciphertext).ToArray());
                string full = Path.GetFullPath(path);
                // The temporary file sits beside the target with a unique suffix, so the later
                // replace or move stays within one directory.
                string temporary = full + ".tmp-" + Guid.NewGuid().ToString("N");
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(temporary, Serialize(new Dictionary<string, object?>
                {
                    ["format"] = Format, ["version"] = 1, ["iterations"] = Iterations, ["salt"] = Convert.ToBase64String(salt),
                    ["iv"] = Convert.ToBase64String(iv), ["ciphertext"] = Convert.ToBase64String(ciphertext), ["mac"] = Convert.ToBase64String(mac)
                }), new UTF8Encoding(false));
                // Whether the swap succeeds or throws, any leftover temporary file is deleted. A
                // failure to delete is ignored so that it cannot hide the original exception.
                try
                {
                    // File.Replace needs an existing destination, hence Move for a new file; the
                    // null backup argument keeps no copy of the old file.
                    if (File.Exists(full)) File.Replace(temporary, full, null);
                    else File.Move(temporary, full);
                }
                finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
            }
            finally
            {
                Array.Clear(keys, 0, keys.Length);
                Array.Clear(plain, 0, plain.Length);
            }
        }

        public static System.Windows.Media.ImageSource CreateQrImage(string payload)
        {
            // Error-correction level M lets the code survive roughly 15% damaged codewords.
            using (var generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M))
            {
                // Each QR module is drawn six pixels wide.
                byte[] png = new PngByteQRCode(data).GetGraphic(6);
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole PNG during EndInit, and Freeze makes the image immutable
                // so other threads can use it.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(png);
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        private static string Serialize(object value)
        {
            // MaxJsonLength is 65,536 characters; a longer result makes Serialize throw.
            return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 }.Serialize(value);
        }
    }
}
