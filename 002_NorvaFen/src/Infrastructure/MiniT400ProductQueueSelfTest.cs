/*
 * Exercises the purchase-to-device product queue end to end against an isolated temporary database
 * and an in-memory device double. Purchase sessions are posted through Post, due jobs are read
 * from MiniT400ProductQueueRepository and processed by MiniT400Service, and each outcome is
 * verified by Check, which counts passes and throws on the first failure. Scenarios run in a fixed
 * order and share the database rows, the queue state and the Device's cards and counters, so each
 * step depends on what earlier steps left behind. The QA data-directory variable is swapped for
 * the run and restored in the finally block.
 */
namespace NorvaFen.Infrastructure;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

internal static class MiniT400ProductQueueSelfTest
{
    /// <summary>
    /// Reset to zero at the start of every Run and incremented only by passing Check calls, so
    /// after a failure it holds the number of checks that passed before the exception.
    /// </summary>
    internal static int AssertionCount { get; private set; }

    internal static void Run()
    {
        AssertionCount = 0;
        // A fresh GUID in "N" format gives every run its own directory and database file, so no
        // queue rows carry over between runs.
        var directory = Path.Combine(Path.GetTempPath(), "NorvaFen-MiniProducts-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // The previous value, possibly null, is kept so the finally block can put it back whether
        // the run passes or throws.
        var old = Environment.GetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY");
        try
        {
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", directory);
            // Both scopes are disposed before the finally block runs, so the test database and QA
            // licence are released before the environment variable is restored.
            using (Database.UseAutomatedTestDatabaseForCurrentContext(Path.Combine(directory, "test.db")))
            using (DesktopEntitlement.UseQaLicensed())
            {
                Database.Initialize();
                var settings = new MiniT400Settings { Enabled = true, PortName = "COM_TEST", AutoSyncPurchaseProducts = true, VerifyProductWrites = false };
                new MiniT400SettingsService().Save(settings);
                // Loading through a second service instance shows the setting came back from
                // storage rather than from the saved object.
                Check(new MiniT400SettingsService().Load().AutoSyncPurchaseProducts, "Auto setting roundtrip");
                var queue = new MiniT400ProductQueueRepository();
                var products = new ProductRepository();
                // Save returns the product id, and Post takes ids; the internal codes 98971 and
                // 98972 become the device card keys checked later.
                var a = products.Save(new Product { InternalCode = "98971", Name = "Вода тестова", UnitName = "шт", RetailPrice = 20m, IsActive = true }, 1, "SelfTest");
                var b = products.Save(new Product { InternalCode = "98972", Name = "Цукор тестовий", UnitName = "кг", RetailPrice = 35m, IsWeighted = true, IsActive = true }, 1, "SelfTest");
                Post(a, b);
                // One posting with two lines must leave exactly two job rows, one per product.
                Check(Scalar("SELECT COUNT(*) FROM mini_t400_product_jobs") == 2, "Posting atomically queued every product");

                // Both clocks are captured once so later offsets such as AddSeconds(299) and
                // AddMinutes(5) are measured from the same instant.
                var local = DateTime.Now; var utc = DateTime.UtcNow;
                var due = queue.Due(local, utc, 20);
                Check(due.Count == 2, "Due jobs from actual posting time");

                // Any ReadProducts call that starts at 98972 throws IOException, so only product
                // b's job fails while a's succeeds.
                var device = new Device { FailReadCode = 98972 };
                var service = new MiniT400Service(settings, _ => device);
                Check(service.ProcessProductJob(due.First(x => x.ProductId == a), local, utc), "New card confirmed");
                // Product a has no barcode, so the created card carrying 98971 as its barcode
                // shows the internal code is used instead; Writes == 1 proves a single device
                // write.
                Check(device.Writes == 1 && device.Cards[98971].Barcode == 98971, "New card barcode fallback");
                Check(!service.ProcessProductJob(due.First(x => x.ProductId == b), local, utc), "Partial failure retained");
                // A brand-new repository instance still sees one pending job, so the retained
                // failure lives in the database and not in the queue object.
                Check(new MiniT400ProductQueueRepository().Summary(local).Pending == 1, "Queue survives repository recreation");
                // At 299 seconds after the failure nothing is due, at 300 seconds one job is,
                // which pins the retry delay to exactly five minutes.
                Check(queue.Due(local, utc.AddSeconds(299), 20).Count == 0 && queue.Due(local, utc.AddMinutes(5), 20).Count == 1, "Exactly five-minute retry");
                device.FailReadCode = 0;
                // Clearing FailReadCode to 0 lets the retry read 98972 normally, since no read
                // here starts at code 0.
                Check(service.ProcessProductJob(queue.Due(local, utc.AddMinutes(5), 20).Single(), local, utc.AddMinutes(5)), "Weighted new product retried");
                Check(device.Cards[98972].IsWeighted && queue.Due(local, utc.AddHours(1), 20).Count == 0, "Finished queue no rescanning");
                var readsBeforeSkip = device.Reads;
                // due[0] was already confirmed, so reprocessing it must return false without
                // touching the device, shown by an unchanged Reads counter.
                Check(!service.ProcessProductJob(due[0], local, utc) && device.Reads == readsBeforeSkip, "Completed job causes no device I/O");

                // Recovery must leave both confirmed rows in place (still two rows) and reopen
                // none of them (zero pending).
                queue.RecoverToday(settings, local);
                Check(queue.Summary(local).Pending == 0 && Scalar("SELECT COUNT(*) FROM mini_t400_product_jobs") == 2, "Startup recovery does not reopen confirmed sessions");
                // These edits change card fields outside price and the low flag bits; the update
                // path must carry them through unchanged, as checked two steps later.
                var existing = device.Cards[98971]; existing.Department = 7; existing.Quantity1000 = 250; existing.Barcode = 4821234567890; existing.Name = "Назва каси"; existing.AdditionalFlags |= 0x40;
                var productA = products.GetById(a); productA.RetailPrice = 27m;
                // Saving a new price alone enqueues nothing; the fresh posting creates the single
                // due job read with the current UTC time.
                products.Save(productA, 1, "SelfTest"); var churnSession = Post(a); var churn = queue.Due(local, DateTime.UtcNow, 20).Single();
                Check(service.ProcessProductJob(churn, local, utc), "New posted session restarts worker");
                Check(device.Cards[98971].PriceUah == 27m && device.Cards[98971].Department == 7 && device.Cards[98971].Barcode == 4821234567890 && device.Cards[98971].Quantity1000 == 250 && (device.Cards[98971].AdditionalFlags & 0x40) != 0, "Preserved RRO fields");
                productA = products.GetById(a); productA.RetailPrice = 30m; products.Save(productA, 1, "SelfTest"); Post(a);
                var lostAckJob = queue.Due(local, DateTime.UtcNow, 20).Single();
                // With LostWriteAck set the device stores the card and then throws
                // TimeoutException, so the card is already updated while the service sees a
                // failure.
                device.LostWriteAck = true;
                Check(!service.ProcessProductJob(lostAckJob, local, utc) && queue.Summary(local).Pending == 1, "Lost ACK remains pending");
                var writesAfterLostAck = device.Writes;
                device.LostWriteAck = false;
                // Five minutes later the retry reads the card, finds the written values already
                // present and confirms with no extra write, shown by the unchanged Writes count.
                Check(service.ProcessProductJob(lostAckJob, local, utc.AddMinutes(5)) && device.Writes == writesAfterLostAck, "Lost ACK reconciled without duplicate write");

                productA = products.GetById(a); productA.RetailPrice = 32m; products.Save(productA, 1, "SelfTest"); Post(a);
                var stale = queue.Due(local, DateTime.UtcNow, 20).Single();
                // AfterWrite runs just after the card is stored and moves the catalog price to 34,
                // so the card holding 32 no longer matches the catalog when confirmation is
                // checked.
                device.AfterWrite = () => { var current = products.GetById(a); current.RetailPrice = 34m; products.Save(current, 1, "SelfTest"); };
                Check(!service.ProcessProductJob(stale, local, utc) && queue.Summary(local).Pending == 1, "Concurrent price change cannot confirm stale snapshot");
                device.AfterWrite = null;
                // The retry writes the catalog's 34 rather than the 32 that was current when the
                // session was posted.
                Check(service.ProcessProductJob(stale, local, utc.AddMinutes(5)) && device.Cards[98971].PriceUah == 34m, "Retry takes current catalog price not old session price");

                Post(b); var paused = queue.Due(local, DateTime.UtcNow, 20).Single();
                // GetStatus reports an open receipt, and the job must fail without any write.
                device.ReceiptOpen = true; var writesPause = device.Writes;
                Check(!service.ProcessProductJob(paused, local, utc) && writesPause == device.Writes, "No programming over open receipt");
                // Any nonzero mask returned by GetMonitorErrorMask must likewise defer the job
                // without writing.
                device.ReceiptOpen = false; device.Monitor = 0x08;
                Check(!service.ProcessProductJob(paused, local, utc) && writesPause == device.Writes, "Monitor error defers programming");
                device.Monitor = 0; Check(service.ProcessProductJob(paused, local, utc.AddMinutes(5)), "Transient status recovered");

                Post(a); var moved = queue.Due(local, DateTime.UtcNow, 20).Single();
                // A settings object with another port name stands in for a device change; the job
                // was queued under COM_TEST.
                var otherDevice = new MiniT400Settings { Enabled = true, PortName = "OTHER", AutoSyncPurchaseProducts = true };
                // Processing under a different device moves the job to the attention bucket
                // instead of failing it for a timed retry.
                Check(!new MiniT400Service(otherDevice, _ => device).ProcessProductJob(moved, local, utc) && queue.Summary(local).Attention == 1, "Changed device requires review");
                // Even an hour later an attention job is not due, so it cannot loop on its own.
                Check(queue.Due(local, utc.AddHours(1), 20).Count == 0, "Attention never endlessly retries");
                // Reject passes only if Retry throws UnauthorizedAccessException for a cashier
                // with no permissions; the admin call on the next line must succeed.
                Reject(() => queue.Retry(new[] { moved.Id }, new User { Id = 2, RoleCode = "Cashier", Permissions = [] }, settings), "Retry role guard");
                queue.Retry(new[] { moved.Id }, new User { Id = 1, RoleCode = "Admin" }, settings);
                Check(service.ProcessProductJob(moved, local, utc), "Reviewed retry");

                var collision = products.Save(new Product { InternalCode = "98973", Name = "Інший тестовий", UnitName = "шт", RetailPrice = 11m, IsActive = true }, 1, "SelfTest");
                Post(collision); var conflict = queue.Due(local, DateTime.UtcNow, 20).Single();
                // An existing card at 98973 with no product mapping and a different name and
                // barcode must still be matched by code alone.
                device.Cards[98973] = new MiniT400Product { Code = 98973, Name = "Стара назва каси", PriceKopecks = 100, Barcode = 123, AdditionalFlags = 1 };
                var writesBeforeConflict = device.Writes;
                // Exactly one write, and the check on the next line shows it kept the card's name
                // and barcode and set only the price (1100 kopecks read back as 11).
                Check(service.ProcessProductJob(conflict, local, utc) && device.Writes == writesBeforeConflict + 1, "Unmapped card matched by code despite different name and barcode");
                Check(device.Cards[98973].Name == "Стара назва каси" && device.Cards[98973].Barcode == 123 && device.Cards[98973].PriceUah == 11m, "Code match updates price while preserving device name and barcode");

                Post(b); var obsolete = queue.Due(local, DateTime.UtcNow, 20).Single();
                // Moving run_day to a past date turns the job into earlier-day work, which Due
                // skips and Summary counts as Older until an admin retries it.
                Execute("UPDATE mini_t400_product_jobs SET run_day='2001-01-01' WHERE id=" + obsolete.Id);
                Check(queue.Due(local, utc.AddDays(1), 20).Count == 0 && queue.Summary(local).Older == 1, "Previous days not scanned automatically");
                queue.Retry([obsolete.Id], new User { Id = 1, RoleCode = "Admin" }, settings);
                Check(queue.Due(local, DateTime.UtcNow, 20).Any(x => x.Id == obsolete.Id), "Old pending job can be explicitly retried");
                Check(service.ProcessProductJob(obsolete, local, utc), "Old reviewed job completes");

                var generationSession = Post(b);
                var generationJob = queue.Due(local, DateTime.UtcNow, 20).Single();
                using (var connection = Database.OpenConnection())
                using (var transaction = Database.BeginWriteTransaction(connection))
                {
                    // Cancelling runs inside a caller-owned write transaction; after commit the
                    // already fetched job object must not cause any device write.
                    MiniT400ProductQueueRepository.CancelSession(connection, transaction, generationSession);
                    transaction.Commit();
                }
                var writesBeforeCancelled = device.Writes;
                Check(!service.ProcessProductJob(generationJob, local, utc) && writesBeforeCancelled == device.Writes, "Unposted/cancelled work cannot write");
                string repostAt;
                using (var connection = Database.OpenConnection())
                using (var transaction = Database.BeginWriteTransaction(connection))
                {
                    var session = new PurchaseRepository().GetSessionById(generationSession);
                    repostAt = session.PostedAt!.Value.ToUniversalTime().ToString("o");
                    MiniT400ProductQueueRepository.EnqueueSession(connection, transaction, generationSession, 1, repostAt, settings);
                    transaction.Commit();
                }
                var replacement = queue.Due(local, DateTime.UtcNow, 20).Single();
                // Re-enqueueing produces a new generation, and processing with the earlier job
                // object must then fail, so a completion still in flight from the old generation
                // cannot confirm.
                Check(replacement.Generation != generationJob.Generation && !service.ProcessProductJob(generationJob, local, utc), "Repost generation rejects stale in-flight completion");
                Check(service.ProcessProductJob(replacement, local, utc), "New generation completes");

                var count = Scalar("SELECT COUNT(*) FROM mini_t400_product_jobs");
                // With auto sync off, posting must add no job rows, checked against the count
                // taken just before.
                settings.AutoSyncPurchaseProducts = false; new MiniT400SettingsService().Save(settings);
                Post(a);
                Check(Scalar("SELECT COUNT(*) FROM mini_t400_product_jobs") == count, "Disabled mode does not enqueue or bypass manual choice");
                // Switching auto sync back on and running recovery must schedule the session
                // posted while it was off.
                settings.AutoSyncPurchaseProducts = true; queue.RecoverToday(settings, local);
                Check(queue.Due(local, DateTime.UtcNow, 20).Count == 1, "Enabling mode recovers today's unscheduled posted session");
                var enableJob = queue.Due(local, DateTime.UtcNow, 20).Single();
                using (var connection = Database.OpenConnection())
                using (var transaction = Database.BeginWriteTransaction(connection))
                {
                    MiniT400ProductQueueRepository.EnqueueSession(connection, transaction, churnSession, 1, DateTime.UtcNow.ToString("o"), settings);
                    // The enqueue shares the caller's transaction, so rolling it back must leave
                    // only the one already due job.
                    transaction.Rollback();
                }
                Check(queue.Due(local, DateTime.UtcNow, 20).Count == 1, "Queue mutation rolled back with document transaction");
                // Fingerprint is taken around processing to show the sync path inserts or deletes
                // no rows in stock, purchase, payment, cash, sales or receipt tables.
                var fingerprint = Fingerprint();
                Check(service.ProcessProductJob(enableJob, local, utc), "Recovered session completes");
                Check(fingerprint == Fingerprint(), "Synchronization never changes stock, purchases, cash, payments or receipt state");

                new MiniT400SettingsService().Save(settings);
                Post(a); var expiringJob = queue.Due(local, DateTime.UtcNow, 20).Single();
                // The lambda passed to UseQaDecision captures this variable, so later assignments
                // change the decision the service sees mid-test.
                var access = new TrialAccessDecision { State = TrialAccessState.TrialExpired };
                int factoryCalls = 0;
                // The factory counts its calls; zero calls proves the device was never opened
                // while the trial was expired.
                var expiringService = new MiniT400Service(settings, _ => { factoryCalls++; return device; });
                using (DesktopEntitlement.UseQaDecision(() => access))
                {
                    var beforeReads = device.Reads; var beforeWrites = device.Writes;
                    Check(!expiringService.ProcessProductJob(expiringJob, local, utc) && factoryCalls == 0 && device.Reads == beforeReads && device.Writes == beforeWrites, "Expired trial never opens device");
                    Check(queue.Summary(local).Pending == 1, "Expired pause preserves pending job");
                    access = new TrialAccessDecision { State = TrialAccessState.TrialActive };
                    // Setting the card price to 100 kopecks makes it differ from the catalog, so
                    // the run would need a write if nothing stopped it.
                    device.Cards[98971].PriceKopecks = 100;
                    // The first device read flips access to expired, simulating a licence lapse
                    // between the read and the write.
                    device.AfterRead = () => access = new TrialAccessDecision { State = TrialAccessState.TrialExpired };
                    Check(!expiringService.ProcessProductJob(expiringJob, local, utc) && device.Writes == beforeWrites, "Expiry during slow preflight prevents programming");
                    Check(queue.Summary(local).Pending == 1, "Mid-preflight expiry does not discard work");
                    device.AfterRead = null;
                    access = new TrialAccessDecision { State = TrialAccessState.Licensed };
                    // Once licensed, the same preserved job completes with exactly one write.
                    Check(expiringService.ProcessProductJob(expiringJob, local, utc) && device.Writes == beforeWrites + 1, "Activated licence resumes preserved work");
                }

                // Continues on the same database, queue and device, so the code-matching scenarios
                // rely on the cards and products created above.
                RunCodeMatchingScenarios(products, queue, settings, service, device, local);
            }
        }
        finally { Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", old); }
    }

    /// <summary>
    /// Checks that products bind to device cards only by code: comparison, no-op confirmation,
    /// matching manual and background results, code collisions, and recovery limited to today's
    /// work on the current device.
    /// </summary>
    private static void RunCodeMatchingScenarios(ProductRepository products, MiniT400ProductQueueRepository queue, MiniT400Settings settings, MiniT400Service service, Device device, DateTime local)
    {
        var product = products.GetByInternalCodeExact("98973")!;
        product.Name = "Виправлена назва товару";
        product.Barcodes = ["4820000000011", "4820000000028"];
        products.Save(product, 1, "SelfTest");
        var productId = product.Id;
        // Removing the mapping row forces the comparison and later jobs to find the card by code
        // rather than by a stored link.
        Execute($"DELETE FROM mini_t400_product_map WHERE product_id={productId}");
        var comparison = service.BuildProductComparison(device.Cards.Values.ToList());
        Check(comparison.Single(row => row.ProductId == product.Id).Status == "Match", "Comparison ignores name and barcode differences");
        // A card under a different code with the same name and first barcode must appear as an
        // extra device-only row and leave the product reported as missing.
        var foreignSameValues = new MiniT400Product { Code = 98999, Name = product.Name, Barcode = 4820000000011, PriceKopecks = 1100 };
        comparison = service.BuildProductComparison([foreignSameValues]);
        Check(comparison.Single(row => row.ProductId == product.Id).Status == "MissingInRro" && comparison.Any(row => row.Status == "OnlyRro" && row.RroCode == 98999), "Same name/barcode on another code never binds a product");

        // Same sale values are one successful/no-op confirmation; the card is never reprogrammed.
        Post(product.Id);
        var matchJob = queue.Due(local, DateTime.UtcNow, 20).Single();
        var writesBeforeNoOp = device.Writes;
        Check(service.ProcessProductJob(matchJob, local, DateTime.UtcNow) && device.Writes == writesBeforeNoOp, "Rename/barcode edit with unchanged sale fields confirms without write");

        // Equivalent manual and background runs must produce identical final device cards.
        product = products.GetById(product.Id);
        // Price, unit and tax number all change, so this product's existing card must be updated.
        product.RetailPrice = 19m; product.UnitName = "кг"; product.MiniT400TaxNumber = 3; products.Save(product, 1, "SelfTest");
        var productB = products.Save(new Product { InternalCode = "98974", Name = "Новий товар для обох шляхів", UnitName = "шт", RetailPrice = 16m, Barcodes = ["4820000000035", "4820000000042"], IsActive = true }, 1, "SelfTest");
        var productC = products.Save(new Product { InternalCode = "98975", Name = "Назва NorvaFen без запису", UnitName = "шт", RetailPrice = 9m, IsActive = true }, 1, "SelfTest");
        // Product C gets a pre-existing card with a different name and barcode; the manual run
        // below counts exactly one unchanged product, which must be this card.
        device.Cards[98975] = new MiniT400Product { Code = 98975, Name = "Назва MINI без запису", Barcode = 999, PriceKopecks = 900, AdditionalFlags = (byte)MiniT400TaxGroups.ToProtocolGroup(2) };
        // A copy of the card before the manual push lets the device be restored so the background
        // path starts from the same state.
        var cardBeforeManual = Device.Clone(device.Cards[98973]);
        var purchaseSessionB = Post(product.Id, productB, productC);
        var writesBeforeManual = device.Writes;
        var manualResult = service.PushPostedPurchaseSession(purchaseSessionB, 1);
        // One create (98974), one update (98973) and one unchanged card must give exactly two
        // writes; the message carries the real counts for diagnosis.
        Check(manualResult.Created == 1 && manualResult.Updated == 1 && manualResult.Unchanged == 1 && device.Writes == writesBeforeManual + 2, $"Manual shared path: created={manualResult.Created}, updated={manualResult.Updated}, unchanged={manualResult.Unchanged}, writes={device.Writes - writesBeforeManual}");
        var manualSnapshot = new[] { 98973u, 98974u, 98975u }.ToDictionary(code => code, code => Device.Clone(device.Cards[code]));

        // The device and mappings are reset to their pre-manual state so the background jobs for
        // the same posting face identical input.
        device.Cards[98973] = cardBeforeManual;
        device.Cards.Remove(98974);
        Execute("DELETE FROM mini_t400_product_map WHERE product_id IN (" + product.Id + "," + productB + "," + productC + ")");
        var writesBeforeAutomatic = device.Writes;
        foreach (var job in queue.Due(local, DateTime.UtcNow, 20))
            Check(service.ProcessProductJob(job, local, DateTime.UtcNow), $"Background shared path confirms product {job.ProductId}");
        // Each final card is compared with the write data rebuilt from the manual snapshot, so
        // both paths must leave the same card values and also make two writes.
        Check(device.Writes == writesBeforeAutomatic + 2 && manualSnapshot.All(pair => MiniT400ProtocolClient.ProductMatchesWriteData(device.Cards[pair.Key], MiniT400ProtocolClient.BuildExistingProductUpdateData(pair.Value, pair.Value.PriceUah, pair.Value.IsWeighted, MiniT400TaxGroups.ToTaxNumber(pair.Value.TaxGroup)))), "Manual and background produce identical complete device cards");
        // Of product B's two barcodes the first is stored on its single card, and no card appears
        // at the foreign code 98999.
        Check(device.Cards[98974].Barcode == 4820000000035 && !device.Cards.ContainsKey(98999), "New product with multiple barcodes creates one card by internal code");

        // A foreign code is rejected before device I/O and retains one explicit review item until it clears.
        Execute("DELETE FROM mini_t400_product_map WHERE product_id=" + productB);
        // Mapping product C to 98974, the code that belongs to product B, creates a saved
        // collision before B is posted again.
        new MiniT400Repository().UpsertProductMap(productC, 98974, "SelfTest");
        Post(productB);
        var conflict = queue.Due(local, DateTime.UtcNow, 20).Single();
        var writes = device.Writes; var reads = device.Reads;
        // Unchanged Reads and Writes show the collision is detected before any device call.
        Check(!service.ProcessProductJob(conflict, local, DateTime.UtcNow) && device.Writes == writes && device.Reads == reads, "Code owned by another product is blocked before device I/O");
        var savedConflictSession = conflict.SessionId;
        var manualConflict = false;
        try { service.PushPostedPurchaseSession(savedConflictSession, 1); }
        catch (InvalidOperationException) { manualConflict = true; }
        Check(manualConflict && device.Writes == writes && device.Reads == reads, "Manual path also rejects saved code collision");
        // Recovery must not reopen this job; it stays the single attention item until the mapping
        // is cleared.
        queue.RecoverToday(settings, local);
        Check(queue.Summary(local).Attention == 1 && queue.Due(local, DateTime.UtcNow, 20).Count == 0, "Recovery never reopens an actual code collision");
        Execute("DELETE FROM mini_t400_product_map WHERE product_id=" + productC);
        queue.Retry(new[] { conflict.Id }, new User { Id = 1, RoleCode = "Admin" }, settings);
        // After the conflicting mapping is deleted and an admin retries, the same job object
        // completes.
        Check(service.ProcessProductJob(conflict, local, DateTime.UtcNow), "Explicitly reviewed code conflict can finish");

        Post(product.Id, productB, productC);
        var failedJobs = queue.Due(local, DateTime.UtcNow, 20);
        var failedToday = failedJobs.Single(x => x.ProductId == product.Id);
        var failedOldDay = failedJobs.Single(x => x.ProductId == productB);
        var failedOtherDevice = failedJobs.Single(x => x.ProductId == productC);
        // Each job is failed with a name or barcode mismatch reason and the last argument true;
        // the later Summary checks count these jobs as attention items.
        foreach (var job in failedJobs)
            queue.Fail(job, DateTime.UtcNow, "Незіставлена картка MINI має іншу назву або штрихкод. Перевірте відповідність вручну.", true);
        // One failed job is moved to an earlier day and another to a different device key, so only
        // the remaining one is today's work for this device.
        Execute("UPDATE mini_t400_product_jobs SET run_day='2001-01-01' WHERE id=" + failedOldDay.Id);
        Execute("UPDATE mini_t400_product_jobs SET device_key='OTHER' WHERE id=" + failedOtherDevice.Id);
        var beforeRecovery = Fingerprint();
        queue.RecoverToday(settings, local);
        var recovered = queue.Due(local, DateTime.UtcNow, 20).Single();
        // Recovery reopens today's job under a new generation, and the earlier job object is then
        // rejected.
        Check(recovered.Id == failedToday.Id && recovered.Generation != failedToday.Generation && !service.ProcessProductJob(failedToday, local, DateTime.UtcNow), "Today's obsolete name/barcode failure recovered with a fresh generation");
        // The two moved jobs stay in attention, and the row counts from Fingerprint are unchanged
        // by recovery.
        Check(queue.Summary(local).Attention == 2 && beforeRecovery == Fingerprint(), "Recovery leaves old days, other devices and business data unchanged");
        Check(service.ProcessProductJob(recovered, local, DateTime.UtcNow), "Recovered card confirms by code");
        queue.RecoverToday(settings, local);
        Check(queue.Due(local, DateTime.UtcNow, 20).Count == 0, "Startup recovery never reopens confirmed work");
        // Only this explicit admin retry brings the earlier-day and other-device jobs back;
        // processing them leaves nothing pending or in attention.
        queue.Retry(new[] { failedOldDay.Id, failedOtherDevice.Id }, new User { Id = 1, RoleCode = "Admin" }, settings);
        foreach (var job in queue.Due(local, DateTime.UtcNow, 20))
            service.ProcessProductJob(job, local, DateTime.UtcNow);
        Check(queue.Summary(local).Pending == 0 && queue.Summary(local).Attention == 0, "Only explicit review resumes old days or changed devices");
    }

    /// <summary>
    /// Creates a purchase for warehouse 1 dated today, adds one line per product id (quantity 1,
    /// cost 5, catalog retail price and tax number), saves and posts the session, and returns its
    /// id; with auto sync on, posting enqueues one job per line. An unknown id fails at
    /// product!.Id.
    /// </summary>
    private static long Post(params long[] ids)
    {
        var repository = new PurchaseRepository();
        var purchaseId = repository.CreatePurchase(new Purchase { WarehouseId = 1, DocumentDate = DateTime.Today }, 1);
        var sessionId = repository.CreateDraftSession(purchaseId, 1);
        var session = repository.GetSessionById(sessionId);
        foreach (var id in ids)
        {
            var product = new ProductRepository().GetById(id);
            session.Items.Add(new PurchaseItem { ProductId = product!.Id, InternalCode = product.InternalCode, ProductName = product.Name, UnitName = product.UnitName, Quantity = 1, UnitCost = 5m, RetailPrice = product.RetailPrice, CurrentRetailPrice = product.RetailPrice, MiniT400TaxNumber = product.MiniT400TaxNumber });
        }
        repository.SaveDraftSession(session, 1);
        repository.PostSession(sessionId, 1, null, null);
        return sessionId;
    }
    /// <summary>
    /// Opens a new connection per call and converts the first column of the first row to long; used
    /// for COUNT(*) queries.
    /// </summary>
    private static long Scalar(string sql) { using var connection = Database.OpenConnection(); using var command = connection.CreateCommand(); command.CommandText = sql; return Convert.ToInt64(command.ExecuteScalar()); }
    /// <summary>
    /// Runs raw SQL on its own connection; callers only splice numeric ids into the text.
    /// </summary>
    private static void Execute(string sql) { using var connection = Database.OpenConnection(); using var command = connection.CreateCommand(); command.CommandText = sql; command.ExecuteNonQuery(); }
    /// <summary>
    /// Joins the row counts of these tables with "|", for example "5|12|...", so any inserted or
    /// deleted row in them changes the string.
    /// </summary>
    private static string Fingerprint() => string.Join("|", new[] { "stock_movements", "purchase_items", "purchase_sessions", "supplier_payments", "cash_movements", "sales", "mini_t400_receipts" }.Select(t => Scalar("SELECT COUNT(*) FROM " + t).ToString(CultureInfo.InvariantCulture)));
    /// <summary>
    /// Throws on the first false condition with a "Mini products: " prefix; only passing checks
    /// increase AssertionCount.
    /// </summary>
    private static void Check(bool success, string message) { if (!success) throw new InvalidOperationException("Mini products: " + message); AssertionCount++; }
    /// <summary>
    /// Succeeds only when the action throws UnauthorizedAccessException; any other exception
    /// propagates, and no exception throws InvalidOperationException with the name. It does not
    /// change AssertionCount.
    /// </summary>
    private static void Reject(Action action, string name) { try { action(); } catch (UnauthorizedAccessException) { return; } throw new InvalidOperationException(name); }
    /// <summary>
    /// In-memory device double keyed by card code, with counters and switches the scenarios use to
    /// inject failures and observe I/O.
    /// </summary>
    private sealed class Device : IMiniT400ProductClient
    {
        internal readonly Dictionary<uint, MiniT400Product> Cards = new();
        /// <summary>
        /// FailReadCode makes reads starting at that code throw; Monitor is returned as the monitor
        /// error mask.
        /// </summary>
        internal uint FailReadCode, Monitor;
        /// <summary>
        /// Incremented on every read or write attempt, including the ones that then throw, so tests
        /// can prove that no I/O happened.
        /// </summary>
        internal int Reads, Writes;
        internal bool LostWriteAck, ReceiptOpen;
        /// <summary>
        /// Hooks run after a read or write, letting a scenario change catalog or licence state at
        /// that exact moment.
        /// </summary>
        internal Action? AfterWrite, AfterRead;
        /// <summary>
        /// Always reports connected; only the receipt flag varies.
        /// </summary>
        public MiniT400Status GetStatus() => new() { Connected = true, ReceiptOpen = ReceiptOpen };
        public uint GetMonitorErrorMask() => Monitor;
        /// <summary>
        /// Looks up only the `from` code and ignores `to`, returning at most one card as a clone so
        /// callers cannot change the stored card.
        /// </summary>
        public List<MiniT400Product> ReadProducts(uint from, uint to)
        {
            Reads++; if (from == FailReadCode) throw new IOException("Synthetic disconnected device");
            var result = Cards.TryGetValue(from, out var found) ? [Clone(found)] : new List<MiniT400Product>();
            AfterRead?.Invoke(); return result;
        }

        /// <summary>
        /// Replaces the whole card, with quantity 1000 and flags built from the tax group plus 8
        /// for weighted and 32 for the noQuantity flag.
        /// </summary>
        public void UpsertProduct(uint code, string name, decimal price, ulong barcode, bool weighted, int tax, int department, bool noQuantity)
        {
            Writes++;
            Cards[code] = new MiniT400Product { Code = code, Name = name, Barcode = barcode, PriceKopecks = MiniT400ProtocolClient.ToKopecksForProductQueue(price), Department = (byte)department, Quantity1000 = 1_000, AdditionalFlags = (byte)(MiniT400TaxGroups.ToProtocolGroup(tax) | (weighted ? 8 : 0) | (noQuantity ? 32 : 0)) };
            // The lost-ACK throw comes after the card is stored, so device state and the caller's
            // view differ.
            AfterWrite?.Invoke(); if (LostWriteAck) throw new TimeoutException("Synthetic lost ACK after commit");
        }
        /// <summary>
        /// Keeps every field of the existing card except the price and the low four flag bits,
        /// which become the tax group plus 8 when weighted; for example flags 0x4F keep only 0x40
        /// before the new bits are ORed in.
        /// </summary>
        public void UpdateExistingProductForNorvafen(MiniT400Product existing, decimal price, bool weighted, int tax)
        {
            Writes++;
            var updated = Clone(existing);
            updated.PriceKopecks = MiniT400ProtocolClient.ToKopecksForProductQueue(price);
            updated.AdditionalFlags = (byte)((existing.AdditionalFlags & unchecked((byte)~0b1111)) | MiniT400TaxGroups.ToProtocolGroup(tax) | (weighted ? 8 : 0));
            Cards[updated.Code] = updated;
            AfterWrite?.Invoke(); if (LostWriteAck) throw new TimeoutException("Synthetic lost ACK after commit");
        }
        /// <summary>
        /// Copies all seven card fields so the stored card, the returned cards and the snapshots
        /// are separate objects.
        /// </summary>
        internal static MiniT400Product Clone(MiniT400Product p) => new() { Code = p.Code, Name = p.Name, Barcode = p.Barcode, PriceKopecks = p.PriceKopecks, Department = p.Department, Quantity1000 = p.Quantity1000, AdditionalFlags = p.AdditionalFlags };
        public void Dispose() { }
    }
}
