/*
 * Three indirect-tax posting handlers. The input opening balance handler debits input tax
 * recoverable and credits the opening balance role. The output opening balance handler debits the
 * opening balance role and credits output tax liability. The recognition handler moves the total
 * from a contra account named in the document to output tax liability. IndirectTaxPosting supplies
 * the shared entry header and the single-component lookup behind that contra account. Each handler
 * requires its own type in Draft with a positive total and checks balance before returning.
 */
namespace NorvaFen.Accounting.Core;

public sealed class IndirectTaxInputOpeningBalanceV1PostingRuleHandler : IPostingRuleHandler
{
    public const string Key = "IndirectTaxInputOpeningBalanceV1";
    public string HandlerKey { get { return Key; } }
    public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
    {
        if (d == null || d.DocumentType != "IndirectTaxInputOpeningBalance" || d.Status != "Draft" || d.TotalMinor <= 0)
        { throw new System.InvalidOperationException("Input-tax opening balance requires positive Draft."); }
        JournalEntryDraft e = IndirectTaxPosting.Entry(d);
        // Both lines carry the full total with no memo or dimensions.
        e.Lines.Add(new JournalEntryLineDraft { AccountId = c.Accounts.Resolve("InputTaxRecoverable").AccountId, DebitMinor = d.TotalMinor, CurrencyCode = d.CurrencyCode });
        e.Lines.Add(new JournalEntryLineDraft { AccountId = c.Accounts.Resolve("OpeningBalance").AccountId, CreditMinor = d.TotalMinor, CurrencyCode = d.CurrencyCode });
        AccountingInvariantPolicy.DemandBalanced(e.Lines);
        return e;
    }
}

public sealed class IndirectTaxOutputOpeningBalanceV1PostingRuleHandler : IPostingRuleHandler
{
    public const string Key = "IndirectTaxOutputOpeningBalanceV1";
    public string HandlerKey { get { return Key; } }
    public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
    {
        if (d == null || d.DocumentType != "IndirectTaxOutputOpeningBalance" || d.Status != "Draft" || d.TotalMinor <= 0)
        { throw new System.InvalidOperationException("Output-tax opening balance requires positive Draft."); }
        JournalEntryDraft e = IndirectTaxPosting.Entry(d);
        e.Lines.Add(new JournalEntryLineDraft { AccountId = c.Accounts.Resolve("OpeningBalance").AccountId, DebitMinor = d.TotalMinor, CurrencyCode = d.CurrencyCode });
        e.Lines.Add(new JournalEntryLineDraft { AccountId = c.Accounts.Resolve("OutputTaxLiability").AccountId, CreditMinor = d.TotalMinor, CurrencyCode = d.CurrencyCode });
        AccountingInvariantPolicy.DemandBalanced(e.Lines);
        return e;
    }
}

public static class IndirectTaxPosting
{
    /// <summary>
    /// Scans every component and demands exactly one with this code. Zero matches or two or more
    /// throw, with the code in the message, and matching is an exact, case-sensitive string
    /// compare.
    /// </summary>
    public static AccountingDocumentComponentDraft One(AccountingDocumentSnapshot d, string code)
    {
        AccountingDocumentComponentDraft found = null;
        foreach (AccountingDocumentComponentDraft c in d.Components)
        {
            if (c.ComponentCode == code)
            {
                if (found != null) { throw new System.InvalidOperationException("Duplicate component " + code); }
                found = c;
            }
        }
        if (found == null) { throw new System.InvalidOperationException("Missing component " + code); }
        return found;
    }
    public static long Contra(PostingBuildContext c, AccountingDocumentSnapshot d)
    {
        AccountingDocumentComponentDraft role = One(d, "TaxContraRole");
        // Here the component's DimensionValueStableUid holds an account role name. It passes
        // through AccountRoleCatalog.DemandKnown before being resolved to an account id.
        return c.Accounts.Resolve(AccountRoleCatalog.DemandKnown(role.DimensionValueStableUid)).AccountId;
    }
    public static JournalEntryDraft Entry(AccountingDocumentSnapshot d)
    {
        // Header only; callers add the lines.
        return new JournalEntryDraft { AccountingDocumentId = d.Id, OrganizationId = d.OrganizationId, EntryDateLocal = d.AccountingDateLocal };
    }
}

public sealed class IndirectTaxOutputRecognitionV1PostingRuleHandler : IPostingRuleHandler
{
    public const string Key = "IndirectTaxOutputRecognitionV1";
    public string HandlerKey { get { return Key; } }
    public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
    {
        if (d == null || d.DocumentType != "IndirectTaxOutputRecognition" || d.Status != "Draft" || d.TotalMinor <= 0)
        { throw new System.InvalidOperationException("Output tax recognition requires positive Draft."); }
        JournalEntryDraft e = IndirectTaxPosting.Entry(d);
        // If TaxContraRole names some role and the total is 2000, that role's account is debited
        // 2000 and OutputTaxLiability is credited 2000.
        e.Lines.Add(new JournalEntryLineDraft { AccountId = IndirectTaxPosting.Contra(c, d), DebitMinor = d.TotalMinor, CurrencyCode = d.CurrencyCode, Memo = "Output indirect-tax reclassification" });
        e.Lines.Add(new JournalEntryLineDraft { AccountId = c.Accounts.Resolve("OutputTaxLiability").AccountId, CreditMinor = d.TotalMinor, CurrencyCode = d.CurrencyCode, Memo = "Output indirect-tax liability" });
        AccountingInvariantPolicy.DemandBalanced(e.Lines);
        return e;
    }
}
