/*
 * Posts an opening balance for one asset. It debits gross cost, credits accumulated depreciation,
 * and credits the OpeningBalance role for the net book value. The document total must equal net
 * book value, and zero amounts suppress their credit lines before the balance check.
 */
namespace NorvaFen.Accounting.Core;

public sealed class FixedAssetOpeningBalanceV1PostingRuleHandler
    : IPostingRuleHandler {
    public const string Key = "FixedAssetOpeningBalanceV1";
    public string HandlerKey { get { return Key; } }

    public JournalEntryDraft Build(PostingBuildContext c,
        AccountingDocumentSnapshot d)
    {
        if (c == null || d == null || d.DocumentType !=
            "FixedAssetOpeningBalance" || d.Status != "Draft") {
            throw new System.InvalidOperationException(
                "FixedAsset opening balance requires Draft document.");
        }
        AccountingDocumentComponentDraft gross =
            FixedAssetDocumentPolicy.DemandSingleAssetComponent(d,
                "GrossCost", true);
        AccountingDocumentComponentDraft acc =
            FixedAssetDocumentPolicy.DemandSingleAssetComponent(d,
                "AccumulatedDepreciation", false);
        string asset = FixedAssetDocumentPolicy.DemandSameAsset(
            new[] { gross, acc });
        // This check keeps net nonnegative. For example, gross 100000 with accumulated 40000 gives
        // net 60000, so the total must be 60000.
        if (acc.AmountMinor > gross.AmountMinor) {
            throw new System.InvalidOperationException(
                "Opening accumulated depreciation exceeds gross cost.");
        }
        long net = gross.AmountMinor - acc.AmountMinor;
        if (d.TotalMinor != net) {
            throw new System.InvalidOperationException(
                "Opening document total must equal net book value.");
        }
        JournalEntryDraft e = new JournalEntryDraft {
            AccountingDocumentId = d.Id,
            OrganizationId = d.OrganizationId,
            EntryDateLocal = d.AccountingDateLocal
        };
        JournalEntryLineDraft debit = new JournalEntryLineDraft {
            AccountId =
                c.Accounts.Resolve("FixedAssetCost").AccountId,
            DebitMinor = gross.AmountMinor,
            CurrencyCode = d.CurrencyCode,
            Memo = "Opening fixed asset gross cost"
        };
        // Built and tagged up front, but appended only when net is positive. The line order is
        // therefore gross debit, accumulated credit, then net credit.
        JournalEntryLineDraft openCredit = new JournalEntryLineDraft {
            AccountId =
                c.Accounts.Resolve("OpeningBalance").AccountId,
            CreditMinor = net,
            CurrencyCode = d.CurrencyCode,
            Memo = "Opening fixed asset net balance"
        };
        FixedAssetDocumentPolicy.AddAssetDimension(debit, asset);
        FixedAssetDocumentPolicy.AddAssetDimension(openCredit, asset);
        e.Lines.Add(debit);
        // A fully depreciated asset (net 0) yields a 100000 debit and one 100000 accumulated
        // credit. An asset with nothing accumulated yields only the gross debit and the net
        // credit.
        if (acc.AmountMinor > 0L) {
            JournalEntryLineDraft accCredit = new JournalEntryLineDraft {
                AccountId = c.Accounts.Resolve(
                    "FixedAssetAccumulatedDepreciation").AccountId,
                CreditMinor = acc.AmountMinor,
                CurrencyCode = d.CurrencyCode,
                Memo = "Opening accumulated depreciation"
            };
            FixedAssetDocumentPolicy.AddAssetDimension(accCredit, asset);
            e.Lines.Add(accCredit);
        }
        if (net > 0L) {
            e.Lines.Add(openCredit);
        }
        // Gross equals accumulated plus net by construction, so the lines balance whichever
        // credits were added.
        AccountingInvariantPolicy.DemandBalanced(e.Lines);
        return e;
    }
}
