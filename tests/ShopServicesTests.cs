/*
 * Exercises the shop's backup, cloud sync and licence services end to end against local servers
 * started by each test. The constructor points the data and licence directories at a fresh
 * temporary folder through environment variables, and Dispose clears every variable a test may
 * set. Because those variables are process-wide, the class joins a named collection so its tests
 * never overlap with others that share the same setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Cloud;
using NorvaFen.Models;
using NorvaFen.StandIns;
using Xunit;

namespace NorvaFen.Tests
{
    /// <summary>
    /// Shop backups, Google Drive copies, cloud sync and licence refusal against the stand-ins in
    /// stubs/. The shop's data directory is process-wide (an environment setting), so these run
    /// in one collection.
    /// </summary>
    [Collection("Shop data directory")]
    public partial class ShopServicesTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format has no hyphens, so each test instance gets its own root folder
        /// and repeated runs never collide.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "norvafen-shop-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with empty data and
        /// licence directories under its own root.
        /// </summary>
        public ShopServicesTests()
        {
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", Path.Combine(_root, "data"));
            Environment.SetEnvironmentVariable("NORVAFEN_LICENSE_DIRECTORY", Path.Combine(_root, "license"));
        }

        /// <summary>
        /// All five variables are cleared, including the URLs set partway through tests. Otherwise
        /// a later test that expects no URL to be configured would see the old value. Deletion is
        /// recursive, and an IOException is swallowed so a locked file cannot fail a test that
        /// passed.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", null);
            Environment.SetEnvironmentVariable("NORVAFEN_LICENSE_DIRECTORY", null);
            Environment.SetEnvironmentVariable("NORVAFEN_GOOGLE_DRIVE_API_URL", null);
            Environment.SetEnvironmentVariable("NORVAFEN_ACTIVATION_URL", null);
            Environment.SetEnvironmentVariable("NORVAFEN_CLOUD_SYNC_URL", null);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Writes an OAuth client file whose top-level key is the given kind. Its auth and token
        /// URIs point at the drive server, so the sign-in flow stays local. Every call overwrites
        /// the same path.
        /// </summary>
        private string Credentials(GoogleDriveStandIn drive, string kind = "installed")
        {
            string path = Path.Combine(_root, "credentials.json");
            File.WriteAllText(path, "{\"" + kind + "\":{\"client_id\":\"shop\",\"client_secret\":\"s\",\"auth_uri\":\"" + drive.Url + "/o/oauth2/auth\",\"token_uri\":\"" + drive.Url + "/token\"}}");
            return path;
        }

        [Fact]
        public async Task GoogleDriveConnectsUploadsOnceAndDownloadsTheCopy()
        {
            using (var drive = new GoogleDriveStandIn())
            {
                Environment.SetEnvironmentVariable("NORVAFEN_GOOGLE_DRIVE_API_URL", drive.Url);
                var http = new HttpClient();
                // Instead of a browser, the authorisation URL is fetched directly and the call
                // reports success. The GET is not awaited, so ConnectAsync goes on while the
                // request runs.
                GoogleDriveBackupService.OpenBrowser = url => { http.GetAsync(url); return true; };
                var service = new GoogleDriveBackupService();
                service.ImportCredentials(Credentials(drive));

                var status = await service.ConnectAsync();
                Assert.True(status.Connected && service.HasToken);
                Assert.Equal("owner@standin.local", status.AccountEmail);

                string archive = Path.Combine(_root, "NorvaFen_MANUAL_2026-12-14_01-00-00-000.zip");
                // Each byte is i*7 wrapped to a byte; for example, i=40 gives 280, which wraps to
                // 24. This gives a varied payload for the byte-for-byte comparison.
                File.WriteAllBytes(archive, Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
                Assert.Equal(1, await service.SyncBackupsAsync(new[] { archive }));
                // A second sync of the same archive uploads nothing, and the remote count of 1
                // confirms no duplicate was created.
                Assert.Equal(0, await service.SyncBackupsAsync(new[] { archive }));
                Assert.Equal(1, (await service.GetStatusAsync()).RemoteBackupCount);

                string downloaded = await service.DownloadLatestBackupAsync(Path.Combine(_root, "restore"));
                Assert.Equal(File.ReadAllBytes(archive), File.ReadAllBytes(downloaded));

                await service.DisconnectAsync();
                Assert.False(service.HasToken);
                Assert.False((await service.GetStatusAsync()).Connected);
            }
        }

        [Fact]
        public async Task GoogleDriveRefusesWebCredentialsAndSyncWithoutAnAccount()
        {
            using (var drive = new GoogleDriveStandIn())
            {
                var service = new GoogleDriveBackupService();
                // A "web" client file is rejected and leaves no credentials stored. Syncing even
                // an empty list then fails, because no account is connected.
                Assert.Throws<InvalidDataException>(() => service.ImportCredentials(Credentials(drive, "web")));
                Assert.False(service.HasCredentials);
                await Assert.ThrowsAsync<InvalidOperationException>(() => service.SyncBackupsAsync(new string[0]));
            }
        }

        /// <summary>
        /// Builds a fixed one-day snapshot for the given store. Cash 1000 plus card 234.56 equals
        /// the 1234.56 sales total, and the single hour carries the whole day's sales and 17
        /// receipts.
        /// </summary>
        private static CloudSnapshot Day(string store) => new CloudSnapshot
        {
            Identity = new CloudSnapshotIdentity { StoreGlobalId = store, DeviceId = "pc-1" },
            Daily = new CloudDailyMetric { Date = "2026-12-13", SalesTotal = 1234.56m, GrossProfit = 300.1m, CashTotal = 1000m, CardTotal = 234.56m, ReceiptCount = 17 },
            Details = new CloudSnapshotDetails { Hourly = { new CloudHourlyMetric { Hour = 9, SalesTotal = 1234.56m, ReceiptCount = 17 } }, TopProducts = { new CloudProductMetric { ProductId = "p-1", Quantity = 3.5m, SalesTotal = 70m } } }
        };

        [Fact]
        public async Task CloudEnrolsOnceAndAcknowledgesTheSameDayAndHash()
        {
            using (var cloud = new CloudSyncStandIn())
            using (var client = new CloudApiClient())
            {
                // While no sync URL is configured, enrolment fails before any request is made.
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.EnrollAsync("X", "store-1", "pc-1", CancellationToken.None));
                Environment.SetEnvironmentVariable("NORVAFEN_CLOUD_SYNC_URL", cloud.Url);
                string code = cloud.IssueCode();
                var enrolled = await client.EnrollAsync(code, "store-1", "pc-1", CancellationToken.None);
                // The same code is refused for a second device, so an issued code enrols only
                // once.
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.EnrollAsync(code, "store-1", "pc-2", CancellationToken.None));

                var snapshot = Day("store-1");
                string hash = CloudHistoryHash.Compute(snapshot);
                var ack = await client.PushSnapshotAsync(enrolled.DeviceToken, snapshot, CancellationToken.None);
                // The server's reply is judged against the expected date and the locally computed
                // hash. A match on both gives Exact.
                Assert.Equal(CloudSnapshotAckKind.Exact, CloudSnapshotAckPolicy.Evaluate(ack.Accepted, ack.Date, ack.Hash, "2026-12-13", hash, false));
                Assert.Equal(1234.56m, cloud.Day("store-1", "2026-12-13").Daily.SalesTotal);

                snapshot.Daily.SalesTotal += 0.01m;
                // Adding one cent changes the computed hash, so the same reply is now judged
                // Invalid. This shows the hash covers SalesTotal.
                Assert.Equal(CloudSnapshotAckKind.Invalid, CloudSnapshotAckPolicy.Evaluate(ack.Accepted, ack.Date, ack.Hash, "2026-12-13", CloudHistoryHash.Compute(snapshot), false));
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.PushSnapshotAsync("not-enrolled", snapshot, CancellationToken.None));
                // An unknown device token is refused, and so is a snapshot for a store other than
                // the one enrolled.
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.PushSnapshotAsync(enrolled.DeviceToken, Day("store-2"), CancellationToken.None));
            }
        }

        [Fact]
        public async Task LicenceServerRefusesTrialActivation()
        {
            // With no activation URL set, activation fails without contacting any server.
            await Assert.ThrowsAsync<InvalidOperationException>(() => new TrialActivationClient().ActivateAsync("OPC1-AAAA-AAAA-AAAA-AAAA-AAAA-AAAA", CancellationToken.None));
            using (var server = new LicenseServerStandIn())
            {
                Environment.SetEnvironmentVariable("NORVAFEN_ACTIVATION_URL", server.Url);
                var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                    new TrialActivationClient().ActivateAsync(new ComputerIdentityService().GetComputerId(), CancellationToken.None));
                Assert.Contains("відхилено", refusal.Message);
                // The counter shows exactly one refused request reached the server.
                Assert.Equal(1, server.Refused);
            }
        }

        [Fact]
        public void LicenceTokenWithoutTheIssuerKeyOrSignedByAnotherKeyIsRefused()
        {
            // Two independent 2048-bit keys: one signs the token and the other acts as a wrong
            // issuer key.
            using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
            using (var other = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
            {
                var payload = new NorvafenLicensePayload { KeyId = "k", LicenseId = "L", ComputerId = new ComputerIdentityService().GetComputerId(), IssuedOn = DateTime.Today, Perpetual = true, Modules = "all" };
                string token = LicenseTokenCodec.CreateToken(payload, rsa.ToXmlString(true));
                // The resolver maps any key id to the other key's public part, so the signature
                // check fails. With the signer's public key, the same token validates and
                // Perpetual survives the round trip.
                Assert.False(LicenseTokenCodec.TryValidate(token, id => other.ToXmlString(false), out _, out _));
                Assert.True(LicenseTokenCodec.TryValidate(token, id => rsa.ToXmlString(false), out var accepted, out _) && accepted.Perpetual);
            }
        }
    }
}
