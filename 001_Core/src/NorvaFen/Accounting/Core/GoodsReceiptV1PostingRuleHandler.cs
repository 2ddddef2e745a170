/*
 * Posts a draft goods receipt as one inventory debit per document line plus a single supplier
 * payable credit for the total. Each debit carries a Product dimension, and a Warehouse dimension
 * when the document names one. The credit carries the Counterparty dimension. Line costs are
 * summed with overflow checking and must equal the document total before the payable is added and
 * balance is checked.
 */
namespace NorvaFen.Accounting.Core;

public sealed class GoodsReceiptV1PostingRuleHandler : IPostingRuleHandler
{
    public const string Key = "GoodsReceiptV1";

    public string HandlerKey
    {
        get { return Key; }
    }

    public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document)
    {
        // Unlike the fixed asset handlers, null inputs raise ArgumentNullException naming the
        // parameter.
        if (context == null)
        {
            throw new System.ArgumentNullException("context");
        }
        if (document == null)
        {
            throw new System.ArgumentNullException("document");
        }
        if (document.DocumentType != "GoodsReceipt" || document.Status != "Draft")
        {
            throw new System.InvalidOperationException("GoodsReceiptV1 requires Draft GoodsReceipt.");
        }
        // A document with no lines is rejected even if its total is positive.
        if (document.TotalMinor <= 0L || document.Lines.Count == 0)
        {
            throw new System.InvalidOperationException("GoodsReceipt is incomplete.");
        }
        if (string.IsNullOrWhiteSpace(document.CounterpartyStableUid))
        {
            throw new System.InvalidOperationException("GoodsReceipt requires Supplier/Counterparty analytic identity.");
        }

        JournalEntryDraft entry = new JournalEntryDraft
        {
            AccountingDocumentId = document.Id,
            OrganizationId = document.OrganizationId,
            EntryDateLocal = document.AccountingDateLocal
        };
        // Resolved once, before the loop; every item line debits this same account.
        long inventory = context.Accounts.Resolve("RetailInventory").AccountId;
        long itemTotal = 0L;
        foreach (AccountingDocumentLineDraft line in document.Lines)
        {
            // Each line needs a positive cost and a product key that is not blank. One bad line
            // aborts the whole build.
            if (!line.CostTotalMinor.HasValue || line.CostTotalMinor.Value <= 0L ||
                string.IsNullOrWhiteSpace(line.ExternalProductKey))
            {
                throw new System.InvalidOperationException("GoodsReceipt item cost/product snapshot is incomplete.");
            }
            itemTotal = checked(itemTotal + line.CostTotalMinor.Value);
            // The memo falls back to the product key only when the name snapshot is null; an empty
            // name is kept as is.
            JournalEntryLineDraft debit = new JournalEntryLineDraft
            {
                AccountId = inventory,
                DebitMinor = line.CostTotalMinor.Value,
                CurrencyCode = document.CurrencyCode,
                Memo = "Goods receipt: " + (line.ProductNameSnapshot ?? line.ExternalProductKey)
            };
            debit.Dimensions.Add("Product", line.ExternalProductKey.Trim());
            if (!string.IsNullOrWhiteSpace(document.WarehouseDimensionStableUid))
            {
                debit.Dimensions.Add("Warehouse", document.WarehouseDimensionStableUid.Trim());
            }
            entry.Lines.Add(debit);
        }
        // For example, lines of 30000 and 20000 require a total of 50000. The check runs after
        // every debit is built.
        if (itemTotal != document.TotalMinor)
        {
            throw new System.InvalidOperationException("GoodsReceipt item cost total does not equal document total.");
        }
        JournalEntryLineDraft payable = new JournalEntryLineDraft
        {
            AccountId = context.Accounts.Resolve("SupplierPayable").AccountId,
            CreditMinor = document.TotalMinor,
            CurrencyCode = document.CurrencyCode,
            Memo = "Supplier payable"
        };
        payable.Dimensions.Add("Counterparty", document.CounterpartyStableUid.Trim());
        entry.Lines.Add(payable);
        AccountingInvariantPolicy.DemandBalanced(entry.Lines);
        return entry;
    }
}
