/*
 * Edits a draft stock transfer in a WPF dialog. The constructor builds the layout, loads the
 * warehouses and wires the events. It then selects a source warehouse, which runs LoadProducts and
 * then Filter to fill the product picker. Add and PickBatches change the shared _rows collection
 * that the items grid shows. Save builds a request through CreateRequest and passes it to the
 * repository together with the window's fixed operation id.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
namespace NorvaFen.Views {
 public sealed class StockTransferEditWindow:Window {
  /// <summary>
  /// _batchWarehouse holds the warehouse that the batch allocations in _rows belong to, so
  /// LoadProducts can tell when the source has changed.
  /// </summary>
  readonly User _user; readonly StockTransfer _draft; long _batchWarehouse; readonly StockTransferRepository _repo=new StockTransferRepository();
  /// <summary>
  /// _operation is created once per window, so every save attempt from this window sends the same
  /// value.
  /// </summary>
  readonly Guid _operation=Guid.NewGuid(); readonly ComboBox _source=TransferUi.Choice("Склад-відправник"), _destination=TransferUi.Choice("Склад-одержувач"), _category=TransferUi.Choice("Категорія товару");
  readonly TextBox _search=ReplenishmentUi.Input(""),_quantity=ReplenishmentUi.Input("1"),_comment=ReplenishmentUi.Input(""); readonly ObservableCollection<StockTransferItem> _rows=new ObservableCollection<StockTransferItem>();
  public DataGrid ProductsGrid{get;} = ReplenishmentUi.Table("TransferProductPicker","Код","InternalCode","65","Товар","Name","*","Категорія","CategoryName","150","Од.","UnitName","50","На складі","StockQuantity|N3","100");
  public DataGrid ItemsGrid{get;}=ReplenishmentUi.Table("TransferDraftEditor","Код","InternalCode","65","Товар","ProductName","*","Од.","UnitName","50","На складі","SourceStock|N3","95","Собівартість","UnitCost|N4","110");
  public long SavedId{get;private set;} System.Collections.Generic.List<Product> _products=new System.Collections.Generic.List<Product>();
  /// <summary>
  /// The permission check runs before any other state is set up.
  /// </summary>
  public StockTransferEditWindow(User user,StockTransfer draft=null){ _user=user;PermissionService.Demand(user,"inventory.count","редагувати переміщення");
   // Only drafts can be opened here. _batchWarehouse starts at the draft's own source, so the
   // draft's saved allocations survive the first LoadProducts if that warehouse is selected again.
   if(draft!=null&&draft.Status!="Draft")throw new InvalidOperationException("Редагувати можна тільки чернетку."); _draft=draft==null?new StockTransfer():TransferUi.Copy(draft);_batchWarehouse=_draft.SourceWarehouseId;Title=draft==null?"Нове переміщення":"Редагування "+draft.Number;Width=1000;Height=710;MinWidth=560;MinHeight=430;WindowStartupLocation=WindowStartupLocation.CenterOwner;
   // The six rows hold, in order: the route, the search bar, the products grid, the actions, the
   // items grid, and the comment and buttons.
   var root=new Grid{Margin=new Thickness(10)}; foreach(var h in new[]{GridLength.Auto,GridLength.Auto,new GridLength(1,GridUnitType.Star),GridLength.Auto,new GridLength(1,GridUnitType.Star),GridLength.Auto})root.RowDefinitions.Add(new RowDefinition{Height=h});
   var warehouses=_repo.GetWarehouses(); _source.ItemsSource=warehouses;_destination.ItemsSource=warehouses;
   var route=new Grid{Margin=new Thickness(0,0,0,4)};route.ColumnDefinitions.Add(new ColumnDefinition());route.ColumnDefinitions.Add(new ColumnDefinition());_source.Margin=new Thickness(0,0,6,0);route.Children.Add(TransferUi.Label("Звідки:",_source));var dst=TransferUi.Label("Куди:",_destination);Grid.SetColumn(dst,1);route.Children.Add(dst);root.Children.Add(route);
   var search=new Grid{Margin=new Thickness(0,0,0,4)};search.ColumnDefinitions.Add(new ColumnDefinition());search.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(200)});_search.ToolTip="Назва, код, SKU або штрихкод — без залежності від регістру";_search.Margin=new Thickness(0,0,6,0);search.Children.Add(TransferUi.Label("Пошук:",_search));Grid.SetColumn(_category,1);search.Children.Add(_category);Grid.SetRow(search,1);root.Children.Add(search);
   Grid.SetRow(ProductsGrid,2);root.Children.Add(ProductsGrid); var actions=new WrapPanel{Margin=new Thickness(0,4,0,4)}; _quantity.Width=85;actions.Children.Add(TransferUi.Label("К-сть:",_quantity));actions.Children.Add(ReplenishmentUi.Button("Додати",Add,false));
   actions.Children.Add(ReplenishmentUi.Button("Прибрати",()=>{foreach(var row in ItemsGrid.SelectedItems.Cast<StockTransferItem>().ToArray())_rows.Remove(row);},false));
   var quantityHint=ModernWorkspaceUi.Text("Чернетка не резервує товар. Двічі клацніть товар, щоб додати.",11);quantityHint.VerticalAlignment=VerticalAlignment.Center;
   actions.Children.Add(quantityHint);Grid.SetRow(actions,3);root.Children.Add(actions);
   actions.Children.Add(ReplenishmentUi.Button("Обрати партії",PickBatches,false));
   ItemsGrid.Columns.Add(new DataGridTextColumn{Header="Партії / терміни",Width=220,Binding=new System.Windows.Data.Binding("BatchSummary")});
   TransferUi.Editable(ItemsGrid,"До відправлення","SentQuantity",125);ItemsGrid.ItemsSource=_rows;ItemsGrid.SelectionMode=DataGridSelectionMode.Extended;Grid.SetRow(ItemsGrid,4);root.Children.Add(ItemsGrid);
   var tail=new StackPanel();ReplenishmentUi.Field(tail,"Коментар",_comment); var save=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right}; save.Children.Add(ReplenishmentUi.Button("Скасувати",()=>DialogResult=false,false));save.Children.Add(ReplenishmentUi.Button("Зберегти чернетку",Save));tail.Children.Add(save);Grid.SetRow(tail,5);root.Children.Add(tail);Content=root;
   // The handlers are attached before SelectedValue is set, so selecting the source runs
   // LoadProducts. The destination defaults to the first warehouse whose id differs from the
   // source. A double-click adds a product only when it lands inside a data row, not on a header
   // or empty space.
   foreach(var row in _draft.Items)_rows.Add(row);_comment.Text=_draft.Comment??""; _source.SelectionChanged+=(s,e)=>LoadProducts();_search.TextChanged+=(s,e)=>Filter();_category.SelectionChanged+=(s,e)=>Filter();ProductsGrid.MouseDoubleClick+=(s,e)=>{if(ItemsControl.ContainerFromElement(ProductsGrid,e.OriginalSource as System.Windows.DependencyObject) is DataGridRow)Add();};_source.SelectedValue=_draft.SourceWarehouseId>0?_draft.SourceWarehouseId:(long?)warehouses.FirstOrDefault()?.Id;_destination.SelectedValue=_draft.DestinationWarehouseId>0?_draft.DestinationWarehouseId:warehouses.FirstOrDefault(x=>x.Id!=(_source.SelectedValue as long?))?.Id;ReplenishmentUi.FitDialog(this); }
  /// <summary>
  /// If the source differs from the warehouse the allocations were made for, every row's batches
  /// are cleared. The category list puts -1 ("all") first. Products without a category are grouped
  /// under 0, and each group is named after its first product's category.
  /// </summary>
  void LoadProducts(){ try{var sourceId=_source.SelectedValue as long?;if(_batchWarehouse>0 && sourceId!=_batchWarehouse)foreach(var row in _rows)row.Batches.Clear();_batchWarehouse=sourceId ?? 0;_products=sourceId==null?new System.Collections.Generic.List<Product>():_repo.SearchSourceProducts(sourceId.Value,"",int.MaxValue);_category.ItemsSource=new[]{new BatchChoice{Id=-1,Name="Усі категорії"}}.Concat(_products.GroupBy(x=>x.CategoryId??0).Select(g=>new BatchChoice{Id=g.Key,Name=g.First().CategoryName})).ToList();_category.SelectedIndex=0;
    // SourceStock on existing rows is recalculated for the new source, and a product missing there
    // gets 0.
    foreach(var row in _rows){var source=_products.FirstOrDefault(x=>x.Id==row.ProductId);row.SourceStock=source?.StockQuantity??0;}ItemsGrid.Items.Refresh();Filter();}catch(Exception e){ReplenishmentUi.Error(this,e);}}
  /// <summary>
  /// A non-blank search asks the repository for matching ids in the current source and intersects
  /// them with the loaded products. A blank search skips that query. A category id below 0 lets
  /// every category through.
  /// </summary>
  void Filter(){long cat=(_category.SelectedItem as BatchChoice)?.Id??-1;var ids=string.IsNullOrWhiteSpace(_search.Text)?null:new System.Collections.Generic.HashSet<long>(_repo.SearchSourceProducts((_source.SelectedValue as long?)??0,_search.Text,int.MaxValue).Select(x=>x.Id));ProductsGrid.ItemsSource=_products.Where(x=>(cat<0||(x.CategoryId??0)==cat)&&(ids==null||ids.Contains(x.Id))).ToList();ProductsGrid.SelectedIndex=0;}
  /// <summary>
  /// Any pending grid edit is committed first, so a typed SentQuantity is included. The quantity
  /// must be positive with at most three decimals; 1.2345 rounds to 1.235 and is rejected. The
  /// stock check counts the quantity already on the row: 3 already added plus 2 more against a
  /// stock of 4 gives 5 &gt; 4, so it is refused. A product already in the list is merged into its
  /// row instead of added twice.
  /// </summary>
  void Add(){ try{TransferUi.Commit(ItemsGrid);var p=ProductsGrid.SelectedItem as Product??throw new InvalidOperationException("Оберіть товар.");var q=ReplenishmentUi.Number(_quantity.Text,"Кількість");if(q<=0||decimal.Round(q,3)!=q)throw new InvalidOperationException("Додайте додатну кількість, до трьох знаків після коми.");var existing=_rows.FirstOrDefault(x=>x.ProductId==p.Id);if((existing?.SentQuantity??0)+q>p.StockQuantity)throw new InvalidOperationException("Недостатній залишок вибраного складу.");if(existing!=null)existing.SentQuantity+=q;else _rows.Add(new StockTransferItem{ProductId=p.Id,InternalCode=p.InternalCode,Sku=p.Sku,ProductName=p.Name,CategoryId=p.CategoryId,CategoryName=p.CategoryName,UnitName=p.UnitName,SourceStock=p.StockQuantity,SentQuantity=q,UnitCost=p.PurchasePrice});ItemsGrid.Items.Refresh();}catch(Exception e){ReplenishmentUi.Error(this,e);} }
  /// <summary>
  /// A missing warehouse selection is sent as 0, and the items are passed as a new list of the
  /// current rows.
  /// </summary>
  public StockTransfer CreateRequest(){TransferUi.Commit(ItemsGrid);var r=TransferUi.Copy(_draft);r.SourceWarehouseId=(_source.SelectedValue as long?)??0;r.DestinationWarehouseId=(_destination.SelectedValue as long?)??0;r.Comment=_comment.Text;r.Items=_rows.ToList();return r;}
  /// <summary>
  /// DialogResult is set only after SaveDraft returns, so a failed save keeps the window open.
  /// </summary>
  void Save(){ try{SavedId=_repo.SaveDraft(CreateRequest(),_user.Id,_operation);DialogResult=true;}catch(Exception e){ReplenishmentUi.Error(this,e);} }
  /// <summary>
  /// Batches can be picked only when exactly one group matches the product and the current source,
  /// that group is reconciled, and its registered quantity equals its stock.
  /// </summary>
  void PickBatches(){try{TransferUi.Commit(ItemsGrid);var item=ItemsGrid.SelectedItem as StockTransferItem??throw new InvalidOperationException("Оберіть рядок доданого товару.");var model=new BatchExpiryRepository().Load(_user);var g=model.Groups.SingleOrDefault(x=>x.ProductId==item.ProductId&&x.WarehouseId==(_source.SelectedValue as long?));if(g==null||!g.IsReconciled||g.Registered!=g.Stock)throw new InvalidOperationException("Спочатку звірте всі партії товару та розподіліть весь його складський залишок.");
  // Lines follow first-expiry-first order: earliest expiry first, batches with no expiry last,
  // ties broken by id. Each line is prefilled with the quantity already allocated to that batch.
  var lines=g.Active.Where(x=>x.Quantity>0).OrderBy(x=>x.ExpiryDate??DateTime.MaxValue).ThenBy(x=>x.Id).Select(b=>new TransferBatchReceiveLine{AllocationId=b.Id,BatchNumber=b.BatchNumber,ExpiryDisplay=b.ExpiryDisplay,SourceDisplay=b.SourceDisplay,UnitCost=b.UnitCost,Sent=b.Quantity,ReceiveNow=item.Batches.FirstOrDefault(x=>x.SourceBatchId==b.Id)?.Quantity??0}).ToList();
  // Closing the dialog without confirming leaves the row's allocations unchanged.
  var dialog=new StockTransferBatchWindow("Партії · "+item.ProductName,"Оберіть кількість явно. Чернетка не резервує товар. Переміщення простроченої або невідомої партії не дозволяє її продаж за FEFO.",lines){Owner=this};if(dialog.ShowDialog()!=true)return;
  // Choosing nothing throws before the old allocations are replaced. Otherwise the allocations are
  // rebuilt with the group's revision, and SentQuantity becomes their sum, for example 2 + 3 = 5.
  if(lines.Sum(x=>x.ReceiveNow)<=0)throw new InvalidOperationException("Оберіть хоча б одну партію.");item.Batches=lines.Where(x=>x.ReceiveNow>0).Select(x=>{var b=g.Entries.Single(v=>v.Id==x.AllocationId);return new TransferBatchAllocation{SourceBatchId=b.Id,GroupRevision=g.Revision,Quantity=x.ReceiveNow,BatchNumber=b.BatchNumber,ExpiryDate=b.ExpiryDate,UnitCost=b.UnitCost};}).ToList();item.SentQuantity=item.Batches.Sum(x=>x.Quantity);ItemsGrid.Items.Refresh();}catch(Exception e){ReplenishmentUi.Error(this,e);}}
 }
}
