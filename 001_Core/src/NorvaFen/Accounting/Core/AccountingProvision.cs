/*
 * Holds data shapes for provision and release-candidate reporting, two string validators, and a
 * posting-rule handler that turns a RetailSale document into journal lines. Build first checks the
 * document: its type and status, a positive total, a cost on each item line, and that the line
 * total and payment total both equal the document total. It then adds one debit per payment to an
 * account picked by payment type, and one revenue credit for the whole total. It adds a
 * cost-of-goods debit and inventory credit pair for each line with non-zero cost. The finished
 * lines go to AccountingInvariantPolicy.DemandBalanced before the entry is returned.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
#nullable disable
namespace NorvaFen.Accounting.Core;
public sealed class ProvisionWorkbenchRow{public long PolicyId{get;set;}public string Code{get;set;}public string Kind{get;set;}public string CurrencyCode{get;set;}public long BalanceMinor{get;set;}public string LatestRunState{get;set;}public string ReconciliationStatus{get;set;}public bool IsFresh{get;set;}}
/// <summary>
/// Ready is computed on each read, so it is true until the first problem is added.
/// </summary>
public sealed class ProvisionReadinessReport{public List<string> Problems{get;}=new List<string>();public bool Ready=>Problems.Count==0;}
public sealed class ReleaseCandidateExportManifest{public string Checkpoint{get;set;}public string PackSha256{get;set;}public string ManifestSha256{get;set;}public string CanonicalText{get;set;}}
public sealed class ReleaseCandidateDatabaseFingerprint{public string Checkpoint{get;set;}public string SchemaSha256{get;set;}public string MigrationSha256{get;set;}public int SchemaObjectCount{get;set;}public int MigrationCount{get;set;}}
public sealed class ReleaseCandidateBaseline{public long Id{get;set;}public string Checkpoint{get;set;}public int SchemaObjectCount{get;set;}public int MigrationCount{get;set;}public string SchemaSha256{get;set;}public string MigrationSha256{get;set;}public string State{get;set;}}
public sealed class ReleaseCandidateProof{public long Id{get;set;}public string Kind{get;set;}public bool Passed{get;set;}public string EvidenceSha256{get;set;}public string Notes{get;set;}}
public sealed class ReleaseCandidateEvidencePack{public long Id{get;set;}public string Checkpoint{get;set;}public string State{get;set;}public string PackSha256{get;set;}public bool IsFresh{get;set;}public readonly List<string> Blockers=new List<string>();}
/// <summary>
/// The ordinal comparison makes "ready" or " Ready" count as not ready. Blockers are kept apart
/// from Status and do not change Ready.
/// </summary>
public sealed class ReleaseCandidateGateReport{public string Status{get;set;}public long? EvidencePackId{get;set;}public readonly List<string> Blockers=new List<string>();public bool Ready=>string.Equals(Status,"Ready",StringComparison.Ordinal);}
public sealed class ReleaseCandidateWorkbenchRow{public string Checkpoint{get;set;}public string GateStatus{get;set;}public bool EvidenceFresh{get;set;}public string PackSha256{get;set;}public int BlockerCount{get;set;}}
public static class ReleaseCandidatePolicy
{
    /// <summary>
    /// Trims the input and returns the trimmed value. Null, empty or all-whitespace input throws.
    /// For example, "  rc1 " becomes "rc1".
    /// </summary>
    public static string DemandCheckpoint(string v){v=(v??string.Empty).Trim(); if(v.Length==0) throw new InvalidOperationException("Release-candidate checkpoint is required."); return v;}
    /// <summary>
    /// Trims and lower-cases the input before checking it, so upper-case hex is accepted and
    /// returned in lower case. The result must be exactly 64 characters from 0-9 and a-f.
    /// </summary>
    public static string DemandSha(string v){v=(v??string.Empty).Trim().ToLowerInvariant(); if(v.Length!=64) throw new InvalidOperationException("SHA-256 must contain 64 hexadecimal characters."); foreach(var c in v) if(!((c>='0'&&c<='9')||(c>='a'&&c<='f'))) throw new InvalidOperationException("Invalid SHA-256."); return v;}
}
public sealed class AccountingReleaseReadinessSnapshot{public long Id{get;set;}public long OrganizationId{get;set;}public long AcceptanceRunId{get;set;}public string PreparedCheckpoint{get;set;}public string Status{get;set;}public bool AcceptanceWasFresh{get;set;}public long ConsistencyBlockerCount{get;set;}public string SnapshotSha256{get;set;}}
public sealed class RetailSaleV1PostingRuleHandler : IPostingRuleHandler
{
    public const string Key="RetailSaleV1";
    public string HandlerKey=>Key;
    /// <summary>
    /// Each validation failure throws before any account is resolved, so a bad document never
    /// reaches context.Accounts. Type and status are compared ordinally.
    /// </summary>
    public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document)
    {
        if(context==null) throw new ArgumentNullException(nameof(context));
        if(document==null) throw new ArgumentNullException(nameof(document));
        if(!string.Equals(document.DocumentType,"RetailSale",StringComparison.Ordinal)) throw new InvalidOperationException("RetailSaleV1 can post only RetailSale document.");
        if(!string.Equals(document.Status,"Draft",StringComparison.Ordinal)) throw new InvalidOperationException("RetailSale document must be Draft.");
        if(document.TotalMinor<=0) throw new InvalidOperationException("RetailSale total must be positive.");
        if(document.Lines.Count==0) throw new InvalidOperationException("RetailSale requires item lines.");
        if(document.Payments.Count==0) throw new InvalidOperationException("RetailSale requires payment lines.");
        // The sums use checked arithmetic, so an overflowing total throws OverflowException
        // instead of wrapping round to a value that might match TotalMinor.
        long lineTotal=0; long paymentTotal=0;
        foreach(AccountingDocumentLineDraft line in document.Lines)
        {
            lineTotal=checked(lineTotal+line.LineTotalMinor);
            // A cost snapshot is required even when it is zero. Only a positive cost also needs a
            // product key, because only such lines produce journal lines that carry a Product
            // dimension.
            if(!line.CostTotalMinor.HasValue) throw new InvalidOperationException("RetailSale item cost snapshot is required before posting.");
            if(line.CostTotalMinor.Value<0) throw new InvalidOperationException("RetailSale item cost cannot be negative.");
            if(line.CostTotalMinor.Value>0&&string.IsNullOrWhiteSpace(line.ExternalProductKey)) throw new InvalidOperationException("RetailSale product key is required for positive COGS.");
        }
        foreach(AccountingDocumentPaymentDraft payment in document.Payments) paymentTotal=checked(paymentTotal+payment.AmountMinor);
        if(lineTotal!=document.TotalMinor) throw new InvalidOperationException("RetailSale item total does not equal document total.");
        if(paymentTotal!=document.TotalMinor) throw new InvalidOperationException("RetailSale payment total does not equal document total.");

        var entry=new JournalEntryDraft{AccountingDocumentId=document.Id,OrganizationId=document.OrganizationId,EntryDateLocal=document.AccountingDateLocal};
        foreach(AccountingDocumentPaymentDraft payment in document.Payments)
        {
            string role=ResolvePaymentRole(payment.PaymentType);
            AccountRoleResolution account=context.Accounts.Resolve(role);
            var debit=new JournalEntryLineDraft{AccountId=account.AccountId,DebitMinor=payment.AmountMinor,CurrencyCode=document.CurrencyCode,Memo="Retail sale payment: "+payment.PaymentType};
            // A payment dimension must give both the type code and the value, or neither. Both
            // parts are trimmed before they are stored.
            if(!string.IsNullOrWhiteSpace(payment.DimensionTypeCode)||!string.IsNullOrWhiteSpace(payment.DimensionValueStableUid))
            {
                if(string.IsNullOrWhiteSpace(payment.DimensionTypeCode)||string.IsNullOrWhiteSpace(payment.DimensionValueStableUid)) throw new InvalidOperationException("Payment analytic dimension is incomplete.");
                debit.Dimensions.Add(payment.DimensionTypeCode.Trim(),payment.DimensionValueStableUid.Trim());
            }
            // The Counterparty dimension is set through the indexer, so it replaces any payment
            // dimension with the same key rather than throwing.
            if(string.Equals(payment.PaymentType,"Debt",StringComparison.Ordinal))
            {
                if(string.IsNullOrWhiteSpace(document.CounterpartyStableUid)) throw new InvalidOperationException("Debt sale requires Counterparty analytic identity.");
                debit.Dimensions["Counterparty"]=document.CounterpartyStableUid;
            }
            entry.Lines.Add(debit);
        }
        // A single revenue credit for the full total balances the payment debits, because the
        // payments were already checked to sum to TotalMinor.
        AccountRoleResolution revenue=context.Accounts.Resolve("RetailRevenue");
        entry.Lines.Add(new JournalEntryLineDraft{AccountId=revenue.AccountId,CreditMinor=document.TotalMinor,CurrencyCode=document.CurrencyCode,Memo="Retail sale revenue"});
        // These roles are resolved once, before the loop. The lookup happens even when every line
        // has zero cost.
        AccountRoleResolution cogs=context.Accounts.Resolve("CostOfGoodsSold");
        AccountRoleResolution inventory=context.Accounts.Resolve("RetailInventory");
        foreach(AccountingDocumentLineDraft line in document.Lines)
        {
            long cost=line.CostTotalMinor.Value;
            // Zero-cost lines produce no COGS pair. Every line that gets past here has a positive
            // cost, so ExternalProductKey was checked non-blank and Trim below cannot meet null.
            if(cost==0) continue;
            // The memo falls back to the product key when no name snapshot was taken.
            var debit=new JournalEntryLineDraft{AccountId=cogs.AccountId,DebitMinor=cost,CurrencyCode=document.CurrencyCode,Memo="COGS: "+(line.ProductNameSnapshot??line.ExternalProductKey)};
            var credit=new JournalEntryLineDraft{AccountId=inventory.AccountId,CreditMinor=cost,CurrencyCode=document.CurrencyCode,Memo="Inventory decrease: "+(line.ProductNameSnapshot??line.ExternalProductKey)};
            debit.Dimensions.Add("Product",line.ExternalProductKey.Trim()); credit.Dimensions.Add("Product",line.ExternalProductKey.Trim());
            if(!string.IsNullOrWhiteSpace(document.WarehouseDimensionStableUid)){debit.Dimensions.Add("Warehouse",document.WarehouseDimensionStableUid.Trim()); credit.Dimensions.Add("Warehouse",document.WarehouseDimensionStableUid.Trim());}
            entry.Lines.Add(debit); entry.Lines.Add(credit);
        }
        // Debits are the payments (equal to the total) plus each cost, and credits are revenue
        // (the total) plus the same costs. For a total of 1000 with costs 300 and 0, debits and
        // credits are both 1300.
        AccountingInvariantPolicy.DemandBalanced(entry.Lines);
        return entry;
    }
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "cash" throws. A null type is reported as
    /// "&lt;null&gt;".
    /// </summary>
    private static string ResolvePaymentRole(string paymentType)
    {
        if(string.Equals(paymentType,"Cash",StringComparison.Ordinal)) return "RetailCash";
        if(string.Equals(paymentType,"Card",StringComparison.Ordinal)) return "AcquiringReceivable";
        if(string.Equals(paymentType,"Debt",StringComparison.Ordinal)) return "CustomerReceivable";
        throw new InvalidOperationException("Unsupported RetailSale payment type: "+(paymentType??"<null>")+".");
    }
}
