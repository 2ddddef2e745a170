/*
 * Shows one inspected АЕД read-only in a WPF window. The constructor checks the view permission,
 * then builds a header, a details tab, a content tab from BuildContent, a receipts tab, a
 * status-history tab and help and close buttons. BuildContent lays out three content views (stamps
 * with their serials, groups with their products, and barcodes), wires their selection events and
 * picks a starting tab. Every selection change ends in UpdateContentProduct, which reads the
 * current tab and the selected rows to fill the shared product-info text. Party draws one
 * participant card, and ContentTable makes the read-only content grids.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views;
public sealed class EExciseDocumentWindow : Window
{
 /// <summary>
 /// Content-tab controls are assigned only inside BuildContent, which the constructor calls while
 /// adding the details tabs, so they are set once construction finishes; UpdateContentProduct reads
 /// all of them.
 /// </summary>
 public TabControl ContentTabs { get; private set; }
 public DataGrid DirectStampsGrid { get; private set; }
 public DataGrid SerialsGrid { get; private set; }
 public DataGrid GroupsGrid { get; private set; }
 public DataGrid GroupProductsGrid { get; private set; }
 public DataGrid BarcodesGrid { get; private set; }
 public TextBlock ContentSummary { get; private set; }
 public TextBlock ProductInfo { get; private set; }
 /// <summary>
 /// A null content is swapped for an empty instance, so the grids get whatever empty or null
 /// collections the default instance holds and the tab still builds.
 /// </summary>
 private FrameworkElement BuildContent(EExciseDocumentContent content)
 {content = content ?? new();
  // Three rows: a summary that sizes to its text, the tab control filling the middle, and the
  // product-info panel at the bottom.
  var layout = new Grid { Margin = new Thickness(6) }; layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); layout.RowDefinitions.Add(new RowDefinition()); layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
  ContentSummary = ModernWorkspaceUi.Text(content.SourceSummary + Environment.NewLine + "Набори можуть описувати ті самі товари: не додавайте їхні кількості. Ненаданий склад УГІ не означає нуль. Лише дані АЕД, без додаткових запитів або руху складу.", 12); ContentSummary.TextWrapping = TextWrapping.Wrap; layout.Children.Add(ContentSummary);
  // The info panel is capped at 110 pixels, so a long product description scrolls instead of
  // squeezing the tabs.
  ContentTabs = new TabControl { Margin = new Thickness(0,4,0,4) }; ProductInfo = ModernWorkspaceUi.Text("Оберіть рядок, щоб переглянути опис товару.", 12); ProductInfo.TextWrapping = TextWrapping.Wrap; var infoScroll = ModernWorkspaceUi.Scroll(ProductInfo); infoScroll.MaxHeight=110; Grid.SetRow(infoScroll,2); layout.Children.Add(infoScroll);
  DirectStampsGrid = ContentTable("AedDirectStampsGrid","Товар","ProductName","*","Кількість API","Amount","110","Код форми","FormTypeId","100","УКТ ЗЕД","UktzedCode","110","Записів serialNumber","SerialsState","160");
  SerialsGrid = ContentTable("AedSerialsGrid","Ключ serialNumber XTrace","Key","*","Значення XTrace","Value","*");
  // Stamps get two thirds of the tab height and the serials of the selected stamp get the
  // remaining third.
  var directLayout=new Grid(); directLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) }); directLayout.RowDefinitions.Add(new RowDefinition { Height=new GridLength(1,GridUnitType.Star)}); directLayout.Children.Add(DirectStampsGrid); Grid.SetRow(SerialsGrid,1); directLayout.Children.Add(SerialsGrid); ContentTabs.Items.Add(new TabItem{Header="Марки",Content=directLayout});
  GroupsGrid = ContentTable("AedGroupsGrid","Код УГІ","Code","*","Описів","ProductsState","80","УІ за описами API","AmountDisplay","140","ID УГІ","Id","260");
  GroupProductsGrid = ContentTable("AedGroupProductsGrid","Товар у вибраному УГІ","ProductName","*","Кількість УІ API","Amount","130","Код форми","FormTypeId","100","Штрихкод","Barcode","150","УКТ ЗЕД","UktzedCode","110","Партія","BatchSerial","120");
  var groupLayout=new Grid(); groupLayout.RowDefinitions.Add(new RowDefinition()); groupLayout.RowDefinitions.Add(new RowDefinition()); groupLayout.Children.Add(GroupsGrid); Grid.SetRow(GroupProductsGrid,1); groupLayout.Children.Add(GroupProductsGrid); ContentTabs.Items.Add(new TabItem{Header="УГІ та товари",Content=groupLayout});
  BarcodesGrid = ContentTable("AedBarcodesGrid","Штрихкод за даними АЕД","Barcode","*","Кількість API","Amount","160");
  ContentTabs.Items.Add(new TabItem{Header="Штрихкоди",Content=BarcodesGrid});
  Grid.SetRow(ContentTabs,1); layout.Children.Add(ContentTabs);
  // Selecting a stamp row shows its Serials below it; with no selection or another row type the
  // cast yields null, which clears the serials grid.
  DirectStampsGrid.SelectionChanged += delegate { SerialsGrid.ItemsSource = (DirectStampsGrid.SelectedItem as EExciseDocumentStampRow)?.Serials; UpdateContentProduct(); };
  // Selecting a group loads its products and selects the first one, or index -1 when the list is
  // empty or null, so the info text never describes a product from the previously selected group.
  GroupsGrid.SelectionChanged += delegate { GroupProductsGrid.ItemsSource = (GroupsGrid.SelectedItem as EExciseDocumentGroup)?.Products; GroupProductsGrid.SelectedIndex = GroupProductsGrid.Items.Count > 0 ? 0 : -1; UpdateContentProduct(); };
  GroupProductsGrid.SelectionChanged += delegate { UpdateContentProduct(); };
  // SelectionChanged is a routed event that bubbles up from the DataGrids inside the tabs; only a
  // change made by the TabControl itself is handled here, so grid changes are not processed twice.
  ContentTabs.SelectionChanged += delegate(object sender, SelectionChangedEventArgs args) { if (ReferenceEquals(args.OriginalSource, ContentTabs)) UpdateContentProduct(); };
  // Handlers are attached before data is bound and first rows are selected, so those initial
  // selections already fill the serials and group-products grids.
  DirectStampsGrid.ItemsSource = content.DirectStamps; GroupsGrid.ItemsSource = content.Groups; BarcodesGrid.ItemsSource = content.Barcodes;
  DirectStampsGrid.SelectedIndex = DirectStampsGrid.Items.Count > 0 ? 0 : -1; GroupsGrid.SelectedIndex = GroupsGrid.Items.Count > 0 ? 0 : -1;
  // The start tab prefers groups, then stamps, then barcodes; for example with Groups null,
  // DirectStamps empty and three barcodes it picks 2, and with nothing provided it falls back to
  // 0.
  ContentTabs.SelectedIndex = content.Groups?.Count>0 ? 1 : content.DirectStamps?.Count>0 ? 0 : content.Barcodes?.Count>0 ? 2 : 0;
  // Called once more at the end because setting SelectedIndex to a value it already has raises no
  // event, so the info text might otherwise not match the start tab.
  UpdateContentProduct(); return layout;}
 /// <summary>
 /// Tab 2 always shows the fixed barcode note. Otherwise the product comes from the selected stamp
 /// row on tab 0 or the selected group product on tab 1. With no product, only tab 1 looks at the
 /// group and tells apart three cases: no group selected, Products null (the list was not
 /// provided), and an empty list. A group whose list has items but no selected product gets a
 /// prompt to pick one.
 /// </summary>
 private void UpdateContentProduct(){if(ContentTabs.SelectedIndex==2){ProductInfo.Text="Кількості за штрихкодами — окреме представлення API. Це не додаткові марки та не перевірка фактичного складу.";return;}var product=ContentTabs.SelectedIndex==0?(DirectStampsGrid.SelectedItem as EExciseDocumentStampRow)?.Product:(GroupProductsGrid.SelectedItem as EExciseDocumentGroupProduct)?.Product;if(product!=null){ProductInfo.Text=product.DetailsDisplay;return;}var group=ContentTabs.SelectedIndex==1?GroupsGrid.SelectedItem as EExciseDocumentGroup:null;ProductInfo.Text=group==null?"Оберіть рядок. Ненадані реквізити не підставляються з локального каталогу.":group.Products==null?"XTrace не надав описи товарів цього УГІ. Кількість у групі невідома; це не нуль.":group.Products.Count==0?"XTrace надав порожній список описів для цього УГІ. Це не перевірка його фактичного вмісту.":"Оберіть товар вибраного УГІ.";}
 /// <summary>
 /// Columns are passed straight to ReplenishmentUi.Table; the calls give them as header, bound
 /// property and width triples. The flags then stop any editing, adding or deleting of rows.
 /// </summary>
 private static DataGrid ContentTable(string name, params string[] columns){var table=ReplenishmentUi.Table(name,columns);table.IsReadOnly=true;table.CanUserAddRows=false;table.CanUserDeleteRows=false;return table;}
 /// <summary>
 /// Get-only properties, each assigned exactly once in the constructor.
 /// </summary>
 public DataGrid ReceiptsGrid { get; }
 public DataGrid HistoryGrid { get; }
 public TabControl DocumentTabs { get; }
 public TextBlock TimeZoneNotice { get; }
 public TextBlock ReceiptSummary { get; }
 public TextBlock TypeCaption { get; }
 public EExciseDocumentWindow(EExciseDocumentInspection inspection, User user, string economicOperator)
 {
  // The permission check runs before the window reads any document data.
  PermissionService.Demand(user, "eexcise.view", "переглядати АЕД");
  // Both a null inspection and an inspection with no Document throw ArgumentNullException naming
  // the inspection.
  var document = inspection?.Document ?? throw new ArgumentNullException(nameof(inspection));
  // The title falls back to the document Id when no number was provided.
  Title = "АЕД · " + (document.Number ?? document.Id); Width = 1080; Height = 680; MinWidth = 620; MinHeight = 400; WindowStartupLocation = WindowStartupLocation.CenterOwner;
  var layout = new Grid { Margin = new Thickness(12) };
  layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
  layout.RowDefinitions.Add(new RowDefinition());
  layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
  var title = new StackPanel { Margin = new Thickness(0,0,0,8) };
  title.Children.Add(ModernWorkspaceUi.Text((document.Number ?? "Номер не надано") + " · тип " + document.TypeId + " · код статусу " + document.StatusId, 18, true));
  // The type name stays on one line with an ellipsis; the tooltip carries the full text.
  TypeCaption = ModernWorkspaceUi.Text("Тип АЕД: " + (document.TypeName ?? "Не надано"), 12); TypeCaption.TextWrapping = TextWrapping.NoWrap; TypeCaption.TextTrimming = TextTrimming.CharacterEllipsis; TypeCaption.ToolTip = document.TypeName;
  title.Children.Add(TypeCaption);
  // DateTime.Now is the local time this window was built, formatted with the current culture's
  // short "g" pattern; it is not a value from the document.
  title.Children.Add(ModernWorkspaceUi.Text("Sandbox · ЕО запиту: " + economicOperator + " · отримано " + DateTime.Now.ToString("g") + " · лише перегляд", 12));
  TimeZoneNotice = ModernWorkspaceUi.Text("XTrace не передав часовий пояс для частини дат. Вони показані без перерахунку; їх не можна вважати підтвердженим UTC або місцевим часом.", 12);
  // The time-zone notice is shown only when the inspection flags dates without a zone.
  TimeZoneNotice.Visibility = inspection.HasUnspecifiedTimeZone ? Visibility.Visible : Visibility.Collapsed; TimeZoneNotice.TextWrapping = TextWrapping.Wrap; title.Children.Add(TimeZoneNotice);
  layout.Children.Add(title);

  DocumentTabs = new TabControl();
  var details = new StackPanel { Margin = new Thickness(10) };
  // StampsCount is shown as the API returned it and is not computed from the groups or stamps in
  // the content.
  details.Children.Add(ModernWorkspaceUi.Text("ID: " + document.Id + "\nНомер користувача: " + (document.UserNumber ?? "Не надано") + "\nСтворено: " + document.CreatedAtDisplay + " · лічильник ЕМ XTrace: " + document.StampsCount + "\nЦе значення поля API, не підсумок вмісту УГІ. Окремі представлення показано на вкладці «Вміст».", 13));
  var parties = new WrapPanel { Margin=new Thickness(0,10,0,8) };
  parties.Children.Add(Party("Відправник",document.SenderName,document.SenderId,document.SenderTaxId,document.SenderObject,document.SenderSignedAtTime));
  parties.Children.Add(Party("Отримувач",document.RecipientName,document.RecipientId,document.RecipientTaxId,document.RecipientObject,document.RecipientSignedAtTime));
  parties.Children.Add(Party("Зберігач",document.CustodianName,document.CustodianId,document.CustodianTaxId,document.CustodianObject,document.CustodianSignedAtTime));
  details.Children.Add(parties);
  details.Children.Add(ModernWorkspaceUi.Text("Причина відхилення: " + (document.DeclinedReason ?? "Не надано") + "\nВідхилення АЕД: " + (document.AedDeclinedReason ?? "Не надано") + "\nПозначка підтвердження відхилення зберігачем: " + EExciseDocumentTime.Display(document.CustodianSignedDeclinedAtTime), 13));
  DocumentTabs.Items.Add(new TabItem { Header="Реквізити", Content=ModernWorkspaceUi.Scroll(details)});
  DocumentTabs.Items.Add(new TabItem { Header="Вміст", Content=BuildContent(document.Content)});

  ReceiptsGrid = ReplenishmentUi.Table("AedReceiptGrid", "Учасник","Participant","125","Квитанція","Name","210","Стан","StateDisplay","230","Час · пояс зазначено в рядку","CreatedAtDisplay","300","ID квитанції","Id","280");
  // Column 3 is the receipt time column, which cannot be sorted; the other columns remain
  // sortable.
  ReceiptsGrid.Columns[3].CanUserSort=false; ReceiptsGrid.IsReadOnly = true; ReceiptsGrid.CanUserAddRows=false; ReceiptsGrid.CanUserDeleteRows=false; ReceiptsGrid.ItemsSource = document.Receipts;
  var receiptsLayout=new Grid(); receiptsLayout.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto}); receiptsLayout.RowDefinitions.Add(new RowDefinition());
  // A slot counts as provided when its Id is not null; for example four receipts, three with an
  // Id, give "3 з 4", and null Receipts give "0 з 0".
  ReceiptSummary = ModernWorkspaceUi.Text("Метадані надано для " + (document.Receipts?.Count(x => x.Id != null) ?? 0) + " з " + (document.Receipts?.Count ?? 0) + " слотів. Ненаданий слот не є відмовою й не доводить відсутності файла квитанції. КЕП не перевірено.", 12);
  ReceiptSummary.TextWrapping=TextWrapping.Wrap; ReceiptSummary.Margin=new Thickness(6);
  receiptsLayout.Children.Add(ReceiptSummary); Grid.SetRow(ReceiptsGrid,1); receiptsLayout.Children.Add(ReceiptsGrid);
  DocumentTabs.Items.Add(new TabItem { Header="Квитанції", Content=receiptsLayout});

  HistoryGrid = ReplenishmentUi.Table("AedHistoryGrid", "Час · пояс зазначено в рядку","ChangedAtDisplay","300","Статус","StatusDisplay","*","Користувач XTrace","UserName","250");
  // Column 0 is the change time column, which cannot be sorted. History comes from the inspection,
  // not from the document.
  HistoryGrid.Columns[0].CanUserSort=false; HistoryGrid.IsReadOnly = true; HistoryGrid.CanUserAddRows=false; HistoryGrid.CanUserDeleteRows=false; HistoryGrid.ItemsSource = inspection.History;
  DocumentTabs.Items.Add(new TabItem { Header="Історія статусів", Content=HistoryGrid});
  Grid.SetRow(DocumentTabs, 1); layout.Children.Add(DocumentTabs);
  var actions = new DockPanel { Margin = new Thickness(0,8,0,0) };
  var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
  // The help action passes this window to ModuleHelp.Open together with the "e-excise" key.
  buttons.Children.Add(ReplenishmentUi.Button("Справка", () => ModuleHelp.Open(this, "e-excise"), false));
  buttons.Children.Add(ReplenishmentUi.Button("Закрити", Close, false));
  // Buttons dock to the right; the note added after them is the DockPanel's last child and fills
  // the remaining width.
  DockPanel.SetDock(buttons, Dock.Right);
  actions.Children.Add(buttons);
  actions.Children.Add(ModernWorkspaceUi.Text("Показано стан квитанцій за даними XTrace. PDF/XML не завантажувалися, підписи КЕП не перевірялися. Відсутнє поле не доводить відсутності квитанції.", 12));
  Grid.SetRow(actions, 2); layout.Children.Add(actions);
  // FitDialog runs after Content is set, when the full layout exists.
  Content = layout; ReplenishmentUi.FitDialog(this);
 }
 /// <summary>
 /// Builds one fixed-width card (310 pixels) for a participant role, with each missing value
 /// replaced by a "not provided" text and the signing mark shown through
 /// EExciseDocumentTime.Display.
 /// </summary>
 private static Border Party(string role, string name, string id, string taxId, string eoObject, EExciseDocumentTime signedAt){
  var stack = new StackPanel { Margin = new Thickness(8) };
  stack.Children.Add(ModernWorkspaceUi.Text(role, 14, true));
  stack.Children.Add(ModernWorkspaceUi.Text((name ?? "Назву не надано") + "\nЕО: " + (id ?? "Не надано") + "\nПодатковий номер: " + (taxId ?? "Не надано") + "\nОб'єкт: " + (eoObject ?? "Не надано") + "\nПозначка підписання XTrace: " + EExciseDocumentTime.Display(signedAt), 12));
  // SetResourceReference binds the border and background to the "BorderBrush" and "PanelBrush"
  // resources dynamically, so the cards follow any later change to those resources.
  var border = new Border { Width=310, Margin=new Thickness(0,0,8,8), Child=stack, BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(6) }; border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush"); border.SetResourceReference(Border.BackgroundProperty, "PanelBrush"); return border;
 }
}
