/*
 * Prepares and posts an opening stock balance for one warehouse. The preparation service checks
 * caller input and builds a StockOpeningBalance document in UAH, one line per product, with each
 * line's total equal to its cost. It then hands the document to
 * AccountingDocumentPolicy.DemandValidDraft. The posting handler checks the stored document again
 * and debits inventory for each line with non-zero cost, adding Product and Warehouse dimensions.
 * It credits the OpeningBalance account with the document total.
 */
using System;
using System.Collections.Generic;
#nullable disable
namespace NorvaFen.Accounting.Core;
public sealed class StockOpeningBalanceLineInput{public string ProductStableUid{get;set;}public string ProductName{get;set;}public string UnitCode{get;set;}public string QuantityDecimal{get;set;}public long CostTotalMinor{get;set;}}
public sealed class StockOpeningBalancePreparationService
{
    public AccountingDocumentDraft Prepare(long organizationId, string warehouseStableUid, DateTime accountingDateLocal, IList<StockOpeningBalanceLineInput> lines, string memo)
    {
        // A default date, an empty list, a blank warehouse or a non-positive organization all fail
        // with the same message.
        if(organizationId<=0||string.IsNullOrWhiteSpace(warehouseStableUid)||accountingDateLocal==default||lines==null||lines.Count==0) throw new InvalidOperationException("Stock opening balance identity/lines are incomplete.");
        // SpecifyKind keeps the clock value, including any time of day, and only drops the UTC or
        // Local marker.
        DateTime date=DateTime.SpecifyKind(accountingDateLocal,DateTimeKind.Unspecified);
        var document=new AccountingDocumentDraft{OrganizationId=organizationId,DocumentType="StockOpeningBalance",DocumentDateLocal=date,AccountingDateLocal=date,CurrencyCode="UAH",SourceKind="Manual",WarehouseDimensionStableUid=warehouseStableUid.Trim(),Memo=memo};
        long total=0;
        foreach(StockOpeningBalanceLineInput input in lines)
        {
            // A single line may have zero cost, but the total is checked below. For example, costs
            // 0 and 500 pass, while all-zero costs throw.
            if(input==null||string.IsNullOrWhiteSpace(input.ProductStableUid)||string.IsNullOrWhiteSpace(input.ProductName)||string.IsNullOrWhiteSpace(input.QuantityDecimal)||input.CostTotalMinor<0) throw new InvalidOperationException("Stock opening balance line is invalid.");
            // The return value is discarded, so the call serves only for whatever checks it
            // applies to the quantity text.
            InventoryQuantityPolicy.ParsePositiveMicrounits(input.QuantityDecimal); total=checked(total+input.CostTotalMinor);
            // Opening stock has no sale price, so UnitPriceMinor stays null and the line total
            // repeats the cost.
            document.Lines.Add(new AccountingDocumentLineDraft{ExternalProductKey=input.ProductStableUid.Trim(),ProductNameSnapshot=input.ProductName.Trim(),UnitCodeSnapshot=string.IsNullOrWhiteSpace(input.UnitCode)?null:input.UnitCode.Trim(),QuantityDecimal=input.QuantityDecimal.Trim(),UnitPriceMinor=null,LineTotalMinor=input.CostTotalMinor,CostTotalMinor=input.CostTotalMinor,Memo="Initial inventory quantity/value"});
        }
        if(total<=0) throw new InvalidOperationException("Stock opening balance total value must be positive.");
        document.TotalMinor=total; AccountingDocumentPolicy.DemandValidDraft(document); return document;
    }
}
public sealed class StockOpeningBalanceV1PostingRuleHandler:IPostingRuleHandler
{
    public const string Key="StockOpeningBalanceV1";
    public string HandlerKey=>Key;
    public JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document)
    {
        if(context==null) throw new ArgumentNullException(nameof(context)); if(document==null) throw new ArgumentNullException(nameof(document));
        // Every header failure gives one combined message.
        if(document.DocumentType!="StockOpeningBalance"||document.Status!="Draft"||document.TotalMinor<=0||string.IsNullOrWhiteSpace(document.WarehouseDimensionStableUid)||document.Lines.Count==0) throw new InvalidOperationException("StockOpeningBalanceV1 requires a positive Draft stock opening document.");
        long inventory=context.Accounts.Resolve("RetailInventory").AccountId; long opening=context.Accounts.Resolve("OpeningBalance").AccountId;
        var entry=new JournalEntryDraft{AccountingDocumentId=document.Id,OrganizationId=document.OrganizationId,EntryDateLocal=document.AccountingDateLocal};
        long total=0;
        foreach(AccountingDocumentLineDraft line in document.Lines)
        {
            // CostTotalMinor is nullable on the stored line, so a missing cost is rejected here.
            if(line==null||string.IsNullOrWhiteSpace(line.ExternalProductKey)||string.IsNullOrWhiteSpace(line.QuantityDecimal)||!line.CostTotalMinor.HasValue||line.CostTotalMinor.Value<0) throw new InvalidOperationException("Stock opening balance durable line is incomplete.");
            InventoryQuantityPolicy.ParsePositiveMicrounits(line.QuantityDecimal); total=checked(total+line.CostTotalMinor.Value);
            // Zero-cost lines still have their quantity checked and still add to the total, but
            // they emit no journal line.
            if(line.CostTotalMinor.Value==0) continue;
            var debit=new JournalEntryLineDraft{AccountId=inventory,DebitMinor=line.CostTotalMinor.Value,CurrencyCode=document.CurrencyCode,Memo="Opening inventory: "+line.ProductNameSnapshot};
            debit.Dimensions.Add("Product",line.ExternalProductKey.Trim()); debit.Dimensions.Add("Warehouse",document.WarehouseDimensionStableUid.Trim()); entry.Lines.Add(debit);
        }
        // Example: lines costing 200, 0 and 300 give 500, which must equal TotalMinor. A stored
        // document whose total was changed separately fails here.
        if(total!=document.TotalMinor) throw new InvalidOperationException("Stock opening balance line cost sum does not equal document total.");
        // One credit for the whole total against the per-line inventory debits. The check above
        // makes both sides sum to the same amount.
        entry.Lines.Add(new JournalEntryLineDraft{AccountId=opening,CreditMinor=document.TotalMinor,CurrencyCode=document.CurrencyCode,Memo="Opening inventory balancing source"});
        AccountingInvariantPolicy.DemandBalanced(entry.Lines); return entry;
    }
}
