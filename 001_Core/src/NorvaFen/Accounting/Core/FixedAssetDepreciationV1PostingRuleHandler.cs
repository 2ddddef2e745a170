/*
 * Turns a draft depreciation document into a two-line journal entry. It checks the document, then
 * takes its single asset-tagged depreciation component. It debits the depreciation expense role
 * and credits the accumulated depreciation role, both for the document total. Both lines carry the
 * same asset dimension, and account ids come from the context's role resolver.
 */
namespace NorvaFen.Accounting.Core;

public sealed class FixedAssetDepreciationV1PostingRuleHandler : IPostingRuleHandler
{
    public const string Key = "FixedAssetDepreciationV1";
    public string HandlerKey { get { return Key; } }

    public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
    {
        // Null inputs, a wrong type, any status other than Draft and a zero or negative total all
        // fail the same way, with InvalidOperationException.
        if (c == null || d == null || d.DocumentType != "FixedAssetDepreciation"
            || d.Status != "Draft" || d.TotalMinor <= 0L) {
            throw new System.InvalidOperationException(
                "FixedAsset depreciation requires positive Draft document.");
        }

        AccountingDocumentComponentDraft component =
            FixedAssetDocumentPolicy.DemandSingleAssetComponent(d,
                "DepreciationAmount", true);
        // Both lines use d.TotalMinor, so this exact match is what ties the posted amount to the
        // component. For example, a total of 12000 with a component of 11999 throws before any
        // line is built.
        if (component.AmountMinor != d.TotalMinor) {
            throw new System.InvalidOperationException(
                "Depreciation component must equal total.");
        }
        JournalEntryDraft e = new JournalEntryDraft {
            AccountingDocumentId = d.Id,
            OrganizationId = d.OrganizationId,
            EntryDateLocal = d.AccountingDateLocal
        };
        JournalEntryLineDraft debit = new JournalEntryLineDraft {
            AccountId =
                c.Accounts.Resolve("FixedAssetDepreciationExpense").AccountId,
            DebitMinor = d.TotalMinor,
            CurrencyCode = d.CurrencyCode,
            Memo = "Fixed asset depreciation"
        };
        JournalEntryLineDraft credit = new JournalEntryLineDraft {
            AccountId =
                c.Accounts.Resolve("FixedAssetAccumulatedDepreciation")
                    .AccountId,
            CreditMinor = d.TotalMinor,
            CurrencyCode = d.CurrencyCode,
            Memo = "Accumulated depreciation"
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
