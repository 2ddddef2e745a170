/*
 * Runs an end-to-end self-check of same-PC discovery, client identity, RSA pairing keys and
 * Internet relay helpers inside a throwaway temp folder, throwing InvalidOperationException at the
 * first contract that does not hold. It builds a fake database, a DPAPI-protected token and a
 * manifest, then loads them back through NorvafenSamePcDiscoveryService and rewrites the manifest
 * with bad values to confirm rejection. Identity and key stores are pointed at the temp folder
 * through an environment variable that is restored, and the temp folder deleted, in the finally
 * block.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// Dependency-free v4.0.3 negative/positive discovery checks. This never
    /// accesses the production ProgramData directory or reads the real token.
    /// </summary>
    public static class AccountingDataV403SelfTest
    {
        public static void Run()
        {
            // A fresh GUID per run keeps concurrent or leftover runs from sharing files under the
            // temp directory.
            string root = Path.Combine(
                Path.GetTempPath(),
                "NorvaFen-Accounting-SamePc-" + Guid.NewGuid().ToString("N"));
            string programData = Path.Combine(root, "AccountingConnector");
            string database = Path.Combine(root, "Database", "retailpos.db");
            string protectedToken = Path.Combine(root, "Secrets", "accounting-connector-token.dat");
            string manifestPath = Path.Combine(programData, "integration-manifest.json");
            string profileRoot = Path.Combine(root, "AccountingClientData");
            // Saved before anything changes so the finally block can put back the caller's value,
            // including null, which removes the variable.
            string oldProfileRoot = Environment.GetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT");

            Directory.CreateDirectory(programData);
            Directory.CreateDirectory(Path.GetDirectoryName(database));
            Directory.CreateDirectory(Path.GetDirectoryName(protectedToken));

            try
            {
                // A one-byte placeholder so the manifest's DatabasePath names a file that exists.
                File.WriteAllBytes(database, new byte[1]);
                // The token is the Base64 form of a UTF-8 string, so the text compared after the
                // DPAPI round trip is the Base64 text, not the inner string.
                string token = Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes("local-connector-self-test-token-403"));
                byte[] tokenBytes = System.Text.Encoding.UTF8.GetBytes(token);
                // Protected for the current user with a fixed entropy string; the later equality
                // check only passes if LoadToken unprotects with the same entropy and scope.
                byte[] protectedBytes = ProtectedData.Protect(
                    tokenBytes,
                    System.Text.Encoding.UTF8.GetBytes("NorvaFen.AccountingConnector.v1"),
                    DataProtectionScope.CurrentUser);
                File.WriteAllBytes(protectedToken, protectedBytes);
                // Buffers are zeroed once written; the plaintext token still lives on in the
                // string used for the leak and round-trip checks.
                Array.Clear(tokenBytes, 0, tokenBytes.Length);
                Array.Clear(protectedBytes, 0, protectedBytes.Length);

                Guid installId = Guid.NewGuid();
                Guid storeId = Guid.NewGuid();
                Guid gatewayId = Guid.NewGuid();
                var manifest = new NorvafenSamePcIntegrationManifest
                {
                    ManifestVersion = 1,
                    Product = "NorvaFen",
                    ProtocolVersion = "1",
                    GatewayInstanceId = gatewayId.ToString("D"),
                    Mode = "SamePc",
                    EndpointUrl = "http://127.0.0.1:49731/",
                    DatabasePath = database,
                    SourceInstallationId = installId,
                    StoreGlobalId = storeId.ToString("D"),
                    StoreName = "Self-test store",
                    SchemaVersion = "403",
                    ProtectedTokenPath = protectedToken,
                    Enabled = true,
                    UpdatedAtUtc = DateTime.UtcNow.ToString("O")
                };
                string json = NorvafenGatewayJsonSerializer.Serialize(manifest);
                // The manifest must carry only the protected-token path, so finding the Base64
                // token anywhere in the JSON fails the run.
                if (json.IndexOf(token, StringComparison.Ordinal) >= 0)
                    throw new InvalidOperationException("Same-PC manifest leaked the plaintext token.");
                File.WriteAllText(manifestPath, json, new UTF8Encoding(false));

                // No remote client is supplied, so discovery is exercised on the same-PC path
                // alone.
                NorvafenRemoteGatewayClient remoteClient = null;
                var discovery = new NorvafenSamePcDiscoveryService(root, remoteClient);
                NorvafenSamePcIntegrationManifest loaded = discovery.LoadAndValidateManifest();
                // Positive case: the manifest must be available, echo the installation and store
                // IDs (store ID compared case-insensitively), and yield the original token from
                // its protected file.
                if (!discovery.IsAvailable
                    || loaded.SourceInstallationId != installId
                    || !string.Equals(loaded.StoreGlobalId, storeId.ToString("D"), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(discovery.LoadToken(loaded.ProtectedTokenPath), token, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Same-PC manifest/DPAPI discovery contract failed.");
                }

                // Negative case: a token path outside the Secrets folder must make validation
                // throw InvalidOperationException; any other exception type escapes and fails the
                // run.
                manifest.ProtectedTokenPath = Path.Combine(root, "untrusted-token.dat");
                File.WriteAllText(manifestPath, NorvafenGatewayJsonSerializer.Serialize(manifest), new UTF8Encoding(false));
                bool rejectedTokenPath = false;
                try { discovery.LoadAndValidateManifest(); }
                catch (InvalidOperationException) { rejectedTokenPath = true; }
                if (!rejectedTokenPath)
                    throw new InvalidOperationException("Same-PC discovery accepted an arbitrary token path.");

                // The valid token path is restored so the endpoint is the only bad value in this
                // case.
                manifest.ProtectedTokenPath = protectedToken;
                manifest.EndpointUrl = "http://remote-pc:49731/";
                File.WriteAllText(manifestPath, NorvafenGatewayJsonSerializer.Serialize(manifest), new UTF8Encoding(false));
                // The flag is reused for every rejection check; it is reset before each attempt so
                // an earlier rejection cannot satisfy a later one.
                rejectedTokenPath = false;
                try { discovery.LoadAndValidateManifest(); }
                catch (InvalidOperationException) { rejectedTokenPath = true; }
                if (!rejectedTokenPath)
                    throw new InvalidOperationException("Same-PC discovery accepted non-loopback HTTP.");

                // From here the identity and key stores read and write under the temp profile
                // folder instead of the caller's data root.
                Environment.SetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT", profileRoot);
                NorvafenAccountingClientIdentity firstIdentityLoad =
                    NorvafenAccountingClientIdentityStore.LoadOrCreate();
                NorvafenAccountingClientIdentity secondIdentityLoad =
                    NorvafenAccountingClientIdentityStore.LoadOrCreate();
                Guid clientId;
                // Two loads must return the same non-empty GUID and leave the identity file on
                // disk, proving the second call reads rather than regenerates.
                if (!Guid.TryParse(firstIdentityLoad.ClientId, out clientId)
                    || clientId == Guid.Empty
                    || !string.Equals(firstIdentityLoad.ClientId, secondIdentityLoad.ClientId, StringComparison.Ordinal)
                    || !File.Exists(NorvafenAccountingClientIdentityStore.IdentityPath()))
                {
                    throw new InvalidOperationException("Stable Accounting client identity was not created.");
                }

                byte[] identityBytes = File.ReadAllBytes(NorvafenAccountingClientIdentityStore.IdentityPath());
                string identityPlaintext = Encoding.UTF8.GetString(identityBytes);
                // The stored bytes, read as UTF-8, must not contain the client ID in any letter
                // case.
                if (identityPlaintext.IndexOf(firstIdentityLoad.ClientId, StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new InvalidOperationException("Accounting client identity was persisted as plaintext.");

                // The request is only built, never sent; ApplyTo is judged solely by the headers
                // it sets.
                var http = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:49731/v1/probe");
                NorvafenAccountingClientIdentityStore.ApplyTo(http);
                if (!string.Equals(
                        http.Headers["X-NorvaFen-Accounting-Client-Id"],
                        firstIdentityLoad.ClientId,
                        StringComparison.Ordinal)
                    || string.IsNullOrWhiteSpace(http.Headers["X-NorvaFen-Accounting-Client-Name"]))
                {
                    throw new InvalidOperationException("Accounting Gateway requests do not carry the stable client identity headers.");
                }

                NorvafenAccountingPairingIdentityInfo firstRsaIdentity =
                    NorvafenAccountingClientKeyStore.LoadOrCreateIdentity();
                NorvafenAccountingPairingIdentityInfo secondRsaIdentity =
                    NorvafenAccountingClientKeyStore.LoadOrCreateIdentity();
                // The RSA identity must reuse the client ID, use at least 3072-bit keys, have a
                // 64-character thumbprint and keep the same public key across two loads.
                if (!string.Equals(firstRsaIdentity.ClientId, firstIdentityLoad.ClientId, StringComparison.Ordinal)
                    || firstRsaIdentity.RsaKeySizeBits < 3072
                    || firstRsaIdentity.ClientKeyThumbprint == null
                    || firstRsaIdentity.ClientKeyThumbprint.Length != 64
                    || !string.Equals(
                        firstRsaIdentity.ClientPublicKey,
                        secondRsaIdentity.ClientPublicKey,
                        StringComparison.Ordinal)
                    || !File.Exists(NorvafenAccountingClientKeyStore.KeyPath()))
                {
                    throw new InvalidOperationException("Stable RSA-3072 identity for Internet pairing was not created.");
                }

                byte[] rsaIdentityBytes = File.ReadAllBytes(NorvafenAccountingClientKeyStore.KeyPath());
                string rsaIdentityPlaintext = Encoding.UTF8.GetString(rsaIdentityBytes);
                // As with the client ID, the key file must not contain the public key text
                // verbatim.
                if (rsaIdentityPlaintext.IndexOf(firstRsaIdentity.ClientPublicKey, StringComparison.Ordinal) >= 0)
                    throw new InvalidOperationException("RSA identity public material was persisted as plaintext.");

                // Each helper runs its own contract check; any exception it raises propagates out
                // of Run.
                NorvafenAccountingClientKeyStore.AssertOaepSha256RoundTrip();
                NorvafenAccountingInternetRelayClient.AssertEnvelopeContract();
                NorvafenAccountingInternetPairingClient.AssertPreviewContract();
                NorvafenAccountingPairingLinkService.AssertContract();
                NorvafenAccountingInternetGrantStore.AssertProtectedRoundTrip();
                NorvafenRemoteGatewayClient.AssertCredentialProtectionContract();

                // An HTTPS relay URL must come back unchanged.
                if (NorvafenAccountingInternetPairingClient.NormalizeServiceUrl("https://relay.example/")
                    != "https://relay.example/")
                {
                    throw new InvalidOperationException("Internet relay HTTPS normalization failed.");
                }

                rejectedTokenPath = false;
                // Plain HTTP relay URLs must be rejected with InvalidOperationException.
                try { NorvafenAccountingInternetPairingClient.NormalizeServiceUrl("http://relay.example/"); }
                catch (InvalidOperationException) { rejectedTokenPath = true; }
                if (!rejectedTokenPath)
                    throw new InvalidOperationException("Internet relay client accepted plaintext HTTP.");

                // Dashes are stripped, so the 19-character grouped code becomes the 16-character
                // ungrouped form.
                if (NorvafenAccountingInternetPairingClient.NormalizePairingCode("ABCD-EFGH-JKLM-NPQR")
                    != "ABCDEFGHJKLMNPQR")
                {
                    throw new InvalidOperationException("Internet relay pairing-code normalization failed.");
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT", oldProfileRoot);
                // Cleanup errors are swallowed so they cannot replace an exception already thrown
                // by a failed check.
                try { Directory.Delete(root, true); }
                catch { }
            }
        }
    }
}
