/*
 * Edits the size, paper, spacing, font and visibility settings of one label template through text
 * fields and check boxes and keeps a rendered preview on a sample item. ValidateAndPreview
 * rebuilds a candidate template from the fields, validates and renders it, and only on success
 * stores it in SelectedTemplate. Version and graphical elements are always taken from the source
 * template, since the form cannot edit them. Calibration printing and Save both validate first, so
 * they act on the current field values, and Save closes with a true result only when those values
 * are valid.
 */
using System;
using System.Globalization;
using System.Windows;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class LabelTemplateWindow : Window
    {
        private readonly LabelPrintItem _sample;
        /// <summary>
        /// Never edited; supplies Version and Elements to each candidate built from the form.
        /// </summary>
        private readonly LabelTemplate _source;
        public LabelTemplate SelectedTemplate { get; private set; }

        public LabelTemplateWindow(LabelTemplate template, LabelPrintItem sample = null)
        {
            InitializeComponent();
            PrintUiTheme.Apply(this);
            _source = template.Clone();
            // Set before validation, so the caller gets an unchanged copy if the initial field
            // values fail.
            SelectedTemplate = template.Clone();
            _sample = sample ?? new LabelPrintItem { InternalCode = "14720", Name = "Печиво з журавлиною, 250 г", CurrentPrice = 38M, Sku = "DEMO", UnitName = "шт" };

            NameText.Text = template.Name;
            WidthText.Text = N(template.WidthMm);
            HeightText.Text = N(template.HeightMm);
            // Index and enum value are cast both ways, so the combo items must follow the enum
            // order.
            PaperCombo.SelectedIndex = (int)template.PaperMode;
            ColumnsText.Text = template.Columns.ToString();
            MarginText.Text = N(template.MarginMm);
            GapXText.Text = N(template.GapXMm);
            GapYText.Text = N(template.GapYMm);
            BarcodeCombo.SelectedIndex = (int)template.BarcodeSource;
            OffsetXText.Text = N(template.OffsetXMm);
            OffsetYText.Text = N(template.OffsetYMm);
            NameFontText.Text = N(template.NameFontSize);
            PriceFontText.Text = N(template.PriceFontSize);
            DetailsFontText.Text = N(template.DetailsFontSize);
            ShowNameCheck.IsChecked = template.ShowName;
            ShowPriceCheck.IsChecked = template.ShowPrice;
            ShowCodeCheck.IsChecked = template.ShowCode;
            ShowSkuCheck.IsChecked = template.ShowSku;
            ShowUnitCheck.IsChecked = template.ShowUnit;
            ShowBarcodeCheck.IsChecked = template.ShowBarcode;
            ShowBorderCheck.IsChecked = template.ShowBorder;
            // Graphical templates use their element list, so the fixed visibility switches and
            // font sizes are disabled.
            if (template.Version == 2)
            {
                GraphicalHint.Visibility = Visibility.Visible;
                foreach (var control in new System.Windows.Controls.Control[] { ShowNameCheck, ShowPriceCheck, ShowCodeCheck, ShowSkuCheck, ShowUnitCheck, ShowBarcodeCheck, NameFontText, PriceFontText, DetailsFontText })
                    control.IsEnabled = false;
            }
            ValidateAndPreview();
        }

        private bool ValidateAndPreview()
        {
            try
            {
                int columns;
                // A non-integer column count fails here, before any number field is parsed.
                if (!int.TryParse(ColumnsText.Text, out columns)) throw new InvalidOperationException("Кількість колонок має бути цілим числом.");
                var candidate = new LabelTemplate
                {
                    Version=_source.Version, Elements=_source.Clone().Elements,
                    Name=NameText.Text, WidthMm=Number(WidthText.Text), HeightMm=Number(HeightText.Text),
                    Columns=columns, PaperMode=(LabelPaperMode)PaperCombo.SelectedIndex,
                    BarcodeSource=(LabelBarcodeSource)BarcodeCombo.SelectedIndex,
                    MarginMm=Number(MarginText.Text), GapXMm=Number(GapXText.Text), GapYMm=Number(GapYText.Text),
                    OffsetXMm=Number(OffsetXText.Text), OffsetYMm=Number(OffsetYText.Text),
                    NameFontSize=Number(NameFontText.Text), PriceFontSize=Number(PriceFontText.Text), DetailsFontSize=Number(DetailsFontText.Text),
                    ShowName=ShowNameCheck.IsChecked.GetValueOrDefault(), ShowPrice=ShowPriceCheck.IsChecked.GetValueOrDefault(), ShowCode=ShowCodeCheck.IsChecked.GetValueOrDefault(), ShowSku=ShowSkuCheck.IsChecked.GetValueOrDefault(), ShowUnit=ShowUnitCheck.IsChecked.GetValueOrDefault(), ShowBarcode=ShowBarcodeCheck.IsChecked.GetValueOrDefault(), ShowBorder=ShowBorderCheck.IsChecked.GetValueOrDefault()
                };
                // The true flag is passed here and in the library's save path alike.
                LabelTemplateService.Validate(candidate, true);
                PreviewHost.Child = LabelPrintService.BuildLabel(_sample, candidate);
                // Updated only after validation and rendering both succeed; on failure the last
                // valid template stays.
                SelectedTemplate = candidate;
                ValidationText.Text = "";
                return true;
            }
            catch (Exception ex)
            {
                // A failed build shows no preview, only the message, so the user never sees a
                // stale label.
                PreviewHost.Child = null;
                ValidationText.Text = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Formats up to two decimals with a comma separator and no digit grouping, e.g. 38.5
        /// becomes "38,5" and 40 becomes "40", which Number below reads back.
        /// </summary>
        private static string N(double value) { return value.ToString("0.##", CultureInfo.GetCultureInfo("uk-UA")); }
        private static double Number(string value)
        {
            double output;
            // Commas become dots and parsing uses the invariant culture, so "38,5" and "38.5" both
            // give 38.5; empty, null or text input throws the shared message.
            if (!double.TryParse((value ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out output))
                throw new InvalidOperationException("Вкажіть коректне число у всіх параметрах макета.");
            return output;
        }
        private void Preview_OnClick(object sender, RoutedEventArgs e) { ValidateAndPreview(); }
        private void Calibration_OnClick(object sender, RoutedEventArgs e)
        {
            // Validation runs first so the calibration document uses the field values now shown,
            // not an older template.
            if (!ValidateAndPreview()) return;
            var preview = new PrintPreviewWindow(LabelPrintService.CreateCalibrationDocument(SelectedTemplate), "Контроль розміру цінника — 20 мм", null);
            preview.Owner = this;
            preview.ShowDialog();
        }
        private void Save_OnClick(object sender, RoutedEventArgs e)
        {
            if (!ValidateAndPreview()) return;
            DialogResult = true;
        }
    }
}
