/*
 * Builds the disposal entry from three components that must share one asset: gross cost,
 * accumulated depreciation and proceeds. The asset is derecognized by crediting gross cost and
 * debiting accumulated depreciation. Proceeds are debited to the customer receivable role. The gap
 * between net book value and proceeds is booked as a loss debit or a gain credit. A local delegate
 * tags each line with the asset and appends it, and the finished lines are checked for balance.
 */
namespace NorvaFen.Accounting.Core;

public sealed class FixedAssetDisposalV1PostingRuleHandler : IPostingRuleHandler
{
    public const string Key = "FixedAssetDisposalV1";
    public string HandlerKey { get { return Key; } }

    public JournalEntryDraft Build(PostingBuildContext c,
        AccountingDocumentSnapshot d)
    {
        if (c == null || d == null || d.DocumentType != "FixedAssetDisposal"
            || d.Status != "Draft") {
            throw new System.InvalidOperationException(
                "FixedAsset disposal requires Draft document.");
        }
        AccountingDocumentComponentDraft gross =
            FixedAssetDocumentPolicy.DemandSingleAssetComponent(d,
                "GrossCost", true);
        AccountingDocumentComponentDraft acc =
            FixedAssetDocumentPolicy.DemandSingleAssetComponent(d,
                "AccumulatedDepreciation", false);
        AccountingDocumentComponentDraft proceeds =
            FixedAssetDocumentPolicy.DemandSingleAssetComponent(d,
                "DisposalProceeds", false);
        string asset = FixedAssetDocumentPolicy.DemandSameAsset(
            new[] { gross, acc, proceeds });
        // Accumulated depreciation may not exceed gross cost, which keeps net book value
        // nonnegative. Proceeds must equal the document total.
        if (acc.AmountMinor > gross.AmountMinor
            || proceeds.AmountMinor != d.TotalMinor) {
            throw new System.InvalidOperationException(
                "FixedAsset disposal values are inconsistent.");
        }
        // Take gross 100000 and accumulated 70000, giving net 30000. Proceeds of 25000 then give a
        // loss of 5000 and a gain of 0, and the debits 70000 + 25000 + 5000 equal the 100000
        // credit. At most one of gain and loss is nonzero.
        long net = gross.AmountMinor - acc.AmountMinor;
        long gain = proceeds.AmountMinor > net
            ? proceeds.AmountMinor - net : 0L;
        long loss = net > proceeds.AmountMinor
            ? net - proceeds.AmountMinor : 0L;
        JournalEntryDraft e = new JournalEntryDraft {
            AccountingDocumentId = d.Id,
            OrganizationId = d.OrganizationId,
            EntryDateLocal = d.AccountingDateLocal
        };
        // Captures the asset uid and the entry, so every line gets the same dimension and lands in
        // e.Lines in call order.
        System.Action<JournalEntryLineDraft> add = delegate (JournalEntryLineDraft x) {
            FixedAssetDocumentPolicy.AddAssetDimension(x, asset);
            e.Lines.Add(x);
        };
        // Zero amounts add no line, so the accumulated depreciation, proceeds, loss and gain lines
        // appear only when positive. The gross cost credit is always added.
        if (acc.AmountMinor > 0L) {
            add(new JournalEntryLineDraft {
                AccountId = c.Accounts.Resolve(
                    "FixedAssetAccumulatedDepreciation").AccountId,
                DebitMinor = acc.AmountMinor,
                CurrencyCode = d.CurrencyCode,
                Memo = "Derecognize accumulated depreciation"
            });
        }
        if (proceeds.AmountMinor > 0L) {
            add(new JournalEntryLineDraft {
                AccountId = c.Accounts.Resolve("CustomerReceivable")
                    .AccountId,
                DebitMinor = proceeds.AmountMinor,
                CurrencyCode = d.CurrencyCode,
                Memo = "Fixed asset disposal proceeds"
            });
        }
        if (loss > 0L) {
            add(new JournalEntryLineDraft {
                AccountId = c.Accounts.Resolve("FixedAssetDisposalLoss")
                    .AccountId,
                DebitMinor = loss,
                CurrencyCode = d.CurrencyCode,
                Memo = "Fixed asset disposal loss"
            });
        }
        add(new JournalEntryLineDraft {
            AccountId = c.Accounts.Resolve("FixedAssetCost").AccountId,
            CreditMinor = gross.AmountMinor,
            CurrencyCode = d.CurrencyCode,
            Memo = "Derecognize fixed asset gross cost"
        });
        if (gain > 0L) {
            add(new JournalEntryLineDraft {
                AccountId = c.Accounts.Resolve("FixedAssetDisposalGain")
                    .AccountId,
                CreditMinor = gain,
                CurrencyCode = d.CurrencyCode,
                Memo = "Fixed asset disposal gain"
            });
        }
        // Confirms that debits equal credits across whichever lines were added.
        AccountingInvariantPolicy.DemandBalanced(e.Lines);
        return e;
    }
}
