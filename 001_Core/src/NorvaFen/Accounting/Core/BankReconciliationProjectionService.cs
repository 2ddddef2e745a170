/*
 * Converts one bank statement line into a validated accounting document draft of a chosen type.
 * Each Prepare method first runs DemandReconcilable, then checks the line's direction. It copies
 * the organization, transaction date, currency and amount from the line, sets the source kind to
 * Import and builds the memo with BuildBankMemo. Next it attaches either a BankTransfer payment or
 * Net and Fee components carrying the line's bank account uid. Finally it calls
 * AccountingDocumentPolicy.DemandValidDraft, so a draft is returned only if it passes. The service
 * keeps no state between calls. BankHealthReport collects issue counts by severity.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
namespace NorvaFen.Accounting.Core{
public sealed class BankHealthIssue{public string Code{get;set;}public string Severity{get;set;}public long Count{get;set;}public string Message{get;set;}}
/// <summary>
/// Only issues with severity Blocker and a count above zero count as blockers. A Blocker issue with
/// count 0 is ignored.
/// </summary>
public sealed class BankHealthReport{public bool HasBlockers{get{return Issues.Exists(delegate(BankHealthIssue x){return x.Severity=="Blocker"&&x.Count>0;});}}public List<BankHealthIssue>Issues{get;}=new List<BankHealthIssue>();}
public sealed class BankReconciliationProjectionService{
/// <summary>
/// A supplier payment needs an Expense (outgoing) line, a positive counterparty id and a non-blank
/// counterparty uid. The single BankTransfer payment carries the full line amount, the line's bank
/// account uid and the line's purpose.
/// </summary>
public AccountingDocumentDraft PrepareSupplierPayment(BankStatementLineSnapshot line,long counterpartyId,string counterpartyStableUid){DemandReconcilable(line);if(line.Direction!="Expense")throw new InvalidOperationException("Supplier payment requires outgoing bank statement line.");if(counterpartyId<=0||string.IsNullOrWhiteSpace(counterpartyStableUid))throw new InvalidOperationException("Supplier payment reconciliation requires explicit Counterparty.");AccountingDocumentDraft d=new AccountingDocumentDraft{OrganizationId=line.OrganizationId,DocumentType="SupplierPayment",DocumentDateLocal=line.TransactionDateLocal,AccountingDateLocal=line.TransactionDateLocal,CurrencyCode=line.CurrencyCode,TotalMinor=line.AmountMinor,CounterpartyId=counterpartyId,SourceKind="Import",Memo=BuildBankMemo(line)};d.Payments.Add(new AccountingDocumentPaymentDraft{PaymentType="BankTransfer",AmountMinor=line.AmountMinor,DimensionTypeCode="BankAccount",DimensionValueStableUid=line.BankAccountStableUid,Memo=line.Purpose});AccountingDocumentPolicy.DemandValidDraft(d);return d;}
/// <summary>
/// A customer payment follows the supplier path but needs an Income line and produces the
/// CustomerPayment type. The acquiring settlement method that starts at the end of this line also
/// needs an Income line.
/// </summary>
public AccountingDocumentDraft PrepareCustomerPayment(BankStatementLineSnapshot line,long counterpartyId,string counterpartyStableUid){DemandReconcilable(line);if(line.Direction!="Income")throw new InvalidOperationException("Customer payment requires incoming bank statement line.");if(counterpartyId<=0||string.IsNullOrWhiteSpace(counterpartyStableUid))throw new InvalidOperationException("Customer payment reconciliation requires explicit Counterparty.");AccountingDocumentDraft d=new AccountingDocumentDraft{OrganizationId=line.OrganizationId,DocumentType="CustomerPayment",DocumentDateLocal=line.TransactionDateLocal,AccountingDateLocal=line.TransactionDateLocal,CurrencyCode=line.CurrencyCode,TotalMinor=line.AmountMinor,CounterpartyId=counterpartyId,SourceKind="Import",Memo=BuildBankMemo(line)};d.Payments.Add(new AccountingDocumentPaymentDraft{PaymentType="BankTransfer",AmountMinor=line.AmountMinor,DimensionTypeCode="BankAccount",DimensionValueStableUid=line.BankAccountStableUid,Memo=line.Purpose});AccountingDocumentPolicy.DemandValidDraft(d);return d;}public AccountingDocumentDraft PrepareAcquiringSettlement(BankStatementLineSnapshot line,long grossMinor,long feeMinor){DemandReconcilable(line);if(line.Direction!="Income")throw new InvalidOperationException("Acquiring settlement requires incoming bank statement line.");
// The bank line amount is the net, so the gross must equal that amount plus the fee. For example,
// a line of 9750 with fee 250 needs gross 10000. The draft total is the gross, with Net and Fee
// components shaped to pass the AcquiringSettlementV1 handler. OtherIncome and OtherExpense share
// PrepareOtherResult, which checks only the direction and accepts a null counterparty.
if(grossMinor<=0||feeMinor<0||checked(line.AmountMinor+feeMinor)!=grossMinor)throw new InvalidOperationException("Acquiring settlement requires Gross = BankNet + Fee.");AccountingDocumentDraft d=new AccountingDocumentDraft{OrganizationId=line.OrganizationId,DocumentType="AcquiringSettlement",DocumentDateLocal=line.TransactionDateLocal,AccountingDateLocal=line.TransactionDateLocal,CurrencyCode=line.CurrencyCode,TotalMinor=grossMinor,SourceKind="Import",Memo=BuildBankMemo(line)};d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="Net",AmountMinor=line.AmountMinor,DimensionTypeCode="BankAccount",DimensionValueStableUid=line.BankAccountStableUid,Memo="Bank net settlement"});d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="Fee",AmountMinor=feeMinor,Memo="Acquiring commission"});AccountingDocumentPolicy.DemandValidDraft(d);return d;}public AccountingDocumentDraft PrepareOtherIncome(BankStatementLineSnapshot line,long? counterpartyId){return PrepareOtherResult(line,counterpartyId,"OtherIncome","Income");}public AccountingDocumentDraft PrepareOtherExpense(BankStatementLineSnapshot line,long? counterpartyId){return PrepareOtherResult(line,counterpartyId,"OtherExpense","Expense");}private static AccountingDocumentDraft PrepareOtherResult(BankStatementLineSnapshot line,long? counterpartyId,string documentType,string expectedDirection){DemandReconcilable(line);if(line.Direction!=expectedDirection)throw new InvalidOperationException(documentType+" requires bank line direction "+expectedDirection+'.');AccountingDocumentDraft d=new AccountingDocumentDraft{OrganizationId=line.OrganizationId,DocumentType=documentType,DocumentDateLocal=line.TransactionDateLocal,AccountingDateLocal=line.TransactionDateLocal,CurrencyCode=line.CurrencyCode,TotalMinor=line.AmountMinor,CounterpartyId=counterpartyId,SourceKind="Import",Memo=BuildBankMemo(line)};d.Payments.Add(new AccountingDocumentPaymentDraft{PaymentType="BankTransfer",AmountMinor=line.AmountMinor,DimensionTypeCode="BankAccount",DimensionValueStableUid=line.BankAccountStableUid,Memo=line.Purpose});AccountingDocumentPolicy.DemandValidDraft(d);return d;}
/// <summary>
/// A null line throws ArgumentNullException. Incomplete identity, a non-positive amount or a
/// default date throws InvalidOperationException. Any state other than Imported or NeedsReview is
/// also rejected.
/// </summary>
private static void DemandReconcilable(BankStatementLineSnapshot line){if(line==null)throw new ArgumentNullException("line");if(line.OrganizationId<=0||line.BankAccountId<=0||string.IsNullOrWhiteSpace(line.BankAccountStableUid)||line.AmountMinor<=0||line.TransactionDateLocal==default(DateTime))throw new InvalidOperationException("Bank statement line identity is incomplete.");if(line.State!="Imported"&&line.State!="NeedsReview")throw new InvalidOperationException("Only Imported/NeedsReview bank line can create a new reconciliation draft.");}
/// <summary>
/// For example, import 12, row 5 and purpose " Rent " give "Bank statement #12/5; Rent". A blank
/// purpose leaves only the import and row part.
/// </summary>
private static string BuildBankMemo(BankStatementLineSnapshot line){string purpose=string.IsNullOrWhiteSpace(line.Purpose)?string.Empty:"; "+line.Purpose.Trim();return "Bank statement #"+line.ImportId+'/'+line.RowNo+purpose;}}
}
