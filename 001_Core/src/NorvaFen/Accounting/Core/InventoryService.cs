/*
 * Builds manual inventory transfer and write-off drafts, turns them into balanced journal entries,
 * and projects stock-bearing documents into per-line warehouse movements with SHA-256
 * fingerprints. The factory validates input, converts decimal quantities to integer microunits
 * through InventoryQuantityPolicy and stores a derived unit cost. The posting handlers then
 * re-check the snapshot being posted (Draft status, line costs summing to TotalMinor) before
 * building debit and credit lines that AccountingInvariantPolicy must find balanced. A transfer
 * carries its destination as a single TargetWarehouse component whose amount equals the document
 * total; both the posting handler and the projection service read it back and require it to differ
 * from the source. The projection service maps each document type to a movement kind and
 * direction, sums signed quantity and cost, and fingerprints every movement and the whole plan, so
 * identical input yields identical hashes.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Each public entry point runs the shared Create validation, adds its own type-specific
    /// checks, and finishes with AccountingDocumentPolicy.DemandValidDraft, so a returned draft has
    /// passed both layers.
    /// </summary>
    public static class InventoryOperationDocumentFactory
    {
        public static AccountingDocumentDraft CreateTransfer(long organizationId,DateTime dateLocal,string currencyCode,string sourceWarehouseStableUid,string targetWarehouseStableUid,IEnumerable<InventoryOperationLineInput> lines,string memo)
        {
            // Create runs first, so the source warehouse, date, currency and lines are validated
            // before the target is examined; its trimmed source uid is what the target is compared
            // against.
            var value=Create(organizationId,dateLocal,currencyCode,"InventoryTransfer",sourceWarehouseStableUid,lines,memo);
            if(string.IsNullOrWhiteSpace(targetWarehouseStableUid))throw new InvalidOperationException("Оберіть склад-призначення.");
            // The comparison ignores case and both sides are trimmed, so "WH-1" and " wh-1 " count
            // as the same warehouse and the transfer is rejected.
            var target=targetWarehouseStableUid.Trim();if(string.Equals(value.WarehouseDimensionStableUid,target,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Склад-джерело і склад-призначення повинні відрізнятися.");
            // The destination is stored as a component whose AmountMinor must equal TotalMinor,
            // because DemandTargetWarehouse and ProjectTransfer reject a target component with any
            // other amount.
            value.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="TargetWarehouse",AmountMinor=value.TotalMinor,DimensionTypeCode="Warehouse",DimensionValueStableUid=target,Memo="Склад-призначення переміщення"});
            AccountingDocumentPolicy.DemandValidDraft(value);return value;
        }
        public static AccountingDocumentDraft CreateWriteOff(long organizationId,DateTime dateLocal,string currencyCode,string warehouseStableUid,IEnumerable<InventoryOperationLineInput> lines,string reason)
        {
            // The reason is checked before Create and then passed in as the memo, so it becomes
            // the document Memo after trimming; the write-off posting handler refuses a document
            // whose Memo is blank.
            if(string.IsNullOrWhiteSpace(reason))throw new InvalidOperationException("Для списання обов’язково вкажіть підставу.");
            var value=Create(organizationId,dateLocal,currencyCode,"InventoryWriteOff",warehouseStableUid,lines,reason);
            AccountingDocumentPolicy.DemandValidDraft(value);return value;
        }
        /// <summary>
        /// Shared builder: DocumentDateLocal and AccountingDateLocal get the same date, SourceKind
        /// is "Manual", and TotalMinor is the checked sum of line costs.
        /// </summary>
        static AccountingDocumentDraft Create(long organizationId,DateTime dateLocal,string currencyCode,string documentType,string sourceWarehouseStableUid,IEnumerable<InventoryOperationLineInput> lines,string memo)
        {
            if(organizationId<=0)throw new InvalidOperationException("Організація є обов’язковою.");
            // default(DateTime) is treated as "no date entered" and rejected.
            if(dateLocal==default(DateTime))throw new InvalidOperationException("Дата документа є обов’язковою.");
            if(string.IsNullOrWhiteSpace(sourceWarehouseStableUid))throw new InvalidOperationException("Оберіть склад-джерело.");if(lines==null)throw new ArgumentNullException("lines");
            // SpecifyKind only relabels the value as Unspecified without converting the time, so
            // the wall-clock date given by the caller is kept.
            var date=DateTime.SpecifyKind(dateLocal,DateTimeKind.Unspecified);
            var value=new AccountingDocumentDraft{OrganizationId=organizationId,DocumentType=documentType,DocumentDateLocal=date,AccountingDateLocal=date,CurrencyCode=BusinessDirectoryPolicy.DemandCurrency(currencyCode),SourceKind="Manual",WarehouseDimensionStableUid=sourceWarehouseStableUid.Trim(),Memo=Clean(memo)};
            // Duplicate detection is case-insensitive on the trimmed product uid, so "P1" and " p1
            // " on two lines are rejected as the same product.
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
            foreach(var input in lines){
                // A null line, or one missing the product uid or name, rejects the whole document;
                // no partial draft is returned.
                if(input==null||string.IsNullOrWhiteSpace(input.ProductStableUid)||string.IsNullOrWhiteSpace(input.ProductName))throw new InvalidOperationException("Кожен рядок повинен містити товар.");
                var product=input.ProductStableUid.Trim();if(!seen.Add(product))throw new InvalidOperationException("Один товар можна додати до документа лише один раз.");
                // Zero cost is refused here, although the projection service accepts zero-cost
                // lines for non-transfer document types.
                if(input.CostTotalMinor<=0)throw new InvalidOperationException("Облікова собівартість рядка повинна бути більшою за нуль.");
                // The quantity becomes integer microunits: "2.5" gives 2,500,000, and more than
                // six decimal places throws.
                var micros=InventoryQuantityPolicy.ParsePositiveMicrounits(input.QuantityDecimal);
                // Unit cost in minor units per whole unit is cost × 1,000,000 ÷ microunits,
                // rounded half away from zero: cost 1000 with quantity 2.5 gives 400; cost 1000
                // with quantity 3 gives 333.33, stored as 333; cost 1 with quantity 2 gives 0.5,
                // rounded to 1.
                decimal unitCost=decimal.Round((decimal)input.CostTotalMinor*InventoryQuantityPolicy.Scale/micros,0,MidpointRounding.AwayFromZero);
                // A result of zero, such as cost 1 over quantity 3 (0.33 rounds to 0), is
                // rejected, so very small costs spread over large quantities fail.
                if(unitCost<=0||unitCost>long.MaxValue)throw new InvalidOperationException("Собівартість одиниці виходить за допустимі межі.");
                // checked makes an Int64 overflow of the running total throw instead of wrapping
                // around.
                total=checked(total+input.CostTotalMinor);
                // LineTotalMinor and CostTotalMinor both carry the input cost, so unit price times
                // quantity may differ from it by rounding; the unit code defaults to "шт" and the
                // quantity is stored in FormatMicrounits' normalized form, so "2.50" becomes
                // "2.5".
                value.Lines.Add(new AccountingDocumentLineDraft{ExternalProductKey=product,ProductNameSnapshot=input.ProductName.Trim(),UnitCodeSnapshot=string.IsNullOrWhiteSpace(input.UnitCode)?"шт":input.UnitCode.Trim(),QuantityDecimal=InventoryQuantityPolicy.FormatMicrounits(micros),UnitPriceMinor=(long)unitCost,LineTotalMinor=input.CostTotalMinor,CostTotalMinor=input.CostTotalMinor,Memo=Clean(input.Memo)});
            }
            // Reached only when the input sequence was empty, since every line either throws or is
            // added.
            if(value.Lines.Count==0)throw new InvalidOperationException("Додайте щонайменше один товарний рядок.");
            value.TotalMinor=total;return value;
        }
        /// <summary>
        /// Blank text becomes null rather than an empty string, so memos are either meaningful or
        /// absent.
        /// </summary>
        static string Clean(string value){return string.IsNullOrWhiteSpace(value)?null:value.Trim();}
    }
    /// <summary>
    /// Posts a transfer inside the RetailInventory account alone: each line credits the source
    /// warehouse and debits the target for the same cost, so the account total is unchanged and
    /// only the Warehouse dimension moves.
    /// </summary>
    public sealed class InventoryTransferV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key="InventoryTransferV1";public string HandlerKey{get{return Key;}}
        public JournalEntryDraft Build(PostingBuildContext context,AccountingDocumentSnapshot document)
        {
            if(context==null)throw new ArgumentNullException("context");
            DemandDocument(document,"InventoryTransfer");
            var target=DemandTargetWarehouse(document);
            // Repeats the factory's case-insensitive source-versus-target check on the snapshot
            // that is actually being posted.
            if(string.Equals(target,document.WarehouseDimensionStableUid,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("InventoryTransfer source and target warehouses must differ.");
            // Both sides use one account; the Warehouse dimension on each journal line is what
            // tells source from target.
            var inventory=context.Accounts.Resolve("RetailInventory").AccountId;
            var draft=Header(document);long total=0;
            foreach(var line in document.Lines){
                // DemandLine validates the line and returns its stored cost; the credit line is
                // added before the debit line, keeping each product's pair adjacent.
                long cost=DemandLine(line,document.DocumentType);total=checked(total+cost);
                draft.Lines.Add(InventoryLine(inventory,document,line,document.WarehouseDimensionStableUid,0,cost,"Переміщення зі складу"));
                draft.Lines.Add(InventoryLine(inventory,document,line,target,cost,0,"Переміщення на склад"));
            }
            // Lines costing 300 and 700 must match a TotalMinor of 1000; any difference stops
            // posting before the balance check.
            if(total!=document.TotalMinor)throw new InvalidOperationException("InventoryTransfer line costs do not equal document total.");
            AccountingInvariantPolicy.DemandBalanced(draft.Lines);return draft;
        }
        /// <summary>
        /// Scans every component instead of stopping at the first match, so a second
        /// TargetWarehouse component, even one with the same value, fails the count check; the
        /// component code match is case-sensitive.
        /// </summary>
        internal static string DemandTargetWarehouse(AccountingDocumentSnapshot document)
        {
            string value=null;int count=0;
            foreach(var component in document.Components){
                if(component.ComponentCode!="TargetWarehouse")continue;count++;
                // A matching component with the wrong dimension type, a blank uid, or an amount
                // different from TotalMinor fails immediately.
                if(component.DimensionTypeCode!="Warehouse"||string.IsNullOrWhiteSpace(component.DimensionValueStableUid)||component.AmountMinor!=document.TotalMinor)throw new InvalidOperationException("InventoryTransfer target Warehouse component is invalid.");
                value=component.DimensionValueStableUid.Trim();
            }
            if(count!=1)throw new InvalidOperationException("InventoryTransfer requires exactly one target Warehouse component.");return value;
        }
        /// <summary>
        /// Shared gate for both handlers: the expected type, Status "Draft", a positive total, at
        /// least one line and a source warehouse are all required.
        /// </summary>
        internal static void DemandDocument(AccountingDocumentSnapshot document,string type){
            if(document==null)throw new ArgumentNullException("document");
            if(document.DocumentType!=type||document.Status!="Draft"||document.TotalMinor<=0||document.Lines==null||document.Lines.Count==0)throw new InvalidOperationException(type+" requires a positive Draft inventory document.");
            if(string.IsNullOrWhiteSpace(document.WarehouseDimensionStableUid))throw new InvalidOperationException(type+" requires source Warehouse analytic identity.");
        }
        /// <summary>
        /// The quantity is parsed only to prove it is positive with at most six decimals; the
        /// microunit result is discarded and only the cost is returned.
        /// </summary>
        internal static long DemandLine(AccountingDocumentLineDraft line,string type){
            if(line==null||!line.CostTotalMinor.HasValue||line.CostTotalMinor.Value<=0||string.IsNullOrWhiteSpace(line.ExternalProductKey)||string.IsNullOrWhiteSpace(line.QuantityDecimal))throw new InvalidOperationException(type+" line Product/quantity/cost is incomplete.");
            InventoryQuantityPolicy.ParsePositiveMicrounits(line.QuantityDecimal);return line.CostTotalMinor.Value;
        }
        /// <summary>
        /// The entry is dated with the accounting date, not the document date.
        /// </summary>
        internal static JournalEntryDraft Header(AccountingDocumentSnapshot document){return new JournalEntryDraft{AccountingDocumentId=document.Id,OrganizationId=document.OrganizationId,EntryDateLocal=document.AccountingDateLocal};}
        /// <summary>
        /// Every journal line gets Product and Warehouse dimensions; the memo suffix uses the
        /// product name snapshot and falls back to the product key when the name is null.
        /// </summary>
        internal static JournalEntryLineDraft InventoryLine(long account,AccountingDocumentSnapshot document,AccountingDocumentLineDraft line,string warehouse,long debit,long credit,string memo)
        {return new JournalEntryLineDraft{AccountId=account,CurrencyCode=document.CurrencyCode,DebitMinor=debit,CreditMinor=credit,Memo=memo+": "+(line.ProductNameSnapshot??line.ExternalProductKey),Dimensions={{"Product",line.ExternalProductKey.Trim()},{"Warehouse",warehouse.Trim()}}};}
    }
    /// <summary>
    /// Posts a write-off as a debit to InventoryShortageExpense and a credit to RetailInventory per
    /// line, both tagged with the source warehouse, reusing the transfer handler's validation and
    /// line helpers.
    /// </summary>
    public sealed class InventoryWriteOffV1PostingRuleHandler : IPostingRuleHandler
    {
        public const string Key="InventoryWriteOffV1";public string HandlerKey{get{return Key;}}
        public JournalEntryDraft Build(PostingBuildContext context,AccountingDocumentSnapshot document)
        {
            if(context==null)throw new ArgumentNullException("context");InventoryTransferV1PostingRuleHandler.DemandDocument(document,"InventoryWriteOff");
            // The reason that CreateWriteOff stores in Memo is demanded again at posting time.
            if(string.IsNullOrWhiteSpace(document.Memo))throw new InvalidOperationException("InventoryWriteOff requires a reason.");
            var inventory=context.Accounts.Resolve("RetailInventory").AccountId;var expense=context.Accounts.Resolve("InventoryShortageExpense").AccountId;
            var draft=InventoryTransferV1PostingRuleHandler.Header(document);long total=0;
            foreach(var line in document.Lines){long cost=InventoryTransferV1PostingRuleHandler.DemandLine(line,document.DocumentType);total=checked(total+cost);
                // The expense line is added before the inventory line, giving a debit-then-credit
                // pair per product.
                var expenseLine=InventoryTransferV1PostingRuleHandler.InventoryLine(expense,document,line,document.WarehouseDimensionStableUid,cost,0,"Контрольоване списання");
                draft.Lines.Add(expenseLine);
                draft.Lines.Add(InventoryTransferV1PostingRuleHandler.InventoryLine(inventory,document,line,document.WarehouseDimensionStableUid,0,cost,"Списано зі складу"));}
            if(total!=document.TotalMinor)throw new InvalidOperationException("InventoryWriteOff line costs do not equal document total.");
            AccountingInvariantPolicy.DemandBalanced(draft.Lines);return draft;
        }
    }
    /// <summary>
    /// One stock movement for one document line in one warehouse; the quantity is unsigned
    /// microunits and Direction carries the sign.
    /// </summary>
    public sealed class InventoryMovementDraft
    {
        public int DocumentLineNo{get;set;}public string ProductStableUid{get;set;}public string ProductNameSnapshot{get;set;}
        public string WarehouseStableUid{get;set;}public string MovementKind{get;set;}public string Direction{get;set;}
        public long QuantityMicrounits{get;set;}public long CostTotalMinor{get;set;}public string MovementFingerprintSha256{get;set;}
    }
    /// <summary>
    /// Result of projecting one document: when IsStockBearing is false, Movements stays empty and
    /// only the header fields and the ComputeEmpty hash are set.
    /// </summary>
    public sealed class InventoryProjectionPlan
    {
        public bool IsStockBearing{get;set;}public long OrganizationId{get;set;}public string DocumentType{get;set;}public DateTime AccountingDateLocal{get;set;}
        public string WarehouseStableUid{get;set;}public string ProjectionSha256{get;set;}
        public List<InventoryMovementDraft> Movements{get;set;}=new List<InventoryMovementDraft>();
        /// <summary>
        /// Net effect of the plan: positive for In, negative for Out; for a transfer the two sides
        /// cancel to zero.
        /// </summary>
        public long SignedQuantityMicrounits{get;set;}public long SignedCostMinor{get;set;}
    }
    /// <summary>
    /// Projects a document into stock movements without persisting anything; the caller receives
    /// the plan with its fingerprints.
    /// </summary>
    public sealed class InventoryMovementProjectionService
    {
        public InventoryProjectionPlan Project(AccountingDocumentDraft document)
        {
            if(document==null)throw new ArgumentNullException("document");
            // Transfers take a separate path because each line yields two movements in different
            // warehouses.
            if(document.DocumentType=="InventoryTransfer")return ProjectTransfer(document);
            string movementKind,direction;
            // Every movement of one document shares a single kind and direction; InventoryWriteOff
            // maps to the same AdjustmentOut/Out as StocktakeShortage.
            switch(document.DocumentType)
            {
                case "RetailSale":movementKind="Sale";direction="Out";break;
                case "CustomerReturn":movementKind="Return";direction="In";break;
                case "GoodsReceipt":movementKind="Receipt";direction="In";break;
                case "StockOpeningBalance":movementKind="Opening";direction="In";break;
                case "StocktakeShortage":movementKind="AdjustmentOut";direction="Out";break;
                case "StocktakeSurplus":movementKind="AdjustmentIn";direction="In";break;
                case "InventoryWriteOff":movementKind="AdjustmentOut";direction="Out";break;
                // Any unlisted type, including a listed name in different case, is not
                // stock-bearing; no validation runs, and the untrimmed warehouse uid goes into
                // both the plan and its hash.
                default:return new InventoryProjectionPlan{IsStockBearing=false,OrganizationId=document.OrganizationId,DocumentType=document.DocumentType,AccountingDateLocal=DateTime.SpecifyKind(document.AccountingDateLocal,DateTimeKind.Unspecified),WarehouseStableUid=document.WarehouseDimensionStableUid,ProjectionSha256=InventoryProjectionFingerprint.ComputeEmpty(document.OrganizationId,document.DocumentType,document.AccountingDateLocal,document.WarehouseDimensionStableUid)};
            }
            if(document.OrganizationId<=0||string.IsNullOrWhiteSpace(document.WarehouseDimensionStableUid)||document.AccountingDateLocal==default(DateTime)||document.Lines==null||document.Lines.Count==0)throw new InvalidOperationException("Stock-bearing AccountingDocument is missing Organization/Warehouse/lines.");
            var plan=new InventoryProjectionPlan{IsStockBearing=true,OrganizationId=document.OrganizationId,DocumentType=document.DocumentType,AccountingDateLocal=DateTime.SpecifyKind(document.AccountingDateLocal,DateTimeKind.Unspecified),WarehouseStableUid=document.WarehouseDimensionStableUid.Trim()};
            long total=0,signed=0;int line=0;
            foreach(var source in document.Lines)
            {
                // Line numbers are 1-based positions in document order, counted before validation
                // so they follow the line list.
                line++;
                // Unlike the factory and the transfer path, a zero cost is accepted here; only a
                // missing or negative cost fails.
                if(source==null||string.IsNullOrWhiteSpace(source.ExternalProductKey)||string.IsNullOrWhiteSpace(source.ProductNameSnapshot)||string.IsNullOrWhiteSpace(source.QuantityDecimal)||!source.CostTotalMinor.HasValue||source.CostTotalMinor.Value<0)throw new InvalidOperationException("Stock-bearing document line is missing Product/quantity/cost snapshot.");
                long qty=InventoryQuantityPolicy.ParsePositiveMicrounits(source.QuantityDecimal);
                var movement=new InventoryMovementDraft{DocumentLineNo=line,ProductStableUid=source.ExternalProductKey.Trim(),ProductNameSnapshot=source.ProductNameSnapshot.Trim(),WarehouseStableUid=document.WarehouseDimensionStableUid.Trim(),MovementKind=movementKind,Direction=direction,QuantityMicrounits=qty,CostTotalMinor=source.CostTotalMinor.Value};
                movement.MovementFingerprintSha256=InventoryProjectionFingerprint.ComputeMovement(movement);
                // Signed converts each quantity: a sale of 2 units adds -2,000,000 and a receipt
                // of 2 units adds +2,000,000.
                plan.Movements.Add(movement);total=checked(total+movement.CostTotalMinor);signed=checked(signed+InventoryQuantityPolicy.Signed(direction,qty));
            }
            // Only GoodsReceipt, StockOpeningBalance, the two stocktake types and
            // InventoryWriteOff must have line costs equal to TotalMinor; RetailSale and
            // CustomerReturn skip this check.
            if(document.DocumentType=="GoodsReceipt"&&total!=document.TotalMinor)throw new InvalidOperationException("GoodsReceipt inventory cost must equal AccountingDocument total.");
            if(document.DocumentType=="StockOpeningBalance"&&total!=document.TotalMinor)throw new InvalidOperationException("StockOpeningBalance inventory cost must equal AccountingDocument total.");
            if((document.DocumentType=="StocktakeShortage"||document.DocumentType=="StocktakeSurplus"||document.DocumentType=="InventoryWriteOff")&&total!=document.TotalMinor)throw new InvalidOperationException("Inventory adjustment cost must equal AccountingDocument total.");
            // Since all movements share one direction, signed cost is the whole total with that
            // sign: a shortage costing 1500 yields -1500.
            plan.SignedQuantityMicrounits=signed;plan.SignedCostMinor=direction=="In"?total:checked(-total);
            // The plan hash is computed last, once every movement and its fingerprint is in place.
            plan.ProjectionSha256=InventoryProjectionFingerprint.ComputePlan(plan);return plan;
        }
        static InventoryProjectionPlan ProjectTransfer(AccountingDocumentDraft document)
        {
            if(document.OrganizationId<=0||string.IsNullOrWhiteSpace(document.WarehouseDimensionStableUid)||document.AccountingDateLocal==default(DateTime)||document.Lines==null||document.Lines.Count==0)throw new InvalidOperationException("InventoryTransfer is missing Organization/source Warehouse/lines.");
            string target=null;int count=0;
            foreach(var component in document.Components){
                if(component.ComponentCode!="TargetWarehouse")continue;count++;
                if(component.DimensionTypeCode!="Warehouse"||string.IsNullOrWhiteSpace(component.DimensionValueStableUid)||component.AmountMinor!=document.TotalMinor)throw new InvalidOperationException("InventoryTransfer target Warehouse component is invalid.");
                target=component.DimensionValueStableUid.Trim();
            }
            // A count of zero or of two or more fails, as does a target equal to the source
            // ignoring case.
            if(count!=1||string.Equals(target,document.WarehouseDimensionStableUid,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("InventoryTransfer requires one target Warehouse different from source.");
            // Signed totals stay zero because every Out movement is matched by an In of equal
            // quantity and cost.
            var plan=new InventoryProjectionPlan{IsStockBearing=true,OrganizationId=document.OrganizationId,DocumentType=document.DocumentType,AccountingDateLocal=DateTime.SpecifyKind(document.AccountingDateLocal,DateTimeKind.Unspecified),WarehouseStableUid=document.WarehouseDimensionStableUid.Trim(),SignedQuantityMicrounits=0,SignedCostMinor=0};
            long total=0;int line=0;
            foreach(var source in document.Lines){
                // As in the factory, transfer lines need a cost strictly above zero.
                line++;if(source==null||string.IsNullOrWhiteSpace(source.ExternalProductKey)||string.IsNullOrWhiteSpace(source.ProductNameSnapshot)||string.IsNullOrWhiteSpace(source.QuantityDecimal)||!source.CostTotalMinor.HasValue||source.CostTotalMinor.Value<=0)throw new InvalidOperationException("InventoryTransfer line Product/quantity/cost snapshot is incomplete.");
                long qty=InventoryQuantityPolicy.ParsePositiveMicrounits(source.QuantityDecimal);
                // Out from the source is added before In to the target, both with the same
                // DocumentLineNo; the plan hash concatenates movement hashes in list order, so
                // swapping them changes it.
                AddTransferMovement(plan,source,line,document.WarehouseDimensionStableUid.Trim(),"AdjustmentOut","Out",qty);
                AddTransferMovement(plan,source,line,target,"AdjustmentIn","In",qty);total=checked(total+source.CostTotalMinor.Value);
            }
            if(total!=document.TotalMinor)throw new InvalidOperationException("InventoryTransfer line costs must equal AccountingDocument total.");
            plan.ProjectionSha256=InventoryProjectionFingerprint.ComputePlan(plan);return plan;
        }
        /// <summary>
        /// Both halves copy the full line cost, so the value moved out of the source equals the
        /// value moved into the target.
        /// </summary>
        static void AddTransferMovement(InventoryProjectionPlan plan,AccountingDocumentLineDraft line,int lineNo,string warehouse,string kind,string direction,long quantity)
        {var m=new InventoryMovementDraft{DocumentLineNo=lineNo,ProductStableUid=line.ExternalProductKey.Trim(),ProductNameSnapshot=line.ProductNameSnapshot.Trim(),WarehouseStableUid=warehouse,MovementKind=kind,Direction=direction,QuantityMicrounits=quantity,CostTotalMinor=line.CostTotalMinor.Value};m.MovementFingerprintSha256=InventoryProjectionFingerprint.ComputeMovement(m);plan.Movements.Add(m);}
    }
    /// <summary>
    /// Hashes are lowercase hex SHA-256 of a pipe-separated string; text fields are Base64-encoded
    /// by Esc, whose alphabet has no '|', so a pipe inside a value cannot shift field boundaries,
    /// and numbers and dates use the invariant culture.
    /// </summary>
    public static class InventoryProjectionFingerprint{
        /// <summary>
        /// The "NONE" marker keeps hashes of empty plans distinct from stock-bearing plans, where
        /// the organization id follows the version; the date is written as yyyy-MM-ddTHH:mm:ss.fff.
        /// </summary>
        public static string ComputeEmpty(long organizationId,string documentType,DateTime accountingDateLocal,string warehouseStableUid){return Sha256("INVENTORY-PROJECTION|2|NONE|"+organizationId.ToString(System.Globalization.CultureInfo.InvariantCulture)+"|"+Esc(documentType)+"|"+DateTime.SpecifyKind(accountingDateLocal,DateTimeKind.Unspecified).ToString("yyyy-MM-ddTHH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture)+"|"+Esc(warehouseStableUid));}
        /// <summary>
        /// The product name snapshot is not hashed, so renaming a product leaves movement
        /// fingerprints unchanged; the "1" after the prefix tags the format.
        /// </summary>
        public static string ComputeMovement(InventoryMovementDraft value){if(value==null)throw new ArgumentNullException("value");return Sha256("INVENTORY-MOVEMENT|1|"+value.DocumentLineNo.ToString(System.Globalization.CultureInfo.InvariantCulture)+"|"+Esc(value.ProductStableUid)+"|"+Esc(value.WarehouseStableUid)+"|"+Esc(value.MovementKind)+"|"+Esc(value.Direction)+"|"+value.QuantityMicrounits.ToString(System.Globalization.CultureInfo.InvariantCulture)+"|"+value.CostTotalMinor.ToString(System.Globalization.CultureInfo.InvariantCulture));}
        /// <summary>
        /// The plan hash covers the header fields, the movement count and each movement hash in
        /// list order; IsStockBearing and the signed totals are not part of the string.
        /// </summary>
        public static string ComputePlan(InventoryProjectionPlan value){if(value==null)throw new ArgumentNullException("value");var builder=new System.Text.StringBuilder();builder.Append("INVENTORY-PROJECTION|2|");builder.Append(value.OrganizationId.ToString(System.Globalization.CultureInfo.InvariantCulture));builder.Append('|');builder.Append(Esc(value.DocumentType));builder.Append('|');builder.Append(DateTime.SpecifyKind(value.AccountingDateLocal,DateTimeKind.Unspecified).ToString("yyyy-MM-ddTHH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture));builder.Append('|');builder.Append(Esc(value.WarehouseStableUid));builder.Append('|');builder.Append(value.Movements.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Stored movement hashes are trimmed and lowercased, and a blank one is recomputed, so
            // the plan hash is the same whether or not movements were hashed beforehand.
            foreach(var movement in value.Movements){builder.Append('|');builder.Append(String.IsNullOrWhiteSpace(movement.MovementFingerprintSha256)?ComputeMovement(movement):movement.MovementFingerprintSha256.Trim().ToLowerInvariant());}return Sha256(builder.ToString());}
        /// <summary>
        /// Null and empty both encode to an empty string, so they hash identically.
        /// </summary>
        static string Esc(string value){return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value??String.Empty));}
        /// <summary>
        /// The input bytes and the digest buffer are zeroed in finally blocks once the hex string
        /// is built.
        /// </summary>
        static string Sha256(string value){var bytes=System.Text.Encoding.UTF8.GetBytes(value??String.Empty);try{using(var hash=System.Security.Cryptography.SHA256.Create()){var result=hash.ComputeHash(bytes);try{var builder=new System.Text.StringBuilder(result.Length*2);foreach(var b in result)builder.Append(b.ToString("x2"));return builder.ToString();}finally{Array.Clear(result,0,result.Length);}}}finally{Array.Clear(bytes,0,bytes.Length);}}
    }
    /// <summary>
    /// Quantities are stored as Int64 counts of millionths of a unit.
    /// </summary>
    public static class InventoryQuantityPolicy
    {
        public const long Scale=1000000L;
        /// <summary>
        /// Accepts only an optional sign and a decimal point in invariant culture, so thousands
        /// separators, exponents and comma decimals fail: "1.25" gives 1,250,000, while "0.0000001"
        /// scales to 0.1, which is not whole and throws.
        /// </summary>
        public static long ParsePositiveMicrounits(string canonicalDecimal)
        {
            if(string.IsNullOrWhiteSpace(canonicalDecimal))throw new InvalidOperationException("Inventory quantity is required.");
            decimal parsed;if(!decimal.TryParse(canonicalDecimal.Trim(),System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out parsed))throw new InvalidOperationException("Inventory quantity is not a canonical invariant decimal.");
            // Decimal multiplication can overflow for very large inputs; that OverflowException
            // becomes the same InvalidOperationException type as the other rejections.
            if(parsed<=0)throw new InvalidOperationException("Inventory quantity must be positive.");decimal scaled;try{scaled=parsed*Scale;}catch(OverflowException){throw new InvalidOperationException("Inventory quantity exceeds supported range.");}
            // Anything above Int64.MaxValue microunits (about 9.22 trillion units) is rejected
            // before ToInt64 converts it.
            if(decimal.Truncate(scaled)!=scaled)throw new InvalidOperationException("Inventory quantity supports at most 6 decimal places.");if(scaled>long.MaxValue)throw new InvalidOperationException("Inventory quantity exceeds Int64 microunit range.");long value=decimal.ToInt64(scaled);if(value<=0)throw new InvalidOperationException("Inventory quantity became zero after scaling.");return value;
        }
        /// <summary>
        /// Produces the shortest invariant form: 2,500,000 gives "2.5", 3,000,000 gives "3", 50,000
        /// gives "0.05", -500,000 gives "-0.5".
        /// </summary>
        public static string FormatMicrounits(long microunits)
        {
            // long.MinValue is handled separately because Math.Abs throws on it, while its
            // magnitude fits in ulong.
            bool negative=microunits<0;ulong whole,abs;if(microunits==long.MinValue)abs=9223372036854775808UL;else abs=(ulong)Math.Abs(microunits);whole=abs/(ulong)Scale;ulong fraction=abs%(ulong)Scale;
            if(fraction==0)return (negative?"-":"")+whole.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // D6 pads the fraction to six digits so leading zeros survive, then trailing zeros are
            // trimmed: 50,000 becomes "050000", then "05".
            return (negative?"-":"")+whole.ToString(System.Globalization.CultureInfo.InvariantCulture)+"."+fraction.ToString("D6",System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0');
        }
        public static long Signed(string direction,long positiveMicrounits)
        {
            // In keeps the quantity and Out negates it; any other string, including "in" or "OUT",
            // throws.
            if(positiveMicrounits<=0)throw new InvalidOperationException("Inventory movement quantity must be positive.");if(direction==InventoryDirections.In)return positiveMicrounits;if(direction==InventoryDirections.Out)return checked(0-positiveMicrounits);throw new InvalidOperationException("Inventory direction must be In or Out.");
        }
    }
    public static class InventoryDirections
    {
        public const string In="In";public const string Out="Out";
        /// <summary>
        /// Uses the same exact, case-sensitive match as Signed.
        /// </summary>
        public static string Opposite(string direction){if(direction==In)return Out;if(direction==Out)return In;throw new InvalidOperationException("Inventory direction must be In or Out.");}
    }
    public sealed class InventoryBalanceFilter
    {
        /// <summary>
        /// Limit defaults to 1000 when not set by the caller.
        /// </summary>
        public long OrganizationId{get;set;}public DateTime AsOfLocal{get;set;}public string WarehouseStableUid{get;set;}public string ProductSearch{get;set;}public bool IncludeZero{get;set;}public int Limit{get;set;}=1000;
    }
    public sealed class InventoryBalanceRow
    {
        /// <summary>
        /// IsNegativeQuantity is derived from QuantityMicrounits and cannot be set on its own.
        /// </summary>
        public long ProductDimensionValueId{get;set;}public string ProductStableUid{get;set;}public string ProductName{get;set;}public long WarehouseDimensionValueId{get;set;}public string WarehouseStableUid{get;set;}public string WarehouseName{get;set;}public long QuantityMicrounits{get;set;}public long InventoryValueMinor{get;set;}public bool IsNegativeQuantity{get{return QuantityMicrounits<0;}}
    }
    public sealed class InventoryStockCardRow
    {
        /// <summary>
        /// Signed and running quantities are in microunits; costs and values are in minor currency
        /// units.
        /// </summary>
        public long InventoryMovementId{get;set;}public DateTime MovementDateLocal{get;set;}public string DocumentType{get;set;}public string DocumentNumber{get;set;}public long AccountingDocumentId{get;set;}public int DocumentLineNo{get;set;}public string MovementKind{get;set;}public string Direction{get;set;}public long SignedQuantityMicrounits{get;set;}public long SignedCostMinor{get;set;}public long RunningQuantityMicrounits{get;set;}public long RunningInventoryValueMinor{get;set;}public string UnitCodeSnapshot{get;set;}
    }
    public sealed class InventoryStockCard
    {
        /// <summary>
        /// Opening and closing figures are stored apart from Rows and are not computed from them
        /// here.
        /// </summary>
        public long OrganizationId{get;set;}public string ProductStableUid{get;set;}public string ProductName{get;set;}public string WarehouseStableUid{get;set;}public string WarehouseName{get;set;}public DateTime FromLocal{get;set;}public DateTime ToLocal{get;set;}public long OpeningQuantityMicrounits{get;set;}public long OpeningValueMinor{get;set;}public long ClosingQuantityMicrounits{get;set;}public long ClosingValueMinor{get;set;}public List<InventoryStockCardRow> Rows{get;set;}=new List<InventoryStockCardRow>();
    }
    public sealed class InventoryReconciliationItem
    {
        /// <summary>
        /// Passed is true only when Status is exactly "Match"; LedgerInventoryDeltaMinor is
        /// nullable, so a missing ledger figure stays distinct from zero.
        /// </summary>
        public long AccountingDocumentId{get;set;}public string DocumentType{get;set;}public string DocumentNumber{get;set;}public DateTime AccountingDateLocal{get;set;}public long InventorySignedCostMinor{get;set;}public long? LedgerInventoryDeltaMinor{get;set;}public string Status{get;set;}public string Message{get;set;}public bool Passed{get{return Status=="Match";}}
    }
    public sealed class InventoryReconciliationReport
    {
        /// <summary>
        /// Passed depends only on MismatchCount, not on Items, so the count must be kept in step
        /// with the items it summarizes.
        /// </summary>
        public long RunId{get;set;}public long OrganizationId{get;set;}public DateTime FromLocal{get;set;}public DateTime ToLocal{get;set;}public int MismatchCount{get;set;}public bool Passed{get{return MismatchCount==0;}}public List<InventoryReconciliationItem> Items{get;set;}=new List<InventoryReconciliationItem>();
    }
}
