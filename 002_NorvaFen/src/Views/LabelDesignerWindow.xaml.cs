/*
 * Lets the user edit a label template's fields on a millimetre canvas and in a properties panel,
 * then hands a cloned template back through SelectedTemplate when saved. Every edit goes into the
 * shared _state editor object, followed by a Commit call, and then a redraw, either as a full
 * Reload or as a RenderCanvas plus panel refresh. Edits typed into the panel stay pending, marked
 * by _propertiesDirty, until ApplyProperties writes them back. Most actions call ApplyProperties
 * first, so pending edits land before selection, order or size change. Errors from parsing,
 * validation or building are caught and shown in ErrorText rather than thrown out of handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class LabelDesignerWindow
    {
        private readonly LabelPrintItem _sample;
        private readonly LabelLayoutEditorState _state;
        /// <summary>
        /// Set while code itself fills controls, so change and selection handlers ignore the events
        /// this raises.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True when the properties panel holds edits not yet written into the selected element;
        /// ShowProperties clears it.
        /// </summary>
        private bool _propertiesDirty;
        /// <summary>
        /// Set only by a successful save, so the closing prompt is skipped.
        /// </summary>
        private bool _saved;
        private bool _dragging;
        private bool _resizing;
        /// <summary>
        /// Mouse position on DesignCanvas at mouse-down, the base for drag offsets.
        /// </summary>
        private Point _dragOrigin;
        /// <summary>
        /// Snapshot of the selected element at mouse-down, so each move is computed from the start
        /// position rather than added up step by step.
        /// </summary>
        private LabelLayoutElement _dragElement;
        private Border _selectionFrame;
        private Border _resizeHandle;
        public LabelTemplate SelectedTemplate { get; private set; }
        /// <summary>
        /// Copy of the template as it was when opened, used only by the unsaved-changes check on
        /// closing.
        /// </summary>
        private readonly LabelTemplate _original;
        /// <summary>
        /// Maps element id to its canvas Border, rebuilt by every RenderCanvas; mouse moves use it
        /// to reposition one node without a full redraw.
        /// </summary>
        private readonly Dictionary<string, Border> _nodes = new Dictionary<string, Border>();

        public LabelDesignerWindow(LabelTemplate template, LabelPrintItem sample = null)
        {
            _state = new LabelLayoutEditorState(template);
            // Cloned, so later edits to the live template cannot change this baseline.
            _original = _state.Template.Clone();
            // A given sample is cloned so preview tweaks never touch the caller's item; otherwise
            // a fixed demo item supplies the preview data.
            _sample = sample == null ? new LabelPrintItem
            {
                InternalCode = "14720",
                Name = "Печиво з журавлиною, 250 г",
                CurrentPrice = 38,
                UnitName = "шт",
                Sku = "DEMO"
            } : sample.Clone();
            InitializeComponent();
            PrintUiTheme.Apply(this);
            // Each enum value is paired with its caption, so the combo can show the caption while
            // Add_OnClick reads the kind back from SelectedValue.
            AddKindCombo.ItemsSource = Enum.GetValues(typeof(LabelElementKind)).Cast<LabelElementKind>().Select(kind => Pair(kind,
LabelLayoutService.Caption(kind))).ToList();
            AddKindCombo.SelectedIndex = 0;
            FontCombo.ItemsSource = LabelLayoutService.Fonts;
            // Index 2 gives a starting zoom of 3x through Zoom_OnChanged.
            ZoomCombo.SelectedIndex = 2;
            Reload();
        }

        private static KeyValuePair<T, string> Pair<T>(T key, string value)
        {
            return new KeyValuePair<T, string>(key, value);
        }

        private static string N(double value)
        {
            // Up to three decimals, using the uk-UA comma separator: 2.5 gives "2,5" and 1.23456
            // gives "1,235". Number accepts the comma, so values round-trip.
            return value.ToString("0.###", CultureInfo.GetCultureInfo("uk-UA"));
        }
        /// <summary>
        /// Parses panel text as a finite number, taking either a comma or a dot as the decimal
        /// mark. "2,5" and "2.5" both give 2.5. Null, empty text, "NaN" and infinities throw
        /// InvalidOperationException, which Try or the calling handler shows in ErrorText.
        /// </summary>
        private static double Number(string text)
        {
            double value;
            if (!double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new InvalidOperationException("Введіть скінченне число у властивостях.");
            }
            return value;
        }

        /// <summary>
        /// Pushes the whole editor state into the controls and then redraws. Used after any change
        /// that can alter the element list or the selection.
        /// </summary>
        private void Reload()
        {
            // Without the flag, setting ElementsList.SelectedValue would re-enter
            // Elements_OnSelectionChanged and apply stale panel values. The finally block resets
            // it even if filling fails.
            _loading = true;
            try
            {
                TemplateNameText.Text = _state.Template.Name;
                LabelWidthText.Text = N(_state.Template.WidthMm);
                LabelHeightText.Text = N(_state.Template.HeightMm);
                BorderCheck.IsChecked = _state.Template.ShowBorder;
                // Items are numbered by list position from 1, so the list shows stacking order:
                // index 0 appears as "1. " plus its caption.
                ElementsList.ItemsSource = _state.Template.Elements.Select(delegate(LabelLayoutElement e, int index)
                {
                    return Pair(e.Id, (index + 1) + ". " + LabelLayoutService.Caption(e.Kind));
                }).ToList();
                ElementsList.SelectedValue = _state.SelectedId;
            }
            finally
            {
                _loading = false;
            }
            RenderCanvas();
            ShowProperties();
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            UndoButton.IsEnabled = _state.CanUndo;
            RedoButton.IsEnabled = _state.CanRedo;
        }

        /// <summary>
        /// Rebuilds the canvas from scratch. The layers go in order: 1 mm grid, element nodes,
        /// optional border, selection frame, resize handle. Later children draw on top.
        /// </summary>
        private void RenderCanvas()
        {
            DesignCanvas.Children.Clear();
            // Old Borders are discarded, so the id map must be cleared along with the children.
            _nodes.Clear();
            var template = _state.Template;
            DesignCanvas.Width = LabelSheetLayout.Dip(template.WidthMm);
            DesignCanvas.Height = LabelSheetLayout.Dip(template.HeightMm);
            SizeText.Text = N(template.WidthMm) + " × " + N(template.HeightMm) + " мм · " + template.Elements.Count + " полів · " + (template.PaperMode == LabelPaperMode.A4 ? "A4" : "Рулон");
            // One grid line per millimetre including both edges, so a 58 mm wide label gets 59
            // vertical lines. Grid lines are not hit-testable, so clicks reach the elements.
            for (double x = 0; x <= template.WidthMm; x += 1)
            {
                DesignCanvas.Children.Add(new Line{X1 = LabelSheetLayout.Dip(x), X2 = LabelSheetLayout.Dip(x), Y2 = DesignCanvas.Height, Stroke = new SolidColorBrush(Color.FromRgb(232, 236, 242)), StrokeThickness = 0.25, IsHitTestVisible = false});
            }
            for (double y = 0; y <= template.HeightMm; y += 1)
            {
                DesignCanvas.Children.Add(new Line{Y1 = LabelSheetLayout.Dip(y), Y2 = LabelSheetLayout.Dip(y), X2 = DesignCanvas.Width, Stroke = new SolidColorBrush(Color.FromRgb(232, 236, 242)), StrokeThickness = 0.25, IsHitTestVisible = false});
            }
            // Cleared before drawing so DrawNode can report a failure. ValidateDraft runs at the
            // end, and its result replaces whatever text DrawNode left.
            ErrorText.Text = "";
            foreach (var element in template.Elements)
            {
                // The Tag holds the element id; Canvas_OnMouseDown walks up to a Border with a
                // string Tag to find what was clicked.
                var node = new Border
                {
                    Tag = element.Id,
                    Background = Brushes.Transparent,
                    ClipToBounds = true
                };
                Place(node, element);
                DrawNode(node, element);
                DesignCanvas.Children.Add(node);
                _nodes[element.Id] = node;
            }
            if (template.ShowBorder)
            {
                DesignCanvas.Children.Add(new Rectangle
                {
                    Width = DesignCanvas.Width,
                    Height = DesignCanvas.Height,
                    Stroke = Brushes.Black,
                    StrokeThickness = .5,
                    IsHitTestVisible = false
                });
            }
            // Frame and handle are re-created on every render because Children.Clear removed the
            // previous ones. The frame ignores hit testing so clicks pass through to the element
            // below.
            _selectionFrame = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(120, 83, 220)),
                BorderThickness = new Thickness(.7),
                IsHitTestVisible = false
            };
            _resizeHandle = new Border
            {
                Width = 4,
                Height = 4,
                Background = new SolidColorBrush(Color.FromRgb(120, 83, 220)),
                Cursor = Cursors.SizeNWSE,
                Tag = "resize"
            };
            DesignCanvas.Children.Add(_selectionFrame);
            DesignCanvas.Children.Add(_resizeHandle);
            SelectionBounds();
            ValidateDraft();
        }

        /// <summary>
        /// Renders one element with the sample data. If building fails, it shows the element's
        /// caption in dark red instead, so the layout stays editable.
        /// </summary>
        private void DrawNode(Border node, LabelLayoutElement element)
        {
            try
            {
                node.Child = LabelPrintService.BuildElement(_sample, _state.Template, element);
            }
            catch (Exception ex)
            {
                node.Child = new TextBlock{Text = LabelLayoutService.Caption(element.Kind), Foreground = Brushes.DarkRed, FontSize = 7, TextWrapping = TextWrapping.Wrap};
                ErrorText.Text = ex.Message;
            }
        }

        private static void Place(Border node, LabelLayoutElement element)
        {
            node.Width = LabelSheetLayout.Dip(element.WidthMm);
            node.Height = LabelSheetLayout.Dip(element.HeightMm);
            Canvas.SetLeft(node, LabelSheetLayout.Dip(element.XMm));
            Canvas.SetTop(node, LabelSheetLayout.Dip(element.YMm));
        }

        /// <summary>
        /// Moves the frame and handle onto the selected element, or hides both when nothing is
        /// selected.
        /// </summary>
        private void SelectionBounds()
        {
            // The frame does not exist until the first RenderCanvas has run.
            if (_selectionFrame == null)
            {
                return;
            }
            var selected = _state.Selected;
            _selectionFrame.Visibility = _resizeHandle.Visibility = selected == null ? Visibility.Collapsed : Visibility.Visible;
            if (selected == null)
            {
                return;
            }
            Place(_selectionFrame, selected);
            // Subtracting the handle's 4 DIP size puts it inside the element's bottom-right
            // corner.
            Canvas.SetLeft(_resizeHandle, LabelSheetLayout.Dip(selected.XMm + selected.WidthMm) - 4);
            Canvas.SetTop(_resizeHandle, LabelSheetLayout.Dip(selected.YMm + selected.HeightMm) - 4);
        }

        /// <summary>
        /// Runs full template validation and builds a sample label, turning any failure into the
        /// ErrorText message instead of an exception.
        /// </summary>
        private bool ValidateDraft()
        {
            try
            {
                LabelTemplateService.Validate(_state.Template, true);
                LabelPrintService.BuildLabel(_sample, _state.Template);
                ErrorText.Text = "";
                return true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fills the panel from the selected element under _loading, so the fill does not mark the
        /// panel dirty.
        /// </summary>
        private void ShowProperties()
        {
            _loading = true;
            try
            {
                var selected = _state.Selected;
                PropertiesPanel.IsEnabled = selected != null;
                SelectedText.Text = selected == null ? "Оберіть поле" : LabelLayoutService.Caption(selected.Kind);
                if (selected == null)
                {
                    return;
                }
                XText.Text = N(selected.XMm);
                YText.Text = N(selected.YMm);
                ElementWidthText.Text = N(selected.WidthMm);
                ElementHeightText.Text = N(selected.HeightMm);
                FontCombo.SelectedItem = selected.FontFamily;
                // Stored font size is in DIPs (1/96 inch) and the panel shows points (1/72 inch):
                // 16 DIP shows as 12.
                FontSizeText.Text = N(selected.FontSize * 72.0 / 96.0);
                BoldCheck.IsChecked = selected.Bold;
                ItalicCheck.IsChecked = selected.Italic;
                WrapCheck.IsChecked = selected.Wrap;
                AlignCombo.SelectedIndex = (int)selected.Alignment;
                StaticText.Text = selected.Text;
                // Only plain text elements have editable static text.
                StaticText.IsEnabled = selected.Kind == LabelElementKind.Text;
                StrokeText.Text = N(selected.StrokeMm);
            }
            finally
            {
                // Runs on the early return for no selection too, so pending edits are always
                // dropped once the panel is refilled.
                _loading = false;
                _propertiesDirty = false;
            }
        }

        /// <summary>
        /// Writes pending panel edits into the selected element as a single change. Parse errors
        /// throw before the template is touched; validation errors restore the old element and
        /// rethrow.
        /// </summary>
        private void ApplyProperties()
        {
            if (!_propertiesDirty || _state.Selected == null)
            {
                return;
            }
            var original = _state.Selected;
            // A clone is edited, so a Number failure partway through leaves the real element
            // unchanged.
            var value = original.Clone();
            value.XMm = Number(XText.Text);
            value.YMm = Number(YText.Text);
            value.WidthMm = Number(ElementWidthText.Text);
            value.HeightMm = Number(ElementHeightText.Text);
            value.FontFamily = FontCombo.SelectedItem as string;
            // Points back to DIPs: 12 entered gives 16.
            value.FontSize = Number(FontSizeText.Text) * 96.0 / 72.0;
            value.Bold = BoldCheck.IsChecked.GetValueOrDefault();
            value.Italic = ItalicCheck.IsChecked.GetValueOrDefault();
            value.Wrap = WrapCheck.IsChecked.GetValueOrDefault();
            // Relies on AlignCombo items being in the same order as the enum values.
            value.Alignment = (LabelElementAlignment)AlignCombo.SelectedIndex;
            value.Text = StaticText.Text;
            value.StrokeMm = Number(StrokeText.Text);
            int index = _state.Template.Elements.IndexOf(original);
            // The element is swapped in by position, so the list order and stacking stay the same.
            _state.Template.Elements[index] = value;
            try
            {
                // Validated with false, a lighter check than the true used by ValidateDraft and
                // saving, so an edit is not blocked by content checks.
                LabelTemplateService.Validate(_state.Template, false);
            }
            catch
            {
                _state.Template.Elements[index] = original;
                throw;
            }
            _state.Commit();
            _propertiesDirty = false;
            RenderCanvas();
            ShowProperties();
            UpdateButtons();
        }

        /// <summary>
        /// Reads name, size and border from the top fields into a clone of the template. The live
        /// template changes only if parsing and validation succeed. With verifyContent false,
        /// Paper_OnClick can proceed even when content would fail the full check or sample build.
        /// </summary>
        private void ReadMetadata(bool verifyContent = true)
        {
            var template = _state.Template.Clone();
            template.Name = TemplateNameText.Text;
            template.WidthMm = Number(LabelWidthText.Text);
            template.HeightMm = Number(LabelHeightText.Text);
            template.ShowBorder = BorderCheck.IsChecked.GetValueOrDefault();
            LabelTemplateService.Validate(template, verifyContent);
            if (verifyContent)
            {
                LabelPrintService.BuildLabel(_sample, template);
            }
            // The selection id is captured before Replace and set again after it, so the same
            // element stays selected.
            string id = _state.SelectedId;
            _state.Replace(template);
            _state.SelectedId = id;
        }

        private void Property_OnChanged(object sender, RoutedEventArgs e)
        {
            if (!_loading)
            {
                _propertiesDirty = true;
            }
        }

        private void Properties_OnClick(object sender, RoutedEventArgs e)
        {
            Try(ApplyProperties);
        }

        /// <summary>
        /// Applies pending edits to the old selection before switching. If that throws, the list
        /// goes back to the previous element and the error is shown.
        /// </summary>
        private void Elements_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            string previous = _state.SelectedId;
            try
            {
                ApplyProperties();
                _state.SelectedId = ElementsList.SelectedValue as string;
                ShowProperties();
                SelectionBounds();
            }
            catch (Exception ex)
            {
                // The list is reset under _loading so this handler does not run again for the
                // rollback.
                _loading = true;
                ElementsList.SelectedValue = previous;
                _loading = false;
                ErrorText.Text = ex.Message;
            }
        }

        private void Add_OnClick(object sender, RoutedEventArgs e)
        {
            Try(delegate
            {
                ApplyProperties();
                // The layout is capped at 40 elements; the check runs after pending edits are
                // applied and before the new element is built.
                if (_state.Template.Elements.Count >= 40)
                {
                    throw new InvalidOperationException("До 40 елементів у макеті.");
                }
                var kind = (LabelElementKind)AddKindCombo.SelectedValue;
                // New elements start 1 mm from the top-left corner. Width is 30 mm or the label
                // width less 2 mm, whichever is smaller: 30 on a 58 mm label, 23 on a 25 mm label.
                var element = new LabelLayoutElement{Kind = kind, XMm = 1, YMm = 1, WidthMm = Math.Min(30, _state.Template.WidthMm - 2), HeightMm = kind == LabelElementKind.Barcode ? 10 : 5, Text = kind == LabelElementKind.Text ? "Власний текст" : "", Bold = kind == LabelElementKind.Price, Wrap = kind == LabelElementKind.Name || kind == LabelElementKind.Text};
                if (kind == LabelElementKind.Line)
                {
                    // Lines are given a 0.2 mm height.
                    element.HeightMm = .2;
                }
                if (kind == LabelElementKind.Barcode)
                {
                    // Barcodes span the label width less 1 mm on each side, so on a 58 mm label
                    // the width is 56.
                    element.WidthMm = _state.Template.WidthMm - 2;
                }
                _state.Template.Elements.Add(element);
                _state.SelectedId = element.Id;
                _state.Commit();
                Reload();
            });
        }

        private void Duplicate_OnClick(object sender, RoutedEventArgs e)
        {
            Try(delegate
            {
                ApplyProperties();
                _state.Duplicate();
                Reload();
            });
        }
        private void Delete_OnClick(object sender, RoutedEventArgs e)
        {
            Try(delegate
            {
                // Pending panel edits belong to the element being removed, so they are dropped
                // instead of applied.
                _propertiesDirty = false;
                _state.Remove();
                Reload();
            });
        }
        private void Undo_OnClick(object sender, RoutedEventArgs e)
        {
            // Undo and redo replace the element state, so unapplied panel edits are discarded
            // rather than written over it.
            _propertiesDirty = false;
            _state.Undo();
            Reload();
        }
        private void Redo_OnClick(object sender, RoutedEventArgs e)
        {
            _propertiesDirty = false;
            _state.Redo();
            Reload();
        }
        private void Front_OnClick(object sender, RoutedEventArgs e)
        {
            Try(delegate
            {
                ApplyProperties();
                _state.ChangeOrder(1);
                Reload();
            });
        }
        private void Back_OnClick(object sender, RoutedEventArgs e)
        {
            Try(delegate
            {
                ApplyProperties();
                _state.ChangeOrder(-1);
                Reload();
            });
        }

        /// <summary>
        /// Moves the selection horizontally to a fraction of the free width while keeping Y. For
        /// example, with fraction 0.5, a 58 mm label and a 30 mm element: X = (58 - 30) * 0.5 = 14.
        /// </summary>
        private void Align(double fraction)
        {
            Try(delegate
            {
                ApplyProperties();
                var selected = _state.Selected;
                if (selected == null)
                {
                    return;
                }
                // Snapping is turned off so the computed position is kept exactly.
                _state.Move((_state.Template.WidthMm - selected.WidthMm) * fraction, selected.YMm, false);
                _state.Commit();
                Reload();
            });
        }
        private void AlignLeft_OnClick(object sender, RoutedEventArgs e)
        {
            Align(0);
        }
        private void AlignCenter_OnClick(object sender, RoutedEventArgs e)
        {
            Align(.5);
        }
        private void AlignRight_OnClick(object sender, RoutedEventArgs e)
        {
            Align(1);
        }
        private void Size_OnClick(object sender, RoutedEventArgs e)
        {
            Try(delegate
            {
                ApplyProperties();
                ReadMetadata();
                _state.Commit();
                Reload();
            });
        }
        private void Border_OnClick(object sender, RoutedEventArgs e)
        {
            // Skips the event while Reload is setting the check box.
            if (_loading)
            {
                return;
            }
            _state.Template.ShowBorder = BorderCheck.IsChecked.GetValueOrDefault();
            _state.Commit();
            RenderCanvas();
            UpdateButtons();
        }

        private void Paper_OnClick(object sender, RoutedEventArgs e)
        {
            Try(delegate
            {
                ApplyProperties();
                // Validation without content checks, then a commit, so the paper dialog receives
                // the current sizes even if content does not yet build.
                ReadMetadata(false);
                _state.Commit();
                var window = new LabelTemplateWindow(_state.Template, _sample) { Owner = this };
                if (window.ShowDialog() == true)
                {
                    // The template is replaced only when the dialog returns true; cancelling keeps
                    // the current state.
                    _state.Replace(window.SelectedTemplate);
                    Reload();
                }
            });
        }

        private void Library_OnClick(object sender, RoutedEventArgs e)
        {
            Try(delegate
            {
                // Picking from the library can replace the whole template, so unapplied panel
                // edits are dropped.
                _propertiesDirty = false;
                var window = new LabelTemplateLibraryWindow(_state.Template, _sample, null) { Owner = this };
                if (window.ShowDialog() == true)
                {
                    _state.Replace(window.SelectedTemplate);
                    Reload();
                }
            });
        }

        private void Zoom_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CanvasScale != null)
            {
                // Zoom equals the combo index plus one; the Max keeps it at 1x when nothing is
                // selected (index -1). CanvasScale is null while InitializeComponent is still
                // running.
                CanvasScale.ScaleX = CanvasScale.ScaleY = Math.Max(1, ZoomCombo.SelectedIndex + 1);
            }
        }

        /// <summary>
        /// Selects the clicked element, or starts a resize when the handle is hit, and then starts
        /// a drag that captures the mouse. Clicking empty canvas clears the selection and starts no
        /// drag.
        /// </summary>
        private void Canvas_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Pending edits for the old selection are applied first. If they fail, the catch
                // shows the error and no selection change or drag begins.
                ApplyProperties();
                DependencyObject source = e.OriginalSource as DependencyObject;
                // Walks up from the hit visual to the first Border with a string Tag, which is an
                // element node or the resize handle. The walk stops at the canvas itself, which
                // yields null and deselects.
                while (source != null && !ReferenceEquals(source, DesignCanvas) &&
!(source is Border && ((Border)source).Tag is string))
                {
                    source = VisualTreeHelper.GetParent(source);
                }
                var node = source as Border;
                string id = node == null ? null : node.Tag as string;
                _resizing = id == "resize";
                // A handle click keeps the current selection and resizes it.
                if (!_resizing)
                {
                    _state.SelectedId = id;
                }
                _loading = true;
                // The list selection is synced under _loading so Elements_OnSelectionChanged does
                // not act on it.
                ElementsList.SelectedValue = _state.SelectedId;
                _loading = false;
                ShowProperties();
                SelectionBounds();
                if (_state.Selected == null)
                {
                    return;
                }
                _dragElement = _state.Selected.Clone();
                _dragOrigin = e.GetPosition(DesignCanvas);
                _dragging = true;
                DesignCanvas.CaptureMouse();
                DesignCanvas.Focus();
                e.Handled = true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
            }
        }

        /// <summary>
        /// While dragging, turns mouse movement since mouse-down into millimetres and moves or
        /// resizes the selection from its snapshot. Only that element's node is updated; the full
        /// redraw and the commit wait for FinishDrag.
        /// </summary>
        private void Canvas_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            var point = e.GetPosition(DesignCanvas);
            // 96 DIP per inch and 25.4 mm per inch: a 48 DIP drag moves 12.7 mm.
            double dx = (point.X - _dragOrigin.X) * 25.4 / 96.0;
            double dy = (point.Y - _dragOrigin.Y) * 25.4 / 96.0;
            if (_resizing)
            {
                _state.Resize(_dragElement.WidthMm + dx, _dragElement.HeightMm + dy, SnapCheck.IsChecked.GetValueOrDefault());
            }
            else
            {
                _state.Move(_dragElement.XMm + dx, _dragElement.YMm + dy, SnapCheck.IsChecked.GetValueOrDefault());
            }
            var selected = _state.Selected;
            Border node;
            if (selected != null && _nodes.TryGetValue(selected.Id, out node))
            {
                Place(node, selected);
                // Content is rebuilt only on resize, because a move does not change the element's
                // size.
                if (_resizing)
                {
                    DrawNode(node, selected);
                }
            }
            SelectionBounds();
        }
        /// <summary>
        /// Ends a drag with one Commit for the whole gesture. The _dragging guard makes the second
        /// call a no-op, because MouseUp releases capture and that raises LostCapture.
        /// </summary>
        private void FinishDrag()
        {
            if (!_dragging)
            {
                return;
            }
            _dragging = false;
            _state.Commit();
            RenderCanvas();
            ShowProperties();
            UpdateButtons();
        }
        private void Canvas_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            FinishDrag();
            DesignCanvas.ReleaseMouseCapture();
        }
        /// <summary>
        /// Ends a drag when capture is lost by other means, such as focus moving to another window.
        /// </summary>
        private void Canvas_OnLostCapture(object sender, MouseEventArgs e)
        {
            FinishDrag();
        }

        private void Window_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Checked before the focus test so Escape always cancels a drag. _dragging is cleared
            // before the capture is released, so the LostCapture handler does not commit the
            // cancelled drag.
            if (e.Key == Key.Escape && _dragging)
            {
                _dragging = false;
                DesignCanvas.ReleaseMouseCapture();
                _state.CancelEdit();
                RenderCanvas();
                ShowProperties();
                UpdateButtons();
                e.Handled = true;
                return;
            }
            // Shortcuts and arrow keys are ignored while typing in a text box or combo, so text
            // editing keys do not act on the layout.
            if (IsInputFocused())
            {
                return;
            }
            // Only Ctrl with no other modifier counts; other Ctrl keys are left unhandled.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.Z)
                {
                    Undo_OnClick(sender, e);
                }
                else if (e.Key == Key.Y)
                {
                    Redo_OnClick(sender, e);
                }
                else if (e.Key == Key.D)
                {
                    Duplicate_OnClick(sender, e);
                }
                else
                {
                    return;
                }
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Delete)
            {
                Delete_OnClick(sender, e);
                e.Handled = true;
                return;
            }
            var selected = _state.Selected;
            if (selected == null)
            {
                return;
            }
            // Arrow keys nudge by 0.5 mm, or by 2 mm with Shift only.
            double step = Keyboard.Modifiers == ModifierKeys.Shift ? 2.0 : 0.5;
            double dx = 0;
            double dy = 0;
            if (e.Key == Key.Left)
            {
                dx = -step;
            }
            else if (e.Key == Key.Right)
            {
                dx = step;
            }
            else if (e.Key == Key.Up)
            {
                dy = -step;
            }
            else if (e.Key == Key.Down)
            {
                dy = step;
            }
            else
            {
                return;
            }
            _state.Move(selected.XMm + dx, selected.YMm + dy, false);
            _state.Commit();
            Reload();
            e.Handled = true;
        }

        /// <summary>
        /// Walks from the focused element through visual parents, or logical parents for content
        /// elements, looking for a text, combo or password input.
        /// </summary>
        private static bool IsInputFocused()
        {
            var current = Keyboard.FocusedElement as DependencyObject;
            while (current != null)
            {
                if (current is TextBoxBase || current is ComboBox || current is ComboBoxItem || current is PasswordBox)
                {
                    return true;
                }
                current = current is Visual ? VisualTreeHelper.GetParent(current) :
                    (current as FrameworkContentElement) == null ? null : ((FrameworkContentElement)current).Parent;
            }
            return false;
        }
        private void Preview_OnClick(object sender, RoutedEventArgs e)
        {
            Try(delegate
            {
                ApplyProperties();
                ReadMetadata();
                _state.Commit();
                // A one-copy, included clone of the sample, so the preview shows a single label
                // without changing _sample.
                var sample = _sample.Clone();
                sample.Included = true;
                sample.Copies = 1;
                var service = new LabelPrintService();
                new PrintPreviewWindow(service.CreateDocument(new[]{sample}, _state.Template), "Перевірка макета цінника", null) { Owner = this }.ShowDialog();
            });
        }

        /// <summary>
        /// Any failure in applying, reading or validating is caught by Try and keeps the window
        /// open. On success a clone is returned and setting DialogResult closes the window.
        /// </summary>
        private void Save_OnClick(object sender, RoutedEventArgs e)
        {
            Try(delegate
            {
                ApplyProperties();
                ReadMetadata();
                SelectedTemplate = _state.Template.Clone();
                _saved = true;
                DialogResult = true;
            });
        }

        private void Window_OnClosing(object sender, CancelEventArgs e)
        {
            // Asks before closing unsaved work. Changes are detected from unapplied panel edits,
            // top fields that differ from the original, or different JSON for the original and
            // current templates. Closing is cancelled unless the user answers Yes.
            if (!_saved && (_propertiesDirty || TemplateNameText.Text != _original.Name ||
LabelWidthText.Text != N(_original.WidthMm) || LabelHeightText.Text != N(_original.HeightMm) || BorderCheck.IsChecked !=
_original.ShowBorder || new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(_original) !=
new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(_state.Template)) && MessageBox.Show(this,
"Закрити редактор без збереження змін макета?", "Цінники", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs an action and shows any exception's message in ErrorText instead of letting it
        /// escape the handler.
        /// </summary>
        private void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
            }
        }
    }
}
