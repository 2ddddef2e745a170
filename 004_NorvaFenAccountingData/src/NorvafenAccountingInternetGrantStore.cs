/*
 * Stores relay access grants as files encrypted with Windows DPAPI for the current user, one file
 * per grant id, in an InternetRelayGrants folder beside the client identity file. Save validates a
 * grant, stamps the format version, serializes it to JSON, encrypts it with fixed extra entropy
 * and puts it in place through a temporary file. Load reverses those steps, adding a size cap and
 * the same validation, and reports every failure as InvalidOperationException. Public produces the
 * copy without the access token that Save returns. AssertProtectedRoundTrip runs a generated grant
 * through Save and Load to confirm the token never reaches disk unencrypted.
 */
using System;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    internal static class NorvafenAccountingInternetGrantStore
    {
        /// <summary>
        /// Version of the stored file layout; Save stamps it and Load rejects any other value. It
        /// is separate from ProtocolVersion, which DemandValid compares with the grant's own
        /// string.
        /// </summary>
        private const int FormatVersion = 1;
        private const string ProtocolVersion = "1";
        /// <summary>
        /// Passed as extra entropy to both Protect and Unprotect, so the two calls must use
        /// identical bytes; changing them would make every existing grant file undecryptable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
            "NorvaFen.Accounting.InternetRelay.Grant.v1");

        internal static NorvafenAccountingInternetGrantInfo Save(
            NorvafenAccountingInternetGrantSecret grant)
        {
            DemandValid(grant);
            string path = GrantPath(grant.GrantId);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits in the same folder as the target, and the final path is only
            // touched after the encrypted bytes are fully written.
            string temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
            byte[] plainBytes = null;
            byte[] protectedBytes = null;
            try
            {
                // This changes the caller's grant object, not just the serialized copy.
                grant.FormatVersion = FormatVersion;
                plainBytes = Encoding.UTF8.GetBytes(
                    NorvafenGatewayJsonSerializer.Serialize(grant));
                protectedBytes = ProtectedData.Protect(
                    plainBytes,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                File.WriteAllBytes(temporaryPath, protectedBytes);
                // File.Replace is used when the file already exists and File.Move when it does
                // not; the null argument means no backup of the old file is kept.
                if (File.Exists(path))
                    File.Replace(temporaryPath, path, null);
                else
                    File.Move(temporaryPath, path);
                return Public(grant);
            }
            finally
            {
                // Both buffers are zeroed even when encryption or the write throws, since the
                // finally block always runs.
                if (plainBytes != null)
                    Array.Clear(plainBytes, 0, plainBytes.Length);
                if (protectedBytes != null)
                    Array.Clear(protectedBytes, 0, protectedBytes.Length);
                // Clean-up only matters when the write or move failed; errors here are swallowed
                // so they cannot hide the original exception.
                try
                {
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
                catch { }
            }
        }

        internal static NorvafenAccountingInternetGrantSecret Load(string grantId)
        {
            string path = GrantPath(grantId);
            if (!File.Exists(path))
                throw new InvalidOperationException(
                    "Захищене підключення Бухгалтерії не знайдено.");
            FileInfo file = new FileInfo(path);
            // Rejects empty files and anything over 64 KiB (65,536 bytes) before reading, so an
            // oversized file is never loaded into memory.
            if (file.Length <= 0L || file.Length > 64L * 1024L)
                throw new InvalidOperationException(
                    "Файл захищеного підключення має аномальний розмір.");

            byte[] protectedBytes = null;
            byte[] plainBytes = null;
            try
            {
                protectedBytes = File.ReadAllBytes(path);
                plainBytes = ProtectedData.Unprotect(
                    protectedBytes,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                var grant = NorvafenGatewayJsonSerializer
                    .Deserialize<NorvafenAccountingInternetGrantSecret>(
                        Encoding.UTF8.GetString(plainBytes));
                // Full validation runs before the format check, so a damaged grant reports the
                // field that failed instead of a version error.
                DemandValid(grant);
                if (grant.FormatVersion != FormatVersion)
                    throw new InvalidOperationException(
                        "Версія захищеного підключення не підтримується.");
                return grant;
            }
            catch (InvalidOperationException)
            {
                // Messages from DemandValid and the version check are rethrown unchanged. Other
                // failures, such as decryption under a different Windows user or bad JSON, are
                // wrapped below with the original as the inner exception.
                throw;
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    "Не вдалося прочитати захищене підключення під поточним користувачем Windows.",
                    exception);
            }
            finally
            {
                if (protectedBytes != null)
                    Array.Clear(protectedBytes, 0, protectedBytes.Length);
                if (plainBytes != null)
                    Array.Clear(plainBytes, 0, plainBytes.Length);
            }
        }

        internal static string GrantPath(string grantId)
        {
            Guid id;
            // Guid.TryParse accepts several notations, but the file name is always rebuilt in the
            // hyphenated "D" form. For example, 32 bare hex digits and the same id in braces both
            // resolve to one file, and no text from the caller ever enters the path.
            if (!Guid.TryParse(grantId, out id) || id == Guid.Empty)
                throw new InvalidOperationException("Grant ID має неправильний формат.");
            return Path.Combine(
                Path.GetDirectoryName(NorvafenAccountingClientIdentityStore.IdentityPath()),
                "InternetRelayGrants",
                id.ToString("D") + ".dat");
        }

        internal static void Delete(string grantId)
        {
            // An invalid id still throws through GrantPath, but a missing file is not an error.
            string path = GrantPath(grantId);
            if (File.Exists(path))
                File.Delete(path);
        }

        internal static void AssertProtectedRoundTrip()
        {
            NorvafenAccountingPairingIdentityInfo identity =
                NorvafenAccountingClientKeyStore.LoadOrCreateIdentity();
            // Two 32-character "N" GUIDs give a 64-character token of hex digits, which is inside
            // DemandValid's 32–256 length range and passes AsciiToken.
            string fakeToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            var grant = new NorvafenAccountingInternetGrantSecret
            {
                FormatVersion = FormatVersion,
                GrantId = Guid.NewGuid().ToString("D"),
                AccessToken = fakeToken,
                ClientId = identity.ClientId,
                ClientKeyThumbprint = identity.ClientKeyThumbprint,
                SourceInstallationId = Guid.NewGuid().ToString("D"),
                StoreGlobalId = Guid.NewGuid().ToString("D"),
                GatewayInstanceId = Guid.NewGuid().ToString("D"),
                StoreName = "Internet relay self-test store",
                ProtocolVersion = ProtocolVersion,
                ServiceUrl = "https://relay-test.invalid/",
                RelayReady = false,
                ActivationConfirmed = false,
                PairedAtUtc = DateTime.UtcNow.ToString("O")
            };
            NorvafenAccountingInternetGrantInfo info = Save(grant);
            byte[] persisted = File.ReadAllBytes(GrantPath(grant.GrantId));
            string persistedText = Encoding.UTF8.GetString(persisted);
            // The raw encrypted bytes are decoded as UTF-8 and searched for the token, so any
            // unencrypted copy of it on disk fails the test.
            if (persistedText.IndexOf(fakeToken, StringComparison.Ordinal) >= 0)
                throw new InvalidOperationException(
                    "Internet relay access token was persisted as plaintext.");
            NorvafenAccountingInternetGrantSecret loaded = Load(grant.GrantId);
            // The check requires an exact token match after decryption, the identity's client id
            // in the returned info, and all activation flags still false.
            if (!string.Equals(loaded.AccessToken, fakeToken, StringComparison.Ordinal) ||
                !string.Equals(info.ClientId, identity.ClientId, StringComparison.Ordinal) ||
                info.RelayReady ||
                info.ActivationConfirmed ||
                loaded.ActivationConfirmed)
                throw new InvalidOperationException(
                    "Protected Internet relay grant round-trip failed.");
        }

        private static void DemandValid(NorvafenAccountingInternetGrantSecret grant)
        {
            if (grant == null)
                throw new InvalidOperationException("Захищене підключення порожнє.");
            DemandGuid(grant.GrantId, "Grant ID");
            DemandGuid(grant.ClientId, "Client ID");
            DemandGuid(grant.SourceInstallationId, "Source Installation ID");
            DemandGuid(grant.StoreGlobalId, "Store Global ID");
            DemandGuid(grant.GatewayInstanceId, "Gateway Instance ID");
            // The null-or-whitespace test comes first so that Length is never read on null.
            // AsciiToken then limits the token to letters, digits, '-' and '_'.
            if (string.IsNullOrWhiteSpace(grant.AccessToken) ||
                grant.AccessToken.Length < 32 ||
                grant.AccessToken.Length > 256 ||
                !AsciiToken(grant.AccessToken))
                throw new InvalidOperationException("Токен підключення має неправильний розмір.");
            // Must be exactly 64 lowercase hex characters; uppercase digits are rejected by
            // LowerHex.
            if (string.IsNullOrWhiteSpace(grant.ClientKeyThumbprint) ||
                grant.ClientKeyThumbprint.Length != 64 ||
                !LowerHex(grant.ClientKeyThumbprint))
                throw new InvalidOperationException(
                    "Відбиток ключа підключення має неправильний формат.");
            if (!string.Equals(
                grant.ProtocolVersion,
                ProtocolVersion,
                StringComparison.Ordinal))
                throw new InvalidOperationException("Версія протоколу підключення не підтримується.");
            if (string.IsNullOrWhiteSpace(grant.StoreName) || grant.StoreName.Length > 160)
                throw new InvalidOperationException("Назва магазину в підключенні неправильна.");
            // The return value is discarded, and grant.ServiceUrl is stored as given, not in
            // normalized form.
            NorvafenAccountingInternetPairingClient.NormalizeServiceUrl(grant.ServiceUrl);
            DateTime pairedAt;
            // The null format provider means the current culture is used for parsing. The parsed
            // value is discarded, so only whether parsing succeeds matters here.
            if (!DateTime.TryParse(
                grant.PairedAtUtc,
                null,
                DateTimeStyles.RoundtripKind,
                out pairedAt))
                throw new InvalidOperationException(
                    "Час створення підключення має неправильний формат.");
        }

        private static void DemandGuid(string value, string name)
        {
            Guid id;
            // The all-zero GUID parses but is rejected along with unparsable text.
            if (!Guid.TryParse(value, out id) || id == Guid.Empty)
                throw new InvalidOperationException(name + " має неправильний формат.");
        }

        /// <summary>
        /// Returns true for an empty string; callers check length before relying on this.
        /// </summary>
        private static bool AsciiToken(string value)
        {
            foreach (char ch in value)
            {
                if (!((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') ||
                      (ch >= '0' && ch <= '9') || ch == '-' || ch == '_'))
                    return false;
            }
            return true;
        }

        private static bool LowerHex(string value)
        {
            foreach (char ch in value)
            {
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f')))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Copies every listed field except AccessToken and FormatVersion. Save returns this copy,
        /// so callers of Save never receive the token.
        /// </summary>
        internal static NorvafenAccountingInternetGrantInfo Public(
            NorvafenAccountingInternetGrantSecret grant)
        {
            return new NorvafenAccountingInternetGrantInfo
            {
                GrantId = grant.GrantId,
                ClientId = grant.ClientId,
                ClientKeyThumbprint = grant.ClientKeyThumbprint,
                SourceInstallationId = grant.SourceInstallationId,
                StoreGlobalId = grant.StoreGlobalId,
                GatewayInstanceId = grant.GatewayInstanceId,
                StoreName = grant.StoreName,
                ProtocolVersion = grant.ProtocolVersion,
                ServiceUrl = grant.ServiceUrl,
                RelayReady = grant.RelayReady,
                ActivationConfirmed = grant.ActivationConfirmed,
                PairedAtUtc = grant.PairedAtUtc
            };
        }
    }
}
