/*
 * Runs sales and native PRRO records through the fiscal code in a temporary SQLite database, with
 * a forced active trial and a process-wide data directory set in the constructor and undone in
 * Dispose. ProductInStock stocks a product through a posted purchase, and PostSale sells two units
 * of it into an open cash shift, so the CheckBox and MiniT400 facts get a real sale id. Those
 * facts then check the stored fiscal status. The later facts write PRRO rows directly and check
 * how the repositories, outcome projection and startup recovery treat them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;
using NorvaFen.Stubs;
using Xunit;

namespace NorvaFen.Tests
{
    /// <summary>
    /// A sale posted in the shop, fiscalised through CheckBox and MINI-T400 against their
    /// stand-ins, in a throwaway database with the trial active; and an AED read from the
    /// e-excise sandbox stand-in.
    /// </summary>
    [Collection("Shop data directory")]
    public class FiscalFlowTests : IDisposable
    {
        /// <summary>
        /// The N-format Guid gives each test instance its own root, so database and data files
        /// never collide between facts.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "norvafen-fiscal-" + Guid.NewGuid().ToString("N"));
        private readonly IDisposable _database;
        private readonly IDisposable _trial;

        public FiscalFlowTests()
        {
            Directory.CreateDirectory(_root);
            // This variable is process-wide; the collection attribute keeps classes in the same
            // collection from running at once and overwriting it.
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", Path.Combine(_root, "data"));
            _database = Database.InitializeAutomatedTestDatabaseForCurrentContext(Path.Combine(_root, "fiscal.db"));
            // The handle returned here is disposed first in Dispose; until then the factory's
            // seven-day TrialActive decision is used.
            _trial = DesktopEntitlement.UseQaDecision(() => new TrialAccessDecision
            {
                State = TrialAccessState.TrialActive, ExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(7), Remaining = TimeSpan.FromDays(7)
            });
        }

        /// <summary>
        /// Teardown order matters: the trial and database are released, the variable is cleared,
        /// then pooled connections are closed so the directory delete does not hit an open
        /// fiscal.db.
        /// </summary>
        public void Dispose()
        {
            _trial.Dispose();
            _database.Dispose();
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", null);
            SqliteConnection.ClearAllPools();
            // Delete failures are swallowed so a leftover locked file cannot fail an otherwise
            // passing test.
            try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Returns a product with ten units in warehouse 1. Cost is half of retail (price 20 gives
        /// cost 10 and markup 100), so three two-unit sales in one fact stay within stock.
        /// </summary>
        private static long ProductInStock(string code, decimal price)
        {
            long productId = new ProductRepository().Save(new Product
            { InternalCode = code, Name = "Товар " + code, UnitName = "шт", IsActive = true, PurchasePrice = price / 2, RetailPrice = price, MiniT400TaxNumber = 2 }, 1, "test");
            var purchases = new PurchaseRepository();
            long purchase = purchases.CreatePurchase(new Purchase { WarehouseId = 1, SupplierName = "Постачальник", DocumentDate = DateTime.Today }, 1);
            long session = purchases.CreateDraftSession(purchase, 1);
            PurchaseSession draft = purchases.GetSessionById(session);
            draft.Items = new List<PurchaseItem> { new PurchaseItem
            { ProductId = productId, InternalCode = code, ProductName = "Товар " + code, UnitName = "шт", Quantity = 10, UnitCost = price / 2,
              RetailPrice = price, CurrentRetailPrice = price, MarkupPercent = 100m, MiniT400TaxNumber = 2 } };
            // The draft must be saved with its items before PostSession, which posts the stored
            // session by id.
            purchases.SaveDraftSession(draft, 1);
            purchases.PostSession(session, 1);
            return productId;
        }

        /// <summary>
        /// Sells two units paid in cash at price * 2 (20 gives 40), so payment matches the total;
        /// the two flags are passed straight to PostSale.
        /// </summary>
        private static long PostSale(long productId, string code, decimal price, bool checkBox, bool mini)
        {
            // The shift is opened only if none is open, so later sales in the same fact reuse it.
            if (new CashRepository().GetOpenShift(1) == null) new CashRepository().OpenShift(1, 0m, 1);
            return new SaleRepository().PostSale(new Sale
            {
                WarehouseId = 1, CashRegisterId = 1,
                Items = new List<SaleItem> { new SaleItem { ProductId = productId, InternalCode = code, ProductName = "Товар " + code, UnitName = "шт", Quantity = 2, UnitPrice = price } },
                Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = price * 2 } }
            }, 1, checkBox, mini);
        }

        [Fact]
        public void CheckBoxSaleIsFiscalisedAndARefusedOrFailedSendIsKeptForItsOwnRetry()
        {
            long productId = ProductInStock("98881", 20m);
            using (var server = new CheckBoxServerStandIn("licence", "1234"))
            {
                Environment.SetEnvironmentVariable("NORVAFEN_CHECKBOX_API_URL", server.BaseUrl);
                try
                {
                    var api = new CheckBoxApiService(new CheckBoxSettings { Enabled = true }, new CheckBoxSecrets { LicenseKey = "licence", CashierPinCode = "1234" });
                    var processor = new FiscalReceiptProcessor(() => api);
                    var fiscal = new FiscalRepository();

                    // No CheckBox shift has been recorded yet, so this first sale is expected to
                    // be refused and stored as NeedsReview.
                    long refused = PostSale(productId, "98881", 20m, true, false);
                    var noShift = processor.TryFiscalizeSaleAsync(refused, true).Result;
                    Assert.True(noShift.NeedsReview);
                    Assert.Equal("NeedsReview", fiscal.GetForSale(refused).Status);

                    // Opens a shift on the server and stores it locally, which lets the next sale
                    // fiscalise.
                    fiscal.UpsertShift(api.OpenShiftAsync().Result, null);
                    long sale = PostSale(productId, "98881", 20m, true, false);
                    var done = processor.TryFiscalizeSaleAsync(sale, true).Result;
                    Assert.True(done.IsFiscalized, done.Message);
                    var record = fiscal.GetForSale(sale);
                    Assert.Equal("Done", record.Status);
                    Assert.False(string.IsNullOrEmpty(record.FiscalCode));
                    // The stored request body must carry the product code sent to the server.
                    Assert.Contains("98881", record.RequestJson);

                    // Port 1 on loopback takes no connections, and the five-second timeout keeps
                    // the failed send short; the outcome must be Retry, not NeedsReview.
                    long lost = PostSale(productId, "98881", 20m, true, false);
                    var offline = new FiscalReceiptProcessor(() => new CheckBoxApiService(new CheckBoxSettings { Enabled = true, TimeoutSeconds = 5 },
                        new CheckBoxSecrets { LicenseKey = "licence", CashierPinCode = "1234" }));
                    Environment.SetEnvironmentVariable("NORVAFEN_CHECKBOX_API_URL", "http://127.0.0.1:1");
                    Assert.Equal("Retry", offline.TryFiscalizeSaleAsync(lost, true).Result.Status);
                    // The request stored by the failed attempt is captured so the retry can be
                    // compared with it.
                    string frozen = fiscal.GetForSale(lost).RequestJson;
                    Environment.SetEnvironmentVariable("NORVAFEN_CHECKBOX_API_URL", server.BaseUrl);
                    Assert.True(processor.TryFiscalizeSaleAsync(lost, true).Result.IsFiscalized);
                    // The retry must reuse the stored request unchanged instead of rebuilding it.
                    Assert.Equal(frozen, fiscal.GetForSale(lost).RequestJson);
                    // Two receipts reached the server, one for the Done sale and one for the
                    // retried sale. The refused sale and the failed send created none, and the
                    // retry did not duplicate.
                    Assert.Equal(2, server.ReceiptsCreated);
                }
                finally { Environment.SetEnvironmentVariable("NORVAFEN_CHECKBOX_API_URL", null); }
            }
        }

        [Fact]
        public void MiniT400SaleIsPrintedAndARefusedReceiptGoesToReview()
        {
            long productId = ProductInStock("101", 25m);
            using (var device = new MiniT400DeviceStandIn())
            {
                // The card price 2500 matches the sale price 25 written in hundredths.
                device.AddCard(101, "Товар 101", 2500, 1);
                var settings = new MiniT400Settings { Enabled = true, FiscalizeSales = true, PortName = device.PortName, ReadTimeoutMs = 2000, WriteTimeoutMs = 2000 };
                // The third argument is a no-op action.
                var service = new MiniT400Service(settings, s => new MiniT400ProtocolClient(s), _ => { });

                long refused = PostSale(productId, "101", 25m, false, true);
                // Set after the sale is posted, so only the fiscalisation step meets the refused
                // command.
                device.RefuseCommand = "OB";
                var refusedResult = service.FiscalizeSale(refused);
                Assert.True(refusedResult.NeedsReview, refusedResult.Message);
                Assert.Equal("NeedsReview", new MiniT400Repository().GetForSale(refused).Status);
                // A refused receipt must not advance the device counter.
                Assert.Equal(0u, device.Counter);

                long sale = PostSale(productId, "101", 25m, false, true);
                var printed = service.FiscalizeSale(sale);
                Assert.True(printed.Success, printed.Message);
                // Receipt number 1 follows from the counter still being 0 after the refusal.
                Assert.Equal(1u, printed.ReceiptNumberAfter);
                Assert.Equal("Done", new MiniT400Repository().GetForSale(sale).Status);
            }
        }

        [Fact]
        public void EExciseDocumentIsReadWithItsValidationAndAnUnknownOneIsRefused()
        {
            const string eo = "11111111-1111-1111-1111-111111111111";
            const string aed = "88888888-8888-8888-8888-888888888888";
            var sandbox = new EExciseSandboxStandIn("token", eo);
            sandbox.AddDocument(aed, "AED-1", "22222222-2222-2222-2222-222222222222", "STAMP-1");
            // The service gets its repository, a client factory bound to the sandbox, and a token
            // provider returning the same token the sandbox expects.
            var service = new EExciseService(new EExciseRepository(), () => new EExciseSandboxClient("token", sandbox, 30), () => "token");
            var inspection = service.ReadDocumentValidationAsync(eo, aed, CancellationToken.None).Result;
            Assert.Equal("AED-1", inspection.Document.Number);
            Assert.True(inspection.Result.NumberMatched);
            Assert.Equal(1, inspection.Result.TotalErrors);
            // Result wraps a task fault in an AggregateException, which is why the next line looks
            // at InnerException first.
            var missing = Assert.ThrowsAny<Exception>(() => service.InspectDocumentAsync(eo, "99999999-9999-9999-9999-999999999999", CancellationToken.None).Result);
            Assert.Contains("XTRACE_HTTP_404", missing.InnerException?.Message ?? missing.Message);
        }

        [Fact]
        public void NativePrroJobIdentityIsStoredAndReadBackUnderTheMachineCulture()
        {
            // Finnish writes times with dots (10.15.00); the stored text must still read back.
            var culture = Thread.CurrentThread.CurrentCulture;
            // The previous culture is restored in finally so later facts on this thread are
            // unaffected.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fi-FI");
            try
            {
                // Milliseconds are included, so the round trip must keep sub-second precision as
                // well as parse the text.
                var local = new DateTime(2026, 12, 14, 10, 15, 0, 123);
                var identity = new PrroNativeFiscalJobIdentityRepository().Capture(new NorvaFen.Infrastructure.Prro.PrroNativeFiscalJobIdentityCaptureRequest
                { FiscalJobId = 1, StoreId = 1, FiscalProfileId = 1, SourceKind = "Sale", SourceId = 1, DocumentLocalTime = local }, DateTime.UtcNow);
                Assert.Equal(local, identity.DocumentLocalTime);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void AnOpenPrroEnvelopeUpsertedAgainTakesTheNewLocalNumber()
        {
            // The same FiscalJobId is upserted twice; the second write must update the row, not be
            // ignored.
            var repo = new PrroFiscalChainRepository();
            var row = new PrroCheckEnvelopeRecord { FiscalJobId = 3, StoreId = 1, FiscalProfileId = 1, OperationType = "Sale", State = "Blocked" };
            repo.UpsertEnvelope(row);
            row.CheckLocalNumber = 5; row.State = "Ready";
            repo.UpsertEnvelope(row);
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT check_local_number FROM prro_native_check_envelopes WHERE fiscal_job_id=3;";
                // SQLite returns integers as Int64, so the expected value is 5L.
                Assert.Equal(5L, cmd.ExecuteScalar());
            }
        }

        /// <summary>A native PRRO receipt whose submission and chain reservation are already final.</summary>
        private static void NativeReceipt(long job, long store, int local, string sha, string state, string chainState)
        {
            // The repositories create their tables when constructed.
            new PrroNativeSubmissionRepository(); new PrroNativeChainRepository();
            // Both rows share one job, store and local number, so submission and chain reservation
            // describe the same receipt.
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // Two inserts run in one command. The store id also fills fiscal_profile_id and
                // the job id fills source_id.
                cmd.CommandText = "INSERT INTO prro_native_submission_documents(fiscal_job_id,store_id,fiscal_profile_id,source_kind,source_id,document_uid,local_number,document_type_code,fiscal_number,xml_sha256,xml_bytes,state,prepared_at,updated_at) VALUES(@job,@store,@store,'Sale',@job,'UID',@local,0,'4000002411',@sha,x'00',@state,'2026-01-01','2026-01-01');"
                    + "INSERT INTO prro_native_chain_reservations(fiscal_profile_id,fiscal_job_id,shift_generation,kind,local_number,prepared_xml_sha256,state,reserved_at,updated_at) VALUES(@store,@job,1,'Sale',@local,@sha,@chain,'2026-01-01','2026-01-01');";
                cmd.Parameters.AddWithValue("@job", job); cmd.Parameters.AddWithValue("@store", store); cmd.Parameters.AddWithValue("@local", local);
                cmd.Parameters.AddWithValue("@sha", sha); cmd.Parameters.AddWithValue("@state", state); cmd.Parameters.AddWithValue("@chain", chainState);
                cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void ProjectingAnEarlierAcceptedReceiptAgainKeepsTheShiftAtTheLaterOne()
        {
            // Job 2 is accepted at local number 1, earlier than the shift's last accepted number
            // saved below.
            NativeReceipt(2, 1, 1, new string('a', 64), "Accepted", "Accepted");
            var shifts = new PrroNativeShiftStateRepository();
            // The shift already records local number 2 with a different hash.
            shifts.Save(new PrroNativeShiftSnapshot { FiscalProfileId = 1, State = "Open", LastAcceptedLocalNumber = 2, LastAcceptedXmlSha256 = new string('b', 64) });
            new PrroNativeOutcomeProjectionService(new PrroNativeSubmissionRepository(), new PrroNativeChainRepository(), shifts).Project(2, DateTime.UtcNow);
            // Projecting the older receipt must not move the shift back from 2 to 1 or replace its
            // hash.
            Assert.Equal(2, shifts.Get(1).LastAcceptedLocalNumber);
            Assert.Equal(new string('b', 64), shifts.Get(1).LastAcceptedXmlSha256);
        }

        [Fact]
        public void StartupRecoveryOfOneStoreIgnoresAnotherStoresReviewReservation()
        {
            // Store 2's reservation is left in NeedsReview while its submission is Accepted.
            NativeReceipt(5, 2, 1, new string('c', 64), "Accepted", "NeedsReview");
            var submissions = new PrroNativeSubmissionRepository();
            var chain = new PrroNativeChainRepository();
            var recovery = new PrroNativeStartupRecoveryCoordinator(submissions, chain, new PrroNativePreparationRecoveryService(chain, submissions),
                new PrroNativeOutcomeProjectionService(submissions, chain, new PrroNativeShiftStateRepository()));
            // Recovery for store 1 must report READY, because store 2's review reservation is
            // outside its scope.
            Assert.Equal("READY", recovery.Run(1, DateTime.UtcNow).Status);
        }
    }
}
