/*
 * Edits inventory transfer and write-off drafts in a modal WPF form, and sends manual-document
 * create and edit requests to the dialog that matches their type. ShowInventoryOperationDialog
 * keeps the chosen lines in a DataTable. It reloads the source warehouse's positive balances
 * whenever the warehouse or date changes. On save it prices every line again against freshly
 * loaded balances and passes the draft built by InventoryOperationDocumentFactory to
 * SaveManualDraft. ShowManualDocumentCreate picks a dialog from a menu caption, and
 * ShowManualDocumentEdit picks one from a stored document type after an editability check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Desktop
{
    public sealed partial class AccountingWorkspacePresenter
    {
        /// <summary>
        /// Returns true only if SaveManualDraft succeeded before the dialog closed. transfer
        /// chooses between a two-warehouse transfer and a single-warehouse write-off, and a null
        /// existing means a new draft.
        /// </summary>
        private bool ShowInventoryOperationDialog(long organizationId,DateTime dateLocal,bool transfer,AccountingDocumentDetail existing)
        {
            var warehouses=_runtime.DesktopDirectory.ListAnalyticValues("Warehouse",false,10000);
            // A transfer needs at least two warehouses because the target combo preselects index
            // 1, while a write-off needs one. If too few are listed, the method warns and returns
            // false without opening the dialog.
            if(warehouses.Count<(transfer?2:1)){MessageBox.Show(transfer?"Для переміщення потрібні щонайменше два активні склади.":"Для списання потрібен активний склад.",transfer?"Переміщення товарів":"Списання товарів",MessageBoxButton.OK,MessageBoxImage.Warning);return false;}
            string title=transfer?"Переміщення товарів між складами":"Контрольоване списання товарів";
            var dialog=ManualWindow((existing==null?"Новий документ: ":"Редагування: ")+title,1040,790);
            var panel=Vertical();panel.Children.Add(Note(transfer?"Один документ атомарно створює два рухи кожного товару: видаток зі складу-джерела та прихід на склад-призначення.":"Списання зменшує складський залишок і визнає витрати на нестачі/втрати. Підстава є обов’язковою."));
            panel.Children.Add(Note("Собівартість визначається пропорційно поточній обліковій вартості залишку. Перед проведенням програма повторно перевіряє кількість і вартість у тій самій транзакції."));
            var header=new WrapPanel();header.Children.Add(InlineLabel("Дата:"));
            // A new draft starts on the passed date and an edit starts on its stored accounting
            // date. Either way .Date drops the time part, because balances are loaded for a whole
            // day.
            var date=new DatePicker{SelectedDate=(existing==null?dateLocal:existing.AccountingDateLocal).Date,Width=135,Margin=new Thickness(0,0,12,8)};
            header.Children.Add(date);header.Children.Add(InlineLabel("Валюта:"));
            // The currency code is upper-cased and limited to three characters. It is passed to
            // the balance load and is used for every money label, but changing it does not reload
            // balances.
            var currency=new TextBox{Text=existing==null?"UAH":existing.CurrencyCode,Width=75,MaxLength=3,CharacterCasing=CharacterCasing.Upper,Padding=new Thickness(5),Margin=new Thickness(0,0,12,8)};
            header.Children.Add(currency);panel.Children.Add(header);
            panel.Children.Add(Label(transfer?"Склад-джерело":"Склад списання"));
            // The source preselects the first warehouse and the transfer target preselects the
            // second, so a fresh transfer starts with two different entries.
            var source=new ComboBox{ItemsSource=warehouses,SelectedIndex=0,Width=560,Margin=new Thickness(0,4,0,9),HorizontalAlignment=HorizontalAlignment.Left};
            panel.Children.Add(source);ComboBox target=null;
            if(transfer){panel.Children.Add(Label("Склад-призначення"));target=new ComboBox{ItemsSource=warehouses,SelectedIndex=1,Width=560,Margin=new Thickness(0,4,0,9),HorizontalAlignment=HorizontalAlignment.Left};panel.Children.Add(target);}
            var memo=Field(panel,transfer?"Підстава / примітка":"Обов’язкова підстава списання",existing==null?"":existing.Memo);memo.Width=760;
            if(existing!=null)
            {
                // Restores the stored source warehouse by a case-insensitive stable uid match. If
                // that warehouse is no longer listed, the default first entry stays selected.
                var existingSource=warehouses.FirstOrDefault(x=>string.Equals(x.StableUid,existing.WarehouseStableUid,StringComparison.OrdinalIgnoreCase));
                if(existingSource!=null)source.SelectedItem=existingSource;
                if(transfer && target!=null)
                {
                    // For a transfer, the destination is stored as a component with code
                    // "TargetWarehouse", and its dimension value uid identifies the warehouse.
                    var targetComponent=existing.Components.FirstOrDefault(x=>x.Code=="TargetWarehouse");
                    var targetWarehouse=targetComponent==null?null:warehouses.FirstOrDefault(x=>string.Equals(x.StableUid,targetComponent.DimensionValueStableUid,StringComparison.OrdinalIgnoreCase));
                    if(targetWarehouse!=null)target.SelectedItem=targetWarehouse;
                }
            }
            panel.Children.Add(Title("Додати товар із доступного залишку"));
            var entryRow=new WrapPanel();
            var balance=new ComboBox{Width=520,DisplayMemberPath="Display",Margin=new Thickness(0,0,8,8)};
            var quantity=new TextBox{Width=115,Padding=new Thickness(5),Margin=new Thickness(0,0,8,8),ToolTip="Кількість, до 6 знаків після коми"};
            var lineMemo=new TextBox{Width=180,Padding=new Thickness(5),Margin=new Thickness(0,0,8,8),ToolTip="Примітка до рядка"};
            var add=Button("Додати");entryRow.Children.Add(balance);entryRow.Children.Add(quantity);entryRow.Children.Add(lineMemo);entryRow.Children.Add(add);panel.Children.Add(entryRow);
            // ProductUid and CostMinor hold the product key and the raw minor-unit cost, which the
            // duplicate check, the totals and the save step read. The other columns are display
            // text.
            var lines=Table("ProductUid","Товар","Од.","Кількість","Доступно","Собівартість","CostMinor","Примітка");
            if(existing!=null)
                foreach(var line in existing.Lines)
                {
                    // Every stored line must carry a cost. Otherwise the exception leaves this
                    // method before the dialog opens, and on the edit path ShowManualDocumentEdit
                    // catches it and shows it.
                    if(!line.CostTotalMinor.HasValue)throw new InvalidOperationException("Чернетка містить товар без облікової собівартості.");
                    // Lines loaded from a draft show "—" as available stock because no balance
                    // lookup has been done for them yet. A missing unit falls back to "шт".
                    lines.Rows.Add(line.ExternalProductKey,line.ProductName,line.UnitCode??"шт",line.QuantityDecimal,"—",MoneyWithCurrency(line.CostTotalMinor.Value,existing.CurrencyCode),line.CostTotalMinor.Value,line.Memo??"");
                }
            // The grid is read-only, so rows change only through the add and delete buttons. That
            // keeps ProductUid and CostMinor consistent with the visible text.
            var grid=EditableSupportGrid(lines,new[]{"ProductUid","CostMinor"});grid.IsReadOnly=true;grid.MinHeight=230;grid.MaxHeight=310;panel.Children.Add(grid);
            var lineActions=new WrapPanel(); var deleteLine=Button("Видалити вибраний рядок");lineActions.Children.Add(deleteLine);panel.Children.Add(lineActions);
            var totals=new TextBlock{FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,2,0,10)};panel.Children.Add(totals);
            Action updateTotals=delegate
            {
                // The checked addition raises OverflowException instead of wrapping if the costs
                // exceed the range of long. When the add handler calls it, that exception is
                // caught and shown.
                long sum=0;foreach(DataRow row in lines.Rows)sum=checked(sum+Convert.ToInt64(row["CostMinor"],CultureInfo.InvariantCulture));
                // The total turns green only when it is positive. An empty table gives 0, which is
                // shown in red.
                totals.Text="Разом за обліковою собівартістю: "+MoneyWithCurrency(sum,currency.Text);totals.Foreground=sum>0?Brushes.DarkGreen:Brushes.DarkRed;
            };
            Action reloadBalances=delegate
            {
                try
                {
                    var selected=source.SelectedItem as AnalyticDirectoryRow;
                    // With no warehouse or no date there is nothing to query, so the choice list
                    // is emptied. A failed load also empties it, so stale stock from another
                    // warehouse cannot be picked.
                    if(selected==null || !date.SelectedDate.HasValue){balance.ItemsSource=null;return;}
                    var choices=LoadInventoryOperationChoices(organizationId,selected.StableUid,date.SelectedDate.Value.Date,currency.Text);
                    balance.ItemsSource=choices;balance.SelectedIndex=choices.Count==0?-1:0;
                }
                catch(Exception ex){balance.ItemsSource=null;MessageBox.Show(dialog,ex.Message,"Залишки не завантажено",MessageBoxButton.OK,MessageBoxImage.Warning);}
            };
            // These handlers are attached after the stored source selection has been restored, so
            // that restore does not trigger a load. The first load happens explicitly just before
            // ShowDialog.
            source.SelectionChanged+=delegate{reloadBalances();};date.SelectedDateChanged+=delegate{reloadBalances();};
            add.Click+=delegate
            {
                try
                {
                    var selected=balance.SelectedItem as InventoryOperationBalanceChoice;
                    if(selected==null)throw new InvalidOperationException("Оберіть товар із доступного залишку.");
                    // Each product may appear only once per document, compared by case-insensitive
                    // stable uid. This keeps one cost calculation per product against one balance.
                    if(lines.Rows.Cast<DataRow>().Any(row=>string.Equals(Convert.ToString(row["ProductUid"],CultureInfo.InvariantCulture),selected.Balance.ProductStableUid,StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Цей товар уже додано до документа.");
                    // The quantity is parsed into microunits (six decimal places). Cost is then
                    // taken in proportion to the balance. For example, 2 units (2,000,000 micro)
                    // out of 10 units (10,000,000 micro) valued at 50,000 minor units costs
                    // 10,000.
                    long micro=InventoryQuantityPolicy.ParsePositiveMicrounits(quantity.Text);
                    long cost=InventoryOperationValuationPolicy.ProportionalBookCost(selected.Balance.QuantityMicrounits,selected.Balance.InventoryValueMinor,micro);
                    // The "Доступно" column shows the balance at the moment the line was added.
                    // The unit is always "шт" for newly added lines.
                    lines.Rows.Add(selected.Balance.ProductStableUid,selected.Balance.ProductName,"шт",InventoryQuantityPolicy.FormatMicrounits(micro),InventoryQuantityPolicy.FormatMicrounits(selected.Balance.QuantityMicrounits),MoneyWithCurrency(cost,currency.Text),cost,lineMemo.Text.Trim());
                    // The inputs are cleared only after a successful add. On an error the typed
                    // quantity and note stay for correction.
                    quantity.Clear();lineMemo.Clear();updateTotals();
                }
                catch(Exception ex){MessageBox.Show(dialog,ex.Message,"Рядок не додано",MessageBoxButton.OK,MessageBoxImage.Warning);}
            };
            // Does nothing when no row is selected. Otherwise it removes the row and recomputes
            // the total.
            deleteLine.Click+=delegate{var row=grid.SelectedItem as DataRowView;if(row!=null){row.Row.Delete();updateTotals();}};
            var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
            var save=Button(existing==null?"Зберегти чернетку":"Зберегти зміни");var cancelButton=Button("Відміна");cancelButton.IsCancel=true;actions.Children.Add(save);actions.Children.Add(cancelButton);panel.Children.Add(actions);
            // The returned flag is set only inside the save handler after SaveManualDraft reports
            // success. Cancel or closing the window leaves it false.
            bool saved=false;
            save.Click+=delegate
            {
                try
                {
                    if(!date.SelectedDate.HasValue)throw new InvalidOperationException("Укажіть дату документа.");
                    var sourceWarehouse=source.SelectedItem as AnalyticDirectoryRow;if(sourceWarehouse==null)throw new InvalidOperationException("Оберіть склад-джерело.");
                    var targetWarehouse=transfer&&target!=null?target.SelectedItem as AnalyticDirectoryRow:null;if(transfer && targetWarehouse==null)throw new InvalidOperationException("Оберіть склад-призначення.");
                    // Balances are loaded again at save time, and every line's cost is recomputed
                    // from them, so the cost shown in the grid is not what gets saved.
                    // ToDictionary throws if the list contains the same product uid twice, and
                    // that error is reported like any other save failure.
                    var balances=LoadInventoryOperationChoices(organizationId,sourceWarehouse.StableUid,date.SelectedDate.Value.Date,currency.Text).ToDictionary(x=>x.Balance.ProductStableUid,x=>x.Balance,StringComparer.OrdinalIgnoreCase);
                    var inputs=new List<InventoryOperationLineInput>();
                    foreach(DataRow row in lines.Rows)
                    {
                        string productUid=Convert.ToString(row["ProductUid"],CultureInfo.InvariantCulture);InventoryBalanceRow balanceRow;
                        // A product with no positive quantity and value on the chosen date and
                        // warehouse is missing from the dictionary. Saving then stops and names
                        // the product.
                        if(!balances.TryGetValue(productUid,out balanceRow))throw new InvalidOperationException("Товар «"+Convert.ToString(row["Товар"],CultureInfo.InvariantCulture)+"» більше не має доступного залишку на вибраному складі.");
                        // The quantity is re-parsed from the row's formatted text, so stored draft
                        // lines and newly added lines both pass the same positive-quantity check.
                        long micro=InventoryQuantityPolicy.ParsePositiveMicrounits(Convert.ToString(row["Кількість"],CultureInfo.InvariantCulture));
                        long cost=InventoryOperationValuationPolicy.ProportionalBookCost(balanceRow.QuantityMicrounits,balanceRow.InventoryValueMinor,micro);
                        inputs.Add(new InventoryOperationLineInput{ProductStableUid=productUid,ProductName=Convert.ToString(row["Товар"],CultureInfo.InvariantCulture),UnitCode=Convert.ToString(row["Од."],CultureInfo.InvariantCulture),QuantityDecimal=InventoryQuantityPolicy.FormatMicrounits(micro),CostTotalMinor=cost,Memo=Convert.ToString(row["Примітка"],CultureInfo.InvariantCulture)});
                    }
                    // targetWarehouse is non-null here for transfers, because the check above
                    // throws otherwise.
                    var draft=transfer
                        ?InventoryOperationDocumentFactory.CreateTransfer(organizationId,date.SelectedDate.Value.Date,currency.Text,sourceWarehouse.StableUid,targetWarehouse.StableUid,inputs,memo.Text)
                        :InventoryOperationDocumentFactory.CreateWriteOff(organizationId,date.SelectedDate.Value.Date,currency.Text,sourceWarehouse.StableUid,inputs,memo.Text);
                    // Setting DialogResult closes the modal window. If SaveManualDraft returns
                    // false, the dialog stays open for another attempt.
                    if(SaveManualDraft(existing,draft,dialog)){saved=true;dialog.DialogResult=true;}
                }
                catch(Exception ex){MessageBox.Show(dialog,ex.Message,"Чернетку не збережено",MessageBoxButton.OK,MessageBoxImage.Warning);}
            };
            dialog.Content=new ScrollViewer{Content=new Border{Child=panel,Padding=new Thickness(16)},VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            // Balances and totals are filled before the window appears. ShowDialog blocks until
            // the user closes it, so saved already holds its final value when it is returned.
            reloadBalances();updateTotals();dialog.ShowDialog();return saved;
        }

        /// <summary>
        /// Returns the products with both quantity and book value above zero at the given date in
        /// one warehouse, capped at 5000 rows by the filter. Each choice carries a display line
        /// with the product name, the formatted quantity and the value in the given currency.
        /// </summary>
        private List<InventoryOperationBalanceChoice> LoadInventoryOperationChoices(long organizationId,string warehouseStableUid,DateTime asOfLocal,string currency)
        {
            var rows=_runtime.InventoryRead.ListBalances(new InventoryBalanceFilter{OrganizationId=organizationId,WarehouseStableUid=warehouseStableUid,AsOfLocal=asOfLocal,IncludeZero=false,Limit=5000});
            return rows.Where(x=>x.QuantityMicrounits>0 && x.InventoryValueMinor>0).Select(x=>new InventoryOperationBalanceChoice{Balance=x,Display=x.ProductName+" · доступно "+InventoryQuantityPolicy.FormatMicrounits(x.QuantityMicrounits)+" · вартість "+MoneyWithCurrency(x.InventoryValueMinor,currency)}).ToList();
        }

        /// <summary>
        /// Each recognised caption opens its dialog with a null existing document, meaning a new
        /// draft. Payments, other results and inventory operations share dialogs that are switched
        /// by a bool.
        /// </summary>
        private bool ShowManualDocumentCreate(long organizationId,DateTime dateLocal,string choice)
        {
            if(choice=="Надходження товарів")return ShowGoodsReceiptDialog(organizationId,dateLocal,null);
            if(choice=="Оплата постачальнику")return ShowCounterpartyPaymentDialog(organizationId,dateLocal,false,null);
            if(choice=="Оплата від покупця")return ShowCounterpartyPaymentDialog(organizationId,dateLocal,true,null);
            if(choice=="Переміщення товарів")return ShowInventoryOperationDialog(organizationId,dateLocal,true,null);
            if(choice=="Списання товарів")return ShowInventoryOperationDialog(organizationId,dateLocal,false,null);
            if(choice=="Ручна операція")return ShowManualOperationDialog(organizationId,dateLocal,null);
            if(choice=="Інший дохід")return ShowOtherResultDialog(organizationId,dateLocal,true,null);
            if(choice=="Інша витрата")return ShowOtherResultDialog(organizationId,dateLocal,false,null);
            if(choice=="Переказ між касами/банками")return ShowMoneyTransferDialog(organizationId,dateLocal,null);
            // An unrecognised or empty caption only warns and returns false.
            MessageBox.Show("Не вибрано тип ручного документа.","NorvaFen Бухгалтерія",MessageBoxButton.OK,MessageBoxImage.Warning);return false;
        }

        private bool ShowManualDocumentEdit(long documentId)
        {
            try
            {
                // Any failure to load, the editability check, or any exception escaping a dialog
                // is caught below. Each of these shows a warning and returns false.
                var detail=_runtime.DocumentDetails.Get(documentId);
                if(!AccountingDocumentWorkbenchPolicy.CanEdit(detail.Status,detail.SourceKind,detail.DocumentType))throw new InvalidOperationException("Редагування доступне лише для підтримуваної ручної чернетки.");
                if(detail.DocumentType=="GoodsReceipt")return ShowGoodsReceiptDialog(detail.OrganizationId,detail.AccountingDateLocal,detail);
                if(detail.DocumentType=="SupplierPayment" || detail.DocumentType=="CustomerPayment")return ShowCounterpartyPaymentDialog(detail.OrganizationId,detail.AccountingDateLocal,detail.DocumentType=="CustomerPayment",detail);
                if(detail.DocumentType=="InventoryTransfer")return ShowInventoryOperationDialog(detail.OrganizationId,detail.AccountingDateLocal,true,detail);
                if(detail.DocumentType=="InventoryWriteOff")return ShowInventoryOperationDialog(detail.OrganizationId,detail.AccountingDateLocal,false,detail);
                if(detail.DocumentType=="ManualOperation")return ShowManualOperationDialog(detail.OrganizationId,detail.AccountingDateLocal,detail);
                if(detail.DocumentType=="OtherIncome" || detail.DocumentType=="OtherExpense")return ShowOtherResultDialog(detail.OrganizationId,detail.AccountingDateLocal,detail.DocumentType=="OtherIncome",detail);
                // Every editable type not matched above falls through to the money transfer
                // dialog.
                return ShowMoneyTransferDialog(detail.OrganizationId,detail.AccountingDateLocal,detail);
            }
            catch(Exception ex){MessageBox.Show(ex.Message,"Чернетку не відкрито для редагування",MessageBoxButton.OK,MessageBoxImage.Warning);return false;}
        }
    }
}
