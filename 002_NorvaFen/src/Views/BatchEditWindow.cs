/*
 * Dialog for adding or editing one stock batch of a product in a warehouse, plus a small helper
 * dialog that asks for a mandatory reason. The constructor filters the snapshot's
 * product-warehouse groups, builds the form, then fills it through a chain of selection handlers.
 * The search list feeds the product box, the product picks the warehouse list, the warehouse fixes
 * the group and rebuilds the purchase-session list, and the session sets cost and supplier. Save
 * turns the form into a BatchSaveRequest and passes it to the repository, while the shared
 * _setting flag makes handlers ignore lists refilled in code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views;

public sealed class BatchEditWindow:Window{
    /// <summary>
    /// Id returned by the repository after a successful save; it stays 0 when the dialog is
    /// cancelled.
    /// </summary>
    public long SavedId{get;private set;}
    private readonly User _user;
    private readonly BatchSnapshot _snapshot;
    private readonly List<BatchGroup> _eligible;
    private readonly BatchEntry _entry;
    private readonly long? _preferredSession;
    private readonly BatchExpiryRepository _repo=new BatchExpiryRepository();
    private readonly ComboBox _product,_warehouse,_source,_supplier;
    private readonly TextBox _search,_number,_quantity,_cost,_comment,_reason;
    private readonly CheckBox _unknown;
    private readonly DatePicker _expiry;
    private readonly TextBlock _context;
    /// <summary>
    /// Product-warehouse group currently chosen; null until a warehouse is selected, and
    /// CreateRequest refuses to build a request without it.
    /// </summary>
    private BatchGroup _group;
    /// <summary>
    /// Set while _source is refilled in code, so the selection handlers return at once instead of
    /// reacting to intermediate selections.
    /// </summary>
    private bool _setting;
    /// <summary>
    /// Created once per window, so every save attempt from this dialog, including a retry after an
    /// error, sends the same OperationId.
    /// </summary>
    private readonly Guid _operation=Guid.NewGuid();
    public BatchEditWindow(User user,BatchSnapshot snapshot,BatchEntry entry=null,BatchGroup preferred=null,long? preferredSession=null){
        _user=user;_snapshot=snapshot??throw new InvalidOperationException("Спочатку оновіть реєстр.");_entry=entry;_preferredSession=preferredSession;PermissionService.Demand(user,"inventory.count","редагувати партії");
        // With a preferred purchase session, only groups whose "ProductId:WarehouseId" key the
        // repository lists for that session stay eligible; without one, keys is null and every
        // snapshot group is kept.
        var keys=preferredSession.HasValue?new HashSet<string>(_repo.SessionGroups(preferredSession.Value,user)):null;
        _eligible=snapshot.Groups.Where(x=>keys==null||keys.Contains(x.ProductId+":"+x.WarehouseId)).ToList();
        Title=entry==null?"Додавання партії":"Редагування партії";Width=670;Height=605;MinWidth=500;MinHeight=400;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        _product=new ComboBox{DisplayMemberPath="ProductName",SelectedValuePath="ProductId",MinHeight=30};
        _warehouse=new ComboBox{DisplayMemberPath="WarehouseName",SelectedValuePath="WarehouseId",MinHeight=30};
        _source=new ComboBox{DisplayMemberPath="Display",SelectedValuePath="Id",MinHeight=30};
        _supplier=new ComboBox{DisplayMemberPath="Name",SelectedValuePath="Id",MinHeight=30};
        _search=ReplenishmentUi.Input("");_number=ReplenishmentUi.Input("");_quantity=ReplenishmentUi.Input("");_cost=ReplenishmentUi.Input("");_comment=ReplenishmentUi.Input("");_reason=ReplenishmentUi.Input("");
        _unknown=new CheckBox{Content="Термін невідомий",VerticalAlignment=VerticalAlignment.Center};_expiry=new DatePicker{MinHeight=30,SelectedDate=null};_context=ModernWorkspaceUi.Text("",12);
        var grid=new Grid{Margin=new Thickness(10)};grid.RowDefinitions.Add(new RowDefinition());grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var root=new StackPanel();root.Children.Add(ModernWorkspaceUi.Text("Кількість описує розподіл наявного складу. Закупівля, загальний залишок і ціна картки не змінюються.",12));
        ReplenishmentUi.Field(root,"Пошук товару",_search);ReplenishmentUi.Field(root,"Товар",_product);ReplenishmentUi.Field(root,"Склад",_warehouse);ReplenishmentUi.Field(root,"Сесія закупівлі",_source);ReplenishmentUi.Field(root,"Постачальник",_supplier);ReplenishmentUi.Field(root,"Номер партії",_number);
        var exp=new Grid();exp.ColumnDefinitions.Add(new ColumnDefinition());exp.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(145)});exp.Children.Add(_expiry);Grid.SetColumn(_unknown,1);_unknown.Margin=new Thickness(8,0,0,0);exp.Children.Add(_unknown);
        ReplenishmentUi.Field(root,"Придатний до (включно)",exp);ReplenishmentUi.Field(root,"Кількість, до 3 знаків",_quantity);ReplenishmentUi.Field(root,"Собівартість, до 4 знаків",_cost);ReplenishmentUi.Field(root,"Коментар",_comment);ReplenishmentUi.Field(root,"Причина / примітка *",_reason);root.Children.Add(_context);
        grid.Children.Add(ModernWorkspaceUi.Scroll(root));
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,6,0,0)};
        actions.Children.Add(ReplenishmentUi.Button("Скасувати",()=>DialogResult=false,false));actions.Children.Add(ReplenishmentUi.Button("Зберегти партію",Save,true));Grid.SetRow(actions,1);grid.Children.Add(actions);Content=grid;
        // Supplier Id 0 is a "no supplier" placeholder; CreateRequest turns any value not above 0
        // into a null SupplierId.
        _supplier.ItemsSource=new[]{new Supplier{Id=0,Name="Без постачальника"}}.Concat(new SupplierRepository().GetAll(true)).ToList();
        // An existing entry fills the fields; a new one starts with quantity and cost 0 and
        // "expiry unknown" checked, which is also checked for an entry without an expiry date.
        _number.Text=entry?.BatchNumber??"";_quantity.Text=(entry?.Quantity??0).ToString("0.###");_cost.Text=(entry?.UnitCost??0).ToString("0.####");_comment.Text=entry?.Comment??"";_expiry.SelectedDate=entry?.ExpiryDate;_unknown.IsChecked=entry==null||entry.ExpiryDate==null;_expiry.IsEnabled=!_unknown.IsChecked==true;
        _unknown.Checked+=(s,e)=>_expiry.IsEnabled=false;_unknown.Unchecked+=(s,e)=>_expiry.IsEnabled=true;_expiry.Loaded+=(s,e)=>ModernCompactUi.Date(_expiry);_product.SelectionChanged+=(s,e)=>ProductChanged();_warehouse.SelectionChanged+=(s,e)=>WarehouseChanged();_source.SelectionChanged+=(s,e)=>SourceChanged();_search.TextChanged+=(s,e)=>ProductSearch();
        // Product, warehouse and search are locked when editing, so an existing batch cannot move
        // to another group. The handlers are attached above, so ProductSearch here starts the
        // chain that fills warehouse, source and supplier.
        _product.IsEnabled=_warehouse.IsEnabled=_search.IsEnabled=entry==null;ProductSearch();
        // The entry's own group wins over the preferred group; with neither, the product picked by
        // ProductSearch stays selected.
        var selected=entry?.Group??preferred;if(selected!=null){_product.SelectedValue=selected.ProductId;_warehouse.SelectedValue=selected.WarehouseId;}
        // Supplier comes from the entry, else from the selected session, else the 0 placeholder.
        _supplier.SelectedValue=entry?.SupplierId??(_source.SelectedItem as BatchSource)?.SupplierId??0;ReplenishmentUi.FitDialog(this);
    }
    private void ProductSearch(){
        // Matches the search text against name, internal code, SKU and barcodes, keeps one group
        // per product because a product appears once per warehouse, sorts by name, then restores
        // the previous product and falls back to the first item if it is no longer listed.
        var prior=_product.SelectedValue;_product.ItemsSource=_eligible.Where(x=>SearchTextMatcher.NormalizedContains(x.ProductName+" "+x.InternalCode+" "+x.Sku+" "+x.Barcodes,_search.Text)).GroupBy(x=>x.ProductId).Select(x=>x.First()).OrderBy(x=>x.ProductName).ToList();_product.SelectedValue=prior;if(_product.SelectedIndex<0)_product.SelectedIndex=0;
    }
    /// <summary>
    /// Lists every eligible warehouse of the chosen product, selects the first and rebuilds the
    /// dependent fields through WarehouseChanged.
    /// </summary>
    private void ProductChanged(){if(_setting)return;var product=(_product.SelectedItem as BatchGroup)?.ProductId;_warehouse.ItemsSource=_eligible.Where(x=>x.ProductId==product).ToList();_warehouse.SelectedIndex=0;WarehouseChanged();}
    private void WarehouseChanged(){
        if(_setting)return;_group=_warehouse.SelectedItem as BatchGroup;
        // Id 0 stands for a manual record without a purchase session and is always offered first.
        var sources=new List<BatchSource>{new BatchSource{Id=0,Number="Ручний запис",Date=DateTime.Today,SupplierName="без сесії"}};
        // Real sessions are loaded only for a chosen group and a user with purchases.view; a load
        // error is caught, so the manual option remains available.
        try{if(_group!=null&&PermissionService.Has(_user,"purchases.view"))sources.AddRange(_repo.Sources(_group.ProductId,_group.WarehouseId,_user,_entry?.Id));}
        catch(Exception ex){_context.Text=ex.Message;}
        // If the edited entry's session is missing from the loaded list, it is appended with its
        // stored number, cost and supplier and marked unavailable, so the existing link still
        // shows and is kept on save.
        if(_entry?.PurchaseSessionId!=null&&!sources.Any(x=>x.Id==_entry.PurchaseSessionId))sources.Add(new BatchSource{Id=_entry.PurchaseSessionId.Value,Number=_entry.SessionNumber+" (джерело недоступне)",UnitCost=_entry.UnitCost,SupplierId=_entry.SupplierId,SupplierName=_entry.SupplierName,Date=DateTime.Today});
        // Selection prefers the entry's session, then the preferred session, then manual (0); an
        // unmatched value falls back to the first item. The source can be changed only when adding
        // and with purchases.view.
        _setting=true;try{_source.ItemsSource=sources;_source.SelectedValue=_entry?.PurchaseSessionId??_preferredSession??0;if(_source.SelectedIndex<0)_source.SelectedIndex=0;_source.IsEnabled=_entry==null&&PermissionService.Has(_user,"purchases.view");}finally{_setting=false;}
        // Called directly because _setting suppressed the handler during the refill.
        SourceChanged();
        // The other-batches figure sums active batches except the one being edited; with stock 10
        // and active batches of 4 and 3 while editing the 4, it shows "в інших партіях: 3.000".
        _context.Text=_group==null?"Немає складських даних для товару. Спочатку додайте товар через закупівлю.":_group.InternalCode+" · "+_group.ProductName+"\nНа складі: "+_group.Stock.ToString("N3")+" "+_group.UnitName+" · в інших партіях: "+_group.Active.Where(x=>x.Id!=_entry?.Id).Sum(x=>x.Quantity).ToString("N3")+"\nПісля збереження звірте всі партії цього товару зі складом.";
    }
    /// <summary>
    /// A real session (Id not 0) sets the cost to the session's unit cost and the supplier to its
    /// supplier, locking both; switching back to the manual record unlocks them without clearing
    /// the values.
    /// </summary>
    private void SourceChanged(){if(_setting)return;var s=_source.SelectedItem as BatchSource;bool fixedSession=s!=null&&s.Id!=0;_cost.IsReadOnly=fixedSession;_supplier.IsEnabled=!fixedSession;if(fixedSession){_cost.Text=s.UnitCost.ToString("0.####");_supplier.SelectedValue=s.SupplierId??0;}}
    public BatchSaveRequest CreateRequest(){
        // Supplier and session Ids of 0 become null in the request.
        if(_group==null)throw new InvalidOperationException("Оберіть товар та склад.");var supplier=_supplier.SelectedValue as long?;var session=_source.SelectedItem as BatchSource;
        // ExpiryDate is null when "unknown" is checked; otherwise a picked date is required.
        // Quantity and cost go through ReplenishmentUi.Number with the field name, and
        // GroupRevision carries the snapshot's revision of the group to the repository.
        return new BatchSaveRequest{OperationId=_operation,Id=_entry?.Id??0,ProductId=_group.ProductId,WarehouseId=_group.WarehouseId,GroupRevision=_group.Revision,BatchNumber=_number.Text,ExpiryDate=_unknown.IsChecked==true?null:_expiry.SelectedDate??throw new InvalidOperationException("Укажіть дату або позначте «Термін невідомий»."),Quantity=ReplenishmentUi.Number(_quantity.Text,"Кількість"),UnitCost=ReplenishmentUi.Number(_cost.Text,"Собівартість"),SupplierId=supplier>0?supplier:null,PurchaseSessionId=session?.Id>0?session.Id:null,Comment=_comment.Text,Reason=_reason.Text};
    }
    /// <summary>
    /// An expiry before today with a positive quantity asks for confirmation with No as the
    /// default, and anything but Yes aborts; a null expiry never prompts because the comparison is
    /// false. Errors keep the dialog open and are shown through ReplenishmentUi.Error.
    /// </summary>
    private void Save(){try{var request=CreateRequest();if(request.ExpiryDate<DateTime.Today&&request.Quantity>0&&MessageBox.Show(this,"Термін уже минув. Зберегти партію як прострочену? Реєстр не списує товар зі складу. Увімкнений контроль FEFO не використовує прострочені партії; без контролю реєстр сам не блокує продаж. Перевірте й відокремте цей товар.","Прострочена партія",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;SavedId=_repo.Save(request,_user);DialogResult=true;}catch(Exception ex){ReplenishmentUi.Error(this,ex);}}
}
internal static class BatchDialogs{
    /// <summary>
    /// Shows a modal reason prompt and returns the entered text, or null when it is cancelled or
    /// closed.
    /// </summary>
    public static string Reason(Window owner,string title,string description){
        var window=new Window{Title=title,Width=570,Height=360,MinWidth=430,MinHeight=270,Owner=owner,WindowStartupLocation=WindowStartupLocation.CenterOwner};var grid=new Grid{Margin=new Thickness(12)};grid.RowDefinitions.Add(new RowDefinition());grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var panel=new StackPanel();panel.Children.Add(ModernWorkspaceUi.Text(description,13));panel.Children.Add(ModernWorkspaceUi.Text("Причина / примітка *",12,true));var input=ReplenishmentUi.Input("");panel.Children.Add(input);grid.Children.Add(ModernWorkspaceUi.Scroll(panel));
        // Confirm refuses empty or whitespace text and refocuses the input, so a non-null result
        // always has visible text.
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,6,0,0)};actions.Children.Add(ReplenishmentUi.Button("Скасувати",()=>window.DialogResult=false,false));actions.Children.Add(ReplenishmentUi.Button("Підтвердити",()=>{if(String.IsNullOrWhiteSpace(input.Text)){input.Focus();return;}window.DialogResult=true;},true));Grid.SetRow(actions,1);grid.Children.Add(actions);window.Content=grid;ReplenishmentUi.FitDialog(window);return window.ShowDialog()==true?input.Text:null;
    }
}
