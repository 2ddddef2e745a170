/*
 * Turns a draft customer return into one balanced journal entry. The method first validates the
 * document and checks that the line total and the payment total both equal the header total. It
 * then writes one revenue debit for the full total and one settlement credit per payment, and adds
 * an inventory debit and a COGS credit for each line with a positive cost. Account IDs come from
 * context.Accounts by role name. The balance check at the end covers every line added.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Builds a compound accounting entry for a customer return.
    /// </summary>
    public sealed class CustomerReturnV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "CustomerReturnV1";

        public string HandlerKey
        {
            get { return Key; }
        }

        /// <summary>
        /// Any failed check throws InvalidOperationException, so no entry is returned for an
        /// invalid document.
        /// </summary>
        public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            // The comparisons are ordinal, so type and status must match exactly, case included;
            // "draft" is rejected.
            if (!String.Equals(document.DocumentType, "CustomerReturn", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("CustomerReturnV1 can post only CustomerReturn document.");
            }

            if (!String.Equals(document.Status, "Draft", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("CustomerReturn document must be Draft.");
            }

            // A zero or negative total, or an empty line or payment list, is rejected before any
            // sums are taken.
            if (document.TotalMinor <= 0 ||
                document.Lines.Count <= 0 ||
                document.Payments.Count <= 0)
            {
                throw new InvalidOperationException("CustomerReturn payload is incomplete.");
            }

            // Both sums use checked long arithmetic, so an overflow throws OverflowException
            // instead of wrapping to a value that might pass the equality check below.
            long linesTotal = 0;
            long paymentsTotal = 0;

            foreach (AccountingDocumentLineDraft line in document.Lines)
            {
                linesTotal = checked(linesTotal + line.LineTotalMinor);

                // Every line needs a non-negative cost snapshot, even a zero one. Zero-cost lines
                // pass here but are skipped later when inventory lines are written.
                if (line.CostTotalMinor == null || line.CostTotalMinor.Value < 0)
                {
                    throw new InvalidOperationException("CustomerReturn item cost snapshot is required.");
                }

                // A product key is needed only for positive cost, because only those lines later
                // get a Product dimension built from it.
                if (line.CostTotalMinor.Value > 0 &&
                    String.IsNullOrWhiteSpace(line.ExternalProductKey))
                {
                    throw new InvalidOperationException(
                        "CustomerReturn product key is required for positive cost reversal.");
                }
            }

            foreach (AccountingDocumentPaymentDraft payment in document.Payments)
            {
                paymentsTotal = checked(paymentsTotal + payment.AmountMinor);
            }

            if (linesTotal != document.TotalMinor ||
                paymentsTotal != document.TotalMinor)
            {
                throw new InvalidOperationException("CustomerReturn totals are inconsistent.");
            }

            var entry = new JournalEntryDraft
            {
                AccountingDocumentId = document.Id,
                OrganizationId = document.OrganizationId,
                EntryDateLocal = document.AccountingDateLocal
            };

            // Revenue is debited once for the full total. The per-payment credits below sum to the
            // same amount because payments were checked to equal the total.
            entry.Lines.Add(new JournalEntryLineDraft
            {
                AccountId = context.Accounts.Resolve("RetailRevenue").AccountId,
                DebitMinor = document.TotalMinor,
                CurrencyCode = document.CurrencyCode,
                Memo = "Retail sales return"
            });

            foreach (AccountingDocumentPaymentDraft payment in document.Payments)
            {
                // An unknown payment type throws here, before its settlement line is built.
                string accountRole = ResolvePaymentRole(payment.PaymentType);

                var settlement = new JournalEntryLineDraft
                {
                    AccountId = context.Accounts.Resolve(accountRole).AccountId,
                    CreditMinor = payment.AmountMinor,
                    CurrencyCode = document.CurrencyCode,
                    Memo = "Customer return settlement: " + payment.PaymentType
                };

                // The payment's dimension type and value must both be set or both be blank; only
                // one of them throws. Both are trimmed before being added.
                if (!String.IsNullOrWhiteSpace(payment.DimensionTypeCode) ||
                    !String.IsNullOrWhiteSpace(payment.DimensionValueStableUid))
                {
                    if (String.IsNullOrWhiteSpace(payment.DimensionTypeCode) ||
                        String.IsNullOrWhiteSpace(payment.DimensionValueStableUid))
                    {
                        throw new InvalidOperationException(
                            "Return payment analytic dimension is incomplete.");
                    }

                    settlement.Dimensions.Add(
                        payment.DimensionTypeCode.Trim(),
                        payment.DimensionValueStableUid.Trim());
                }

                // Debt payments also need the document's counterparty, which is written under the
                // Counterparty key.
                if (String.Equals(payment.PaymentType, "Debt", StringComparison.Ordinal))
                {
                    if (String.IsNullOrWhiteSpace(document.CounterpartyStableUid))
                    {
                        throw new InvalidOperationException(
                            "Debt return requires Counterparty analytic identity.");
                    }

                    settlement.Dimensions["Counterparty"] = document.CounterpartyStableUid;
                }

                entry.Lines.Add(settlement);
            }

            // Both roles are resolved once, outside the loop, since every costed line posts to the
            // same two accounts.
            long cogsAccount = context.Accounts.Resolve("CostOfGoodsSold").AccountId;
            long inventoryAccount = context.Accounts.Resolve("RetailInventory").AccountId;

            foreach (AccountingDocumentLineDraft line in document.Lines)
            {
                // Value cannot be null here: the first loop threw on any null cost.
                long cost = line.CostTotalMinor.Value;

                if (cost == 0)
                {
                    continue;
                }

                // Each costed line adds an inventory debit and an equal COGS credit, so the pair
                // leaves the entry's balance unchanged. The memo uses the product name snapshot,
                // or the product key when the name is null.
                var inventory = new JournalEntryLineDraft
                {
                    AccountId = inventoryAccount,
                    DebitMinor = cost,
                    CurrencyCode = document.CurrencyCode,
                    Memo = "Inventory return: " +
                           (line.ProductNameSnapshot ?? line.ExternalProductKey)
                };

                var cogs = new JournalEntryLineDraft
                {
                    AccountId = cogsAccount,
                    CreditMinor = cost,
                    CurrencyCode = document.CurrencyCode,
                    Memo = "COGS reversal: " +
                           (line.ProductNameSnapshot ?? line.ExternalProductKey)
                };

                // The key is non-blank here because a positive cost required it in the first loop.
                inventory.Dimensions.Add("Product", line.ExternalProductKey.Trim());
                cogs.Dimensions.Add("Product", line.ExternalProductKey.Trim());

                // The warehouse comes from the document header, so it is the same for every line,
                // and it is added only when set.
                if (!String.IsNullOrWhiteSpace(document.WarehouseDimensionStableUid))
                {
                    inventory.Dimensions.Add(
                        "Warehouse",
                        document.WarehouseDimensionStableUid.Trim());

                    cogs.Dimensions.Add(
                        "Warehouse",
                        document.WarehouseDimensionStableUid.Trim());
                }

                entry.Lines.Add(inventory);
                entry.Lines.Add(cogs);
            }

            // Debits are the total plus all costs; credits are the payments plus all costs. These
            // are equal because the payments were checked to equal the total.
            AccountingInvariantPolicy.DemandBalanced(entry.Lines);

            return entry;
        }

        /// <summary>
        /// Maps a payment type to an account role by exact, case-sensitive match. Null or any other
        /// value throws, with the type or "&lt;null&gt;" in the message.
        /// </summary>
        private static string ResolvePaymentRole(string paymentType)
        {
            if (String.Equals(paymentType, "Cash", StringComparison.Ordinal))
            {
                return "RetailCash";
            }

            if (String.Equals(paymentType, "Card", StringComparison.Ordinal))
            {
                return "AcquiringReceivable";
            }

            if (String.Equals(paymentType, "Debt", StringComparison.Ordinal))
            {
                return "CustomerReceivable";
            }

            throw new InvalidOperationException(
                "Unsupported CustomerReturn payment type: " +
                (paymentType ?? "<null>") + ".");
        }
    }
}
