/*
 * Posting handlers for fixed asset acquisition and commissioning, each turning a Draft document
 * into a two-line entry for its total. Acquisition debits capital investment and credits the
 * supplier payable. Commissioning debits the asset cost account and credits capital investment for
 * the same amount. Both lines of each entry carry the FixedAsset dimension taken from the
 * document's single asset component.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public sealed class FixedAssetAcquisitionV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "FixedAssetAcquisitionV1";
        public string HandlerKey => Key;
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            // A counterparty is required only for acquisition; commissioning does not check it.
            if (c == null || d == null || d.DocumentType != FixedAssetDocumentTypes.Acquisition || d.Status != "Draft"
                || d.CounterpartyId == null || d.TotalMinor <= 0)
            {
                throw new InvalidOperationException("FixedAsset acquisition requires Draft, supplier and positive total.");
            }
            // Exactly one positive AcquisitionCost component tagged with a FixedAsset uid must
            // exist, and it must equal the whole total, for example a total of 50000 with a
            // component of 50000.
            var a = FixedAssetDocumentPolicy.DemandSingleAssetComponent(d, "AcquisitionCost");
            if (a.AmountMinor != d.TotalMinor)
            {
                throw new InvalidOperationException("Acquisition component must equal document total.");
            }
            // Accounts are resolved by role code through the build context.
            long cap = c.Accounts.Resolve("FixedAssetCapitalInvestment").AccountId;
            long sup = c.Accounts.Resolve("SupplierPayable").AccountId;
            var e = new JournalEntryDraft
            {
                AccountingDocumentId = d.Id,
                OrganizationId = d.OrganizationId,
                EntryDateLocal = d.AccountingDateLocal
            };
            var debit = new JournalEntryLineDraft { AccountId = cap, DebitMinor = d.TotalMinor, CurrencyCode = d.CurrencyCode, Memo = "Fixed asset acquisition" };
            var credit = new JournalEntryLineDraft { AccountId = sup, CreditMinor = d.TotalMinor, CurrencyCode = d.CurrencyCode, Memo = "Supplier liability for fixed asset" };
            // Both sides carry the asset uid, so the supplier payable line can also be traced to
            // the asset.
            FixedAssetDocumentPolicy.AddAssetDimension(debit, a.DimensionValueStableUid);
            FixedAssetDocumentPolicy.AddAssetDimension(credit, a.DimensionValueStableUid);
            e.Lines.Add(debit);
            e.Lines.Add(credit);
            return e;
        }
    }

    public sealed class FixedAssetCommissioningV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key = "FixedAssetCommissioningV1";
        public string HandlerKey => Key;
        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            if (c == null || d == null || d.DocumentType != FixedAssetDocumentTypes.Commissioning || d.Status != "Draft"
                || d.TotalMinor <= 0)
            {
                throw new InvalidOperationException("FixedAsset commissioning requires positive Draft document.");
            }
            // The GrossCost component sets the amount capitalized and must match the document
            // total.
            var g = FixedAssetDocumentPolicy.DemandSingleAssetComponent(d, "GrossCost");
            if (g.AmountMinor != d.TotalMinor)
            {
                throw new InvalidOperationException("Commissioning gross cost must equal document total.");
            }
            var e = new JournalEntryDraft
            {
                AccountingDocumentId = d.Id,
                OrganizationId = d.OrganizationId,
                EntryDateLocal = d.AccountingDateLocal
            };
            // Dr cost and Cr capital investment for the same total, so the two lines balance by
            // construction.
            var debit = new JournalEntryLineDraft { AccountId = c.Accounts.Resolve("FixedAssetCost").AccountId, DebitMinor = d.TotalMinor, CurrencyCode = d.CurrencyCode, Memo = "Fixed asset commissioned" };
            var credit = new JournalEntryLineDraft { AccountId = c.Accounts.Resolve("FixedAssetCapitalInvestment").AccountId, CreditMinor = d.TotalMinor, CurrencyCode = d.CurrencyCode, Memo = "Capital investment capitalized" };
            FixedAssetDocumentPolicy.AddAssetDimension(debit, g.DimensionValueStableUid);
            FixedAssetDocumentPolicy.AddAssetDimension(credit, g.DimensionValueStableUid);
            e.Lines.Add(debit);
            e.Lines.Add(credit);
            return e;
        }
    }
}
