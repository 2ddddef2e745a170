/*
 * Defines the data used to match bank lines to classifications. A decision draft is checked by
 * BankMatchDecisionPolicy.Demand. A proposal carries a score and a SHA-256 fingerprint that binds
 * it to the line's id and source hash. The reconciliation run and item rows compute their
 * differences each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
namespace NorvaFen.Accounting.Core{
public sealed class BankMatchDecisionDraft{public long BankStatementLineId{get;set;}public string DecisionKind{get;set;}public string Classification{get;set;}public string ProposalFingerprintSha256{get;set;}public long?CounterpartyId{get;set;}public long?TargetBankAccountId{get;set;}public long?AcquiringGrossMinor{get;set;}public long?AcquiringFeeMinor{get;set;}public string Reason{get;set;}}
/// <summary>
/// Each decision kind must be one of Accept, Reject, Ignore or NeedsReview, and only Accept
/// requires a classification. The classification-specific requirements apply whenever a
/// classification is set, whatever the kind. Acquiring decisions need a positive gross and a fee of
/// zero or more.
/// </summary>
public static class BankMatchDecisionPolicy{public static void Demand(BankMatchDecisionDraft x){if(x==null||x.BankStatementLineId<=0||string.IsNullOrWhiteSpace(x.DecisionKind)||string.IsNullOrWhiteSpace(x.Reason))throw new InvalidOperationException("Bank match decision identity/reason is required.");if(x.DecisionKind!="Accept"&&x.DecisionKind!="Reject"&&x.DecisionKind!="Ignore"&&x.DecisionKind!="NeedsReview")throw new InvalidOperationException("Unknown bank decision kind.");if(x.DecisionKind=="Accept"&&string.IsNullOrWhiteSpace(x.Classification))throw new InvalidOperationException("Accepted bank decision requires classification.");if((x.Classification=="SupplierPayment"||x.Classification=="CustomerPayment")&&!x.CounterpartyId.HasValue)throw new InvalidOperationException("Counterparty payment requires Counterparty.");if(x.Classification=="InternalTransfer"&&!x.TargetBankAccountId.HasValue)throw new InvalidOperationException("Internal transfer requires target bank account.");if(x.Classification=="AcquiringSettlement"&&(!x.AcquiringGrossMinor.HasValue||!x.AcquiringFeeMinor.HasValue||x.AcquiringGrossMinor.Value<=0||x.AcquiringFeeMinor.Value<0))throw new InvalidOperationException("Acquiring decision requires gross/fee.");}}
public sealed class BankMatchProposal{public string Classification{get;set;}public int Score{get;set;}public long?CounterpartyId{get;set;}public string CounterpartyStableUid{get;set;}public long?TargetBankAccountId{get;set;}public string TargetBankAccountStableUid{get;set;}public string Explanation{get;set;}public string FingerprintSha256{get;set;}}
/// <summary>
/// The fields are joined with "|", with a null counterparty or target written as 0, then hashed
/// from UTF-8 into 64 uppercase hex characters with no dashes. Changing any of the joined fields
/// changes the result. Auto-acceptance requires a score of exactly 100 and one of three
/// classifications, so acquiring proposals never qualify.
/// </summary>
public static class BankMatchProposalPolicy{public static string Fingerprint(BankStatementLineSnapshot line,BankMatchProposal x){if(line==null||x==null)throw new ArgumentNullException();string raw=line.Id+"|"+line.ExactSourceSha256+"|"+x.Classification+"|"+x.Score+"|"+x.CounterpartyId.GetValueOrDefault()+"|"+x.TargetBankAccountId.GetValueOrDefault()+"|"+x.Explanation;using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-","");}public static bool IsAutoAcceptable(BankMatchProposal x){return x!=null&&x.Score==100&&(x.Classification=="SupplierPayment"||x.Classification=="CustomerPayment"||x.Classification=="InternalTransfer");}}
/// <summary>
/// The difference is verified minus expected. For example, expected −500 and verified −500 give 0.
/// </summary>
public sealed class BankReconciliationItemRow{public long BankStatementLineId{get;set;}public string LineState{get;set;}public long ExpectedSignedMinor{get;set;}public long VerifiedSignedMinor{get;set;}public bool EvidencePresent{get;set;}public long DifferenceMinor{get{return VerifiedSignedMinor-ExpectedSignedMinor;}}}
/// <summary>
/// At run level the difference is ledger minus statement, which differs from the item rows'
/// verified minus expected.
/// </summary>
public sealed class BankReconciliationRunReport{public long RunId{get;set;}public long OrganizationId{get;set;}public long BankAccountId{get;set;}public DateTime FromLocal{get;set;}public DateTime ToLocal{get;set;}public long StatementSignedMinor{get;set;}public long VerifiedSignedMinor{get;set;}public long LedgerSignedMinor{get;set;}public int UnresolvedLineCount{get;set;}public string Status{get;set;}public long DifferenceMinor{get{return LedgerSignedMinor-StatementSignedMinor;}}public List<BankReconciliationItemRow>Items{get;}=new List<BankReconciliationItemRow>();}
}
