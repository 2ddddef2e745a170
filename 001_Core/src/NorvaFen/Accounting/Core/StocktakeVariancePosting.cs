/*
 * Builds the balanced journal draft for a Draft stocktake adjustment, moving each line's cost
 * between the retail inventory role and either the shortage-expense or the surplus-income role.
 */
using System;

namespace NorvaFen.Accounting.Core { internal static class StocktakeVariancePosting {
 /// <summary>
 /// The shortage flag picks the direction: true credits inventory and debits shortage expense,
 /// false does the reverse against surplus income. expectedType must equal the document type
 /// exactly.
 /// </summary>
 public static JournalEntryDraft Build(PostingBuildContext context, AccountingDocumentSnapshot document, string expectedType, bool shortage){
  if(context==null)throw new ArgumentNullException("context"); if(document==null)throw new ArgumentNullException("document");
  if(document.DocumentType!=expectedType||document.Status!="Draft"||document.TotalMinor<=0||document.Lines.Count==0)throw new InvalidOperationException(expectedType+" requires a positive Draft stocktake adjustment.");
  if(string.IsNullOrWhiteSpace(document.WarehouseDimensionStableUid))throw new InvalidOperationException(expectedType+" requires Warehouse analytic identity.");
  long retail=context.Accounts.Resolve(AccountRoleCodes.RetailInventory).AccountId, counter=context.Accounts.Resolve(shortage?AccountRoleCodes.InventoryShortageExpense:AccountRoleCodes.InventorySurplusIncome).AccountId;
  JournalEntryDraft d=new JournalEntryDraft{AccountingDocumentId=document.Id,OrganizationId=document.OrganizationId,EntryDateLocal=document.AccountingDateLocal}; long total=0;
  // Each line needs a positive cost, a product key and a quantity; the parsed quantity is ignored.
  // Costs add with checked arithmetic, so overflow throws, and the loop total must equal
  // TotalMinor, e.g. costs of 300 and 200 need 500.
  foreach(AccountingDocumentLineDraft l in document.Lines){ if(l.CostTotalMinor==null||l.CostTotalMinor<=0||string.IsNullOrWhiteSpace(l.ExternalProductKey)||string.IsNullOrWhiteSpace(l.QuantityDecimal))throw new InvalidOperationException(expectedType+" line Product/quantity/cost is incomplete."); InventoryQuantityPolicy.ParsePositiveMicrounits(l.QuantityDecimal); long m=l.CostTotalMinor.Value; total=checked(total+m);
   JournalEntryLineDraft r=new JournalEntryLineDraft{AccountId=retail,CurrencyCode=document.CurrencyCode,DebitMinor=shortage?0:m,CreditMinor=shortage?m:0,Memo=expectedType+": "+(l.ProductNameSnapshot??l.ExternalProductKey)}; r.Dimensions.Add("Product",l.ExternalProductKey.Trim()); r.Dimensions.Add("Warehouse",document.WarehouseDimensionStableUid.Trim());
   // For each line the counter entry is added before the inventory entry, and both are tagged with
   // trimmed Product and Warehouse values.
   JournalEntryLineDraft c=new JournalEntryLineDraft{AccountId=counter,CurrencyCode=document.CurrencyCode,DebitMinor=shortage?m:0,CreditMinor=shortage?0:m,Memo=shortage?"Physical stocktake shortage":"Physical stocktake surplus"}; c.Dimensions.Add("Product",l.ExternalProductKey.Trim()); c.Dimensions.Add("Warehouse",document.WarehouseDimensionStableUid.Trim()); d.Lines.Add(c); d.Lines.Add(r);
  } if(total!=document.TotalMinor)throw new InvalidOperationException(expectedType+" line costs do not equal document total."); AccountingInvariantPolicy.DemandBalanced(d.Lines); return d;
}}}
