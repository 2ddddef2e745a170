/*
 * End-to-end checks that a shop sale reaches the accounting database by each transport: same-PC
 * discovery through a manifest, a password-protected pairing link used against a live loopback
 * gateway, and a cloud relay with pairing codes and grants. The transport tests start through
 * StartShopGateway, which seeds the shop database, saves the connector configuration and token,
 * and runs a gateway thread on a free loopback port. The shop-day tests then post a whole day's
 * documents through the shop repositories and check the resulting trial balance. The constructor
 * points both data-root variables at a per-instance temporary folder; Dispose stops the servers,
 * restores the variables and deletes that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Data;
using NorvaFen.Accounting.Integration;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Accounting;
using NorvaFen.Models;
using NorvaFen.Stubs.AccountingRelay;
using Xunit;

namespace NorvaFen.Tests
{
    /// <summary>
    /// The shop's sale reaches the accounting program: same-PC discovery and import, the Gateway
    /// pulled with paired credentials, and the encrypted Internet relay; the accounting side's own
    /// link self-test; a whole shop day imported same-PC and over the relay posts into the trial balance.
    /// </summary>
    /// <summary>The link tests set process-wide data roots, so they run alone.</summary>
    [CollectionDefinition("Link", DisableParallelization = true)]
    public class LinkCollection { }

    /// <summary>
    /// xUnit creates a fresh instance for each test, so each test gets its own _root, token and
    /// servers. The Link collection keeps these tests from running at the same time while they
    /// change the environment variables.
    /// </summary>
    [Collection("Link")]
    public class LinkTests : IDisposable
    {
        /// <summary>
        /// Fixed UTC clock for seeded rows, connection registration and import. The shop-day tests
        /// use the real clock instead, because the shop stamps its own documents.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 9, 1, 10, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Gateway instance id written into the connector configuration and the manifest. The relay
        /// test expects the pairing preview to report it, compared without regard to case.
        /// </summary>
        private const string Gateway = "0B7E4C21-5A9D-4F3B-8E6C-2D1A9F7B5C30";
        // A posted sale in the shop database, and the connector switched on for this PC.
        private const string ShopSale = @"
INSERT OR REPLACE INTO app_meta(key,value) VALUES('accounting_connector_enabled','1');
INSERT INTO products(id,internal_code,name,created_at,updated_at) VALUES(5,'P5','Молоко',@now,@now);
INSERT INTO sales(id,number,warehouse_id,cash_register_id,status,total_amount,created_at,posted_at) VALUES(10,'S-10',1,1,'Posted',120.50,@now,@now);
INSERT INTO sale_items(sale_id,product_id,product_name,quantity,unit_price,line_total,unit_cost) VALUES(10,5,'Молоко',2.5,48.2,120.50,30);
INSERT INTO payments(sale_id,payment_type,amount,created_at) VALUES(10,'Cash',120.50,@now);";

        /// <summary>
        /// Per-instance folder holding both programs' data; Dispose deletes it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "NorvaFen-LinkTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Previous values of the three variables the tests overwrite. Dispose restores them so
        /// later tests see the process as it was.
        /// </summary>
        private readonly string _previousShopRoot = Environment.GetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY");
        private readonly string _previousAccountingRoot = Environment.GetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT");
        private readonly string _previousRelay = Environment.GetEnvironmentVariable("NORVAFEN_CLOUD_SYNC_URL");
        /// <summary>
        /// Plain API token for this test. The gateway configuration keeps only its SHA-256 and the
        /// secret store keeps the token itself, while discovery and the pairing link must hand back
        /// this exact value.
        /// </summary>
        private readonly string _token = AccountingConnectorConfiguration.NewToken();
        private AccountingConnectorServer _gateway;
        private AccountingRelayServer _relay;

        /// <summary>
        /// Sets the data roots before any test code runs. AssertShopDayPosts and AccountingDatabase
        /// read the accounting root back to locate Accounting.db.
        /// </summary>
        public LinkTests()
        {
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", Path.Combine(_root, "Shop"));
            Environment.SetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT", Path.Combine(_root, "Accounting"));
        }

        public void Dispose()
        {
            // The servers stop before the variables are restored and the folder is deleted.
            // ClearAllPools releases pooled SQLite connections that would otherwise hold the
            // database files open, and an IOException on delete is ignored.
            _gateway?.Dispose();
            _relay?.Dispose();
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", _previousShopRoot);
            Environment.SetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT", _previousAccountingRoot);
            Environment.SetEnvironmentVariable("NORVAFEN_CLOUD_SYNC_URL", _previousRelay);
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        [Fact]
        public void SamePcDiscoveryFindsTheShopGatewayAndImportsItsSale()
        {
            AccountingConnectorConfiguration config = StartShopGateway();
            // Same-PC discovery reads this manifest. It points at the running gateway's endpoint
            // and database and at the secrets path where the token was saved, so Discover can
            // return the token without being given it.
            new AccountingConnectorManifest
            {
                ManifestVersion = 1, Product = "NorvaFen", ProtocolVersion = "1", GatewayInstanceId = Gateway, Mode = "SamePc",
                EndpointUrl = config.ClientEndpointUrl, DatabasePath = config.DatabasePath, SourceInstallationId = config.SourceInstallationId, StoreGlobalId = config.StoreGlobalId,
                StoreName = "Мій магазин", SchemaVersion = Database.SchemaVersion, ProtectedTokenPath = AppPaths.AccountingConnectorSecretsPath,
                Enabled = true, UpdatedAtUtc = Now.ToString("O")
            }.Save();

            NorvafenSamePcDiscoveryResult found = new NorvafenSamePcDiscoveryService(AppPaths.DataDirectory, null).Discover();
            Assert.Equal(_token, found.ApiToken);
            Assert.Equal(config.SourceInstallationId, found.SourceInstallationId);

            // AccountingDatabase creates organization 1, which the registration below names.
            var accounting = AccountingDatabase();
            long connectionId = new SqliteNorvafenDatabaseConnectionService(accounting).RegisterRemoteVerified(
                "Магазин", found.EndpointUrl, found.ApiToken, found.SourceInstallationId, found.StoreGlobalId, found.GatewayInstanceId,
                1, Now.Date, "Зв’язок на цьому ПК", null, Now).ConnectionId;
            var import = new SqliteNorvafenDatabaseImportService(accounting, AccountingDefaultPostingHandlers.CreateRegistry());
            // The single seeded sale arrives as one event and moves the cursor to 1. A second call
            // from that cursor reads nothing, so an import resumes where the last one stopped.
            NorvafenDatabaseImportBatchResult first = import.ImportNextBatch(connectionId, 100, Now);
            Assert.Equal(1, first.ReceivedCount);
            Assert.Equal(1, first.CursorAfter);
            Assert.Equal(0, import.ImportNextBatch(connectionId, 100, Now).ReadCount);
        }

        [Fact]
        public void PairedLinkOpensOnlyWithItsPasswordAndTheGatewayServesOnlyItsToken()
        {
            AccountingConnectorConfiguration config = StartShopGateway();
            // A LAN/VPN configuration that shares the real gateway's identity but advertises an
            // HTTPS endpoint and a certificate thumbprint. Only the payload built from it goes
            // into the link file.
            var lanVpn = new AccountingConnectorConfiguration
            {
                GatewayInstanceId = Gateway, SourceInstallationId = config.SourceInstallationId, StoreGlobalId = config.StoreGlobalId,
                ClientEndpointUrl = "https://shop-pc.example:9443/", TlsCertificateThumbprint = new string('C', 40)
            };
            string path = Path.Combine(_root, "shop.norvafen-link");
            AccountingPairingArtifactService.SaveProtectedLink(path,
                AccountingPairingArtifactService.BuildLanVpnPayload(lanVpn, new AccountingConnectorDataSource().Probe(config.DatabasePath), _token), "Pairing-Pass-42");

            // A wrong password must fail with a message that names the password as the cause.
            var wrong = Assert.Throws<InvalidOperationException>(() => NorvafenAccountingPairingLinkService.OpenFile(path, "Pairing-Pass-43"));
            Assert.Contains("пароль", wrong.Message);
            NorvafenAccountingPairingLink link = NorvafenAccountingPairingLinkService.OpenFile(path, "Pairing-Pass-42");
            Assert.True(link.IsLanVpn);
            // The link carries the source installation id as an upper-case D-format GUID string.
            Assert.Equal(config.SourceInstallationId.ToString("D").ToUpperInvariant(), link.ClaimedSourceInstallationId);

            // The Gateway under test listens on loopback HTTP; the token from the link opens it.
            var client = new NorvafenRemoteGatewayClient();
            // Cursor 0 with limit 100 reads the one seeded sale. A freshly generated token gets
            // HTTP 401, which the client surfaces as an InvalidOperationException.
            var batch = client.ReadBatch(config.ClientEndpointUrl, link.ApiToken, 0, 100, null);
            Assert.Single(batch.Events);
            Assert.Equal("SALE_POSTED", batch.Events[0].EventType);
            var unpaired = Assert.Throws<InvalidOperationException>(() => client.ReadBatch(config.ClientEndpointUrl, AccountingConnectorConfiguration.NewToken(), 0, 100, null));
            Assert.Contains("401", unpaired.Message);
        }

        [Fact]
        public void RelayCarriesTheEncryptedBatchToThePairedAccountingPcOnly()
        {
            AccountingConnectorConfiguration config = StartShopGateway();
            config.InternetRelayEnabled = true;
            // The relay is served on the cloud's own address, as the shop's stand-in host serves
            // it, and the shop enrols with the cloud before it pairs.
            using var cloud = new NorvaFen.StandIns.CloudSyncStandIn();
            // The relay listens under the cloud server's URL plus the accounting API path, so one
            // base URL serves enrolment, pairing and relay traffic.
            _relay = new AccountingRelayServer(cloud.Url + "/api/v1/accounting/");
            _relay.Start();
            Environment.SetEnvironmentVariable("NORVAFEN_CLOUD_SYNC_URL", cloud.Url);
            // Enrolment needs an initialised shop database and an active trial decision. Both
            // scopes end once enrolment completes.
            using (Database.InitializeAutomatedTestDatabaseForCurrentContext(AppPaths.DatabasePath))
            using (DesktopEntitlement.UseQaDecision(() => new TrialAccessDecision { State = TrialAccessState.TrialActive, ExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(7), Remaining = TimeSpan.FromDays(7) }))
                new CloudSyncService().EnrollAsync(cloud.IssueCode(), CancellationToken.None).GetAwaiter().GetResult();

            AccountingInternetPairingCode code = CreateCode();
            var pairing = new NorvafenAccountingInternetPairingClient();
            // Preview lets the accounting side see which gateway a code belongs to before it
            // redeems the code. After RedeemVerified the same code no longer previews, so each
            // code serves a single pairing.
            NorvafenAccountingInternetPairingPreview preview = pairing.Preview(cloud.Url + "/", code.Code);
            Assert.Equal(Gateway, preview.GatewayInstanceId, StringComparer.OrdinalIgnoreCase);
            string grant = pairing.RedeemVerified(cloud.Url + "/", code.Code, preview).GrantId;
            Assert.Throws<InvalidOperationException>(() => pairing.Preview(cloud.Url + "/", code.Code));
            var relay = new NorvafenAccountingInternetRelayClient();
            // A grant is not read before the relay confirms its activation.
            Assert.Throws<InvalidOperationException>(() => relay.ReadNext(grant, 0));
            pairing.Activate(grant);

            // One publish pass sends the pending batch. Reading from cursor 0 returns the same
            // batch id and the sale's entity id, and after Acknowledge a read from the batch's
            // CursorAfter returns null.
            AccountingInternetRelayPublishResult published = new AccountingInternetRelayPublisher().RunOnceAsync(config, CancellationToken.None).GetAwaiter().GetResult();
            Assert.True(published.Published, published.Message);
            NorvafenAccountingRelayReadResult read = relay.ReadNext(grant, 0);
            Assert.Equal(published.BatchId, read.BatchId);
            Assert.Equal("10", read.Batch.Events[0].SourceEntityId);
            relay.Acknowledge(grant, read.BatchId, read.Batch.CursorAfter);
            Assert.Null(relay.ReadNext(grant, read.Batch.CursorAfter));

            // Once the shop revokes the grant, the relay serves it nothing.
            new AccountingInternetPairingClient().RevokeGrantAsync(grant, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Throws<InvalidOperationException>(() => relay.ReadNext(grant, 0));
        }

        // A shop day through the shop's own repositories: a purchase paid in cash to its
        // supplier, a cash and a card sale, a return of the card sale in cash, a cash withdrawal.
        private static void PostShopDay()
        {
            // Switches the connector on, as ShopSale does for the single-sale setup, before any of
            // the day's documents are posted.
            using (var connection = new SqliteConnection("Data Source=" + AppPaths.DatabasePath))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = "INSERT OR REPLACE INTO app_meta(key,value) VALUES('accounting_connector_enabled','1');";
                command.ExecuteNonQuery();
            }
            long milk = new ProductRepository().Save(new Product { InternalCode = "P5", Name = "Молоко", UnitName = "шт", IsActive = true, PurchasePrice = 30m, RetailPrice = 48.2m }, 1, "test");
            long supplier = new SupplierRepository().Save(new Supplier { Name = "Молокозавод", IsActive = true }, 1);
            new CashRepository().OpenShift(1, 500m, 1);
            var purchases = new PurchaseRepository();
            // Ten units at 30 are received, and 100 is paid to the supplier in cash when the
            // session is posted.
            long session = purchases.CreateDraftSession(purchases.CreatePurchase(new Purchase { WarehouseId = 1, SupplierId = supplier, DocumentDate = Now.Date }, 1), 1);
            PurchaseSession draft = purchases.GetSessionById(session);
            draft.Items = new List<PurchaseItem> { new PurchaseItem { ProductId = milk, InternalCode = "P5", ProductName = "Молоко", UnitName = "шт", Quantity = 10, UnitCost = 30m, RetailPrice = 48.2m, CurrentRetailPrice = 48.2m } };
            purchases.SaveDraftSession(draft, 1);
            purchases.PostSession(session, 1, new SupplierSettlement { SupplierId = supplier, Amount = 100m, PaymentMethod = "Cash", CashRegisterId = 1 });
            var sales = new SaleRepository();
            // Two sales of 2 units at 48.2, each 96.4, paid once in cash and once by card.
            foreach (string payment in new[] { "Cash", "Card" })
                sales.PostSale(new Sale
                {
                    WarehouseId = 1, CashRegisterId = 1,
                    Items = new List<SaleItem> { new SaleItem { ProductId = milk, InternalCode = "P5", ProductName = "Молоко", UnitName = "шт", Quantity = 2, UnitPrice = 48.2m } },
                    Payments = new List<Payment> { new Payment { PaymentType = payment, Amount = 96.4m } }
                }, 1);
            // The first entry of GetRecentSales(1) is taken as the card sale, which was posted
            // last. One unit of it is returned.
            long cardSale = sales.GetRecentSales(1)[0].Id;
            new ReturnRepository().PostReturn(new SaleReturn
            {
                SaleId = cardSale, Items = new List<SaleReturnItem> { new SaleReturnItem { SaleItemId = new ReturnRepository().GetReturnableItems(cardSale)[0].SaleItemId, Quantity = 1 } }
            }, 1);
            // Cash withdrawal of 50; the trial-balance test later expects this to be the event
            // left in review.
            new CashRepository().AddCashOut(1, 50m, "Інкасація", 1);
        }

        [Fact]
        public void ShopDayImportedOverSamePcGatewayPostsBalancedEntriesIntoTheTrialBalance()
        {
            // Registers the connection as a verified remote gateway at the loopback endpoint with
            // this test's token, so the import pulls from the live gateway that StartShopDay
            // started.
            AccountingConnectorConfiguration config = StartShopDay();
            AssertShopDayPosts((connections, org, date, now) => new SqliteNorvafenDatabaseConnectionService(connections).RegisterRemoteVerified(
                "Магазин", config.ClientEndpointUrl, _token, config.SourceInstallationId, config.StoreGlobalId, Gateway,
                org, date, "Зв’язок на цьому ПК", null, now).ConnectionId);
        }

        [Fact]
        public void ShopDayImportedOverTheInternetRelayPostsTheSameEntries()
        {
            AccountingConnectorConfiguration config = StartShopDay();
            config.InternetRelayEnabled = true;
            // Here the relay itself is the cloud base URL, on a free loopback port. The shop is
            // given a device token directly instead of enrolling as the earlier relay test does.
            _relay = new AccountingRelayServer("http://127.0.0.1:" + FreePort() + "/");
            _relay.Start();
            Environment.SetEnvironmentVariable("NORVAFEN_CLOUD_SYNC_URL", _relay.Prefix);
            new CloudSyncSettingsService().SaveSecrets(new CloudSyncSecrets { DeviceToken = new string('d', 48) });
            AccountingInternetPairingCode code = CreateCode();
            var pairing = new NorvafenAccountingInternetPairingClient();
            // Preview, redeem and activate must happen in that order; the earlier relay test shows
            // that a read before Activate is refused.
            string grant = pairing.RedeemVerified(_relay.Prefix, code.Code, pairing.Preview(_relay.Prefix, code.Code)).GrantId;
            pairing.Activate(grant);
            Assert.True(new AccountingInternetRelayPublisher().RunOnceAsync(config, CancellationToken.None).GetAwaiter().GetResult().Published);
            // The connection is registered by grant id alone, so the same assertions run against
            // events that arrived through the relay.
            AssertShopDayPosts((connections, org, date, now) => new SqliteNorvafenDatabaseConnectionService(connections).RegisterInternetRelay(
                "Магазин", grant, org, date, "Зв’язок через Інтернет", null, now).ConnectionId);
        }

        /// <summary>
        /// The shop database is initialised and the day is posted while a trial decision is active.
        /// Both scopes close once StartShopGateway returns, and the gateway thread keeps running.
        /// </summary>
        private AccountingConnectorConfiguration StartShopDay()
        {
            Directory.CreateDirectory(AppPaths.DatabaseDirectory);
            using (Database.InitializeAutomatedTestDatabaseForCurrentContext(AppPaths.DatabasePath))
            using (DesktopEntitlement.UseQaDecision(() => new TrialAccessDecision { State = TrialAccessState.TrialActive, ExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(7), Remaining = TimeSpan.FromDays(7) }))
                return StartShopGateway(PostShopDay);
        }

        /// <summary>
        /// Builds a fresh accounting database with an organisation, the retail starter and a
        /// supplier. It registers a connection through the given delegate, then imports, processes
        /// and checks the trial balance, so both transports face identical checks.
        /// </summary>
        private static void AssertShopDayPosts(Func<SqliteAccountingConnectionFactory, long, DateTime, DateTime, long> register)
        {
            // The shop stamps its documents with the clock, so the accounting side works on today.
            DateTime now = DateTime.UtcNow;
            string path = Path.Combine(Environment.GetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT"), "Accounting.db");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new AccountingMigrationRunner(new SqliteAccountingConnectionFactory(path)).ApplyPending(now);
            var runtime = NorvaFen.Accounting.Desktop.AccountingRuntimeComposition.Create(path);
            long org = runtime.BusinessDirectory.CreateOrganization(new OrganizationDirectoryDraft { DisplayName = "ФОП Тест", LegalForm = "FOP", DefaultCurrencyCode = "UAH" }, "e2e", null, now);
            runtime.StarterConfiguration.ApplyRetailStarter(org, now.ToLocalTime().Date, "Основна каса", null, now);
            long supplier = runtime.BusinessDirectory.CreateCounterparty(new CounterpartyDirectoryDraft { DisplayName = "Молокозавод", CounterpartyType = "Supplier", IsResident = true }, "e2e", null, now);
            // The shop's supplier key "1" is mapped to the accounting counterparty for this
            // connection before anything is imported or processed.
            long connectionId = register(new SqliteAccountingConnectionFactory(path), org, now.ToLocalTime().Date, now);
            runtime.IntegrationMappingEditor.SetCounterpartyMapping(connectionId, "Supplier", "1", supplier, "e2e", null, now);

            // Six events arrive in the first batch and a second import receives none. The inbox
            // holds exactly six rows before ProcessReceivedBatch runs, so receiving is a separate
            // step from processing.
            NorvafenDatabaseImportBatchResult first = runtime.NorvafenDatabaseImport.ImportNextBatch(connectionId, 100, now);
            Assert.Equal(6, first.ReceivedCount);
            NorvafenDatabaseImportBatchResult again = runtime.NorvafenDatabaseImport.ImportNextBatch(connectionId, 100, now);
            Assert.Equal(0, again.ReceivedCount);
            using (var connection = new SqliteAccountingConnectionFactory(path).Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM integration_inbox;";
                Assert.Equal(6L, Convert.ToInt64(command.ExecuteScalar()));
            }
            NorvafenDatabaseProcessBatchResult processed = runtime.NorvafenDatabaseImport.ProcessReceivedBatch(connectionId, 100, null, now);
            // The manual withdrawal waits for its accounting classification; the rest post.
            Assert.True(processed.AppliedCount == 5 && processed.NeedsReviewCount == 1, string.Join(" | ", processed.Messages));

            // Trial balance for today's local date only, the same date given to the starter and
            // the connection.
            TrialBalanceReport trial = runtime.LedgerReports.BuildTrialBalance(org, now.ToLocalTime().Date, now.ToLocalTime().Date);
            Assert.Equal(trial.TotalDebitTurnoverMinor, trial.TotalCreditTurnoverMinor);
            // Sales, return, receipt and payment in kopiykas, plus the cost of goods sold and returned.
            Assert.Equal(9640 + 9640 + 4820 + 30000 + 10000 + 6000 + 6000 + 3000, trial.TotalDebitTurnoverMinor);
        }

        /// <summary>
        /// The accounting program's own v4.0.3 checks: manifest paths and loopback endpoint,
        /// DPAPI identity and RSA key, relay envelope tampering, pairing preview and link password.
        /// </summary>
        [Fact]
        public void AccountingSideLinkSelfTestPasses()
        {
            AccountingDataV403SelfTest.Run();
        }

        private AccountingInternetPairingCode CreateCode()
        {
            // Asks the shop-side pairing client for a new code and blocks on the async call,
            // because the tests run synchronously.
            return new AccountingInternetPairingClient().CreateCodeAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        private AccountingConnectorConfiguration StartShopGateway(Action shopDay = null)
        {
            Database.Initialize();
            if (shopDay != null) shopDay();
            else
            using (var connection = new SqliteConnection("Data Source=" + AppPaths.DatabasePath))
            {
                connection.Open();
                // The sale rows and their outbox entry go into one transaction. The first
                // EnqueueSalePosted for sale 10 returns true and a second for the same revision
                // returns false, and only then is the transaction committed.
                using (SqliteTransaction tx = connection.BeginTransaction())
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = ShopSale;
                        command.Parameters.AddWithValue("@now", Now.ToString("O"));
                        command.ExecuteNonQuery();
                    }
                    Assert.True(AccountingOutboxWriter.EnqueueSalePosted(connection, tx, 10));
                    // The same sale revision is captured once.
                    Assert.False(AccountingOutboxWriter.EnqueueSalePosted(connection, tx, 10));
                    tx.Commit();
                }
            }
            // The probe must find the seeded database ready. Its source installation and store ids
            // feed the configuration and, through it, every identity check in these tests.
            AccountingConnectorProbe probe = new AccountingConnectorDataSource().Probe(AppPaths.DatabasePath);
            Assert.True(probe.IsReady, probe.Message);
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            var config = new AccountingConnectorConfiguration
            {
                GatewayInstanceId = Gateway, DatabasePath = probe.DatabasePath, Prefix = prefix,
                TokenSha256 = AccountingConnectorConfiguration.Sha256(_token), SourceInstallationId = probe.SourceInstallationId, StoreGlobalId = probe.StoreGlobalId,
                Enabled = true, Mode = "SamePc"
            };
            config.Save(AppPaths.AccountingConnectorConfigurationPath);
            new AccountingConnectorSecretStore().SaveToken(_token);
            _gateway = new AccountingConnectorServer(config);
            // Run is started on a background thread that won't keep the test process alive. The
            // loop waits up to 50 × 100 ms = 5 s for the port to accept connections and returns
            // the configuration whether or not it does.
            new Thread(_gateway.Run) { IsBackground = true }.Start();
            for (int attempt = 0; attempt < 50 && !Listening(prefix); attempt++) Thread.Sleep(100);
            return config;
        }

        private static SqliteAccountingConnectionFactory AccountingDatabase()
        {
            // Migrates a fresh Accounting.db under the accounting root and inserts organization 1,
            // which the same-PC import test registers its connection for.
            var factory = new SqliteAccountingConnectionFactory(Path.Combine(Environment.GetEnvironmentVariable("NORVAFEN_ACCOUNTING_DATA_ROOT"), "Accounting.db"));
            new AccountingMigrationRunner(factory).ApplyPending(Now);
            using (var connection = factory.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO organizations(id,stable_uid,is_active,display_name,default_currency_code,created_at_utc,updated_at_utc) VALUES(1,'ORG-1',1,'ФОП Тест','UAH',@now,@now);";
                command.Parameters.AddWithValue("@now", Now.ToString("O"));
                command.ExecuteNonQuery();
            }
            return factory;
        }

        private static bool Listening(string prefix)
        {
            // Returns true once a TCP connect to the prefix's port succeeds. A refused connect
            // raises SocketException and counts as not listening.
            try { using (new TcpClient("127.0.0.1", new Uri(prefix).Port)) return true; }
            catch (SocketException) { return false; }
        }

        private static int FreePort()
        {
            // Binding port 0 lets the OS pick a free port. The listener is stopped at once and the
            // number is returned for a server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
