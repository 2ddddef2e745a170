/*
 * Lets an administrator lay out a receipt template on a millimetre grid and save it through the
 * template library. The constructor builds every control and wires it to a
 * ReceiptLayoutEditorState, which holds the template, the selected field and the undo history.
 * Edits arrive from two places. Typed values are written into the template by Apply, while mouse
 * drags call Move or Resize and then Commit. After any change, Refresh copies the state back into
 * every control under the _refreshing flag, then Draw rebuilds the canvas for the chosen band.
 * Save runs Apply first, so an invalid template is never handed to the library.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Microsoft.Win32;

namespace NorvaFen.Views
{
    public sealed class ReceiptDesignerWindow : Window
    {
        private readonly User _user;
        /// <summary>
        /// Used only by Save, which stores the finished template for the current user.
        /// </summary>
        private readonly ReceiptTemplateLibrary _library = new ReceiptTemplateLibrary(null);
        private readonly MerchandiseReceipt _sample;
        /// <summary>
        /// Every button, key and drag goes through this object and is followed by Refresh, so the
        /// controls never drift from the template.
        /// </summary>
        private readonly ReceiptLayoutEditorState _state;
        private readonly Canvas _canvas = new Canvas { Background = Brushes.White };
        private readonly ListBox _layers = new ListBox();
        private readonly ComboBox _band = new ComboBox();
        private readonly ComboBox _kind = new ComboBox();
        private readonly ComboBox _font = new ComboBox();
        private readonly ComboBox _alignment = new ComboBox();
        private readonly CheckBox _bold = new CheckBox();
        private readonly CheckBox _italic = new CheckBox();
        private readonly CheckBox _wrap = new CheckBox();
        private readonly CheckBox _snap = new CheckBox { IsChecked = true };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// The string keys are shared by Input, FillProperties and Apply; a key spelled differently
        /// in one of them fails at the dictionary lookup.
        /// </summary>
        private readonly Dictionary<string, TextBox> _inputs = new Dictionary<string, TextBox>();
        private readonly Dictionary<string, TextBox> _metadata = new Dictionary<string, TextBox>();
        /// <summary>
        /// _refreshing mutes the selection and text handlers while Refresh writes into controls.
        /// _pending marks typed but unapplied values and is cleared by Refresh. _saved lets Closing
        /// skip its prompt.
        /// </summary>
        private bool _refreshing, _dragging, _resizing, _saved, _pending;
        private Point _start;
        /// <summary>
        /// Snapshot of the field and the mouse position when a drag starts; CanvasMove measures
        /// every step from these, not from the previous mouse event.
        /// </summary>
        private double _startX, _startY, _startW, _startH, _zoom = 2.0;
        private string _savedJson;
        public string SavedTemplateId { get; private set; }
        /// <summary>
        /// SelectedIndex is -1 when nothing is chosen, and Math.Max turns that into 0. Because the
        /// index is cast straight to ReceiptBand, the three combo items must follow the enum's
        /// order.
        /// </summary>
        private ReceiptBand Band { get { return (ReceiptBand)Math.Max(0, _band.SelectedIndex); } }
        /// <summary>
        /// DIPs per millimetre at the current zoom: 96/25.4 ≈ 3.78 at zoom 1. At the default zoom
        /// of 2, 1 mm is about 7.56 DIPs, so a 48 mm wide band draws about 363 DIPs wide.
        /// </summary>
        private double Dip { get { return (96d / 25.4d) * _zoom; } }

        public ReceiptDesignerWindow(User user, ReceiptTemplate template, MerchandiseReceipt sample = null)
        {
            // The admin check runs before any state or UI is built.
            ReceiptTemplateLibrary.DemandAdmin(user);
            _user = user; _sample = sample ?? ReceiptDemoData.Create();
            _state = new ReceiptLayoutEditorState(template);
            // Baseline that Closing compares the current template against to decide whether to ask
            // before closing.
            _savedJson = ReceiptTemplateSchema.Serialize(template);
            // Starts with the first Header field selected, or with nothing selected if the header
            // is empty.
            _state.SelectedId = _state.Template.Fields.FirstOrDefault(f => f.Band == ReceiptBand.Header)?.Id;
            Title = T("Редактор товарного чека");
            MinWidth = 700; MinHeight = 350;
            // Keeps the window 30 DIPs inside the work area but never below the minimum size, even
            // on small screens.
            MaxWidth = Math.Max(MinWidth, SystemParameters.WorkArea.Width - 30);
            MaxHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height - 30);
            Width = Math.Min(1120, MaxWidth); Height = Math.Min(760, MaxHeight);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "PanelBrush"); SetResourceReference(ForegroundProperty, "TextBrush");

            var root = new DockPanel { Margin = new Thickness(10) };
            var actions = new DockPanel();
            DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(actions);
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(buttons, Dock.Right);
            actions.Children.Add(buttons);
            AddButton(buttons, "Попередній перегляд", () => Preview());
            AddButton(buttons, "Зберегти шаблон", Save, true);
            AddButton(buttons, "Закрити", Close);
            _status.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            actions.Children.Add(_status);

            var top = new StackPanel { };
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            top.Children.Add(Text("НЕФІСКАЛЬНИЙ ЧЕК та підсумок захищені. Редактор змінює лише вигляд, а не дані продажу."));
            var meta = new WrapPanel();
            top.Children.Add(meta);
            Meta(meta, "Name", "Назва шаблону", 190); Meta(meta, "Width", "Ширина, мм", 65);
            Meta(meta, "Margin", "Відступ, мм", 65); Meta(meta, "Header", "Шапка, мм", 65);
            Meta(meta, "Item", "Товар, мм", 65); Meta(meta, "Footer", "Низ, мм", 65);
            AddButton(meta, "Застосувати", Apply);
            var tools = new WrapPanel();
            top.Children.Add(tools);
            _band.ItemsSource = new[] { T("Шапка"), T("Товарні рядки"), T("Нижній текст") };
            _band.MinWidth = 130; _band.SelectedIndex = 0;
            // A band change clears the selection, because the selected field may belong to the
            // band being left.
            _band.SelectionChanged += (s, e) => { if (!_refreshing) { _state.SelectedId = null; Refresh(); } };
            tools.Children.Add(_band);
            _kind.MinWidth = 130;
            UpdateKinds();
            tools.Children.Add(_kind);
            // New fields always go into the band currently shown in the band combo.
            AddButton(tools, "Додати поле", () => { var choice = _kind.SelectedItem as KindChoice; if (choice != null) { _state.Add(Band, choice.Kind); Refresh(); } });
            AddButton(tools, "Логотип…", ImportLogo);
            AddButton(tools, "Скасувати дію", () => { _state.Undo(); Refresh(); });
            AddButton(tools, "Повторити дію", () => { _state.Redo(); Refresh(); });
            _snap.Content = T("Сітка 0,5 мм"); _snap.Margin = new Thickness(6); tools.Children.Add(_snap);
            var zoom = new Slider { Minimum = 1, Maximum = 4, Value = _zoom, Width = 100, Margin = new Thickness(8) };
            // Zoom changes only the drawing scale; no template state changes and no undo step is
            // recorded.
            zoom.ValueChanged += (s, e) => { _zoom = zoom.Value; Draw(); }; tools.Children.Add(Text("Масштаб")); tools.Children.Add(zoom);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            root.Children.Add(grid);
            var left = new DockPanel { Margin = new Thickness(0, 8, 8, 8) };
            Grid.SetColumn(left, 0); grid.Children.Add(left);
            var bottom = new WrapPanel { };
            DockPanel.SetDock(bottom, Dock.Bottom);
            left.Children.Add(bottom);
            AddButton(bottom, "Вище", () => { _state.ChangeOrder(1); Refresh(); });
            AddButton(bottom, "Нижче", () => { _state.ChangeOrder(-1); Refresh(); });
            AddButton(bottom, "Копіювати", () => { _state.Duplicate(); Refresh(); });
            AddButton(bottom, "Видалити", () => { _state.Remove(); Refresh(); });
            var layerHeader = Text("Поля / шари"); DockPanel.SetDock(layerHeader, Dock.Top); left.Children.Add(layerHeader); left.Children.Add(_layers);
            // Picking a layer updates only the property panel and the canvas; no full Refresh is
            // needed because the template itself is unchanged.
            _layers.SelectionChanged += (s, e) => { if (_refreshing) { return; } _state.SelectedId = (_layers.SelectedItem as LayerChoice)?.Id; FillProperties(); Draw(); };
            var stage = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(4, 8, 4, 8) };
            stage.Content = _canvas;
            Grid.SetColumn(stage, 1); grid.Children.Add(stage);
            var right = new StackPanel { Margin = new Thickness(8, 8, 0, 8) };
            var rightScroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Grid.SetColumn(rightScroll, 2); grid.Children.Add(rightScroll);
            right.Children.Add(Text("Властивості поля"));
            Input(right, "X", "Ліворуч, мм"); Input(right, "Y", "Зверху, мм"); Input(right, "W", "Ширина, мм"); Input(right, "H", "Висота, мм"); Input(right, "Text", "Статичний текст");
            _font.ItemsSource = ReceiptTemplateSchema.Fonts; right.Children.Add(Text("Шрифт")); right.Children.Add(_font); Input(right, "Size", "Розмір, пт"); Input(right, "Stroke", "Товщина лінії, мм");
            _bold.Content = T("Жирний"); _italic.Content = T("Курсив"); _wrap.Content = T("Переносити текст"); right.Children.Add(_bold); right.Children.Add(_italic); right.Children.Add(_wrap);
            _alignment.ItemsSource = new[] { T("Ліворуч"), T("По центру"), T("Праворуч") }; right.Children.Add(Text("Вирівнювання")); right.Children.Add(_alignment);
            AddButton(right, "Застосувати властивості", Apply);
            var align = new WrapPanel(); right.Children.Add(align); AddButton(align, "Ліворуч", () => Align(0)); AddButton(align, "По центру", () => Align(1)); AddButton(align, "Праворуч", () => Align(2));
            right.Children.Add(Text("Довгі назви розгортаються під час друку. Блок товару повторюється для кожної позиції."));

            _canvas.MouseMove += CanvasMove; _canvas.MouseLeftButtonUp += CanvasUp;
            // If capture is lost mid-drag, for example by switching away from the window, the
            // uncommitted move is rolled back.
            _canvas.LostMouseCapture += (s, e) => { if (_dragging) { _dragging = false; _state.CancelEdit(); Refresh(); } };
            PreviewKeyDown += (s, e) =>
            {
                // Escape is checked before the TextBox test so a drag can be cancelled from
                // anywhere. After that, keys typed into a text box are left alone, so Delete and
                // Ctrl+Z edit text instead of removing fields or undoing.
                if (e.Key == Key.Escape && _dragging) { _dragging = false; _canvas.ReleaseMouseCapture(); _state.CancelEdit(); Refresh(); e.Handled = true; } if (Keyboard.FocusedElement is TextBox) { return; }
                if (e.Key == Key.Delete) { _state.Remove(); Refresh(); e.Handled = true; }
                // Modifiers must equal Control exactly, so Ctrl+Shift+Z does not trigger undo.
                if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z) { _state.Undo(); Refresh(); e.Handled = true; }
                if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y) { _state.Redo(); Refresh(); e.Handled = true; }
            };
            Closing += (s, e) =>
            {
                // No prompt is shown once the template is saved, or when nothing is typed and
                // unapplied and the serialized template still matches the baseline taken at open.
                if (_saved || (!_pending && new JavaScriptSerializer().Serialize(_state.Template) == _savedJson)) { return; }
                if (MessageBox.Show(T("Закрити редактор без збереження змін?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { e.Cancel = true; }
            };
            Content = root; Refresh();
            // These handlers are attached after the first Refresh, and only count changes made
            // while the box has keyboard focus. As a result, values written in code never set
            // _pending.
            foreach (var box in _inputs.Values.Concat(_metadata.Values)) { box.TextChanged += (s, e) => { if (!_refreshing && box.IsKeyboardFocusWithin) { _pending = true; } }; }
        }

        /// <summary>
        /// Adds a labelled template-level box under the given key. A repeated key would make the
        /// dictionary Add throw.
        /// </summary>
        private void Meta(Panel panel, string key, string label, double width)
        {
            var stack = new StackPanel { Margin = new Thickness(3) };
            stack.Children.Add(Text(label));
            TextBox box = new TextBox { Width = width }; _metadata.Add(key, box); stack.Children.Add(box);
            panel.Children.Add(stack);
        }

        private void Input(Panel panel, string key, string label)
        {
            panel.Children.Add(Text(label));
            TextBox box = new TextBox { Margin = new Thickness(0, 0, 0, 3), MinHeight = 26 }; _inputs.Add(key, box); panel.Children.Add(box);
        }

        /// <summary>
        /// Rewrites the metadata boxes, the kind list and the layer list with handlers muted. It
        /// then fills the property panel and redraws.
        /// </summary>
        private void Refresh()
        {
            _refreshing = true;
            var t = _state.Template;
            _metadata["Name"].Text = t.Name; _metadata["Width"].Text = N(t.WidthMm); _metadata["Margin"].Text = N(t.MarginMm);
            _metadata["Header"].Text = N(t.HeaderHeightMm); _metadata["Item"].Text = N(t.ItemHeightMm); _metadata["Footer"].Text = N(t.FooterHeightMm);
            UpdateKinds();
            var rows = t.Fields.Where(f => f.Band == Band).Select(f => new LayerChoice { Id = f.Id, Name = Label(f.Kind) }).ToArray();
            _layers.ItemsSource = rows;
            // Reselects the state's field only if it lives in the current band; otherwise the list
            // shows no selection.
            _layers.SelectedItem = rows.FirstOrDefault(f => f.Id == _state.SelectedId); _refreshing = false;
            FillProperties(); Draw();
            // The boxes now mirror the template, so nothing typed is left pending.
            _pending = false;
        }

        private void UpdateKinds()
        {
            // The chosen kind is remembered so it survives the list being rebuilt; if it is not
            // offered in the new band, the first kind is used.
            var previous = (_kind.SelectedItem as KindChoice)?.Kind;
            // Logo is left out because it is only added through ImportLogo. Kinds from Name
            // to ItemDiscount are per-item values, so they are offered only in the Item band.
            _kind.ItemsSource = Enum.GetValues(typeof(ReceiptFieldKind)).Cast<ReceiptFieldKind>()
                .Where(k => k != ReceiptFieldKind.Logo && (Band == ReceiptBand.Item || k < ReceiptFieldKind.Name || k > ReceiptFieldKind.ItemDiscount))
                .Select(k => new KindChoice { Kind = k, Name = Label(k) }).ToArray();
            _kind.SelectedItem = _kind.Items.Cast<KindChoice>().FirstOrDefault(k => k.Kind == previous) ?? _kind.Items.Cast<KindChoice>().First();
        }

        private void FillProperties()
        {
            ReceiptField f = _state.Selected;
            // With no selection every property control is disabled and the text boxes are emptied,
            // so Apply then changes only template-level values.
            foreach (TextBox box in _inputs.Values) { box.IsEnabled = f != null; }
            _font.IsEnabled = _alignment.IsEnabled = _bold.IsEnabled = _italic.IsEnabled = _wrap.IsEnabled = f != null;
            if (f == null) { foreach (var box in _inputs.Values) { box.Text = ""; } return; }
            _inputs["X"].Text = N(f.XMm); _inputs["Y"].Text = N(f.YMm); _inputs["W"].Text = N(f.WidthMm); _inputs["H"].Text = N(f.HeightMm); _inputs["Text"].Text = f.Text;
            // Static text can be edited only for Text fields; Apply stores an empty string for
            // every other kind.
            _inputs["Text"].IsEnabled = f.Kind == ReceiptFieldKind.Text; _inputs["Size"].Text = N(f.FontSize); _inputs["Stroke"].Text = N(f.StrokeMm);
            _font.SelectedItem = f.FontFamily; _alignment.SelectedIndex = (int)f.Alignment; _bold.IsChecked = f.Bold; _italic.IsChecked = f.Italic; _wrap.IsChecked = f.Wrap;
        }

        /// <summary>
        /// Reads every metadata and property box straight into the live template, rescales fields
        /// on a width change, validates and then commits. Any failure, including an unparsable box,
        /// rolls the edit back and rethrows one general message, which AddButton shows in the
        /// status line.
        /// </summary>
        private void Apply()
        {
            try {
            var t = _state.Template; double oldWidth = t.ContentWidthMm;
            t.Name = _metadata["Name"].Text.Trim(); t.WidthMm = Parse(_metadata["Width"]); t.MarginMm = Parse(_metadata["Margin"]);
            t.HeaderHeightMm = Parse(_metadata["Header"]); t.ItemHeightMm = Parse(_metadata["Item"]); t.FooterHeightMm = Parse(_metadata["Footer"]);
            var f = _state.Selected; if (f != null) {
                f.XMm = Parse(_inputs["X"]); f.YMm = Parse(_inputs["Y"]); f.WidthMm = Parse(_inputs["W"]); f.HeightMm = Parse(_inputs["H"]);
                f.Text = f.Kind == ReceiptFieldKind.Text ? _inputs["Text"].Text : ""; f.FontFamily = Convert.ToString(_font.SelectedItem);
                f.FontSize = Parse(_inputs["Size"]); f.StrokeMm = Parse(_inputs["Stroke"]); f.Bold = _bold.IsChecked == true; f.Italic = _italic.IsChecked == true; f.Wrap = _wrap.IsChecked == true; f.Alignment = (ReceiptAlignment)_alignment.SelectedIndex;
            }
            // Every field in every band is rescaled horizontally by the same ratio. Example:
            // content width going from 48 to 72 mm gives a ratio of 1.5, so a field at X 10, W 20
            // becomes X 15, W 30.
            if (Math.Abs(oldWidth - t.ContentWidthMm) > .001) {
                foreach (var field in t.Fields) { field.XMm = field.XMm * (t.ContentWidthMm / oldWidth); field.WidthMm = field.WidthMm * (t.ContentWidthMm / oldWidth); }
            }
            // Validate runs before Commit, so a failing template is never recorded as an undo
            // step; its exception goes to the catch below.
            ReceiptTemplateSchema.Validate(t); _state.Commit(); Refresh(); _status.Text = T("Властивості застосовано.");
            }
            catch { _state.CancelEdit(); Refresh(); throw new InvalidOperationException(T("Перевірте розміри. У товарному рядку обов'язкові назва, кількість, ціна та сума з переносом тексту.")); }
        }

        private void Align(int how)
        {
            if (_state.Selected == null) { return; }
            // Mode 0 puts the field at X 0, mode 1 centres it and mode 2 places it against the
            // right edge, keeping Y and skipping the snap. With a 48 mm content width and a 20 mm
            // field, this gives X 0, 14 or 28.
            var f = _state.Selected; _state.Move(how == 0 ? 0 : how == 1 ? (_state.Template.ContentWidthMm-f.WidthMm)/2 : _state.Template.ContentWidthMm-f.WidthMm, f.YMm, false);
            _state.Commit(); Refresh();
        }

        private void ImportLogo()
        {
            // Typed values are applied first; if they are invalid, the exception stops the import
            // before the file dialog opens.
            if (_pending) { Apply(); }
            var dialog = new OpenFileDialog { Filter = "PNG / JPG|*.png;*.jpg;*.jpeg", CheckFileExists = true };
            if (dialog.ShowDialog(this) != true) { return; }
            string payload = ReceiptLogo.Import(dialog.FileName);
            // Logos go only into the header or footer, so the Item band is redirected to the
            // header.
            ReceiptBand band = Band == ReceiptBand.Item ? ReceiptBand.Header : Band;
            // An existing logo in the band is reused, and only the image payload is replaced.
            var logo = _state.Template.Fields.FirstOrDefault(f => f.Kind == ReceiptFieldKind.Logo && f.Band == band);
            if (logo == null) {
                if (_state.Template.Fields.Count >= 60) { throw new InvalidOperationException("До 60 елементів у шаблоні."); }
                // The band grows by up to 12 mm but never past 100 mm. For a 30 mm header add is
                // 12; for 94 it is 6; for 97 it is 3, which is below 4, so the import is refused.
                double add=Math.Min(12, 100-_state.Template.Height(band)), width=20;
                if (add<4) { throw new InvalidOperationException("Зменште висоту блоку, щоб додати логотип."); }
                // Existing fields shift down by the added height to clear room at the top, and the
                // band height grows by the same amount.
                foreach(var f in _state.Template.Fields.Where(f=>f.Band==band)) { f.YMm+=add; }
                if(band==ReceiptBand.Header) { _state.Template.HeaderHeightMm+=add; } else { _state.Template.FooterHeightMm+=add; }
                // The 20 mm wide logo is centred horizontally and made 2 mm shorter than the added
                // space.
                logo=new ReceiptField{Band=band,Kind=ReceiptFieldKind.Logo,WidthMm=width,HeightMm=add-2,XMm=(_state.Template.ContentWidthMm-width)/2};
                _state.Template.Fields.Add(logo);
            }
            // The band is switched before SelectedId is set, because the band combo's handler
            // clears the selection; the reverse order would leave the new logo unselected.
            _state.Template.LogoPngBase64 = payload; _state.Commit(); _band.SelectedIndex=(int)band; _state.SelectedId=logo.Id;Refresh();
        }

        private void Preview()
        {
            // If Apply throws, the preview window is never opened.
            Apply();
            new ReceiptTemplatePreviewWindow(_sample, _state.Template) { Owner = this }.ShowDialog();
        }

        private void Save()
        {
            // _saved is set before DialogResult, which closes the window, so the Closing handler
            // returns without asking. If Apply or the library save throws, nothing after it runs
            // and the window stays open.
            Apply(); _library.Save(_state.Template, _user); _saved = true; SavedTemplateId = _state.Template.Id; _status.Text = T("Шаблон збережено."); DialogResult = true;
        }

        private void Draw()
        {
            if (_canvas == null || _state == null) { return; }
            // The canvas covers only the content width and the height of the current band.
            _canvas.Children.Clear(); _canvas.Width = _state.Template.ContentWidthMm * Dip; _canvas.Height = _state.Template.Height(Band) * Dip;
            // Grid lines are drawn every millimetre and ignore hit testing, so clicks fall through
            // to the fields.
            for (double x = 0; x <= _canvas.Width; x += Dip) { _canvas.Children.Add(new Line { X1=x,X2=x,Y1=0,Y2=_canvas.Height,Stroke=Brushes.LightGray,StrokeThickness=.4,IsHitTestVisible=false}); }
            for (double y = 0; y <= _canvas.Height; y += Dip) { _canvas.Children.Add(new Line { X1=0,X2=_canvas.Width,Y1=y,Y2=y,Stroke=Brushes.LightGray,StrokeThickness=.4,IsHitTestVisible=false}); }
            foreach (var f in _state.Template.Fields.Where(x => x.Band == Band))
            {
                // Each element is built at zoom 1, with millimetres turned into DIPs, and filled
                // with values from the sample receipt and its first item.
                var ratio = 96.0 / 25.4;
                var element = ReceiptTemplateRenderer.Element(f, ReceiptTemplateRenderer.Value(f.Kind, _sample, _sample.Items[0], f.Text), f.WidthMm * ratio, _state.Template.LogoPngBase64); element.Height = f.HeightMm * ratio; element.Width = f.WidthMm * ratio;
                // The Viewbox stretches the 1:1 element to the zoomed border, so text wraps the
                // same way at every zoom.
                var content=new Viewbox{Stretch=Stretch.Fill,Child=element};
                var box = new Border { Width = f.WidthMm * Dip, Height = f.HeightMm * Dip, BorderBrush = f.Id==_state.SelectedId ? Brushes.MediumPurple : Brushes.Gray, BorderThickness = new Thickness(f.Id==_state.SelectedId ? 2 : .5), Child = content,ClipToBounds=true, Background=Brushes.Transparent }; Canvas.SetLeft(box, f.XMm * Dip); Canvas.SetTop(box, f.YMm * Dip); _canvas.Children.Add(box);
                // The id is copied to a local so each handler keeps its own field.
                string id = f.Id; box.MouseLeftButtonDown += (s,e) => StartDrag(id,e,false);
                // Only the selected field gets the 9×9 resize handle, set just inside its
                // bottom-right corner.
                if (f.Id==_state.SelectedId) { var handle = new Border { Width=9,Height=9,Background=Brushes.MediumPurple,Cursor=Cursors.SizeNWSE }; Canvas.SetLeft(handle,(f.XMm+f.WidthMm)*Dip-9); Canvas.SetTop(handle,(f.YMm+f.HeightMm)*Dip-9); _canvas.Children.Add(handle); handle.MouseLeftButtonDown += (s,e) => StartDrag(id,e,true); }
            }
        }

        private void StartDrag(string id, MouseButtonEventArgs e, bool resize)
        {
            // The mouse is captured so moves outside the canvas still reach CanvasMove. Setting
            // Handled stops the click from reaching elements below.
            _state.SelectedId=id; _start=e.GetPosition(_canvas); ReceiptField f=_state.Selected; _startX=f.XMm;_startY=f.YMm;_startW=f.WidthMm;_startH=f.HeightMm;_dragging=true;_resizing=resize; _canvas.CaptureMouse(); e.Handled=true;FillProperties();Draw();
        }
        private void CanvasMove(object sender, MouseEventArgs e)
        {
            if (!_dragging || e.LeftButton!=MouseButtonState.Pressed) { return; }
            // The pixel delta is divided by Dip to give millimetres. At zoom 2, a 15.12 DIP drag
            // is 2 mm.
            var p=e.GetPosition(_canvas);var dx=(p.X-_start.X)/Dip;var dy=(p.Y-_start.Y)/Dip;
            // The start value plus the total delta is passed each time, so snapping never builds
            // up across moves.
            if(_resizing) { _state.Resize(_startW+dx,_startH+dy,_snap.IsChecked==true); } else { _state.Move(_startX+dx,_startY+dy,_snap.IsChecked==true); }
            FillProperties();Draw();
        }
        /// <summary>
        /// The whole drag is committed as a single undo step when the button is released.
        /// </summary>
        private void CanvasUp(object sender,MouseButtonEventArgs e) { if(!_dragging) { return; } _dragging=false;_canvas.ReleaseMouseCapture();_state.Commit();Refresh();e.Handled=true; }


        private void AddButton(Panel panel,string title,Action action,bool primary=false)
        {
            var b=ModernWorkspaceUi.Button(T(title),null,primary); panel.Children.Add(b);
            // Errors from any button go to the status line and the operational log rather than
            // escaping the click handler.
            b.Click+=(s,e)=>{try{action();}catch(Exception ex){_status.Text=T(ex.Message);DiagnosticsService.WriteOperationalLog("receipt-designer-ui",ex);}};
        }

        private static double Parse(TextBox input)
        {
            // The current culture is tried first, then the invariant one, so both "2,5" and "2.5"
            // read as 2.5 under a comma culture. Empty or non-numeric text throws.
            double value; if (double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) || double.TryParse(input.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) { return value; }
            throw new InvalidOperationException("Некоректний розмір.");
        }
        /// <summary>
        /// Shows at most three decimals in the current culture: 2.5 becomes "2,5" under a comma
        /// culture and 12.0 becomes "12".
        /// </summary>
        private static string N(double value) { return value.ToString("0.###", CultureInfo.CurrentCulture); }
        private static string T(string value) { return LocalizationService.T(value); }
        private static TextBlock Text(string value)
        {
            var block = new TextBlock { Text = T(value), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2,3,2,3)};
            block.SetResourceReference(TextBlock.ForegroundProperty,"TextBrush");
            return block;
        }
        internal static string Label(ReceiptFieldKind kind)
        {
            // The array is indexed by the enum value, so its 16 entries must stay in
            // ReceiptFieldKind's order.
            string[] names = { "Статичний текст", "Номер чека", "Дата / час", "Касир", "Покупець", "Назва товару", "Код товару", "Артикул / SKU", "Одиниця", "Кількість", "Ціна", "Сума рядка", "Знижка рядка", "Лінія", "Рамка", "Логотип" };
            return T(names[(int)kind]);
        }
        /// <summary>
        /// ToString supplies the text the combo boxes and the layer list display.
        /// </summary>
        private sealed class KindChoice { public ReceiptFieldKind Kind; public string Name; public override string ToString() { return Name; } }
        private sealed class LayerChoice { public string Id; public string Name; public override string ToString() { return Name; } }
    }
}
