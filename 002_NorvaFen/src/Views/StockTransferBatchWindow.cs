/*
 * Dialog showing the batches of a transfer line in a grid, with one editable column for the
 * quantity to take from each batch. The caller's list is bound and edited in place, so the caller
 * reads results from the same Rows after DialogResult is true. With showReceiving off, the
 * received columns are dropped and the text is prefixed as a write-off batch list. Apply commits
 * pending grid edits and checks every row before accepting. TransferUi gathers helpers shared by
 * transfer screens: control builders, the editable-column and commit routines, a yes/no prompt and
 * a deep copy of a StockTransfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NorvaFen.Infrastructure;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public sealed class StockTransferBatchWindow : Window
    {
        public List<TransferBatchReceiveLine> Rows { get; }
        public StockTransferBatchWindow(string title, string explanation, List<TransferBatchReceiveLine> rows) : this(title, explanation, rows, true) { }
        private readonly System.Windows.Controls.DataGrid _items = ReplenishmentUi.Table(
            "TransferBatchQuantities", "Партія", "BatchNumber", "170", "Термін", "ExpiryDisplay", "110",
            "Джерело", "SourceDisplay", "*", "Собівартість", "UnitCost|N4", "105", "Всього", "Sent|N3", "95",
            "Вже прийнято", "Received|N3", "110", "Доступно / в дорозі", "Remaining|N3", "125");
        public System.Windows.Controls.DataGrid ItemsGrid => _items;
        public StockTransferBatchWindow(string title, string explanation, List<TransferBatchReceiveLine> rows, bool showReceiving)
        {
            Title = title; Width=1150; Height=510; MinWidth=560; MinHeight=340;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; Rows=rows;
            var root=new Grid{Margin=new Thickness(10)};
            root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            if(!showReceiving){
                // The constructor relies on the seven columns keeping the order given above. Index
                // 6 is removed before 5; the reverse order would leave only six columns and fail
                // on index 6. Column 4, the sent total, is then relabelled as the batch balance.
                // This runs before Editable appends the quantity column, so that column never
                // shifts the indices.
                _items.Columns.RemoveAt(6); _items.Columns.RemoveAt(5);
                _items.Columns[4].Header="Залишок партії";
            }
            var info=ModernWorkspaceUi.Text((showReceiving?"":"Партії списання. ")+explanation); info.Margin=new Thickness(0,0,0,5);
            root.Children.Add(info);
            TransferUi.Editable(_items,"Обрати зараз","ReceiveNow",125);
            _items.ItemsSource=Rows;
            Grid.SetRow(_items,1);root.Children.Add(_items);
            var buttons=new System.Windows.Controls.WrapPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,5,0,0)};
            buttons.Children.Add(ReplenishmentUi.Button("Очистити",()=>{foreach(var r in Rows)r.ReceiveNow=0;},false));
            // Sets each row to its full Remaining; Clear sets each to zero.
            buttons.Children.Add(ReplenishmentUi.Button("Весь доступний залишок",()=>{foreach(var r in Rows)r.ReceiveNow=r.Remaining;},false));
            buttons.Children.Add(ReplenishmentUi.Button("Скасувати",()=>{DialogResult=false;},false));
            buttons.Children.Add(ReplenishmentUi.Button("Застосувати",Save,true));
            Grid.SetRow(buttons,2);root.Children.Add(buttons); Content=root; ReplenishmentUi.FitDialog(this);
        }
        public void ValidateQuantities()
        {
            TransferUi.Commit(_items);
            // Rejects negatives, amounts above Remaining and more than three decimals. For
            // example, 1.2345 rounds to 1.235 and fails, and 2.5 against Remaining 2 fails.
            if(Rows.Any(x=>x.ReceiveNow<0 || x.ReceiveNow>x.Remaining || decimal.Round(x.ReceiveNow,3)!=x.ReceiveNow))throw new InvalidOperationException("Перевірте кількості кожної партії: не більше доступного, до трьох знаків після коми.") ;
        }
        private void Save(){try{ValidateQuantities();DialogResult=true;}catch(Exception ex){ReplenishmentUi.Error(this,ex);}}
    }
    internal static class TransferUi
    {
        public static ComboBox Choice(string tooltip){return new ComboBox{DisplayMemberPath="Name",SelectedValuePath="Id",MinHeight=28,FontSize=12,ToolTip=tooltip};}
        public static System.Windows.Controls.DockPanel Label(string caption,FrameworkElement control){var p=new System.Windows.Controls.DockPanel();var t=ModernWorkspaceUi.Text(caption);t.VerticalAlignment=VerticalAlignment.Center;t.Margin=new Thickness(0,0,6,0);p.Children.Add(t);p.Children.Add(control);return p;}
        /// <summary>
        /// Every existing column is made read-only, then a two-way column is appended. LostFocus
        /// means a typed value reaches the row only when the cell loses focus or is committed,
        /// which is why Commit runs before validation. ValidatesOnExceptions turns unparsable input
        /// into a validation error on the cell.
        /// </summary>
        public static void Editable(System.Windows.Controls.DataGrid grid,string header,string path,int width){grid.IsReadOnly=false;foreach(var c in grid.Columns)c.IsReadOnly=true;grid.Columns.Add(new DataGridTextColumn{Header=header,Width=width,IsReadOnly=false,Binding=new Binding(path){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.LostFocus,ValidatesOnExceptions=true,StringFormat="N3"}});}
        /// <summary>
        /// The cell is committed first, then the row. A false from either commit or any visual with
        /// a validation error stops the checks and throws.
        /// </summary>
        public static void Commit(System.Windows.Controls.DataGrid grid){if(!grid.CommitEdit(DataGridEditingUnit.Cell,true)||!grid.CommitEdit(DataGridEditingUnit.Row,true)||Nodes(grid).Any(Validation.GetHasError))throw new InvalidOperationException("Виправте некоректну кількість у таблиці.");}
        /// <summary>
        /// Depth-first walk of the visual tree that yields the root before its children.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<DependencyObject> Nodes(DependencyObject root){yield return root;for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)foreach(var x in Nodes(VisualTreeHelper.GetChild(root,i)))yield return x;}
        /// <summary>
        /// No is the default result, so the method returns true only when Yes is explicitly chosen.
        /// </summary>
        public static bool Confirm(DependencyObject owner,string text){return MessageBox.Show(Window.GetWindow(owner),text,"Перевірте переміщення",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes;}
        /// <summary>
        /// Items and batch allocations are rebuilt as new lists of new objects, so adding or
        /// removing entries on the copy leaves the source's lists unchanged.
        /// </summary>
        public static StockTransfer Copy(StockTransfer t){return new StockTransfer{Id=t.Id,Revision=t.Revision,SourceWarehouseId=t.SourceWarehouseId,DestinationWarehouseId=t.DestinationWarehouseId,Comment=t.Comment,Items=t.Items.Select(x=>new StockTransferItem{ProductId=x.ProductId,InternalCode=x.InternalCode,ProductName=x.ProductName,Sku=x.Sku,CategoryId=x.CategoryId,CategoryName=x.CategoryName,UnitName=x.UnitName,SentQuantity=x.SentQuantity,UnitCost=x.UnitCost,Batches=x.Batches.Select(b=>new TransferBatchAllocation{SourceBatchId=b.SourceBatchId,GroupRevision=b.GroupRevision,Quantity=b.Quantity,BatchNumber=b.BatchNumber,ExpiryDate=b.ExpiryDate,UnitCost=b.UnitCost}).ToList()}).ToList()};}
    }
}
