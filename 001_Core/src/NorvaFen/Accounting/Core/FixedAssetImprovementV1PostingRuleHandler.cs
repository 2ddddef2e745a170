/*
 * Posts a draft capital improvement as a two-line entry. It debits fixed asset cost and credits
 * the capital investment role, both for the document total. Both lines are tagged with the asset
 * named by the single improvement component. The checks mirror the depreciation handler: Draft
 * status, a positive total, and a component amount equal to the total.
 */
namespace NorvaFen.Accounting.Core;

public sealed class FixedAssetImprovementV1PostingRuleHandler
    : IPostingRuleHandler {
    public const string Key = "FixedAssetImprovementV1";
    public string HandlerKey { get { return Key; } }

    public JournalEntryDraft Build(PostingBuildContext c,
        AccountingDocumentSnapshot d)
    {
        if (c == null || d == null || d.DocumentType !=
            "FixedAssetImprovement" || d.Status != "Draft" ||
            d.TotalMinor <= 0L) {
            throw new System.InvalidOperationException(
                "FixedAsset improvement requires positive Draft document.");
        }
        AccountingDocumentComponentDraft component =
            FixedAssetDocumentPolicy.DemandSingleAssetComponent(d,
                "ImprovementAmount", true);
        // Both lines use the document total, so this equality binds the posted amount to the
        // component, and a mismatch throws before any line exists.
        if (component.AmountMinor != d.TotalMinor) {
            throw new System.InvalidOperationException(
                "Improvement component must equal total.");
        }
        JournalEntryDraft e = new JournalEntryDraft {
            AccountingDocumentId = d.Id,
            OrganizationId = d.OrganizationId,
            EntryDateLocal = d.AccountingDateLocal
        };
        JournalEntryLineDraft debit = new JournalEntryLineDraft {
            AccountId = c.Accounts.Resolve("FixedAssetCost").AccountId,
            DebitMinor = d.TotalMinor,
            CurrencyCode = d.CurrencyCode,
            Memo = "Fixed asset capital improvement"
        };
        JournalEntryLineDraft credit = new JournalEntryLineDraft {
            AccountId = c.Accounts.Resolve("FixedAssetCapitalInvestment")
                .AccountId,
            CreditMinor = d.TotalMinor,
            CurrencyCode = d.CurrencyCode,
            Memo = "Capital investment transferred to asset"
        };
        FixedAssetDocumentPolicy.AddAssetDimension(debit,
            component.DimensionValueStableUid);
        FixedAssetDocumentPolicy.AddAssetDimension(credit,
            component.DimensionValueStableUid);
        e.Lines.Add(debit);
        e.Lines.Add(credit);
        return e;
    }
}
