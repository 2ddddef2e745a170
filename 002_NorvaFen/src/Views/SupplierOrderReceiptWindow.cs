/*
 * Dialog for receiving goods against a supplier order in Ordered or PartiallyReceived status. The
 * constructor checks the permission and copies every order item that still has a remaining
 * quantity into an editable line. These lines appear in a filterable grid where the user enters
 * quantities to receive or reject and can edit the unit cost, and the bulk buttons act only on
 * lines the filter currently shows. Any line change recalculates a summary over all lines, hidden
 * ones included. Save builds the request through CreateRequest, requires something to be entered
 * and a comment when anything is rejected, asks for confirmation, then posts through
 * ReplenishmentRepository, stores the outcome in Result and closes with DialogResult true.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using ComboBox=System.Windows.Controls.ComboBox;
using Grid=System.Windows.Controls.Grid;
using TextBox=System.Windows.Controls.TextBox;

namespace NorvaFen.Views
{
    public sealed class SupplierOrderReceiptWindow:Window
    {
        /// <summary>
        /// One operation id is created per window and sent with each posting attempt, so a retry
        /// after a failed save reuses the same id.
        /// </summary>
        readonly User _user;readonly SupplierOrder _order;readonly Guid _operation=Guid.NewGuid();
        readonly System.Windows.Controls.TextBox _search=ReplenishmentUi.Input(""),_comment=ReplenishmentUi.Input(""),_document=ReplenishmentUi.Input("");
        /// <summary>
        /// _saving blocks a second Save while a posting is already in progress.
        /// </summary>
        readonly DatePicker _date=new DatePicker{MinHeight=30,Height=30,Padding=new Thickness(0),Width=125,SelectedDate=DateTime.Today};readonly System.ComponentModel.ICollectionView _view;bool _saving;
        public ObservableCollection<SupplierOrderReceiptLine> Rows{get;}=new ObservableCollection<SupplierOrderReceiptLine>();
        public DataGrid ItemsGrid{get;}
        public TextBlock SummaryText{get;}=ModernWorkspaceUi.Text("",12,true);
        /// <summary>
        /// Set only after the repository call returns, so it stays null when the dialog is
        /// cancelled or posting fails.
        /// </summary>
        public SupplierOrderReceiptResult Result{get;private set; }
        public SupplierOrderReceiptWindow(SupplierOrder order,User user)
        {
            PermissionService.Demand(user,"purchases.post","приймати замовлення постачальнику");
            if(order==null||(order.Status!="Ordered"&&order.Status!="PartiallyReceived")) throw new InvalidOperationException("Оберіть замовлену або частково отриману поставку.");
            _user=user;_order=order;
            // Lines whose RemainingQuantity is zero or less are left out. If no line remains, Save
            // can only fail with the "enter a quantity" message.
            foreach(var item in order.Items)if(item.RemainingQuantity>0)Rows.Add(new SupplierOrderReceiptLine{
                ItemId=item.Id,ProductId=item.ProductId,InternalCode=item.InternalCode,ProductName=item.ProductName,
                UnitName=item.UnitName,Remaining=item.RemainingQuantity,UnitCost=item.UnitCost
            });
            // Rows is filled only above, so each line gets exactly one handler, and any edited
            // quantity or cost refreshes the summary.
            foreach(var row in Rows)row.PropertyChanged+=delegate{Summary();};
            _view=System.Windows.Data.CollectionViewSource.GetDefaultView(Rows);
            // The filter hides rows without discarding them. Quantities typed into hidden lines
            // stay in the line objects and are still posted.
            _view.Filter=delegate(object x){var r=(SupplierOrderReceiptLine)x;return SearchTextMatcher.NormalizedContains(r.ProductName+" "+r.InternalCode,_search.Text);};
            // After the first argument, which includes the user id, arguments come in groups of
            // header, bound property (with an optional number format after "|") and width.
            ItemsGrid=ReplenishmentUi.Table("SupplierOrderReceipt_"+user.Id,"Код","InternalCode","70","Товар","ProductName","*",
                "Од.","UnitName","50","Очікуємо","Remaining|N3","90","Прийняти зараз","ReceiveNow|N3","115",
                "Відхилити","RejectNow|N3","95","Ціна поставки","UnitCost|N4","110","Сума","Total|N2","90",
                "Далі чекати","Outstanding|N3","95");
            // Column 1 is the product name column.
            ItemsGrid.Columns[1].MinWidth=180;
            // Only the receive, reject and unit-cost columns can be edited; the grid reads rows
            // through the filtered view.
            SupplierOrderWindowUi.Editable(ItemsGrid,"ReceiveNow","RejectNow","UnitCost");ItemsGrid.ItemsSource=_view;
            _search.ToolTip="Пошук назви або коду. Вибір кількостей зберігається при фільтрації.";
            // A pending cell edit is committed before filtering. If the commit fails, the view is
            // not refreshed and the row being edited stays put.
            _search.TextChanged+=delegate{if(SupplierOrderWindowUi.Commit(ItemsGrid))_view.Refresh();};
            var header=new Grid();header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            header.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            header.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});header.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            header.Children.Add(_search);
            var bulk=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
            bulk.Children.Add(ReplenishmentUi.Button("Прийняти видимі",delegate{SetVisible(1);}));
            bulk.Children.Add(ReplenishmentUi.Button("Відхилити видимі",delegate{SetVisible(2);}));
            bulk.Children.Add(ReplenishmentUi.Button("Скинути видимі",delegate{SetVisible(0);}));
            Grid.SetColumn(bulk,1);header.Children.Add(bulk);
            var doc=new Grid{Margin=new Thickness(0,4,0,0)};
            doc.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            doc.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            doc.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            doc.ColumnDefinitions.Add(new ColumnDefinition());
            doc.Children.Add(ModernWorkspaceUi.Text("Дата накладної",12,false));
            Grid.SetColumn(_date,1);doc.Children.Add(_date);
            var numberLabel=ModernWorkspaceUi.Text("Номер накладної",12,false);numberLabel.Margin=new Thickness(8,0,4,0);
            Grid.SetColumn(numberLabel,2);doc.Children.Add(numberLabel);
            _document.MaxLength=100;Grid.SetColumn(_document,3);doc.Children.Add(_document);
            Grid.SetRow(doc,1);Grid.SetColumnSpan(doc,2);header.Children.Add(doc);
            _comment.MaxLength=2000;_comment.ToolTip="Коментар. При відхиленні кількості причина обов’язкова.";
            var comment=new Grid{Margin=new Thickness(0,4,0,0)};
            comment.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            comment.ColumnDefinitions.Add(new ColumnDefinition());
            comment.Children.Add(ModernWorkspaceUi.Text("Коментар / причина",12,false));
            Grid.SetColumn(_comment,1);comment.Children.Add(_comment);
            Grid.SetRow(comment,2);Grid.SetColumnSpan(comment,2);header.Children.Add(comment);
            ModernCompactUi.Date(_date);
            this.Loaded+=delegate{ModernCompactUi.Date(_date);};
            var footerButtons=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
            // Setting DialogResult closes the modal dialog without posting and leaves Result null.
            footerButtons.Children.Add(ReplenishmentUi.Button("Назад",delegate{DialogResult=false;}));
            footerButtons.Children.Add(ReplenishmentUi.Button("Перевірити й провести",Save,true));
            SupplierOrderWindowUi.Root(this,"Приймання "+order.Number,
                order.Number+" · "+order.SupplierName+" · "+order.WarehouseName+". Невказану кількість продовжуємо чекати; відхилена не потрапляє на склад.",
                header,ItemsGrid,SupplierOrderWindowUi.Footer(SummaryText,footerButtons));
            // Shows the initial summary before any edits, i.e. zero lines to receive.
            Summary();
        }
        /// <summary>
        /// Counts and sums go over Rows rather than the filtered view, so lines hidden by the
        /// search are included, as the text itself states.
        /// </summary>
        void Summary(){SummaryText.Text="Прийняти позицій: "+Rows.Count(x=>x.ReceiveNow>0)
            +" · сума "+Rows.Sum(x=>x.Total).ToString("N2")+" грн · відхилити: "+Rows.Count(x=>x.RejectNow>0)+" (усі, також приховані)";}
        /// <summary>
        /// Mode 1 receives the full remainder, mode 2 rejects it, and mode 0 clears both. Setting
        /// one field zeroes the other, so for a remainder of 5, mode 1 gives receive 5 and reject
        /// 0. Only rows passing the current filter are changed.
        /// </summary>
        void SetVisible(int mode)
        {
            // Committing first keeps an unfinished cell edit from being applied over the bulk
            // values; if it cannot be committed, nothing is changed.
            if(!SupplierOrderWindowUi.Commit(ItemsGrid))return;
            foreach(SupplierOrderReceiptLine row in _view)
            {
                row.ReceiveNow=mode==1?row.Remaining:0;row.RejectNow=mode==2?row.Remaining:0;
            }
            Summary();
        }
        /// <summary>
        /// Checks the inputs and builds the posting request, throwing InvalidOperationException
        /// when the grid or date is invalid. It does not check that any quantity was entered.
        /// </summary>
        public SupplierOrderReceiptRequest CreateRequest()
        {
            if(!SupplierOrderWindowUi.Commit(ItemsGrid))throw new InvalidOperationException("Завершіть введення коректної кількості/ціни.");
            if(!_date.SelectedDate.HasValue)throw new InvalidOperationException("Оберіть дату накладної.");
            // Outstanding below zero means receive plus reject exceed the remaining quantity,
            // which is reported with the product name.
            foreach(var line in Rows)if(line.ReceiveNow<0||line.RejectNow<0||line.Outstanding<0)
                throw new InvalidOperationException("Кількості не можуть бути від’ємними або перевищувати очікуваний залишок: "+line.ProductName);
            // Every line is sent, including those with zero quantities, together with the order
            // revision as loaded when the window opened. Only ids, quantities and cost are copied
            // into the new line objects.
            return new SupplierOrderReceiptRequest{
                OrderId=_order.Id,Revision=_order.Revision,OperationId=_operation,DocumentDate=_date.SelectedDate.Value,DocumentNumber=_document.Text,Comment=_comment.Text,
                Lines=Rows.Select(x=>new SupplierOrderReceiptLine{ItemId=x.ItemId,ProductId=x.ProductId,ReceiveNow=x.ReceiveNow,RejectNow=x.RejectNow,UnitCost=x.UnitCost}).ToList()};
        }
        void Save()
        {
            if(_saving)return;
            try
            {
                var request=CreateRequest();
                // These checks run after CreateRequest, so grid edits are already committed when
                // the quantities are read.
                if(!Rows.Any(x=>x.ReceiveNow>0||x.RejectNow>0))throw new InvalidOperationException("Укажіть кількість для приймання або відхилення.");
                if(Rows.Any(x=>x.RejectNow>0)&&string.IsNullOrWhiteSpace(_comment.Text))throw new InvalidOperationException("Укажіть причину відхилення в коментарі.");
                var received=Rows.Count(x=>x.ReceiveNow>0);
                var rejected=Rows.Count(x=>x.RejectNow>0);
                // The confirmation defaults to No, and any answer other than Yes leaves the dialog
                // open without posting.
                if(MessageBox.Show(this,"Провести приймання "+_order.Number+"?\n\nПрийняти позицій: "+received
                    +". Сума: "+Rows.Sum(x=>x.Total).ToString("N2")+" грн.\nВідхилити позицій: "+rejected
                    +".\nВраховано весь список, зокрема приховані фільтром рядки.\n\n"
                    +"Прийняті товари збільшать склад; неоплачена сума стане боргом постачальнику. Оплата і передача в MINI-T400 не виконуються.",
                    "Підтвердження приймання",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
                // DialogResult is set only after ReceiveOrder returns. On an exception the error
                // is shown, the window stays open and finally clears _saving so the user can
                // retry.
                _saving=true;Result=new ReplenishmentRepository().ReceiveOrder(request,_user);DialogResult=true;
            }
            catch(Exception ex){ReplenishmentUi.Error(this,ex);}
            finally{_saving=false;}
        }
    }
}
