/*
 * Runs an end-to-end check of fiscal receipt completion under an expiring trial, against a
 * throwaway SQLite database in a fresh temp directory. While the injected trial decision is active
 * it seeds a product, a posted purchase, an open cash shift, sales, a return and provider shift
 * mirrors. It then reassigns that same captured decision to expired and asserts which fiscal work
 * may still finish, which is blocked, and which database statements the restricted connections
 * refuse. FakeClient remembers the first payload for each request id and can throw after recording
 * one, so retries can be proven to resend the stored snapshot without creating a second provider
 * document. A count-and-sum fingerprint taken just before expiry must be unchanged at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    internal static class TrialCheckboxCompletionSelfTest
    {
    /// <summary>
    /// Run resets this and every Require, including those made through Reject, adds one, so after a
    /// passing run it holds the number of checks made.
    /// </summary>
    internal static int AssertionCount { get; private set; }
    /// <summary>
    /// Throws on the first false condition, so a run stops at the first failed check with its
    /// reason in the message.
    /// </summary>
    private static void Require(bool value, string reason)
    {
        AssertionCount++;
        if (!value) throw new InvalidOperationException("Trial Checkbox QA: " + reason);
    }

    /// <summary>
    /// Passes when the action throws any exception, whatever its type. The Require(false) sits
    /// outside the try, so its own exception is not swallowed by the catch. A throwing action
    /// counts exactly one assertion because the catch returns first.
    /// </summary>
    private static void Reject(Action action, string reason)
    {
        try { action(); }
        catch { Require(true, reason); return; }
        Require(false, reason);
    }

    internal static void Run()
    {
        AssertionCount = 0;
        // A new GUID per run keeps each run's database separate from earlier runs.
        string dir = Path.Combine(Path.GetTempPath(),
            "NorvaFen-trial-checkbox-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The previous value is kept so the finally block can restore it, even when it was unset
        // (null).
        string old = Environment.GetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY");
        try
        {
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", dir);
            using (Database.InitializeAutomatedTestDatabaseForCurrentContext(Path.Combine(dir, "qa.db")))
            {
                // The lambda passed to UseQaDecision captures this variable, not its current
                // object, so the reassignment to an expired decision further down changes what the
                // entitlement check sees from then on.
                var decision = new TrialAccessDecision
                {
                    State = TrialAccessState.TrialActive,
                    ExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(7),
                    Remaining = TimeSpan.FromDays(7)
                };
                using (DesktopEntitlement.UseQaDecision(() => decision))
                {
                    // Saved before any sale is posted, so every sale below is made with Checkbox
                    // fiscalization enabled.
                    var checkboxSettings = new CheckBoxSettings
                    { Enabled=true, AutoFiscalizeSales=true };
                    new CheckBoxSettingsService().Save(checkboxSettings);
                    var products = new ProductRepository();
                    // The code "98881" is what later checks search for in the stored request JSON.
                    long productId = products.Save(new Product
                    { InternalCode="98881", Name="Checkbox QA", UnitName="шт",
                      IsActive=true, PurchasePrice=10m, RetailPrice=20m }, 1, "QA");
                    var purchases = new PurchaseRepository();
                    // Posts a purchase of 100 units at cost 10, so the sales below have received
                    // quantity to sell from.
                    long purchase = purchases.CreatePurchase(new Purchase
                    { WarehouseId=1, SupplierName="QA", DocumentDate=DateTime.Today }, 1);
                    long session = purchases.CreateDraftSession(purchase, 1);
                    PurchaseSession draft = purchases.GetSessionById(session);
                    draft.Items = new List<PurchaseItem> { new PurchaseItem
                    { ProductId=productId, InternalCode="98881", ProductName="Checkbox QA",
                      UnitName="шт", Quantity=100, UnitCost=10m, RetailPrice=20m,
                      CurrentRetailPrice=20m, MarkupPercent=100m, MiniT400TaxNumber=2 } };
                    purchases.SaveDraftSession(draft, 1);
                    purchases.PostSession(session, 1);
                    var cash = new CashRepository();
                    // Register 1's open shift; its Id is used to link provider shift mirrors to a
                    // local shift.
                    cash.OpenShift(1, 100m, 1);
                    CashShift localShift = cash.GetOpenShift(1);
                    // Each call sells one unit at 20, paid 20 in cash. The boolean goes to
                    // PostSale as the queue flag; the test relies on false leaving no fiscal
                    // receipt row, as asserted for notQueuedSale further down.
                    Func<bool, long> postSale = queue => new SaleRepository().PostSale(new Sale
                    { WarehouseId=1, CashRegisterId=1,
                      Items=new List<SaleItem> { new SaleItem { ProductId=productId,
                        InternalCode="98881", ProductName="Checkbox QA", UnitName="шт",
                        Quantity=1, UnitPrice=20m } },
                      Payments=new List<Payment> { new Payment
                      { PaymentType="Cash", Amount=20m } } },
                      1, queue, false);
                    var fiscal = new FiscalRepository();
                    var fake = new FakeClient();
                    int factories = 0;
                    // The factory counts each client request, so comparing factories before and
                    // after a call shows whether the processor opened a client at all.
                    var processor = new FiscalReceiptProcessor(() => { factories++; return fake; });

                    long sale = postSale(true);
                    // The fake records this payload and increments Created, then throws. This
                    // imitates a provider that committed the receipt but whose reply never
                    // arrived, and the processor must report Retry.
                    fake.LoseNextResponse = true;
                    Require(processor.TryFiscalizeSaleAsync(sale, true).GetAwaiter().GetResult()
                        .Status == "Retry", "lost sale reply not recoverable");
                    FiscalReceiptRecord lostRecord = fiscal.GetForSale(sale);
                    string savedSale = lostRecord.RequestJson;
                    // The request must be stored and the attempt counted before the client call. A
                    // single attempt means AttemptCount is exactly 1.
                    Require(lostRecord.AttemptCount == 1 && savedSale.Contains("98881"),
                        "request not persisted before side effect");
                    // Left unqueued so that, after expiry, it can serve as a fresh job that must
                    // be blocked.
                    long notQueuedSale = postSale(false);
                    // Fiscalized successfully so the return below has an original receipt to refer
                    // to.
                    long originalSale = postSale(true);
                    Require(processor.TryFiscalizeSaleAsync(originalSale, true).GetAwaiter()
                        .GetResult().IsFiscalized, "fixture original receipt");

                    var returns = new ReturnRepository();
                    // Single() throws unless the sale has exactly one returnable line.
                    SaleReturnItem line = returns.GetReturnableItems(originalSale).Single();
                    line.Quantity = 1m;
                    long returnId = returns.PostReturn(new SaleReturn
                    { SaleId=originalSale, Items=new List<SaleReturnItem> { line },
                      Payments=new List<ReturnPayment> { new ReturnPayment
                      { PaymentType="Cash", Amount=20m } } }, 1, true);
                    fake.LoseNextResponse = true;
                    Require(processor.TryFiscalizeReturnAsync(returnId, true)
                        .GetAwaiter().GetResult().Status == "Retry",
                        "lost return reply not recoverable");
                    string savedReturn = fiscal.GetForReturn(returnId).RequestJson;
                    // The stored return request must carry the link to the original receipt, so a
                    // later retry can resend it unchanged.
                    Require(savedReturn.Contains("related_receipt_id"),
                        "return snapshot lost original receipt");

                    // Queued but never attempted; after expiry it must still be allowed to finish.
                    long durableNeverSent = postSale(true);
                    // Simulates a crash mid-send. A hand-built snapshot is stored and an attempt
                    // is begun, but the client is never called, so the row is left in Sending.
                    long interruptedSale = postSale(true);
                    FiscalReceiptRecord interrupted = fiscal.GetForSale(interruptedSale);
                    string interruptedSnapshot = Snapshot(interrupted);
                    fiscal.SaveRequest(interrupted.Id, interruptedSnapshot);
                    fiscal.BeginAttempt(interrupted.Id);
                    long legacySale = postSale(true);
                    // Forces a Sending row with one attempt and no stored request, a case that
                    // can't be resent faithfully.
                    Execute("UPDATE fiscal_receipts SET status='Sending',attempt_count=1,"
                        + "request_json=NULL WHERE sale_id=$saleId", legacySale);
                    fiscal.UpsertShift(new CheckBoxConnectionStatus
                    { ShiftId="QA-SHIFT", ShiftStatus="OPENED" }, localShift.Id);

                    // Repricing to 99 while still active means any retry that rebuilt its request
                    // from the catalog would differ from the stored snapshot.
                    Product changedPrice = products.GetById(productId);
                    changedPrice.RetailPrice = 99m;
                    products.Save(changedPrice, 1, "QA");
                    // Registers 2–5 are inserted directly so each can hold its own open shift for
                    // the shift-recovery checks.
                    Execute("INSERT INTO cash_registers(id,store_id,name,is_active,created_at)"
                        + " VALUES(2,1,'QA legacy 2',1,'2026-10-09'),"
                        + "(3,1,'QA legacy 3',1,'2026-10-09'),"
                        + "(4,1,'QA legacy 4',1,'2026-10-09'),"
                        + "(5,1,'QA legacy 5',1,'2026-10-09');");
                    // Shifts on registers 2 and 3 get no mirror. Register 4's shift owns
                    // ownedProviderId, and register 5's shift is the orphan. recoveredProviderId
                    // is mirrored with no local shift at all.
                    long firstLegacyId = cash.OpenShift(2, 0m, 1);
                    long secondLegacyId = cash.OpenShift(3, 0m, 1);
                    long ownedAmbiguousId = cash.OpenShift(4, 0m, 1);
                    long orphanId = cash.OpenShift(5, 0m, 1);
                    string ownedProviderId = Guid.NewGuid().ToString();
                    string recoveredProviderId = Guid.NewGuid().ToString();
                    fiscal.UpsertShift(new CheckBoxConnectionStatus
                    { ShiftId=ownedProviderId, ShiftStatus="OPENED" }, ownedAmbiguousId);
                    fiscal.UpsertShift(new CheckBoxConnectionStatus
                    { ShiftId=recoveredProviderId, ShiftStatus="OPENED" }, null);
                    // Taken before expiry; everything after this point must leave stock, payment
                    // and cash figures exactly as they are here.
                    string before = Fingerprint();

                    int createdBeforeExpired = fake.Created;
                    decision = new TrialAccessDecision
                    { State=TrialAccessState.TrialExpired,
                      ExpiresAtUtc=DateTimeOffset.UtcNow };
                    // The lost-reply sale is retried after expiry. The fake accepts the repeated
                    // id only because the JSON is identical, and Created staying unchanged shows
                    // no second document was created.
                    Require(processor.TryFiscalizeSaleAsync(sale, true).GetAwaiter().GetResult().IsFiscalized,
                        "existing sale cannot finish after expiry");
                    Require(fiscal.GetForSale(sale).RequestJson == savedSale && fake.LastJson == savedSale,
                        "retry rebuilt sale after catalog repricing");
                    Require(fake.Created == createdBeforeExpired, "lost ACK created duplicate sale");
                    // Same for the return: it must finish with its stored snapshot resent byte for
                    // byte.
                    Require(processor.TryFiscalizeReturnAsync(returnId, true)
                        .GetAwaiter().GetResult().IsFiscalized, "existing return cannot finish after expiry");
                    Require(fiscal.GetForReturn(returnId).RequestJson == savedReturn
                        && fake.LastJson == savedReturn, "return retry changed snapshot");
                    Require(fake.Created == createdBeforeExpired, "lost ACK created duplicate return");

                    int factoriesBeforeFresh = factories;
                    // A sale with no receipt row is new work, so after expiry it must be Blocked
                    // without opening a client or writing a queue row.
                    Require(processor.TryFiscalizeSaleAsync(notQueuedSale, true)
                        .GetAwaiter().GetResult().Status == "Blocked",
                        "fresh fiscal job after expiry");
                    Require(factories == factoriesBeforeFresh && fiscal.GetForSale(notQueuedSale) == null,
                        "fresh job opened client or wrote queue");
                    Reject(() => fiscal.EnsureSaleQueued(notQueuedSale), "direct fresh enqueue");
                    // The return already has a receipt row, yet a direct enqueue must still throw
                    // after expiry.
                    Reject(() => fiscal.EnsureReturnQueued(returnId), "direct enqueue after expiry");
                    Require(processor.TryFiscalizeSaleAsync(durableNeverSent, true)
                        .GetAwaiter().GetResult().IsFiscalized,
                        "durable never-sent old obligation blocked");

                    factoriesBeforeFresh = factories;
                    // A row still in Sending may be in flight elsewhere, so it must go to
                    // NeedsReview without opening a client.
                    Require(processor.TryFiscalizeSaleAsync(interruptedSale, true)
                        .GetAwaiter().GetResult().NeedsReview && factories == factoriesBeforeFresh,
                        "concurrent Sending automatically replayed");
                    var recovery = fiscal.RecoverAfterProcessRestart();
                    // The only rows left in Sending are interruptedSale and legacySale, hence
                    // exactly 2 resets. Recovery must run even though the trial has expired.
                    Require(recovery.InterruptedSendingReset == 2 && fiscal.GetForSale(interruptedSale).Status == "Retry",
                        "startup recovery blocked by expiry");
                    Require(fiscal.GetForSale(interruptedSale).RequestId == interrupted.RequestId,
                        "restart changed UUID");
                    // After the reset the stored snapshot is sent under the original request id;
                    // this is its first send, so Created grows by one.
                    Require(processor.TryFiscalizeSaleAsync(interruptedSale, true)
                        .GetAwaiter().GetResult().IsFiscalized,
                        "restart could not recover original snapshot");
                    factoriesBeforeFresh = factories;
                    // Even after recovery, a row with an attempt but no stored snapshot must go to
                    // review rather than be replayed.
                    Require(processor.TryFiscalizeSaleAsync(legacySale, true)
                        .GetAwaiter().GetResult().NeedsReview && factories == factoriesBeforeFresh,
                        "legacy attempted request without snapshot replayed");

                    // Once Done, the stored request may not be replaced and the receipt may not
                    // re-enter Sending.
                    Reject(() => fiscal.SaveRequest(lostRecord.Id,
                        savedSale.Replace("98881", "changed")), "snapshot overwrite accepted");
                    Reject(() => fiscal.BeginAttempt(lostRecord.Id), "Done receipt re-entered Sending");
                    // These two calls are made without Reject, so they must not throw; they must
                    // also leave the Done status in place.
                    fiscal.MarkRetry(lostRecord.Id, "late error", 1);
                    fiscal.MarkNeedsReview(lostRecord.Id, "late error");
                    Require(fiscal.GetForSale(sale).Status == "Done", "terminal Done downgraded");
                    factoriesBeforeFresh = factories;
                    // A Done receipt reports success straight away without opening a client.
                    Require(processor.TryFiscalizeSaleAsync(sale, true)
                        .GetAwaiter().GetResult().IsFiscalized && factories == factoriesBeforeFresh,
                        "Done receipt caused second external call");

                    // Closing a shift that already exists is completion work and stays allowed
                    // after expiry.
                    fiscal.UpsertShift(new CheckBoxConnectionStatus
                    { ShiftId="QA-SHIFT", ShiftStatus="CLOSED" }, localShift.Id);
                    Require(fiscal.GetShiftByProviderId("QA-SHIFT").IsClosed,
                        "existing shift completion blocked");
                    Reject(() => fiscal.UpsertShift(new CheckBoxConnectionStatus
                    { ShiftId="QA-SHIFT", ShiftStatus="OPENED" }, localShift.Id),
                        "closed provider shift reopened");
                    // An unknown provider shift is ignored rather than rejected: no throw, and no
                    // mirror row is inserted.
                    fiscal.UpsertShift(new CheckBoxConnectionStatus
                    { ShiftId="QA-NEW-SHIFT", ShiftStatus="OPENED" }, null);
                    Require(fiscal.GetShiftByProviderId("QA-NEW-SHIFT") == null,
                        "new fiscal shift mirror inserted after expiry");
                    // Both a fresh request id and an existing id sent with a different payload
                    // object must be refused.
                    Reject(() => FiscalRepository.DemandExistingRequestIfExpired(
                        Guid.NewGuid().ToString(), new object()),
                        "direct API fresh request");
                    Reject(() => FiscalRepository.DemandExistingRequestIfExpired(
                        interrupted.RequestId, new object()),
                        "direct API changed request");
                    // Each statement tries writing through the completion connection in a way that
                    // completion never needs: new or deleted receipts and shifts, changed identity
                    // or ownership columns, and writes to products, cash movements and sales.
                    // Every one must throw.
                    using (var connection = Database.OpenCheckboxFiscalCompletionConnection())
                    foreach (string sql in new[] {
                        "INSERT INTO fiscal_receipts(provider,document_type,request_id,status,created_at,updated_at) VALUES('Checkbox','SELL','x','Pending','x','x')",
                        "DELETE FROM fiscal_receipts",
                        "UPDATE fiscal_receipts SET request_id='changed'",
                        "UPDATE fiscal_receipts SET sale_id=NULL",
                        "UPDATE fiscal_receipts SET created_at='changed'",
                        "INSERT INTO fiscal_shifts(provider,provider_shift_id,status,created_at,updated_at) VALUES('Checkbox','x','OPENED','x','x')",
                        "UPDATE fiscal_shifts SET local_cash_shift_id=NULL",
                        "UPDATE products SET retail_price=1",
                        "UPDATE cash_movements SET amount=1",
                        "DELETE FROM sales" })
                    {
                        // The lambda uses this copy both for the command text and for the failure
                        // reason.
                        string statement = sql;
                        Reject(() => { using (var command = connection.CreateCommand())
                        { command.CommandText = statement; command.ExecuteNonQuery(); } },
                        "restricted completion SQL: " + statement);
                    }

                    string legacyProvider = Guid.NewGuid().ToString();
                    var observed = new CheckBoxConnectionStatus
                    { ShiftId=legacyProvider, ShiftStatus="OPENED",
                      CashRegisterFiscalNumber="QA-ONLY" };
                    // A provider shift observed remotely is adopted for shift 2, which has no
                    // mirror, and must be stored before any remote close.
                    Require(fiscal.RecoverLegacyShiftForClose(observed, firstLegacyId)
                        .ProviderShiftId == legacyProvider,
                        "legacy mirror not durable before remote close");
                    // A new repository instance reads the link back from the database, proving it
                    // was persisted.
                    Require(new FiscalRepository().GetShiftForLocalCashShift(firstLegacyId)
                        .ProviderShiftId == legacyProvider,
                        "restart lost recovered provider identity");
                    // Repeating the same recovery must return the same provider identity.
                    Require(fiscal.RecoverLegacyShiftForClose(observed, firstLegacyId)
                        .ProviderShiftId == legacyProvider, "recovery retry changed identity");
                    // A mirror with no local shift may be claimed by the orphan shift on register
                    // 5.
                    Require(fiscal.RecoverLegacyShiftForClose(new CheckBoxConnectionStatus
                    { ShiftId=recoveredProviderId, ShiftStatus="OPENED" }, orphanId)
                        .LocalCashShiftId == orphanId,
                        "unowned observed mirror cannot be recovered");
                    // That provider shift now belongs to shift 2, so shift 3 can't take it.
                    Reject(() => fiscal.RecoverLegacyShiftForClose(observed, secondLegacyId),
                        "foreign ownership accepted");
                    // Register 4's mirror is already owned and can't move to another local shift.
                    Reject(() => fiscal.RecoverLegacyShiftForClose(new CheckBoxConnectionStatus
                    { ShiftId=ownedProviderId, ShiftStatus="OPENED" }, secondLegacyId),
                        "foreign known mirror adopted");
                    // Shift 2 already has a provider identity, and a different one may not replace
                    // it.
                    Reject(() => fiscal.RecoverLegacyShiftForClose(new CheckBoxConnectionStatus
                    { ShiftId=Guid.NewGuid().ToString(), ShiftStatus="OPENED" }, firstLegacyId),
                        "local provider identity replaced");
                    Reject(() => fiscal.RecoverLegacyShiftForClose(new CheckBoxConnectionStatus
                    { ShiftId=Guid.NewGuid().ToString(), ShiftStatus="CLOSED" }, secondLegacyId),
                        "unknown closed shift adopted");
                    Reject(() => fiscal.RecoverLegacyShiftForClose(observed, 99999L),
                        "nonexistent local shift accepted");
                    // After the mirror is closed, recovering it as open must fail.
                    fiscal.UpsertShift(new CheckBoxConnectionStatus
                    { ShiftId=legacyProvider, ShiftStatus="CLOSED" }, firstLegacyId);
                    Reject(() => fiscal.RecoverLegacyShiftForClose(observed, firstLegacyId),
                        "closed mirror recovered as open");
                    // Closes register 2's shift, which is firstLegacyId, so recovery for it must
                    // now fail.
                    cash.CloseShift(2, 0m, 1);
                    Reject(() => fiscal.RecoverLegacyShiftForClose(observed, firstLegacyId),
                        "closed local shift recovered");

                    // The recovery connection must refuse reopening local shifts, deleting or
                    // renaming mirrors, reopening mirrors, inserting receipts and repricing
                    // products.
                    using (var recoveryConnection = Database.OpenCheckboxLegacyShiftRecoveryConnection())
                    foreach (string sql in new[] {
                        "UPDATE cash_shifts SET status='Open'",
                        "DELETE FROM fiscal_shifts",
                        "UPDATE fiscal_shifts SET provider_shift_id='changed'",
                        "UPDATE fiscal_shifts SET status='OPENED'",
                        "INSERT INTO fiscal_receipts(provider,document_type,request_id,status,created_at,updated_at) VALUES('Checkbox','SELL','fresh','Pending','x','x')",
                        "UPDATE products SET retail_price=1" })
                    {
                        string statement = sql;
                        Reject(() => { using (var command = recoveryConnection.CreateCommand())
                        { command.CommandText = statement; command.ExecuteNonQuery(); } },
                        "recovery-only SQL: " + statement);
                    }
                    // Equality with the pre-expiry fingerprint shows no stock, payment or cash
                    // movement rows were added or changed.
                    Require(Fingerprint() == before, "fiscal completion changed stock/payment/accounting");
                }
            }
        }
        finally
        {
            // Runs even when a check throws, so the process environment is put back.
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", old);
        }
    }

    /// <summary>
    /// Builds a request payload by hand from the record's RequestId and fixed line values,
    /// independent of catalog prices, to stand as the stored snapshot of the interrupted sale.
    /// </summary>
    private static string Snapshot(FiscalReceiptRecord record)
    {
        return new JavaScriptSerializer().Serialize(new
        {
            partner_external_id=record.RequestId,
            lines=new[] { new { good=new { code="98881", name="Checkbox QA", price=2000 }, quantity=1000, checkbox_tax_group=false } },
            payments=new[] { new { paymentType="CASH", amount=2000 } }
        });
    }

    /// <summary>
    /// The $saleId parameter is bound only when a value is passed; the register INSERT passes none.
    /// </summary>
    private static void Execute(string sql, long? saleId = null)
    {
        using (var connection = Database.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText=sql;
            if (saleId.HasValue) command.Parameters.AddWithValue("$saleId", saleId.Value);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Joins six row counts and two sums, separated by ':', into one string, so any added row or
    /// changed amount or quantity alters it. COALESCE makes an empty table's sum 0 rather than
    /// NULL, since a NULL would turn the whole concatenation NULL.
    /// </summary>
    private static string Fingerprint()
    {
        using (var connection=Database.OpenConnection())
        using (var command=connection.CreateCommand())
        {
            command.CommandText="SELECT\n"
                +"(SELECT COUNT(*) FROM stock_movements)||':'||(SELECT COUNT(*) FROM sales)||':'||\n"
                +"(SELECT COUNT(*) FROM sale_returns)||':'||(SELECT COUNT(*) FROM payments)||':'||\n"
                +"(SELECT COUNT(*) FROM sale_return_payments)||':'||(SELECT COUNT(*) FROM cash_movements)||':'||\n"
                +"(SELECT COALESCE(SUM(amount),0) FROM cash_movements)||':'||(SELECT COALESCE(SUM(quantity),0) FROM stock_movements)";
            return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Counts distinct request ids in Created, keeps the last serialized payload in LastJson and
    /// can drop one reply.
    /// </summary>
    private sealed class FakeClient : ICheckBoxReceiptClient
    {
        internal int Created;
        internal bool LoseNextResponse;
        internal string LastJson;
        private readonly Dictionary<string,string> _saved=new Dictionary<string,string>();

        public Task<CheckBoxReceiptStatus> FiscalizeSellAsync(string id, object payload)
        {
            return Send(id, payload);
        }

        public Task<CheckBoxReceiptStatus> FiscalizeReturnAsync(string id, object payload)
        {
            return Send(id, payload);
        }

        /// <summary>
        /// The first payload for an id is stored and counted. A resend with identical JSON passes
        /// without counting, and a resend with different JSON throws. The payload is recorded
        /// before a lost reply is thrown, so the provider side counts as committed.
        /// </summary>
        private Task<CheckBoxReceiptStatus> Send(string id, object payload)
        {
            LastJson=new JavaScriptSerializer().Serialize(payload);
            string previous;
            if (_saved.TryGetValue(id, out previous))
            {
                if (previous != LastJson)
                    throw new InvalidOperationException("Fake provider UUID payload changed.");
            }
            else
            {
                _saved.Add(id, LastJson);
                Created++;
            }
            if (LoseNextResponse)
            {
                LoseNextResponse=false;
                throw new HttpRequestException("QA lost reply after provider committed.");
            }
            return Task.FromResult(new CheckBoxReceiptStatus
            {
                Id=id, Status="DONE", FiscalCode="QA-"+Created,
                ShiftId="QA-SHIFT"
            });
        }
    }
    }
}
