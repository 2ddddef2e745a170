/*
 * Builds a WPF analytics workspace. The user assembles a query from a period, dates, comparison,
 * search, report type, filters and presets; it is run on a worker thread through
 * AnalyticsRepository and shown as four metric cards plus either an overview panel or a
 * configurable grid. The mutable _query is the shared state: ApplyControls pushes it into the
 * controls, ReadControls pulls it back, and SavePreferences stores a copy as the user's last
 * query. A version counter and a semaphore make sure that only the newest load renders. Hidden
 * columns, column order and sort live inside the query as report-prefixed entries, while presets
 * live in the per-user preferences.
 */
namespace NorvaFen.Views;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
public sealed class AnalyticsWorkspaceView : UserControl
{
 readonly User _user; readonly AnalyticsRepository _repository=new(); readonly AnalyticsSettingsService _settings=new();
 readonly AnalyticsPreferences _preferences; AnalyticsQuery _query; AnalyticsResult _result; CancellationTokenSource _cancellation;
 /// <summary>
 /// _version is a generation counter that InvalidatePending increments; a load renders only if its
 /// captured value still matches. _applying mutes control event handlers while code writes to
 /// controls. _dirty marks the shown result as older than the controls. _rendering stops the
 /// column-order handler from saving while Render rebuilds columns.
 /// </summary>
 readonly SemaphoreSlim _gate=new(1,1); int _version; bool _applying, _dirty=true, _rendering;
 readonly ComboBox _period=new(){Width=120},_report=new(){Width=112},_presets=new(){Width=115,ToolTip="Збережені набори звітів"};
 readonly DatePicker _from=new(){Width=105,ToolTip="Початок періоду"},_to=new(){Width=105,ToolTip="Останній день періоду, включно"};
 readonly CheckBox _compare=new(){Content="Порівняти",ToolTip="Попередній рівний період; поточний день порівнюється до того самого часу",VerticalAlignment=VerticalAlignment.Center};
 readonly TextBox _search=new(){MinWidth=90,ToolTip="Назва, код, артикул або штрихкод. Введіть і натисніть Enter."};
 readonly TextBlock _status=ModernWorkspaceUi.Text("",11,false,"MutedBrush");readonly System.Windows.Controls.Primitives.UniformGrid _metrics=new(){Rows=1,Columns=4,Margin=new(0,4,0,4)};
 readonly Grid _body=new(){ClipToBounds=true}; readonly DataGrid _table; readonly Button _export,_cancel,_filters;
 public DataGrid ResultsTable=>_table; public AnalyticsResult CurrentResult=>_result;
 public AnalyticsWorkspaceView(User user)
 {
  // The view is built only after the reports.view demand returns. The stored last query is copied,
  // so edits touch the preferences object only through SavePreferences.
  PermissionService.Demand(user,"reports.view","перегляд розширеної аналітики"); _user=user; _preferences=_settings.Load(user.Id);
  // The period is recomputed against today, so relative periods such as "7" move with the calendar
  // instead of reusing the stored dates.
  _query=_preferences.LastQuery.Copy();AnalyticsCalculator.ApplyPeriod(_query,DateTime.Today); Background=ModernWorkspaceUi.Brush("BgBrush");FontSize=13;FontWeight=FontWeights.Normal;
  // Rows are toolbar, tools, metrics, body and status bar; only the body (index 3) takes the
  // remaining height.
  var root=new Grid{Margin=new(4)};Content=root;for(int i=0;i<5;i++)root.RowDefinitions.Add(new RowDefinition{Height=i==3?new GridLength(1,GridUnitType.Star):GridLength.Auto});
  // Arguments alternate tag and label; the tag is what is stored in _query.Period and looked up by
  // Select.
  AddChoices(_period,"Today","Сьогодні","Yesterday","Вчора","Week","Цей тиждень","7","7 днів","14","14 днів","30","30 днів","90","90 днів","180","180 днів","365","365 днів","Month","Цей місяць","PreviousMonth","Минулий місяць","Quarter","Цей квартал","Year","Цей рік","Custom","Власні дати");
  AddChoices(_report,"Overview","Огляд","Products","Товари","Categories","Категорії","ABC","ABC","Stock","Запаси");
  var refresh=Button("Оновити",()=>_=ReloadAsync());_filters=Button("Фільтри",OpenOptions);_filters.ToolTip="Фільтри та пороги ABC, залежалості й дефіциту";
  _export=Button("Експорт",Export);_export.IsEnabled=false;var toolbar=Line(_period,_from,_to,_compare,refresh,_filters,_export);root.Children.Add(toolbar);
  ModernCompactUi.Input(_search);Button save=Button("Зберегти",SavePreset),delete=Button("−",DeletePreset),columns=Button("Колонки",ChooseColumns),reset=Button("Скинути",Reset);delete.ToolTip="Видалити вибраний збережений набір";
  // Column 1 holds the search box, so giving it star width lets it absorb spare toolbar width.
  var tools=Line(_report,_search,_presets,save,delete,columns,reset);Grid.SetRow(tools,1);root.Children.Add(tools);tools.ColumnDefinitions[1].Width=new GridLength(1,GridUnitType.Star);
  Grid.SetRow(_metrics,2);root.Children.Add(_metrics);
  // The table sits inside _body so Render can swap it for the overview scroll viewer.
  _table=ModernWorkspaceUi.Table();_table.MinHeight=0;_table.RowHeight=28;_table.EnableRowVirtualization=true;_table.EnableColumnVirtualization=true;_table.CanUserReorderColumns=true;DataGridColumnLayoutBehavior.SetRememberLayout(_table,true);_body.Children.Add(_table);Grid.SetRow(_body,3);root.Children.Add(_body);
  var bottom=new DockPanel{Margin=new(0,4,0,0)};var buttons=new StackPanel{Orientation=Orientation.Horizontal};DockPanel.SetDock(buttons,Dock.Right);bottom.Children.Add(buttons);
  buttons.Children.Add(Button("Товар",()=>OpenSelected(false)));buttons.Children.Add(Button("Рухи",()=>OpenSelected(true)));
  // Cancelling also bumps _version, so a repository call that finishes anyway is discarded by
  // ReloadCoreAsync.
  _cancel=Button("Скасувати",()=>{_version++;_cancellation?.Cancel();_status.Text="Завантаження скасовано. Натисніть «Оновити».";_cancel.Visibility=Visibility.Collapsed;_export.IsEnabled=false;});_cancel.Visibility=Visibility.Collapsed;buttons.Children.Add(_cancel);
  ModernCompactUi.SingleLine(_status);bottom.Children.Add(_status);Grid.SetRow(bottom,4);root.Children.Add(bottom);
  // Only double-clicks that land inside a row open the product; headers and empty space are
  // ignored.
  _table.MouseDoubleClick+=(_,e)=>{if(ItemsControl.ContainerFromElement(_table,e.OriginalSource as DependencyObject) is DataGridRow)OpenSelected(false);};
  // Default sorting is suppressed and done by ApplySort. The new direction is descending unless
  // the column is already descending: an unsorted column goes to descending, a descending one to
  // ascending.
  _table.Sorting+=(_,e)=>{e.Handled=true;_query.SortDescending=e.Column.SortDirection!=System.ComponentModel.ListSortDirection.Descending;_query.SortColumn=e.Column.SortMemberPath;ApplySort();SavePreferences();};
  // ColumnOrder holds comma-separated "Report:Column" entries. Entries of other reports are kept
  // and the current report's entries are replaced in display order, e.g. "ABC:Stock" survives
  // while Stock entries are rewritten.
  _table.ColumnDisplayIndexChanged+=(_,__)=>{if(_rendering)return;string key=Key(_report)+":";var others=(_query.ColumnOrder??"").Split(',').Where(x=>!x.StartsWith(key)&&x.Length>0);_query.ColumnOrder=string.Join(",",others.Concat(_table.Columns.OrderBy(x=>x.DisplayIndex).Select(x=>key+x.SortMemberPath)));SavePreferences();};
  _table.PreviewKeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Return){OpenSelected(false);e.Handled=true;}};
  // Dates are recomputed for the new period and written to the pickers under _applying, so their
  // change events do not flip the period to Custom before the reload.
  _period.SelectionChanged+=(_,__)=>{if(_applying)return;_query.Period=Key(_period);AnalyticsCalculator.ApplyPeriod(_query,DateTime.Today);ApplyControls();_=ReloadAsync();};
  _from.SelectedDateChanged+=DateChanged;_to.SelectedDateChanged+=DateChanged;_compare.Click+=(_,__)=>{if(!_applying)_=ReloadAsync();};
  // Typing only cancels any running load and marks the result stale; the query is reloaded on
  // Enter, F5 or Refresh.
  _search.TextChanged+=(_,__)=>{if(_applying)return;InvalidatePending();_status.Text="Пошук змінено — натисніть Enter або «Оновити».";};_search.KeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Return){_=ReloadAsync();e.Handled=true;}};
  // Switching reports re-renders the existing result without a reload, because one result carries
  // both product rows and categories.
  _report.SelectionChanged+=(_,__)=>{if(_applying)return;_query.Report=Key(_report);Render();SavePreferences();};
  // The preset's query is copied so it is not mutated later; its as-of time and period dates are
  // refreshed to now before loading.
  _presets.SelectionChanged+=(_,__)=>{if(_applying)return;if(_presets.SelectedItem is not AnalyticsPreset preset)return;InvalidatePending();_query=preset.Query.Copy();_query.AsOfLocal=DateTime.Now;AnalyticsCalculator.ApplyPeriod(_query,DateTime.Today);ApplyControls();_=ReloadAsync();};
  PreviewKeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.F5){_=ReloadAsync();e.Handled=true;}else if(e.Key==System.Windows.Input.Key.E&&(Keyboard.Modifiers&ModifierKeys.Control)!=0){Export();e.Handled=true;}};
  // The first load waits for Loaded because ReloadCoreAsync returns early while the control is not
  // loaded. Unloading invalidates any load that is still in flight.
  ApplyControls();RefreshPresets();Loaded+=(_,__)=>{ModernCompactUi.Date(_from);ModernCompactUi.Date(_to);_=ReloadAsync();};Unloaded+=(_,__)=>InvalidatePending();
 }
 static Button Button(string title,Action action){var b=ModernWorkspaceUi.Button(title,action);ModernCompactUi.Buttons(b);return b;}
 /// <summary>
 /// Each child gets its own auto-width column in argument order, with a 4-unit right margin and a
 /// minimum height of 30.
 /// </summary>
 static Grid Line(params FrameworkElement[] children){var g=new Grid{Margin=new(0,0,0,4)};foreach(var child in children){g.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});child.Margin=new(0,0,4,0);child.MinHeight=30;Grid.SetColumn(child,g.Children.Count);g.Children.Add(child);}return g;}
 /// <summary>
 /// The pairs must have an even count; an odd count makes pairs[i+1] throw on the last tag.
 /// </summary>
 static void AddChoices(ComboBox box,params string[] pairs){for(int i=0;i<pairs.Length;i+=2)box.Items.Add(new ComboBoxItem{Tag=pairs[i],Content=pairs[i+1]});}
 /// <summary>
 /// Returns an empty string when nothing is selected or the selected item has no string tag.
 /// </summary>
 static string Key(ComboBox box)=>(box.SelectedItem as ComboBoxItem)?.Tag as string??"";
 /// <summary>
 /// An unknown key falls back to the first item, so a stale stored period or report still yields a
 /// valid selection.
 /// </summary>
 static void Select(ComboBox box,string key)=>box.SelectedItem=box.Items.OfType<ComboBoxItem>().FirstOrDefault(x=>(string)x.Tag==key)??box.Items.OfType<ComboBoxItem>().First();
 /// <summary>
 /// The end picker shows the last inclusive day: if ToLocalExclusive is day N+7, the picker shows
 /// day N+6. All writes happen under _applying and the flag is reset even if one throws.
 /// </summary>
 void ApplyControls(){_applying=true;try{Select(_period,_query.Period);_from.SelectedDate=_query.FromLocal.Date;_to.SelectedDate=_query.ToLocalExclusive.Date.AddDays(-1);_compare.IsChecked=_query.ComparePrevious;_search.Text=_query.Search;Select(_report,_query.Report);UpdateFilterCaption();}finally{_applying=false;}}
 /// <summary>
 /// -1 and "All" mean "not filtered". For example, a category plus an ABC filter gives the caption
 /// "Фільтри (2)".
 /// </summary>
 void UpdateFilterCaption(){int count=new[]{_query.CategoryId.HasValue,_query.WarehouseId.HasValue,_query.CashRegisterId.HasValue,_query.UserId.HasValue,_query.ActiveFilter!=-1,_query.ItemKind!="All",_query.StateFilter!="All",_query.AbcFilter!="All"}.Count(x=>x);_filters.Content=count==0?"Фільтри":"Фільтри ("+count+")";}
 /// <summary>
 /// The inverse of ApplyControls: an empty picker falls back to today, and the end date gets one
 /// day added to become exclusive again. Validate runs last, on the complete query.
 /// </summary>
 void ReadControls(){_query.FromLocal=(_from.SelectedDate??DateTime.Today).Date;_query.ToLocalExclusive=(_to.SelectedDate??DateTime.Today).Date.AddDays(1);_query.ComparePrevious=_compare.IsChecked==true;_query.Search=_search.Text;_query.AsOfLocal=DateTime.Now;_query.Report=Key(_report);_query.Validate();}
 /// <summary>
 /// Editing a date makes the period Custom. _applying covers only the Select call, so the period
 /// handler does not recompute the dates from the old period.
 /// </summary>
 void DateChanged(object sender,SelectionChangedEventArgs e){if(_applying)return;_query.Period="Custom";_applying=true;try{Select(_period,"Custom");}finally{_applying=false;}_=ReloadAsync();}
 /// <summary>
 /// Every invalidation cancels the current token and disables export, because the shown result no
 /// longer matches a running or future load.
 /// </summary>
 void InvalidatePending(){_version++;_cancellation?.Cancel();_export.IsEnabled=false;_dirty=true;}
 /// <summary>
 /// Runs the load on the dispatcher thread; Unwrap returns a task that completes when the whole
 /// load does, not just when it is queued.
 /// </summary>
 public Task ReloadAsync()=>Dispatcher.InvokeAsync(ReloadCoreAsync).Task.Unwrap();
 async Task ReloadCoreAsync()
 {
  // The version is captured after this call's own InvalidatePending, so any later reload, cancel,
  // search edit or unload makes this load stale. The previous token source has already been
  // cancelled before it is replaced.
  if(!IsLoaded)return;InvalidatePending();int version=_version;var cts=new CancellationTokenSource();_cancellation=cts;
  // The query is copied so UI edits cannot change what the worker thread reads. The gate lets only
  // one repository load run at a time; a superseded waiter is cancelled out of WaitAsync. After
  // the load, the result is dropped if the view was unloaded, the version moved on, or
  // cancellation was requested. Export is enabled only with reports.export permission.
  try{ReadControls();var query=_query.Copy();_status.Text="Розрахунок…";_cancel.Visibility=Visibility.Visible;await _gate.WaitAsync(cts.Token);AnalyticsResult result;try{result=await Task.Run(()=>_repository.Load(query,cts.Token),cts.Token);}finally{_gate.Release();}if(!IsLoaded||version!=_version||cts.IsCancellationRequested)return;_result=result;_dirty=false;Render();_export.IsEnabled=PermissionService.Has(_user,"reports.export");SavePreferences();}
  catch(OperationCanceledException){}catch(Exception ex){if(version==_version){_status.Text="Не вдалося сформувати звіт: "+ex.Message;_status.ToolTip=_status.Text;}}
  finally{if(version==_version)_cancel.Visibility=Visibility.Collapsed;cts.Dispose();if(ReferenceEquals(_cancellation,cts))_cancellation=null;}
 }
 /// <summary>
 /// Metric cards are rebuilt from the result's totals on every render.
 /// </summary>
 void Render(){if(_result==null)return;_metrics.Children.Clear();Metric("Чиста виручка",_result.NetRevenue,"Revenue");Metric("Валовий прибуток",_result.GrossProfit,"Profit");Metric("Повернення",_result.Returns,"Returns");Metric("Поточна вартість запасу",_result.InventoryCost,"Inventory");
   // The current column layout is saved before the columns are cleared. The table Name is set per
   // user and report before the new columns are added.
   _rendering=true;DataGridColumnLayoutBehavior.SaveNow(_table);_body.Children.Clear();_table.Columns.Clear();string report=Key(_report);_table.Name="AnalyticsResults_"+_user.Id+"_"+report;if(report=="Overview")RenderOverview();else
   {_body.Children.Add(_table);if(report=="Categories"){Column("CategoryName",230);Column("ProductCount",75);Column("NetRevenue",115,"N2");Column("GrossProfit",120,"N2");Column("MarginPercent",85,"N1");Column("ReturnAmount",100,"N2");Column("RevenueChange",105,"N2");Column("InventoryCost",130,"N2");_table.ItemsSource=_result.Categories;}else{Column("InternalCode",65);Column("ProductName",180);Column("CategoryName",125);if(report=="ABC"){Column("AbcClass",50);Column("AbcShare",95,"N2");Column("CumulativeShare",115,"N2");Column("NetRevenue",110,"N2");Column("GrossProfit",110,"N2");Column("Stock",85,"N3");}else if(report=="Stock"){Column("Stock",85,"N3");Column("UnitName",45);Column("InventoryCost",120,"N2");Column("LastSaleDisplay",115);Column("DaysCoverDisplay",100);Column("State",220);}else{Column("UnitName",45);Column("SoldQuantity",75,"N3");Column("ReturnedQuantity",90,"N3");Column("NetRevenue",105,"N2");Column("GrossProfit",110,"N2");Column("MarginPercent",70,"N1");Column("RevenueChange",115,"N2");Column("AbcClass",45);Column("Stock",85,"N3");Column("Sku",105);Column("SalesAmount",135,"N2");Column("ReturnAmount",110,"N2");Column("NetDiscount",110,"N2");Column("NetCost",125,"N2");Column("State",200);Column("ActiveDisplay",100);}
    // ABC rows are ordered by revenue or profit, with negative values clamped to 0, so every
    // loss-making item ties at the bottom.
    _table.ItemsSource=report=="ABC"?_result.Rows.OrderByDescending(x=>_query.AbcBasis=="Profit"?Math.Max(0,x.GrossProfit):Math.Max(0,x.NetRevenue)).ToList():(System.Collections.IEnumerable)_result.Rows;}}
   // ProductName, and CategoryName in the Categories report, are never hidden, matching the
   // disabled entries in ChooseColumns. Stored order is applied by assigning DisplayIndex in
   // sequence; keys whose column does not exist in this report are skipped.
   DataGridColumnLayoutBehavior.RestoreNow(_table);var hidden=new HashSet<string>((_query.HiddenColumns??"").Split(','));foreach(DataGridColumn column in _table.Columns)if(hidden.Contains(report+":"+column.SortMemberPath)&&column.SortMemberPath!="ProductName"&&!(report=="Categories"&&column.SortMemberPath=="CategoryName"))column.Visibility=Visibility.Collapsed;var order=(_query.ColumnOrder??"").Split(',').Where(x=>x.StartsWith(report+":")).Select(x=>x.Substring(report.Length+1)).ToList();int display=0;foreach(string key in order){var c=_table.Columns.FirstOrDefault(x=>x.SortMemberPath==key);if(c!=null)c.DisplayIndex=display++;}
   // The change format gives "+150.50" for 150.5, "-20.00" for -20 and "0.00" for zero. The
   // "parameters changed" prefix appears when a render follows an edit made without a reload, such
   // as a report switch after typing a search.
   if(report!="Overview")ApplySort();_rendering=false;var q=_result.Query;var change=_result.NetRevenue-_result.PreviousRevenue;UpdateFilterCaption();_filters.ToolTip=_result.FilterDescription+"\nABC: "+(q.AbcBasis=="Profit"?"позитивний валовий прибуток":"чиста виручка")+" · пороги "+q.AbcA+" / "+q.AbcB+" % · залежалі "+q.DormantDays+" днів.";_status.Text=(_dirty?"Параметри змінено — Оновити · ":"")+"Товарів: "+_result.Rows.Count+" / "+_result.BaseCount+" · "+q.FromLocal.ToString("dd.MM")+"–"+q.EffectiveTo.ToString("dd.MM HH:mm")+(q.ComparePrevious?" · зміна виручки "+change.ToString("+0.00;-0.00;0.00")+" грн":"")+" · оновлено "+q.AsOfLocal.ToString("HH:mm:ss");_status.ToolTip=_status.Text+"\n"+_result.FilterDescription+"\nЗалишки поточні, за складом; каса й працівник фільтрують операції, а не залишки. Повернення — за датою повернення. Категорії поточні. Вартість запасу — за поточною закупівельною ціною картки, не оцінка FIFO. Запас у днях — оцінка, не гарантований прогноз. ABC за базовим зрізом, до пошуку й фільтра стану.";
 }
 /// <summary>
 /// Each card shows a caption and an amount in hryvnias; Tag names the metric the card shows.
 /// </summary>
 void Metric(string title,decimal value,string tag){var panel=new StackPanel();var t=ModernWorkspaceUi.Text(title,11,false,"MutedBrush");ModernCompactUi.SingleLine(t);panel.Children.Add(t);var v=ModernWorkspaceUi.Text(value.ToString("N2")+" грн",16,true,"TextBrush");ModernCompactUi.SingleLine(v);panel.Children.Add(v);var border=ModernWorkspaceUi.Surface(panel,5);border.Margin=new(0,0,4,0);border.Tag=tag;_metrics.Children.Add(border);}
 /// <summary>
 /// Each column binds to the property named by key. The cell tooltip binds to the same property so
 /// trimmed text can still be read. GrossProfit and MarginPercent get shorter header captions,
 /// while the header tooltip keeps the exporter's full title.
 /// </summary>
 void Column(string key,double width,string format=null){var style=new Style(typeof(TextBlock));style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis));style.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.NoWrap));style.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(2,0,2,0)));style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,new Binding(key)));var hs=new Style(typeof(DataGridColumnHeader),_table.ColumnHeaderStyle);hs.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,AnalyticsCsvExporter.ColumnTitle(key)));var title=key=="GrossProfit"?"Прибуток":key=="MarginPercent"?"Маржа %":AnalyticsCsvExporter.ColumnTitle(key);_table.Columns.Add(new DataGridTextColumn{Header=title,HeaderStyle=hs,ElementStyle=style,SortMemberPath=key,Binding=new Binding(key){StringFormat=format},Width=width,MinWidth=45});}
 /// <summary>
 /// A stored sort column that is not a property of the current row type falls back to NetRevenue.
 /// In ABC with a profit basis, NetRevenue becomes GrossProfit. Display-only columns are sorted by
 /// their underlying values (DaysCover, LastSaleLocal), but the arrow appears on the display
 /// column, and only one column shows an arrow.
 /// </summary>
 void ApplySort(){if(_table.ItemsSource==null)return;var view=CollectionViewSource.GetDefaultView(_table.ItemsSource);string visual=(Key(_report)=="Categories"?typeof(AnalyticsCategoryRow):typeof(AnalyticsProductRow)).GetProperty(_query.SortColumn??"")!=null?_query.SortColumn:"NetRevenue";if(Key(_report)=="ABC"&&visual=="NetRevenue"&&_result.Query.AbcBasis=="Profit")visual="GrossProfit";string targetHeader=visual;if(visual=="DaysCoverDisplay")visual="DaysCover";else if(visual=="LastSaleDisplay")visual="LastSaleLocal";var direction=_query.SortDescending?ListSortDirection.Descending:ListSortDirection.Ascending;view.SortDescriptions.Clear();view.SortDescriptions.Add(new SortDescription(visual,direction));foreach(DataGridColumn c in _table.Columns)c.SortDirection=c.SortMemberPath==targetHeader?direction:(ListSortDirection?)null;}
 /// <summary>
 /// The overview buttons set a state filter, switch to the Stock report and reload. Bars show at
 /// most ten categories in result order, scaled to the largest non-negative revenue, with 1 as the
 /// floor. Revenues of 500, 200 and -50 give bars at 100%, 40% and 0.
 /// </summary>
 void RenderOverview(){var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto};var p=new StackPanel();scroll.Content=p;_body.Children.Add(scroll);var actions=new WrapPanel();p.Children.Add(actions);foreach(var choice in new[]{new AnalyticsChoice{Key="Critical",Name="Критичні залишки"},new AnalyticsChoice{Key="Dormant",Name="Залежалі"},new AnalyticsChoice{Key="Loss",Name="Збиткові"},new AnalyticsChoice{Key="Risk",Name="Ризик дефіциту"}})actions.Children.Add(Button(choice.Name,()=>{_query.StateFilter=choice.Key;_query.Report="Stock";ApplyControls();_=ReloadAsync();}));p.Children.Add(ModernWorkspaceUi.Text("Категорії — чиста виручка обраного зрізу",14,true,"TextBrush"));var categories=_result.Categories.Take(10).ToList();var max=Math.Max(1,categories.Select(x=>Math.Max(0,x.NetRevenue)).DefaultIfEmpty(1).Max());foreach(var category in categories){var row=new Grid{Margin=new(0,4,0,0)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(180)});row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(125)});var name=ModernWorkspaceUi.Text(category.CategoryName,12,false,"TextBrush");ModernCompactUi.SingleLine(name);row.Children.Add(name);var bar=new ProgressBar{Minimum=0,Maximum=(double)max,Value=(double)Math.Max(0,category.NetRevenue),Height=16,VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(bar,1);row.Children.Add(bar);var value=ModernWorkspaceUi.Text(category.NetRevenue.ToString("N2")+" грн",12,true,"TextBrush");value.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;Grid.SetColumn(value,2);row.Children.Add(value);p.Children.Add(row);}
    // When the result has no margin value, a text note replaces the percentage.
    p.Children.Add(ModernWorkspaceUi.Text("Маржа: "+(_result.Margin.HasValue?_result.Margin.Value.ToString("N1")+" %":"немає позитивної виручки")+" · Товарів зі збитком: "+_result.Rows.Count(x=>x.GrossProfit<0)+" · Залежалих: "+_result.Rows.Count(x=>x.IsDormant),12,false,"TextBrush"));
 }
 /// <summary>
 /// ReadControls runs first so the dialog starts from what the controls show; the query is replaced
 /// only when the dialog returns true.
 /// </summary>
 void OpenOptions(){try{ReadControls();var dialog=new AnalyticsOptionsWindow(_query){Owner=Window.GetWindow(this)};if(dialog.ShowDialog()==true){_query=dialog.Query;ApplyControls();_=ReloadAsync();}}catch(Exception ex){Error(ex);}}
 /// <summary>
 /// Reset replaces the query with a fresh one; the old result stays on screen until the new load
 /// renders.
 /// </summary>
 void Reset(){InvalidatePending();_query=new AnalyticsQuery();ApplyControls();_=ReloadAsync();}
 /// <summary>
 /// The keys use the same "Report:Column" form as Render. Every click rewrites HiddenColumns from a
 /// set shared by all items of this menu, and hides or shows the column at once.
 /// </summary>
 void ChooseColumns(){var menu=new ContextMenu();var hidden=new HashSet<string>((_query.HiddenColumns??"").Split(','));foreach(DataGridColumn column in _table.Columns){string key=Key(_report)+":"+column.SortMemberPath;var item=new MenuItem{Header=column.Header,IsCheckable=true,IsChecked=!hidden.Contains(key),IsEnabled=column.SortMemberPath!="ProductName"&&!(Key(_report)=="Categories"&&column.SortMemberPath=="CategoryName"),StaysOpenOnClick=true};item.Click+=(_,__)=>{if(item.IsChecked)hidden.Remove(key);else hidden.Add(key);_query.HiddenColumns=string.Join(",",hidden.Where(x=>x.Length>0));column.Visibility=item.IsChecked?Visibility.Visible:Visibility.Collapsed;SavePreferences();};menu.Items.Add(item);}
   // The Overview report has no columns, so the menu shows only a disabled hint.
   if(menu.Items.Count==0)menu.Items.Add(new MenuItem{Header="Оберіть табличний звіт",IsEnabled=false});menu.IsOpen=true;}
 /// <summary>
 /// Clearing and resetting ItemsSource makes the box show in-place list changes. _applying keeps
 /// the selection handler from loading a preset during this.
 /// </summary>
 void RefreshPresets(){_applying=true;try{_presets.ItemsSource=null;_presets.ItemsSource=_preferences.Presets;}finally{_applying=false;}}
 /// <summary>
 /// An empty or cancelled name does nothing. An existing preset matching case-insensitively in the
 /// current culture is overwritten only after confirmation. A 31st new preset throws, and Error
 /// shows the message.
 /// </summary>
 void SavePreset(){try{ReadControls();var dialog=new Window{Title="Зберегти набір аналітики",Width=380,Height=145,WindowStartupLocation=WindowStartupLocation.CenterOwner,Owner=Window.GetWindow(this),ResizeMode=ResizeMode.NoResize};var panel=new StackPanel{Margin=new(12)};var name=new TextBox{Text=(_presets.SelectedItem as AnalyticsPreset)?.Name??"Мій звіт",MaxLength=80};ModernCompactUi.Input(name);panel.Children.Add(name);var ok=Button("Зберегти",()=>dialog.DialogResult=true);ok.Margin=new(0,8,0,0);panel.Children.Add(ok);dialog.Content=panel;if(dialog.ShowDialog()!=true||string.IsNullOrWhiteSpace(name.Text))return;string title=name.Text.Trim();var existing=_preferences.Presets.FirstOrDefault(x=>string.Equals(x.Name,title,StringComparison.CurrentCultureIgnoreCase));if(existing!=null){if(MessageBox.Show(dialog.Owner,"Перезаписати набір «"+title+"»?","Підтвердження",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;existing.Query=_query.Copy();}else{if(_preferences.Presets.Count>=30)throw new InvalidOperationException("Уже збережено 30 наборів. Видаліть непотрібний або перезапишіть існуючий.");_preferences.Presets.Add(new AnalyticsPreset{Name=title,Query=_query.Copy()});}SavePreferences();RefreshPresets();}catch(Exception ex){Error(ex);}}
 /// <summary>
 /// Only the preset entry in the preferences is removed, then the preferences are saved and the
 /// list refreshed.
 /// </summary>
 void DeletePreset(){if(_presets.SelectedItem is not AnalyticsPreset preset)return;if(MessageBox.Show(Window.GetWindow(this),"Видалити збережений набір «"+preset.Name+"»? Торгові дані не зміняться.","Підтвердження",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;_preferences.Presets.Remove(preset);SavePreferences();RefreshPresets();}
 /// <summary>
 /// A failed save does not interrupt the caller; the message goes to the status line, where the
 /// next render overwrites it.
 /// </summary>
 void SavePreferences(){try{_preferences.LastQuery=_query.Copy();_settings.Save(_user.Id,_preferences);}catch(Exception ex){_status.Text="Звіт доступний, але налаштування не збережено: "+ex.Message;}}
 /// <summary>
 /// Permission is demanded again even when the button is enabled. The export uses the loaded rows
 /// together with the current report, hidden columns, order and sort; columns are passed in visible
 /// display order and items in the grid's sorted order.
 /// </summary>
 void Export(){try{PermissionService.Demand(_user,"reports.export","експорт аналітики");if(!_export.IsEnabled||_result==null)return;if(Key(_report)=="Overview")throw new InvalidOperationException("Для експорту оберіть «Товари», «Категорії», «ABC» або «Запаси».");var dialog=new Microsoft.Win32.SaveFileDialog{Title="Експорт аналітики для Excel",Filter="CSV для Excel (*.csv)|*.csv",FileName="NorvaFen_Analytics_"+DateTime.Now.ToString("yyyy-MM-dd_HH-mm")+".csv",OverwritePrompt=true};if(dialog.ShowDialog(Window.GetWindow(this))==true){var export=new AnalyticsResult{Query=_result.Query.Copy(),Rows=_result.Rows,BaseCount=_result.BaseCount,FilterDescription=_result.FilterDescription};export.Query.Report=Key(_report);export.Query.HiddenColumns=_query.HiddenColumns;export.Query.ColumnOrder=_query.ColumnOrder;export.Query.SortColumn=_query.SortColumn;export.Query.SortDescending=_query.SortDescending;AnalyticsCsvExporter.Export(dialog.FileName,export,Key(_report)=="Categories",_table.Columns.Where(x=>x.Visibility==Visibility.Visible).OrderBy(x=>x.DisplayIndex).Select(x=>x.SortMemberPath),_table.Items.Cast<object>());}}catch(Exception ex){Error(ex);}}
 /// <summary>
 /// A category row drills into the Products report filtered by that category, with a null id
 /// becoming 0; this happens before the products.view demand. A product row opens the movements or
 /// info window.
 /// </summary>
 void OpenSelected(bool movements){try{if(_table.SelectedItem is AnalyticsCategoryRow category){_query.CategoryId=category.CategoryId??0;_query.Report="Products";ApplyControls();_=ReloadAsync();return;}PermissionService.Demand(_user,"products.view","перегляд товару з аналітики");if(_table.SelectedItem is not AnalyticsProductRow row)return;if(movements)new StockMovementsWindow(row.ProductId,row.ProductName){Owner=Window.GetWindow(this)}.ShowDialog();else new ProductInfoWindow(_user,row.ProductId){Owner=Window.GetWindow(this)}.ShowDialog();}catch(Exception ex){Error(ex);}}
 /// <summary>
 /// Every caught failure in this view is shown as a warning box owned by the containing window.
 /// </summary>
 void Error(Exception ex)=>MessageBox.Show(Window.GetWindow(this),ex.Message,"Аналітика",MessageBoxButton.OK,MessageBoxImage.Warning);
}
