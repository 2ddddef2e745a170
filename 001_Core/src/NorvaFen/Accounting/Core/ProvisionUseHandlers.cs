/*
 * Posting handlers for documents that use up a provision against a specific counterparty. The
 * shared base always requires a positive Draft of its own type, a counterparty UID and a matching
 * ProvisionPolicy component. It then posts the total as one debit and one credit, and both lines
 * carry the trimmed counterparty as a Counterparty dimension. The two subclasses differ only in
 * document type and account roles.
 */
using System;

namespace NorvaFen.Accounting.Core
{
    public abstract class ProvisionCounterpartyHandlerBase : IPostingRuleHandler
    {
        private readonly string _type;
        private readonly string _debit;
        private readonly string _credit;

        protected ProvisionCounterpartyHandlerBase(string t,string d,string c) { _type=t; _debit=d; _credit=c; }
        public abstract string HandlerKey { get; }

        public JournalEntryDraft Build(PostingBuildContext c, AccountingDocumentSnapshot d)
        {
            // Unlike the remeasurement base, a missing or blank counterparty UID is rejected here.
            // The policy component check below is not optional.
            if(c==null||d==null||d.DocumentType!=_type||d.Status!="Draft"||d.TotalMinor<=0||string.IsNullOrWhiteSpace(d.CounterpartyStableUid))
                throw new InvalidOperationException("Provision usage requires positive Draft and Counterparty.");
            ProvisionDocumentLinkPolicy.RequirePolicyComponent(d);
            var j=new JournalEntryDraft{AccountingDocumentId=d.Id,OrganizationId=d.OrganizationId,EntryDateLocal=d.AccountingDateLocal};
            var dr=new JournalEntryLineDraft{AccountId=c.Accounts.Resolve(_debit).AccountId,DebitMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo=_type};
            var cr=new JournalEntryLineDraft{AccountId=c.Accounts.Resolve(_credit).AccountId,CreditMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo=_type};
            // Both lines get the same trimmed counterparty value, so the entry stays traceable to
            // the counterparty on both the debit and the credit side.
            dr.Dimensions["Counterparty"]=d.CounterpartyStableUid.Trim(); cr.Dimensions["Counterparty"]=d.CounterpartyStableUid.Trim();
            j.Lines.Add(dr); j.Lines.Add(cr); AccountingInvariantPolicy.DemandBalanced(j.Lines); return j;
        }
    }

    public sealed class ExpenseProvisionUseV1PostingRuleHandler : ProvisionCounterpartyHandlerBase
    {
        public const string Key="ExpenseProvisionUseV1";
        public override string HandlerKey { get { return Key; } }
        /// <summary>
        /// Using the expense provision debits ProvisionLiability and credits SupplierPayable.
        /// </summary>
        public ExpenseProvisionUseV1PostingRuleHandler():base("ExpenseProvisionUse","ProvisionLiability","SupplierPayable"){}
    }

    public sealed class ReceivableAllowanceWriteOffV1PostingRuleHandler : ProvisionCounterpartyHandlerBase
    {
        public const string Key="ReceivableAllowanceWriteOffV1";
        public override string HandlerKey { get { return Key; } }
        /// <summary>
        /// Writing off against the allowance debits ReceivableAllowance and credits
        /// CustomerReceivable.
        /// </summary>
        public ReceivableAllowanceWriteOffV1PostingRuleHandler():base("ReceivableAllowanceWriteOff","ReceivableAllowance","CustomerReceivable"){}
    }
}
