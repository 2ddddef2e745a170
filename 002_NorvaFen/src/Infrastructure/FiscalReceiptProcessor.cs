/*
 * Fiscalizes sales and returns one at a time. Each attempt finds or queues a record, stops on
 * finished or uncertain states, and freezes the request JSON on first use. It then sends that JSON
 * through a newly built client and records the reply or exception as the record's status. A
 * process-wide semaphore serializes every send, and a static flag lets shutdown turn new attempts
 * away while it waits for the one in flight. Queued records come back through VerifyOrRetryAsync,
 * which always allows the network. BuildRequest turns money into whole kopecks and quantities into
 * thousandths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Sends queued sales and returns to Checkbox. The request is frozen before the first send and
    /// every later attempt resends the same bytes under the same receipt id, so a lost reply is
    /// recovered without a duplicate receipt. A document whose previous send may still be in
    /// flight, or that was attempted before requests were stored, goes to review instead.
    /// </summary>
    public sealed class FiscalReceiptProcessor
    {
        /// <summary>
        /// Shutdown flag: 0 means running and 1 means quiescing. It is read and written only
        /// through Interlocked, so the gate holder and other threads see the same value.
        /// </summary>
        private static int _shutdownQuiescing;
        /// <summary>
        /// Static, so all instances share one send at a time. Shutdown also waits on it to learn
        /// that no send is still running.
        /// </summary>
        private static readonly SemaphoreSlim SendGate = new SemaphoreSlim(1, 1);
        private readonly FiscalRepository _repository = new FiscalRepository();
        /// <summary>
        /// Called once per network attempt, so with the default factory each send loads settings
        /// and secrets again.
        /// </summary>
        private readonly Func<ICheckBoxReceiptClient> _clientFactory;

        /// <summary>
        /// Settings and secrets are loaded inside the lambda, not here, so edits made after
        /// construction apply to the next send.
        /// </summary>
        public FiscalReceiptProcessor()
            : this(() =>
            {
                var settings = new CheckBoxSettingsService();
                return new CheckBoxApiService(settings.Load(), settings.LoadSecrets());
            })
        {
        }

        internal FiscalReceiptProcessor(Func<ICheckBoxReceiptClient> clientFactory)
        {
            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
        }

        /// <summary>
        /// Sets the flag before waiting, so attempts that arrive meanwhile return "Pending" instead
        /// of queueing on the gate. Getting the gate within the timeout proves the in-flight send
        /// has ended. The gate is released at once, and the flag stays set until
        /// CancelShutdownQuiesce. On timeout the flag is cleared, so sending resumes, and the
        /// method returns false.
        /// </summary>
        public static async Task<bool> BeginShutdownQuiesceAsync(TimeSpan timeout)
        {
            Interlocked.Exchange(ref _shutdownQuiescing, 1);
            if (!await SendGate.WaitAsync(timeout).ConfigureAwait(false))
            {
                Interlocked.Exchange(ref _shutdownQuiescing, 0);
                return false;
            }
            SendGate.Release();
            return true;
        }

        public static void CancelShutdownQuiesce()
        {
            Interlocked.Exchange(ref _shutdownQuiescing, 0);
        }

        public Task<FiscalReceiptAttemptResult> TryFiscalizeSaleAsync(long saleId, bool allowNetwork)
        {
            return TryFiscalizeAsync(false, saleId, allowNetwork);
        }

        public Task<FiscalReceiptAttemptResult> TryFiscalizeReturnAsync(long returnId, bool allowNetwork)
        {
            return TryFiscalizeAsync(true, returnId, allowNetwork);
        }

        /// <summary>Sends every document that is due, at most maxDocuments; returns how many were handled.</summary>
        public async Task<int> ProcessPendingReceiptsAsync(int maxDocuments, bool allowNetwork)
        {
            int processed = 0;
            // Every record returned is counted, whatever the outcome of its attempt.
            foreach (var record in _repository.GetDue(maxDocuments))
            {
                await VerifyOrRetryAsync(record).ConfigureAwait(false);
                processed++;
            }
            return processed;
        }

        public Task<FiscalReceiptAttemptResult> VerifyOrRetryAsync(FiscalReceiptRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            // Only a "RETURN" record that also has a ReturnId takes the return path. Everything
            // else is treated as a sale, with a missing SaleId becoming 0.
            return string.Equals(record.DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase) && record.ReturnId.HasValue
                ? TryFiscalizeReturnAsync(record.ReturnId.Value, true)
                : TryFiscalizeSaleAsync(record.SaleId ?? 0, true);
        }

        private async Task<FiscalReceiptAttemptResult> TryFiscalizeAsync(bool isReturn, long documentId, bool allowNetwork)
        {
            // CompareExchange with equal values is an atomic read; the check comes before the gate
            // so quiescing never blocks here.
            if (Interlocked.CompareExchange(ref _shutdownQuiescing, 0, 0) != 0)
                return Result("Pending", "NorvaFen завершує роботу; чек залишено в черзі.");
            await SendGate.WaitAsync().ConfigureAwait(false);
            try
            {
                FiscalReceiptRecord record;
                try
                {
                    // A job already in the queue is completed as it stands; only a new one is queued.
                    record = isReturn ? _repository.GetForReturn(documentId) ?? _repository.EnsureReturnQueued(documentId)
                        : _repository.GetForSale(documentId) ?? _repository.EnsureSaleQueued(documentId);
                }
                catch (Exception ex)
                {
                    return Result("Blocked", "Документ не поставлено у фіскальну чергу: " + ex.Message);
                }
                // "Done" and "NeedsReview" are final for this method; neither touches the
                // repository or the network.
                if (record.Status == "Done")
                    return new FiscalReceiptAttemptResult { Status = "Done", FiscalCode = record.FiscalCode, Message = "Чек уже фіскалізовано: " + record.FiscalCode };
                if (record.Status == "NeedsReview")
                    return Result("NeedsReview", "Результат попередньої спроби треба перевірити вручну: " + record.LastError);
                if (record.Status == "Sending")
                {
                    // Another attempt may still be waiting for its reply; resending now could race it.
                    return Result("NeedsReview", "Чек уже надсилається або попередню спробу перервано. Перевірте його стан перед повтором.");
                }
                // Without the saved bytes, a resend could differ from what Checkbox may already
                // hold under the same id, so the record is parked for review instead.
                if (record.RequestJson == null && record.AttemptCount > 0)
                {
                    string reason = "Попередню спробу зроблено без збереженого запиту; точний повтор неможливий.";
                    _repository.MarkNeedsReview(record.Id, reason);
                    return Result("NeedsReview", reason);
                }
                if (record.RequestJson == null)
                {
                    // If BuildRequest throws (sale missing, or a return whose sale is not yet
                    // Done), the exception leaves this method after finally releases the gate.
                    // Nothing is saved, so a later call builds the request again.
                    _repository.SaveRequest(record.Id, new JavaScriptSerializer().Serialize(BuildRequest(record, isReturn)));
                    // Reloaded so record.RequestJson holds the stored text that every later
                    // attempt will resend.
                    record = _repository.GetById(record.Id);
                }
                // Offline callers still get the request frozen and the record queued; only the
                // send is skipped.
                if (!allowNetwork) return Result(record.Status, "Чек чекає надсилання.");

                // The attempt is recorded before the request leaves, so an interruption during the
                // call stays visible on the record.
                _repository.BeginAttempt(record.Id);
                CheckBoxReceiptStatus status;
                try
                {
                    var client = _clientFactory();
                    // The stored JSON is parsed back into a generic object graph, so the wire body
                    // comes from the frozen text, not from current sale data.
                    object payload = new JavaScriptSerializer().DeserializeObject(record.RequestJson);
                    status = isReturn
                        ? await client.FiscalizeReturnAsync(record.RequestId, payload).ConfigureAwait(false)
                        : await client.FiscalizeSellAsync(record.RequestId, payload).ConfigureAwait(false);
                }
                catch (CheckBoxApiException ex) when (ex.StatusCode >= 400 && ex.StatusCode < 500)
                {
                    _repository.MarkNeedsReview(record.Id, ex.Message);
                    Log("refused", record, ex.Message);
                    return Result("NeedsReview", ex.Message);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException || ex is CheckBoxApiException)
                {
                    _repository.MarkRetry(record.Id, ex.Message, 1);
                    Log("retry", record, ex.Message);
                    return Result("Retry", "Відповідь Checkbox не отримано; чек буде надіслано повторно з тим самим ідентифікатором. " + ex.Message);
                }
                catch (Exception ex)
                {
                    // Any other failure is retried as well, without a log entry.
                    _repository.MarkRetry(record.Id, ex.Message, 1);
                    return Result("Retry", ex.Message);
                }
                // A null reply or any status other than "DONE" (case-insensitive) counts as
                // accepted but not finished, so the record is retried.
                if (status == null || !string.Equals(status.Status, "DONE", StringComparison.OrdinalIgnoreCase))
                {
                    string state = status?.Status ?? "—";
                    _repository.MarkRetry(record.Id, "Checkbox ще не фіскалізував чек (" + state + ").", 1);
                    return Result("Retry", "Checkbox прийняв чек, але ще не фіскалізував його (" + state + ").");
                }
                _repository.MarkDone(record.Id, status);
                Log("done", record, status.FiscalCode);
                return new FiscalReceiptAttemptResult { Status = "Done", FiscalCode = status.FiscalCode, Message = "Чек фіскалізовано: " + status.FiscalCode };
            }
            finally
            {
                // Runs on every path, including early returns and exceptions from BuildRequest.
                SendGate.Release();
            }
        }

        /// <summary>
        /// The frozen request: prices and sums in kopecks, quantities in thousandths. A return
        /// names the receipt of the sale it reverses.
        /// </summary>
        private object BuildRequest(FiscalReceiptRecord record, bool isReturn)
        {
            // Both kinds of request read the sale: a sale for its lines and payments, a return for
            // the item codes of the goods sold.
            var sale = new SaleRepository().GetById(record.SaleId ?? 0)
                ?? throw new InvalidOperationException("Продаж #" + record.SaleId + " не знайдено.");
            if (!isReturn)
            {
                return new
                {
                    partner_external_id = record.RequestId,
                    lines = sale.Items.Select(x => Line(x.InternalCode, x.ProductName, x.UnitPrice, x.Quantity, x.LineTotal)).ToArray(),
                    payments = sale.Payments.Where(x => x.Amount > 0m).Select(x => Payment(x.PaymentType, x.Amount)).ToArray()
                };
            }
            var saleReturn = new ReturnRepository().GetById(record.ReturnId ?? 0)
                ?? throw new InvalidOperationException("Повернення #" + record.ReturnId + " не знайдено.");
            // The return is tied to the sale's own fiscal record, which must already be Done. Its
            // provider receipt id is preferred, with its RequestId as fallback.
            var original = _repository.GetForSale(record.SaleId.Value);
            if (original == null || original.Status != "Done")
                throw new InvalidOperationException("Початковий продаж ще не фіскалізовано в Checkbox; повернення чекає.");
            return new
            {
                partner_external_id = record.RequestId,
                related_receipt_id = original.ProviderReceiptId ?? original.RequestId,
                lines = saleReturn.Items.Select(x =>
                {
                    // Each returned line takes its code from the matching sale item. It falls back
                    // to the product id as text when no sale item has that id.
                    var sold = sale.Items.FirstOrDefault(s => s.Id == x.SaleItemId);
                    return Line(sold?.InternalCode ?? x.ProductId.ToString(), x.ProductName, x.UnitPrice, x.Quantity, x.LineTotal);
                }).ToArray(),
                payments = saleReturn.Payments.Where(x => x.Amount > 0m).Select(x => Payment(x.PaymentType, x.Amount)).ToArray()
            };
        }

        /// <summary>
        /// Each line sends the unit price and quantity, and the gap to the stored line total
        /// becomes a discount. Example: 12.50 × 1.5 with a total of 17.00 gives price 1250,
        /// quantity 1500, gross 1875, and discount 1875 − 1700 = 175.
        /// </summary>
        private static Dictionary<string, object> Line(string code, string name, decimal unitPrice, decimal quantity, decimal lineTotal)
        {
            long price = Kopecks(unitPrice);
            // Rounded away from zero, so a quantity of 0.3335 becomes 334.
            long thousandths = (long)decimal.Round(quantity * 1000m, 0, MidpointRounding.AwayFromZero);
            var line = new Dictionary<string, object>
            {
                { "good", new Dictionary<string, object> { { "code", code }, { "name", name }, { "price", price } } },
                { "quantity", thousandths },
                { "checkbox_tax_group", false }
            };
            long discount = (long)decimal.Round(price * thousandths / 1000m, 0, MidpointRounding.AwayFromZero) - Kopecks(lineTotal);
            // A zero gap adds no discount key. A line total above gross gives a negative discount.
            if (discount != 0) line.Add("discount", discount);
            return line;
        }

        private static object Payment(string paymentType, decimal amount)
        {
            // Only "Cash" (any case) maps to CASH; every other type, null included, is sent as
            // CARD.
            return new { paymentType = string.Equals(paymentType, "Cash", StringComparison.OrdinalIgnoreCase) ? "CASH" : "CARD", amount = Kopecks(amount) };
        }

        private static long Kopecks(decimal amount)
        {
            // Away from zero at the half: 0.125 becomes 13 kopecks, −0.125 becomes −13.
            return (long)decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
        }

        private static FiscalReceiptAttemptResult Result(string status, string message)
        {
            return new FiscalReceiptAttemptResult { Status = status, Message = message };
        }

        private static void Log(string eventName, FiscalReceiptRecord record, string message)
        {
            try
            {
                // Failures while writing the log are swallowed, so logging can never change an
                // attempt's result.
                File.AppendAllText(AppPaths.CheckBoxLogPath, DateTime.Now.ToString("O") + " [" + eventName + "] " + record.DocumentType + " #"
                    + (record.ReturnId ?? record.SaleId) + " id=" + record.RequestId + "; " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
