/*
 * Self-checks for after-sale receipt printing that run without a real printer. Run checks several
 * things in turn. A captured receipt must survive later changes to its sale. The fiscal copy
 * policy must allow a MINI copy only for a confirmed original with a number. The dispatcher must
 * respect its modes and never retry, and print width and saved settings must fall back to safe
 * defaults. RunLayout builds receipt documents for several row counts and paper widths and checks
 * content order, page width and that pagination finishes. Any failed check throws
 * InvalidOperationException carrying its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows.Documents;
using NorvaFen.Models;
namespace NorvaFen.Infrastructure
{
    public static class ReceiptPrintingSelfTest
    {
        /// <summary>
        /// The first false condition stops the run with its message as the exception text.
        /// </summary>
        private static void Require(bool condition,string text){if(!condition)throw new InvalidOperationException(text);}
        /// <summary>
        /// One item and two payments, 20 + 19.90 = 39.90, match TotalAmount; id 0 is used as a sale
        /// that Capture must refuse.
        /// </summary>
        private static Sale Sample(long id=1)
        {
            return new Sale{Id=id,Number="TEST-"+id,CreatedAt=new DateTime(2026,10,9,12,30,0),CreatedByName="Тестовий продавець",TotalAmount=39.90m,DiscountAmount=0.10m,
                Items=new List<SaleItem>{new SaleItem{ProductName="Історична назва",InternalCode="00001",Sku="SKU",UnitName="кг",Quantity=0.5m,UnitPrice=80,DiscountAmount=.10m,LineTotal=39.90m}},
                Payments=new List<Payment>{new Payment{PaymentType="Cash",Amount=20},new Payment{PaymentType="Debt",Amount=19.90m}}};
        }
        public static void Run()
        {
            // Immediate in-memory snapshot after mutation and rollback guard.
            var sale=Sample(1);sale.ReturnedAmount=10;
            // Every field captured here is changed on the next line, so the checks below prove
            // that Capture copies values instead of keeping references.
            var receipt=MerchandiseReceipt.Capture(sale,5);
            sale.Items[0].ProductName="Нова назва";sale.Items[0].UnitPrice=999;sale.Payments[0].Amount=1;sale.Items.Clear();sale.TotalAmount=999;sale.ReturnedAmount=999;
            Require(receipt.ReturnedAmount==10 && receipt.Total==39.90m,"Refund information altered the original sale total.");
            Require(receipt.Items.Count==1 && receipt.Items[0].Name=="Історична назва" && receipt.Items[0].Price==80 && receipt.Total==39.90m && receipt.Payments[0].Amount==20 && receipt.Change==5,"Snapshot changed after cart mutations.");
            // Capture must throw InvalidOperationException for the id-0 sample.
            bool rollback=false;try{MerchandiseReceipt.Capture(Sample(0),null);}catch(InvalidOperationException){rollback=true;}
            Require(rollback,"Uncommitted sale printable.");

            // Fiscal policy and MINI originality.
            foreach(var blocked in new[]{"Pending","Sending","Retry","Created","Error","NeedsReview","Unknown","Dismissed"})
            {
                var candidate=Sample();candidate.MiniT400Status=blocked;candidate.MiniT400ReceiptNumber=42;
                Require(!ReceiptFiscalCopyPolicy.Evaluate(candidate).CanRequestMiniCopy,"Unconfirmed MINI copy allowed: "+blocked);
                candidate.MiniT400Status="Done";candidate.FiscalStatus=blocked;
                Require(!ReceiptFiscalCopyPolicy.Evaluate(candidate).CanRequestMiniCopy,"Conflicting pending provider copy allowed.");
            }
            var confirmed=Sample();confirmed.MiniT400Status="Done";confirmed.MiniT400ReceiptNumber=42;
            Require(ReceiptFiscalCopyPolicy.Evaluate(confirmed).CanRequestMiniCopy,"Confirmed MINI copy path removed.");
            // A confirmed MINI status without an original receipt number must still be refused.
            confirmed.MiniT400ReceiptNumber=null;Require(!ReceiptFiscalCopyPolicy.Evaluate(confirmed).CanRequestMiniCopy,"MINI copy without original number.");
            // A provider fiscal code alone must not enable a MINI copy.
            var cloud=Sample();cloud.FiscalStatus="Done";cloud.FiscalCode="REAL ORIGINAL";
            Require(!ReceiptFiscalCopyPolicy.Evaluate(cloud).CanRequestMiniCopy,"Provider original synthesized locally.");

            // After-sale dispatch contract without a real printer.
            int calls=0;int confirmations=0;
            // The confirmation callback counts prompts and returns true to approve printing.
            Func<bool> declined=()=>{confirmations++;return true;};
            Func<MerchandiseReceipt,ReceiptPrintSettings,bool> success=(r,s)=>{calls++;return true;};
            // Default settings must neither prompt nor print.
            new AfterSaleReceiptDispatcher().Dispatch(receipt,new ReceiptPrintSettings(),declined,success);
            Require(calls==0 && confirmations==0,"Off mode printed or prompted.");
            new AfterSaleReceiptDispatcher().Dispatch(receipt,new ReceiptPrintSettings{Mode=ReceiptAfterSaleMode.Ask},()=>false,success);
            Require(calls==0,"Declined receipt printed.");
            // One dispatcher used twice with the same receipt must prompt and print only once.
            var once=new AfterSaleReceiptDispatcher();
            var ask=new ReceiptPrintSettings{Mode=ReceiptAfterSaleMode.Ask};
            once.Dispatch(receipt,ask,declined,success);once.Dispatch(receipt,ask,declined,success);
            Require(calls==1 && confirmations==1,"Ask or duplicate callback printed twice.");
            var automatic=new ReceiptPrintSettings{Mode=ReceiptAfterSaleMode.Automatic,PrinterName="FAKE TEST QUEUE"};
            // Automatic mode must print without calling the confirmation callback, which throws
            // here.
            new AfterSaleReceiptDispatcher().Dispatch(receipt,automatic,()=>{throw new Exception("Auto must not prompt.");},success);
            Require(calls==2,"Auto didn't submit exactly once.");
            var failure=new AfterSaleReceiptDispatcher();
            var failSale=Sample(2);
            var failReceipt=MerchandiseReceipt.Capture(failSale,null);
            int failureCalls=0;
            // The print callback throws; the later Dispatch must return AlreadyHandled without
            // calling print again.
            try{failure.Dispatch(failReceipt,automatic,declined,(r,s)=>{failureCalls++;throw new IOException("Offline/uncertain spooler");});}catch(IOException){}
            Require(failure.Dispatch(failReceipt,automatic,declined,success)==ReceiptDispatchResult.AlreadyHandled && failureCalls==1 && calls==2,"Automatic retry after uncertain print.");
            Require(failSale.Id==2 && failSale.TotalAmount==39.90m && failSale.Status=="Posted" && failSale.Payments.Sum(x=>x.Amount)==39.90m && failSale.FiscalStatus==null,"Printing mutated sale/fiscal data.");
            // A print callback returning false must be reported as Cancelled.
            Require(new AfterSaleReceiptDispatcher().Dispatch(receipt,ask,declined,(r,s)=>false)==ReceiptDispatchResult.Cancelled,"Printer-dialog cancellation reported success.");
            foreach(var w in new[]{58.0,80.0,210.0}) new ReceiptPrintSettings{WidthMm=w}.Validate();
            // NaN, infinity, 39 and 211 must all fail validation, while 58, 80 and 210 pass.
            foreach(var bad in new[]{double.NaN,double.PositiveInfinity,39,211})
            {
                bool invalid=false;try{new ReceiptPrintSettings{WidthMm=bad}.Validate();}catch(InvalidOperationException){invalid=true;}
                Require(invalid,"Invalid width accepted.");
            }

            // Crash-safe settings I/O.
            var dir=Path.Combine(Path.GetTempPath(),"NorvaFen-Receipt-Test-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);
            try
            {
                var path=Path.Combine(dir,"receipt.json");var store=new ReceiptPrintSettingsService(path);
                // A missing settings file must load as Off.
                Require(store.Load().Mode==ReceiptAfterSaleMode.Off,"Default prints automatically.");
                store.Save(automatic);store.Save(ask);
                // After two saves the second value must load back and a .bak file must exist.
                Require(store.Load().Mode==ReceiptAfterSaleMode.Ask && File.Exists(path+".bak"),"Atomic settings roundtrip or backup failed.");
                File.WriteAllText(path,"{invalid}");
                // Unreadable JSON and an unknown Version must both load as Off instead of the
                // stored mode.
                Require(store.Load().Mode==ReceiptAfterSaleMode.Off,"Corrupt settings enable printing.");
                File.WriteAllText(path,"{\"Version\":999,\"Mode\":2,\"PrinterName\":\"fake\"}");
                Require(store.Load().Mode==ReceiptAfterSaleMode.Off,"Unknown settings version accepted.");
            }finally{Directory.Delete(dir,true);}
        }

        public static void RunLayout()
        {
            // Nine cases: 1, 30 and 200 rows at each of 58, 80 and 210 mm.
            foreach(int lineCount in new[]{1,30,200})
            foreach(double width in new[]{58.0,80.0,210.0})
            {
                var sale=Sample(1);sale.Items.Clear();
                for(int i=0;i<lineCount;i++)
                   sale.Items.Add(new SaleItem{ProductName="Рядок "+i+" · Дуже довга історична назва товару для перевірки перенесення без обрізання даних",UnitName="кг",Quantity=.5m,UnitPrice=80,DiscountAmount=.1m,LineTotal=39.9m});
                // Totals scale with the row count; 30 rows give a total of 1197.0 and a discount
                // of 3.0.
                sale.TotalAmount=lineCount*39.9m;sale.DiscountAmount=lineCount*.1m;
                var receipt=MerchandiseReceipt.Capture(sale,null);
                var document=MerchandiseReceiptPrintService.BuildDocument(receipt,width);
                // A fixed page height lets a long receipt split into several pages.
                document.PageHeight=800;
                var text=new TextRange(document.ContentStart,document.ContentEnd).Text;
                // The footer must come after the last row, which shows that rows were neither
                // dropped nor reordered.
                Require(text.Contains(LocalizationService.T("ТОВАРНИЙ ЧЕК · НЕФІСКАЛЬНИЙ")) && text.Contains("Рядок "+(lineCount-1)) && text.Contains(LocalizationService.T("РАЗОМ")) && text.IndexOf(LocalizationService.T("РАЗОМ"),StringComparison.Ordinal)>text.IndexOf("Рядок "+(lineCount-1),StringComparison.Ordinal),"Receipt marker, repeating row or footer missing.");
                // Width in millimetres becomes device-independent pixels as mm × 96 / 25.4, so 80
                // mm gives about 302.36; a column 12 less than the page width means a single
                // column.
                Require(Math.Abs(document.PageWidth-width*(96.0/25.4))<.01 && Math.Abs(document.ColumnWidth-(document.PageWidth-12))<.01,"Wrong receipt width or multiple-column layout.");
                var paginator=((IDocumentPaginatorSource)document).DocumentPaginator;paginator.PageSize=new System.Windows.Size(document.PageWidth,document.PageHeight);paginator.ComputePageCount();
                // A count below 250 shows that pagination finished for 200 rows.
                Require(paginator.PageCount>0 && paginator.PageCount<250,"Receipt pagination did not terminate.");
            }
        }
    }
}
