/*
 * Lets the user choose a label template from built-in presets, a saved library or its history, and
 * previews each choice on a sample item. Every selection change calls Selected, which hands a copy
 * of the chosen template to Preview. Save, import, export and open all run inside Try, so any
 * exception becomes a status message instead of closing the window. Open stores a validated copy
 * in SelectedTemplate and closes the dialog with a true result for the caller to read.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Microsoft.Win32;

namespace NorvaFen.Views
{
    public partial class LabelTemplateLibraryWindow : Window
    {
        /// <summary>
        /// Created with a null argument when the caller passes none; every list, read and save goes
        /// through this instance.
        /// </summary>
        private readonly LabelTemplateLibrary _library;
        /// <summary>
        /// Clone of the template passed in, so SaveCopy stores a snapshot and never changes the
        /// caller's object.
        /// </summary>
        private readonly LabelTemplate _current;
        private readonly LabelPrintItem _sample;
        /// <summary>
        /// False while the constructor fills the lists, so the selection events raised by setting
        /// ItemsSource do not render previews before setup ends.
        /// </summary>
        private bool _ready;
        public LabelTemplate SelectedTemplate { get; private set; }

        public LabelTemplateLibraryWindow(LabelTemplate current, LabelPrintItem sample = null, LabelTemplateLibrary library = null)
        {
            // A given sample is cloned; otherwise a fixed demo item is used so previews still show
            // text and a price.
            _current = current.Clone(); _library = library ?? new LabelTemplateLibrary(null); _sample = sample?.Clone() ?? new LabelPrintItem { InternalCode = "14720", Name = "Печиво з журавлиною, 250 г", CurrentPrice = 38M, UnitName = "шт", Sku = "DEMO" };
            InitializeComponent();
            PrintUiTheme.Apply(this);
            CopyNameText.Text = current.Name;
            PresetsList.ItemsSource = LabelTemplateLibrary.Presets();
            Reload();
            _ready = true;
            // The second Preview call below also covers the case where index 0 was already
            // selected and no change event fires.
            PresetsList.SelectedIndex = 0;
            Preview();
        }

        private void Reload()
        {
            // The false list feeds the library tab and the true list feeds the history tab.
            LibraryList.ItemsSource = _library.List(false); HistoryList.ItemsSource = _library.List(true);
        }
        /// <summary>
        /// Tab 0 returns a clone of the selected preset and throws with a message if none is
        /// selected; the other tabs read the selected library or history entry.
        /// </summary>
        private LabelTemplate Selected()
        {
            if (Tabs.SelectedIndex == 0) return ((PresetsList.SelectedItem as LabelTemplate) ?? throw new InvalidOperationException("Оберіть готовий макет.")).Clone();
            return _library.Read((Tabs.SelectedIndex == 1 ? LibraryList.SelectedItem : HistoryList.SelectedItem) as LabelTemplateEntry);
        }
        private void Preview()
        {
            if (!_ready) return;
            // Cleared first, so a template that fails to build leaves an empty preview and only
            // the error text.
            PreviewHost.Child = null;
            Try(() =>
                {
                    var template = Selected();
                    TemplateDetails.Text = template.Name + "\n" + template.WidthMm + " × " + template.HeightMm + " мм · " + (template.PaperMode == LabelPaperMode.Roll ? "Рулон" : "A4") + "\n" + (template.Version == 2 ? "Графічний макет: " + template.Elements.Count + " полів" : "Простий макет");
                    PreviewHost.Child = LabelPrintService.BuildLabel(_sample, template);
                });
        }
        /// <summary>
        /// Marked handled so the list's SelectionChanged does not bubble up to the tab control's
        /// handler and preview twice.
        /// </summary>
        private void Selection_OnChanged(object sender, SelectionChangedEventArgs e) { e.Handled = true; Preview(); }
        /// <summary>
        /// Only changes raised by the tab control itself count; bubbled events from the inner lists
        /// are ignored.
        /// </summary>
        private void Tab_OnChanged(object sender, SelectionChangedEventArgs e) { if (Equals(e.Source, Tabs)) Preview(); }
        private void SaveCopy_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
                {
                    // Saves the template the window was opened with, not the one selected in the
                    // lists, under the name typed by the user.
                    var copy = _current.Clone(); copy.Name = CopyNameText.Text;
                    // Validation and a test render run before saving, so a template that cannot be
                    // drawn never reaches the library.
                    LabelTemplateService.Validate(copy, true); LabelPrintService.BuildLabel(_sample, copy);
                    string path = _library.SaveCopy(copy);
                    // Finds the new entry by its saved path; if none matches, First throws and Try
                    // shows the message.
                    Reload(); Tabs.SelectedIndex = 1; LibraryList.SelectedItem = LibraryList.Items.Cast<LabelTemplateEntry>().First(entry => entry.Path == path);
                    StatusText.Text = "Копію збережено. Поточний шаблон не змінено.";
                });
        }
        private void Open_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
                {
                    var template = Selected();
                    // Renders once so a broken template throws here, before the dialog closes with
                    // it.
                    LabelPrintService.BuildLabel(_sample, template);
                    SelectedTemplate = template.Clone(); DialogResult = true;
                });
        }
        private void Import_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
                {
                    var dialog = new OpenFileDialog { Filter = "Цінник NorvaFen (*.json)|*.json", CheckFileExists = true, Multiselect = false };
                    if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
                    var imported = LabelTemplateService.ReadExistingFile(dialog.FileName);
                    LabelPrintService.BuildLabel(_sample, imported);
                    // An import only adds a copy to the library; it is not applied until opened.
                    string path = _library.SaveCopy(imported); Reload(); Tabs.SelectedIndex = 1;
                    LibraryList.SelectedItem = LibraryList.Items.Cast<LabelTemplateEntry>().First(entry => entry.Path == path);
                    StatusText.Text = "Імпортовано до бібліотеки. Для застосування натисніть «Відкрити обраний».";
                });
        }
        private void Export_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
                {
                    var template = Selected();
                    var dialog = new SaveFileDialog { Filter = "Цінник NorvaFen (*.json)|*.json", DefaultExt = ".json", AddExtension = true, FileName = "NorvaFen-label.json", OverwritePrompt = true };
                    if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
                    new LabelTemplateService(dialog.FileName).Save(template);
                    StatusText.Text = "Шаблон експортовано без товарів, бази даних чи токенів.";
                });
        }
        private void Try(Action action)
        {
            // The status is cleared before each action, so a message left after it comes only from
            // that action's exception.
            try { StatusText.Text = ""; action(); }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }
    }
}
