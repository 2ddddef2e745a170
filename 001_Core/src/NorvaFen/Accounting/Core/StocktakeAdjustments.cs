/*
 * Plans and posts the adjustments that follow a reviewed stocktake. The preparation service sorts
 * valued variance lines into a shortage document and a surplus document. It keeps only the sides
 * that have lines, and fingerprints the plan with SHA-256 over a pipe-delimited text. The status
 * policy turns the states of the two posted documents into one batch status. The workbench
 * snapshot works out whether a batch can be prepared or applied. The two posting handlers both
 * pass to StocktakeVariancePosting.Build, differing only in document type and a boolean flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
#nullable disable
namespace NorvaFen.Accounting.Core;
public static class StocktakeAdjustmentBatchStatusPolicy
{
    /// <summary>
    /// The checks run in a fixed order. A missing state on any required side gives "Creating"
    /// before anything else is checked, so shortage "Reversed" with no surplus state is still
    /// Creating. The state of a side that is not required is ignored.
    /// </summary>
    public static string Resolve(bool shortageRequired, string shortageState, bool surplusRequired, string surplusState)
    {
        if(!shortageRequired&&!surplusRequired) throw new InvalidOperationException("Adjustment batch has no variance sides.");
        if((shortageRequired&&string.IsNullOrWhiteSpace(shortageState))||(surplusRequired&&string.IsNullOrWhiteSpace(surplusState))) return "Creating";
        // A reversed or cancelled required side overrides the rest. For example, shortage Posted
        // with surplus Cancelled gives NeedsReview, not PartiallyPosted.
        if((shortageRequired&&(shortageState=="Reversed"||shortageState=="Cancelled"))||(surplusRequired&&(surplusState=="Reversed"||surplusState=="Cancelled"))) return "NeedsReview";
        bool shortageComplete=!shortageRequired||shortageState=="Posted";
        bool surplusComplete=!surplusRequired||surplusState=="Posted";
        if(shortageComplete&&surplusComplete) return "Applied";
        // Example: shortage Posted and surplus "Draft", both required, gives PartiallyPosted.
        // "Draft" on both sides falls through to Prepared.
        if((shortageRequired&&shortageState=="Posted")||(surplusRequired&&surplusState=="Posted")) return "PartiallyPosted";
        return "Prepared";
    }
}
public sealed class StocktakeAdjustmentApplyResult{public long BatchId{get;set;}public string Status{get;set;}public long? ShortageDocumentId{get;set;}public long? SurplusDocumentId{get;set;}public string Message{get;set;}}
public sealed class StocktakeAdjustmentBatchSnapshot{public long Id{get;set;}public Guid StableUid{get;set;}public long InventoryCountSessionId{get;set;}public long OrganizationId{get;set;}public long PolicyRevisionId{get;set;}public long? ShortageDocumentId{get;set;}public long? SurplusDocumentId{get;set;}public string Status{get;set;}public string PlanSha256{get;set;}public string LastError{get;set;}public List<InventoryVarianceValuationResult> Lines{get;set;}=new List<InventoryVarianceValuationResult>();}
public sealed class StocktakeAdjustmentPlan{public long InventoryCountSessionId{get;set;}public Guid InventoryCountStableUid{get;set;}public long OrganizationId{get;set;}public long PolicyRevisionId{get;set;}public DateTime AccountingDateLocal{get;set;}public string WarehouseStableUid{get;set;}public string PlanSha256{get;set;}public AccountingDocumentDraft ShortageDocument{get;set;}public AccountingDocumentDraft SurplusDocument{get;set;}public List<InventoryVarianceValuationResult> Lines{get;set;}=new List<InventoryVarianceValuationResult>();}
public sealed class StocktakeAdjustmentPreparationService
{
    public StocktakeAdjustmentPlan Prepare(InventoryCountSessionSnapshot session,InventoryVariancePolicyRevision policy,IList<InventoryVarianceValuationResult> valuedLines,string memo)
    {
        if(session==null) throw new ArgumentNullException(nameof(session));
        if(policy==null) throw new ArgumentNullException(nameof(policy));
        if(valuedLines==null) throw new ArgumentNullException(nameof(valuedLines));
        // The session must be Reviewed and report a variance, or nothing is planned.
        if(session.Status!="Reviewed"||!session.HasVariance) throw new InvalidOperationException("Reviewed stocktake with a real variance is required.");
        // Only calendar dates are compared. A policy that takes effect on the count day applies,
        // while one that starts the next day is rejected.
        if(policy.OrganizationId!=session.OrganizationId||policy.EffectiveFrom.Date>session.CountDateLocal.Date) throw new InvalidOperationException("Variance policy does not apply to this stocktake.");
        if(valuedLines.Count==0) throw new InvalidOperationException("No non-zero stocktake variance lines were valued.");
        // Both documents are built up front. A side that receives no lines is left out of the plan
        // below.
        AccountingDocumentDraft shortage=NewDocument(session,"StocktakeShortage",memo), surplus=NewDocument(session,"StocktakeSurplus",memo);
        long shortageTotal=0,surplusTotal=0; var plan=new StocktakeAdjustmentPlan{InventoryCountSessionId=session.SessionId,InventoryCountStableUid=session.StableUid,OrganizationId=session.OrganizationId,PolicyRevisionId=policy.Id,AccountingDateLocal=session.CountDateLocal,WarehouseStableUid=session.WarehouseStableUid};
        foreach(InventoryVarianceValuationResult line in valuedLines)
        {
            // Quantity and cost must both be positive, because the direction comes from
            // VarianceKind rather than from a sign. Kinds are matched ordinally.
            if(line==null||line.VarianceQuantityMicrounits<=0||line.CostTotalMinor<=0) throw new InvalidOperationException("Valued stocktake variance line is invalid.");
            AccountingDocumentDraft side; if(line.VarianceKind=="Shortage") side=shortage; else if(line.VarianceKind=="Surplus") side=surplus; else throw new InvalidOperationException("Unknown stocktake variance kind.");
            // The unit code is always "unit", and the quantity text comes from the microunit
            // value. The memo records the count line number and the valuation source.
            side.Lines.Add(new AccountingDocumentLineDraft{ExternalProductKey=line.ProductStableUid,ProductNameSnapshot=line.ProductName,UnitCodeSnapshot="unit",QuantityDecimal=InventoryQuantityPolicy.FormatMicrounits(line.VarianceQuantityMicrounits),LineTotalMinor=line.CostTotalMinor,CostTotalMinor=line.CostTotalMinor,Memo="Stocktake line "+line.CountLineNo.ToString()+"; valuation="+line.ValuationSource});
            // The kind was already checked above, so the else branch can only be Surplus.
            if(line.VarianceKind=="Shortage") shortageTotal=checked(shortageTotal+line.CostTotalMinor); else surplusTotal=checked(surplusTotal+line.CostTotalMinor);
            plan.Lines.Add(line);
        }
        shortage.TotalMinor=shortageTotal; surplus.TotalMinor=surplusTotal;
        // An empty side leaves its plan document null, even though its total was set to 0 above.
        if(shortage.Lines.Count>0) plan.ShortageDocument=shortage;
        if(surplus.Lines.Count>0) plan.SurplusDocument=surplus;
        // The hash is taken after every line is added. It covers plan fields and lines but not the
        // documents or the memo, so changing only the memo leaves it the same.
        plan.PlanSha256=Fingerprint(plan);
        return plan;
    }
    /// <summary>
    /// A null memo is treated as empty. The stocktake identifier is written as an upper-case GUID
    /// with dashes.
    /// </summary>
    private static AccountingDocumentDraft NewDocument(InventoryCountSessionSnapshot s,string type,string memo){return new AccountingDocumentDraft{OrganizationId=s.OrganizationId,DocumentType=type,DocumentDateLocal=s.CountDateLocal,AccountingDateLocal=s.CountDateLocal,CurrencyCode="UAH",SourceKind="System",WarehouseDimensionStableUid=s.WarehouseStableUid,Memo="Stocktake "+s.StableUid.ToString("D").ToUpperInvariant()+". "+(memo??string.Empty).Trim()};}
    public static string Fingerprint(StocktakeAdjustmentPlan plan)
    {
        var sb=new StringBuilder();
        // Invariant culture, a version tag of 1 and a date-only "yyyy-MM-dd" keep the text the
        // same across machines. A null warehouse is written as empty.
        sb.Append("STOCKTAKE-ADJUSTMENT-PLAN|1|").Append(plan.InventoryCountSessionId.ToString(CultureInfo.InvariantCulture)).Append('|').Append(plan.InventoryCountStableUid.ToString("D").ToUpperInvariant()).Append('|').Append(plan.OrganizationId.ToString(CultureInfo.InvariantCulture)).Append('|').Append(plan.PolicyRevisionId.ToString(CultureInfo.InvariantCulture)).Append('|').Append(DateTime.SpecifyKind(plan.AccountingDateLocal,DateTimeKind.Unspecified).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)).Append('|').Append(plan.WarehouseStableUid??string.Empty);
        // Lines are hashed in list order, so reordering the same lines changes the fingerprint.
        // CountLineId is included, but CountLineNo is not.
        foreach(InventoryVarianceValuationResult l in plan.Lines) sb.Append('|').Append(l.CountLineId.ToString(CultureInfo.InvariantCulture)).Append(':').Append(l.VarianceKind).Append(':').Append(l.VarianceQuantityMicrounits.ToString(CultureInfo.InvariantCulture)).Append(':').Append(l.CostTotalMinor.ToString(CultureInfo.InvariantCulture)).Append(':').Append(l.ValuationSource);
        // Produces 64 lower-case hex characters, the same form ReleaseCandidatePolicy.DemandSha
        // returns.
        using(SHA256 sha=SHA256.Create()){var hash=sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));var hex=new StringBuilder(hash.Length*2);foreach(byte b in hash)hex.Append(b.ToString("x2",CultureInfo.InvariantCulture));return hex.ToString();}
    }
}
public sealed class StocktakeAdjustmentRecoveryItem{public long BatchId{get;set;} public bool Recovered{get;set;} public string Message{get;set;}}
public sealed class StocktakeAdjustmentRecoveryReport{public List<StocktakeAdjustmentRecoveryItem> Items{get;set;}=new List<StocktakeAdjustmentRecoveryItem>();}
public sealed class StocktakeAdjustmentWorkbenchLine{public long CountLineId{get;set;}public int LineNo{get;set;}public string ProductStableUid{get;set;}public string ProductName{get;set;}public long ExpectedQuantityMicrounits{get;set;}public long CountedQuantityMicrounits{get;set;}public long VarianceMicrounits{get;set;}public long? AdjustmentCostMinor{get;set;}public string ValuationSource{get;set;}}
/// <summary>
/// HasVariance is true when any line has non-zero variance. CanPrepare also needs a Reviewed count
/// and no existing batch. CanApply allows only Prepared or PartiallyPosted batches.
/// </summary>
public sealed class StocktakeAdjustmentWorkbenchSnapshot{public long InventoryCountSessionId{get;set;}public long OrganizationId{get;set;}public DateTime CountDateLocal{get;set;}public string WarehouseName{get;set;}public string CountStatus{get;set;}public long? BatchId{get;set;}public string BatchStatus{get;set;}public int? PolicyRevisionNo{get;set;}public long? ShortageDocumentId{get;set;}public string ShortageDocumentState{get;set;}public long? SurplusDocumentId{get;set;}public string SurplusDocumentState{get;set;}public string LastError{get;set;}public List<StocktakeAdjustmentWorkbenchLine> Lines{get;set;}=new List<StocktakeAdjustmentWorkbenchLine>();public bool HasVariance{get{foreach(StocktakeAdjustmentWorkbenchLine x in Lines)if(x.VarianceMicrounits!=0)return true;return false;}}public bool CanPrepare=>CountStatus=="Reviewed"&&HasVariance&&!BatchId.HasValue;public bool CanApply=>BatchId.HasValue&&(BatchStatus=="Prepared"||BatchStatus=="PartiallyPosted");}
public sealed class StocktakeShortageV1PostingRuleHandler : IPostingRuleHandler
{
    public const string Key="StocktakeShortageV1";
    public string HandlerKey => Key;
    public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document)
    {
        // Passes the shortage document type and true. The surplus handler passes false.
        return StocktakeVariancePosting.Build(context, document, "StocktakeShortage", true);
    }
}
public sealed class StocktakeSurplusV1PostingRuleHandler : IPostingRuleHandler
{
    public const string Key="StocktakeSurplusV1";
    public string HandlerKey => Key;
    public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document)
    {
        return StocktakeVariancePosting.Build(context, document, "StocktakeSurplus", false);
    }
}
