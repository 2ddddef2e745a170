/*
 * Posting handlers that turn a positive Draft provision document into a two-line balanced journal
 * entry. The shared base holds the document type it accepts and the two account role keys, debit
 * and credit. It resolves both through the build context's accounts and posts the document total
 * to each side. The opening-balance handlers also demand a matching ProvisionPolicy component. The
 * increase and release handlers post without one. Each release mirrors its increase by swapping
 * debit and credit.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Input for creating a provision policy. The values are expected to pass through
    /// ProvisionPolicy's Code, Kind and Currency checks.
    /// </summary>
    public sealed class ProvisionPolicyDraft
    {
        public long OrganizationId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string ProvisionKind { get; set; }
        public string CurrencyCode { get; set; }
    }

    public sealed class ExpenseProvisionOpeningBalanceV1PostingRuleHandler : ProvisionRemeasurementHandlerBase
    {
        public const string Key = "ExpenseProvisionOpeningBalanceV1";
        public override string HandlerKey { get { return Key; } }
        /// <summary>
        /// Debits the OpeningBalance role and credits ProvisionLiability. Passing true makes the
        /// document's ProvisionPolicy component mandatory.
        /// </summary>
        public ExpenseProvisionOpeningBalanceV1PostingRuleHandler() : base("ExpenseProvisionOpeningBalance", "OpeningBalance", "ProvisionLiability", true) { }
    }

    public sealed class ReceivableAllowanceOpeningBalanceV1PostingRuleHandler : ProvisionRemeasurementHandlerBase
    {
        public const string Key = "ReceivableAllowanceOpeningBalanceV1";
        public override string HandlerKey { get { return Key; } }
        public ReceivableAllowanceOpeningBalanceV1PostingRuleHandler() : base("ReceivableAllowanceOpeningBalance", "OpeningBalance", "ReceivableAllowance", true) { }
    }

    /// <summary>
    /// Subclasses supply only the handler key and the constructor arguments. The build logic is
    /// shared.
    /// </summary>
    public abstract class ProvisionRemeasurementHandlerBase : IPostingRuleHandler
    {
        private readonly string _type;
        private readonly string _debit;
        private readonly string _credit;
        private readonly bool _requirePolicy;

        /// <summary>
        /// t is the only DocumentType the handler accepts. d and c are the account role keys for
        /// the debit and credit lines. requirePolicy defaults to false, which only the
        /// opening-balance handlers override.
        /// </summary>
        protected ProvisionRemeasurementHandlerBase(string t,string d,string c,bool requirePolicy=false)
        {
            _type = t;
            _debit = d;
            _credit = c;
            _requirePolicy = requirePolicy;
        }

        public abstract string HandlerKey { get; }

        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            // Any handler called with another document type, a non-Draft status or a total of zero
            // or less throws before any account lookup happens.
            if (c == null || d == null || d.DocumentType != _type || d.Status != "Draft" || d.TotalMinor <= 0)
                throw new InvalidOperationException("Provision remeasurement requires positive Draft document.");
            // Runs before the entry is built, so a document without exactly one matching policy
            // component is refused outright.
            if (_requirePolicy) ProvisionDocumentLinkPolicy.RequirePolicyComponent(d);

            // The entry date is the document's accounting date, not its document date.
            var j = new JournalEntryDraft { AccountingDocumentId = d.Id, OrganizationId = d.OrganizationId, EntryDateLocal = d.AccountingDateLocal };
            // Both lines carry the full document total and use the document type as their memo.
            // For example, 4,200 is debited on one role and 4,200 credited on the other, so
            // DemandBalanced is expected to pass.
            j.Lines.Add(new JournalEntryLineDraft { AccountId = c.Accounts.Resolve(_debit).AccountId, DebitMinor = d.TotalMinor, CurrencyCode = d.CurrencyCode, Memo = _type });
            j.Lines.Add(new JournalEntryLineDraft { AccountId = c.Accounts.Resolve(_credit).AccountId, CreditMinor = d.TotalMinor, CurrencyCode = d.CurrencyCode, Memo = _type });
            AccountingInvariantPolicy.DemandBalanced(j.Lines);
            return j;
        }
    }

    public sealed class ExpenseProvisionIncreaseV1PostingRuleHandler : ProvisionRemeasurementHandlerBase
    {
        public const string Key="ExpenseProvisionIncreaseV1";
        public override string HandlerKey { get { return Key; } }
        /// <summary>
        /// Increase debits ProvisionExpense and credits ProvisionLiability. The matching release
        /// below swaps these two.
        /// </summary>
        public ExpenseProvisionIncreaseV1PostingRuleHandler():base("ExpenseProvisionIncrease","ProvisionExpense","ProvisionLiability") { }
    }

    public sealed class ExpenseProvisionReleaseV1PostingRuleHandler : ProvisionRemeasurementHandlerBase
    {
        public const string Key="ExpenseProvisionReleaseV1";
        public override string HandlerKey { get { return Key; } }
        public ExpenseProvisionReleaseV1PostingRuleHandler():base("ExpenseProvisionRelease","ProvisionLiability","ProvisionExpense") { }
    }

    public sealed class ReceivableAllowanceIncreaseV1PostingRuleHandler : ProvisionRemeasurementHandlerBase
    {
        public const string Key="ReceivableAllowanceIncreaseV1";
        public override string HandlerKey { get { return Key; } }
        /// <summary>
        /// Increase debits ReceivableImpairmentExpense and credits ReceivableAllowance. The
        /// matching release below swaps these two.
        /// </summary>
        public ReceivableAllowanceIncreaseV1PostingRuleHandler():base("ReceivableAllowanceIncrease","ReceivableImpairmentExpense","ReceivableAllowance") { }
    }

    public sealed class ReceivableAllowanceReleaseV1PostingRuleHandler : ProvisionRemeasurementHandlerBase
    {
        public const string Key="ReceivableAllowanceReleaseV1";
        public override string HandlerKey { get { return Key; } }
        public ReceivableAllowanceReleaseV1PostingRuleHandler():base("ReceivableAllowanceRelease","ReceivableAllowance","ReceivableImpairmentExpense") { }
    }
}
